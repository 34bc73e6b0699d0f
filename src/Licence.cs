/*
 * Keeps this copy's licence: the 3-day trial, the key entered for this PC and the list of keys the
 * vendor has withdrawn. Init reads licence.json from the data folder; on the first run it starts
 * the trial there (a run with persist off reads but writes nothing). Current works the state out
 * afresh on every read, so the minute timer in NestDockApp sees the trial run out without being
 * told. A key is "ND1-" + the base64url JSON of a KeyRecord + "." + its base64url ECDSA P-256
 * signature, checked against the public key below; Check parses and verifies one for a PC code,
 * Activate stores one that passes. PcCode hashes the Windows machine id, so a key works on one PC
 * only. RefreshRevocationsAsync fetches the withdrawn ids, and CurrentGuard hands the same stored
 * facts to WidgetWindow's second check.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using NestDock.Services;

namespace NestDock;

/// <summary>
/// The paid edition's licence: a 3-day trial, then a locked layout until a key made for this PC
/// is entered. The widgets keep running either way; only layout changes stop.
/// </summary>
internal static class Licence
{
    /// <summary>Where this copy stands.</summary>
    public enum State { Trial, Expired, Licensed }

    /// <summary>What a verified key says: its id (for withdrawing it), the buyer and the PC code.</summary>
    public sealed record KeyRecord(string Id, string Name, string Pc);

    /// <summary>The outcome of checking a key: the record when it verifies for the PC, else a
    /// plain-words problem.</summary>
    public sealed record KeyCheck(KeyRecord? Record, string Problem);

    /// <summary>The stored facts WidgetWindow checks edits against: the trial's end in UTC, the key
    /// in use ("" when none) and the withdrawn key ids.</summary>
    public sealed record Guard(DateTime Until, string Key, IReadOnlySet<string> Revoked);

    /// <summary>What licence.json holds.</summary>
    private sealed class Stored
    {
        public DateTime TrialStart { get; set; }
        public string? Key { get; set; }
        public List<string> Revoked { get; set; } = [];
    }

    /// <summary>How long a new copy may be used with no key.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(3);

    /// <summary>Every key starts with this, which tells a key from anything else pasted.</summary>
    private const string KeyPrefix = "ND1-";

    /// <summary>
    /// The vendor's public key (P-256, SubjectPublicKeyInfo). Keys are signed with its private
    /// half, which is kept by the vendor alone and never in this repository.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzoIoD3smtZywGs1Prt9UCwJVJY6E2CJVtTowXxPdqZiaJDSb6UHDQK+C/vOv0QdoGId+CPY58MON3Jb/wi+GNg==";

    /// <summary>The withdrawn key ids, one per line.</summary>
    private const string RevocationsUrl = "https://nestdock.example/licence/revoked.txt";

    /// <summary>The payment page; an empty address leaves the Buy card out.</summary>
    private const string PayPage = "https://pages.razorpay.com/pl_PAYMENT_PAGE_ID/view";
    // The contacts SettingsWindow shows: WhatsApp 90000 00000 (India, +91) and the support address.
    private const string WhatsAppNumber = "919000000000";
    private const string SupportEmail = "support@nestdock.example";

    private static string? _file;
    private static Stored _stored = new() { TrialStart = DateTime.UtcNow };
    private static string? _pcCode;

    /// <summary>This is the paid edition in every build: the trial and the lock always apply.</summary>
    public static bool Paid => true;

    /// <summary>
    /// Reads the stored licence from the data folder. With no readable file the trial counts from
    /// when the data folder was made, so neither deleting the file nor a run that persists nothing
    /// starts the trial afresh in the same folder; nor does a start written into the future. With
    /// persist off nothing is written.
    /// </summary>
    public static void Init(string dataFolder, bool persist)
    {
        var path = Path.Combine(dataFolder, "licence.json");
        _file = persist ? path : null;
        Stored? stored = null;
        try
        {
            if (File.Exists(path))
                stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write("licence read", ex);
        }
        var now = DateTime.UtcNow;
        // A start later than now is not believed: the trial counts as when none is stored.
        if (stored is null || stored.TrialStart == default || stored.TrialStart > now)
        {
            var made = Directory.Exists(dataFolder) ? Directory.GetCreationTimeUtc(dataFolder) : now;
            _stored = new() { TrialStart = made < now ? made : now, Key = stored?.Key, Revoked = stored?.Revoked ?? [] };
            Save();
        }
        else
            _stored = stored;
    }

    /// <summary>Worked out on every read: Licensed with a valid, unwithdrawn key for this PC, else
    /// Trial until the trial's end, then Expired.</summary>
    public static State Current
    {
        get
        {
            if (ValidRecord() is { } record && !_stored.Revoked.Contains(record.Id))
                return State.Licensed;
            return DateTime.UtcNow < TrialEnd ? State.Trial : State.Expired;
        }
    }

    /// <summary>The layout can't change: the trial has ended, or the key was withdrawn.</summary>
    public static bool Locked => Current == State.Expired;

    /// <summary>The key in use is valid for this PC but the vendor has withdrawn it.</summary>
    public static bool Revoked => ValidRecord() is { } record && _stored.Revoked.Contains(record.Id);

    /// <summary>Whole days left in the trial, counted up: 3 on the first day, 0 once it has ended.</summary>
    public static int DaysLeft
        => Math.Clamp((int)Math.Ceiling((TrialEnd - DateTime.UtcNow).TotalDays), 0, (int)TrialLength.TotalDays);

    /// <summary>The buyer's name from the key, when Licensed; otherwise empty.</summary>
    public static string LicensedTo => Current == State.Licensed ? ValidRecord()!.Name : "";

    /// <summary>The key the update server is shown, only while Licensed.</summary>
    public static string? UpdateKey => Current == State.Licensed ? _stored.Key : null;

    /// <summary>This PC's code, which a key is made for.</summary>
    public static string PcCode => _pcCode ??= MachineCode(ReadMachineId());

    /// <summary>Whether there is a payment page to open.</summary>
    public static bool HasPayPage => PayPage.Length > 0;

    /// <summary>The payment page with this PC's code filled in.</summary>
    public static string BuyLink() => PayPage + "?pc_code=" + Uri.EscapeDataString(PcCode);

    /// <summary>A WhatsApp message or an email to the vendor, with this PC's code already written.</summary>
    public static string ContactLink(bool whatsApp)
    {
        var text = Uri.EscapeDataString("Hi! I'd like a NestDock licence key. This PC's code is " + PcCode + ".");
        return whatsApp
            ? $"https://wa.me/{WhatsAppNumber}?text={text}"
            : $"mailto:{SupportEmail}?subject={Uri.EscapeDataString("NestDock licence")}&body={text}";
    }

    /// <summary>The facts edits are checked against.</summary>
    public static Guard CurrentGuard() => new(TrialEnd, _stored.Key ?? "", _stored.Revoked.ToHashSet());

    /// <summary>
    /// Checks a key for a PC code: its form, then the PC it was made for, then the vendor's
    /// signature. The PC is looked at before the signature so a key pasted on the wrong PC says so.
    /// </summary>
    public static KeyCheck Check(string key, string pc)
    {
        key = string.Concat((key ?? "").Where(c => !char.IsWhiteSpace(c)));
        if (key.Length == 0)
            return new(null, "Paste your licence key first.");
        var parts = key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase) ? key[KeyPrefix.Length..].Split('.') : [];
        KeyRecord? record = null;
        byte[] payload = [], signature = [];
        try
        {
            if (parts.Length == 2)
            {
                payload = Base64Url(parts[0]);
                signature = Base64Url(parts[1]);
                record = JsonSerializer.Deserialize<KeyRecord>(payload);
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { record = null; }
        if (record is not { Id.Length: > 0, Name.Length: > 0, Pc.Length: > 0 })
            return new(null, "That isn't a NestDock licence key. A key starts with ND1; paste all of it.");
        if (!string.Equals(record.Pc, pc, StringComparison.OrdinalIgnoreCase))
            return new(null, "This key was made for another PC. Send us this PC's code and we'll make one for it.");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            return new(null, "This key isn't valid. Check that you pasted the whole key, or message us.");
        return new(record, "");
    }

    /// <summary>
    /// Takes a key in: a name back when it verifies for this PC and hasn't been withdrawn (the key
    /// is then stored and the state is Licensed), else null and the problem in plain words.
    /// </summary>
    public static (string Name, string Problem) Activate(string key)
    {
        var check = Check(key, PcCode);
        if (check.Record is null)
            return (null!, check.Problem);
        if (_stored.Revoked.Contains(check.Record.Id))
            return (null!, "This key has been withdrawn. Message us to sort it out.");
        _stored.Key = string.Concat(key.Where(c => !char.IsWhiteSpace(c)));
        Save();
        return (check.Record.Name, "");
    }

    /// <summary>
    /// Fetches the withdrawn key ids and stores them. True when this PC's state changed; with no
    /// key in use, or when the fetch fails, nothing changes and the result is false.
    /// </summary>
    public static async Task<bool> RefreshRevocationsAsync()
    {
        if (_stored.Key is null)
            return false;
        string text;
        try { text = await SharedHttp.Client.GetStringAsync(RevocationsUrl); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write("revocations", ex);
            return false;
        }
        var (state, revoked) = (Current, Revoked);
        _stored.Revoked = [.. text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))];
        Save();
        return state != Current || revoked != Revoked;
    }

    /// <summary>A short code for a machine id: the first 12 hex digits of its SHA-256, in threes of four.</summary>
    public static string MachineCode(string id)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("NestDock/" + id.Trim().ToLowerInvariant())));
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}";
    }

    /// <summary>
    /// Windows' MachineGuid, read from the 64-bit registry view (a 32-bit view has none). Where it
    /// can't be read, the computer's name stands in.
    /// </summary>
    public static string ReadMachineId()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string { Length: > 0 } id)
                return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException
            or PlatformNotSupportedException)
        {
            Log.Write("machine id", ex);
        }
        return Environment.MachineName;
    }

    private static DateTime TrialEnd => _stored.TrialStart + TrialLength;

    /// <summary>The stored key's record when it verifies for this PC.</summary>
    private static KeyRecord? ValidRecord()
        => _stored.Key is { } key ? Check(key, PcCode).Record : null;

    private static byte[] Base64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Writes licence.json, unless this run persists nothing.</summary>
    private static void Save()
    {
        if (_file is null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("licence save", ex);
        }
    }
}
