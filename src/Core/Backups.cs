/*
 * Writes dated backup files of the widget layout and each widget's extra data into a folder, reads
 * them back, and stages a backup's data for restoring. Write gathers the data files of non-private
 * widgets from store.DataFolder and serializes a Backup with its BackupInfo header through
 * ConfigStore.Json. It writes through a temp file and a move, then calls Prune, which uses List to
 * keep only this computer's newest Keep files. List reads just each file's header, while Load
 * reads a whole backup for StageData to write out. IsDataFileName filters data file names both
 * when backing up and when staging. The file also holds the layout's widget entry, WidgetModel,
 * with its WidgetStyle and the WidgetPlace taken from it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NestDock.Core;

/// <summary>
/// What's needed to set a new computer up: which widgets sat where, and the data files they
/// keep besides their settings. Widgets of a private kind (the clipboard) take no data along.
/// </summary>
/// <remarks>
/// What a backup contains: the layout plus the few pieces of data a widget keeps besides its own
/// settings. The widget settings themselves travel inside the layout file.
/// </remarks>
public static class Backups
{
    /// <summary>
    /// List and Prune find backups by this suffix alone, so any file ending in it is read as a
    /// backup.
    /// </summary>
    public const string Extension = ".nestdock-backup.json";
    /// <summary>Kept next to a person's other Drive work, because a backup is a document of theirs.</summary>
    public const string FolderName = "NestDock Backups";
    /// <summary>How many of each computer's backups stay once a new one is written.</summary>
    public const int Keep = 10;
    /// <summary>Where Google Drive is on this computer: a drive with "My Drive" at its root, or
    /// else a "Google Drive" folder in the user's profile; null if neither is there.</summary>
    public static string? FindGoogleDrive()
    {
        // Drive for desktop mounts a drive letter with "My Drive" at its root; the profile
        // folder is the fallback.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // Drives of these types are never probed, so a "My Drive" on a network drive isn't
            // found this way.
            if (drive.DriveType is DriveType.NoRootDirectory or DriveType.Network or DriveType.CDRom)
            {
                continue;
            }
            try
            {
                // drive.Name ends in a separator, so G:\ gives G:\My Drive. The first matching
                // drive in GetDrives order wins.
                string path = Path.Combine(drive.Name, "My Drive");
                if (Directory.Exists(path))
                {
                    return path;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // an empty drive, or one that's still spinning up - not one to stop the search
            }
        }
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive");
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>The backup folder inside Google Drive, or null when there's no Google Drive.</summary>
    public static string? GoogleDriveFolder()
    {
        string? drive = FindGoogleDrive();
        // The folder is only named here, not created. Write creates it when it first writes.
        return drive is null ? null : Path.Combine(drive, FolderName);
    }

    /// <summary>
    /// Widget kinds whose data never leaves the machine. The widget itself stays in the layout,
    /// but its data files are not put into a backup.
    /// </summary>
    public static readonly HashSet<string> PrivateKinds = new(StringComparer.OrdinalIgnoreCase) { "clipboard" };

    /// <summary>The "&lt;widget id&gt;.&lt;thing&gt;.json" files a widget keeps outside its own
    /// settings, which travel in the layout. Both parts are ASCII letters or digits.</summary>
    public static bool IsDataFileName(string name)
    {
        // Splits on every dot, so a name needs exactly two. "abc123.notes.json" passes.
        // "abc123.json", "a.b.c.json", names with dashes or separators, and ".JSON" all fail,
        // because the comparison is case-sensitive.
        string[] parts = name.Split('.');
        return parts.Length == 3 && parts[2] == "json" && parts[0].Length > 0 && parts[1].Length > 0 && parts[0].All(char.IsAsciiLetterOrDigit) && parts[1].All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>The backup's name in the folder, with the instant to the second: two backups
    /// from the same computer cannot share a name, so one never replaces another.</summary>
    public static string FileName(string computer, DateTime created) =>
        $"NestDock {string.Concat(computer.Split(Path.GetInvalidFileNameChars()))} {created:yyyy-MM-dd HHmmss}{Extension}";

    /// <summary>
    /// Write a backup into a folder, and take the oldest of this computer's own out afterwards.
    /// Another's backups in a shared folder are never touched - the man at the other desk might
    /// still want them.
    /// </summary>
    public static BackupInfo Write(string folder, AppConfig config, ConfigStore store, string appVersion)
    {
        Directory.CreateDirectory(folder);
        // WidgetCount includes widgets of private kinds, since they stay in the layout. Only their
        // data is left out.
        BackupInfo info = new()
        {
            // The real instant, to the second (how FileName is built too).
            Created = DateTime.Now,
            Computer = Environment.MachineName,
            AppVersion = appVersion,
            WidgetCount = config.Widgets.Count,
        };
        // Only widgets that aren't of a private kind take their data with them.
        HashSet<string> kept = config.Widgets.Where(w => !PrivateKinds.Contains(w.Kind)).Select(w => w.Id).ToHashSet();
        Dictionary<string, string> data = new();
        // Only the top level of DataFolder is listed. A file is taken when its name passes
        // IsDataFileName and its first part is the Id of a kept widget, so files of removed
        // widgets stay out of the backup.
        foreach (string path in Directory.EnumerateFiles(store.DataFolder, "*.json"))
        {
            string name = Path.GetFileName(path);
            if (IsDataFileName(name) && kept.Contains(name.Split('.')[0]))
            {
                try
                {
                    // The content goes in as raw text keyed by file name, unparsed.
                    data[name] = File.ReadAllText(path);
                }
                catch (IOException)
                {
                    // one file gone between the listing and the read doesn't cost the rest
                }
            }
        }

        // FilePath is set before serializing, but [JsonIgnore] keeps it out of the file body.
        info.FilePath = Path.Combine(folder, FileName(info.Computer, info.Created));
        string body = JsonSerializer.Serialize(new Backup { Info = info, Config = config, Data = data }, ConfigStore.Json);
        // A temp file and a move, because Google Drive picks up files as they're half written.
        string temp = info.FilePath + ".tmp";
        File.WriteAllText(temp, body);
        // Overwrite is on, so a leftover file of the same name doesn't make the move fail.
        File.Move(temp, info.FilePath, true);
        // Prune runs after the new file exists, so the new backup counts among the Keep newest.
        // With eleven of this computer's backups present, one is deleted.
        Prune(folder, info.Computer);
        return info;
    }

    /// <summary>The backups in a folder, newest first, each as its header only.</summary>
    public static List<BackupInfo> List(string folder)
    {
        List<BackupInfo> all = new();
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(folder))
        {
            return all;
        }

        foreach (string path in Directory.EnumerateFiles(folder, "*" + Extension))
        {
            BackupInfo? info = ReadInfo(path);
            if (info is not null)
            {
                all.Add(info);
            }
        }
        // Ordered by the Created value stored in each header, not by file times, so a copied or
        // synced file keeps its place.
        return all.OrderByDescending(b => b.Created).ToList();
    }

    /// <summary>
    /// Just the header: the file's "Info" property, or null when the file can't be read or
    /// has none.
    /// </summary>
    private static BackupInfo? ReadInfo(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            using JsonDocument doc = JsonDocument.Parse(stream);
            // Walks the parsed JsonDocument for Info alone, so Config and Data are never bound
            // into objects just to list backups.
            if (!doc.RootElement.TryGetProperty("Info", out JsonElement info))
            {
                return null;
            }
            BackupInfo? backup = info.Deserialize<BackupInfo>(ConfigStore.Json);
            if (backup is null)
            {
                return null;
            }
            // The path overrides any header value, since FilePath is never stored.
            backup.FilePath = path;
            return backup;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Write a backup's widget data somewhere to be picked up as-is, ready to be moved aside in
    /// one step. Names that aren't a widget's own are skipped: a backup is a file handed around,
    /// and it isn't trusted to say where the rest of its contents go.
    /// </summary>
    public static string StageData(Backup backup, ConfigStore store)
    {
        // The staging folder always has the same name, so any earlier staging is deleted first and
        // each call starts empty.
        string staging = Path.Combine(store.Folder, "widgets.restore");
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        Directory.CreateDirectory(staging);
        try
        {
            foreach ((string name, string text) in backup.Data)
            {
                // Passing names hold only letters, digits and two dots, so each file lands
                // directly inside the staging folder and can't name any other folder.
                if (IsDataFileName(name))
                {
                    File.WriteAllText(Path.Combine(staging, name), text);
                }
            }
        }
        catch
        {
            // On a failure the partly written staging folder is removed before rethrowing. A
            // failure of that delete is swallowed, so the original exception is the one thrown.
            try
            {
                Directory.Delete(staging, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // the staging folder's already gone, or nothing live to disturb
            }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
        return staging;
    }

    public static Backup? Load(string path)
    {
        try
        {
            Backup? backup = JsonSerializer.Deserialize<Backup>(File.ReadAllText(path), ConfigStore.Json);
            // A backup without Config returns null, so callers can rely on Config being set. A
            // missing Info or Data is replaced with an empty one below.
            if (backup?.Config is null)
            {
                return null;
            }
            backup.Info ??= new BackupInfo();
            backup.Info.FilePath = path;
            backup.Data ??= new();
            return backup;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>This computer's backups past the keep count, oldest first off.</summary>
    private static void Prune(string folder, string computer)
    {
        // Matches the computer name case-insensitively. List is newest first, so Skip(Keep) passes
        // over the newest ten and yields the rest for deletion.
        foreach (BackupInfo old in List(folder).Where(b => string.Equals(b.Computer, computer, StringComparison.OrdinalIgnoreCase)).Skip(Keep))
        {
            try
            {
                File.Delete(old.FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Drive keeps a file while it syncs - tidied next time round
            }
        }
    }
}

/// <summary>
/// The whole backup file: Info is the header List reads on its own, Config is the layout, and Data
/// holds the widget files. Config is nullable so Load can reject a file that lacks it.
/// </summary>
public sealed class Backup
{
    public BackupInfo Info { get; set; } = new();
    public AppConfig? Config { get; set; }
    /// <summary>The "&lt;widget id&gt;.&lt;thing&gt;.json" files each such widget keeps, keyed by file name.</summary>
    public Dictionary<string, string> Data { get; set; } = new();
}

/// <summary>A backup's header: when and where it was written, by which version, and how many
/// widgets it holds.</summary>
public sealed class BackupInfo
{
    /// <summary>
    /// Taken from DateTime.Now, this computer's local time, and used both for ordering and in the
    /// file name.
    /// </summary>
    public DateTime Created { get; set; }
    public string Computer { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public int WidgetCount { get; set; }
    /// <summary>Where the backup was read from. Filled in on reading, never written down.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = "";
}

/// <summary>Where a widget sits: its monitor and its bounds, taken from and put back into its model.</summary>
public readonly record struct WidgetPlace(string Monitor, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Of and ApplyTo copy the same five fields, so applying Of(a) to b gives b a's monitor and
    /// bounds exactly.
    /// </summary>
    public static WidgetPlace Of(WidgetModel model) => new(model.Monitor, model.X, model.Y, model.Width, model.Height);

    public void ApplyTo(WidgetModel model)
    {
        model.Monitor = Monitor;
        model.X = X;
        model.Y = Y;
        model.Width = Width;
        model.Height = Height;
    }
}

public sealed class WidgetModel
{
    /// <summary>
    /// Ten hex characters from a new Guid, always letters and digits, so data file names built from
    /// an Id pass IsDataFileName.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Kind { get; set; } = "";
    /// <summary>Which monitor the widget goes on, by its <see cref="MonitorInfo.Key"/>. Empty means
    /// "wherever the primary one is".</summary>
    public string Monitor { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// These settings travel inside the layout, which is why Write adds only the separate data
    /// files.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new();
    /// <summary>How this one widget differs from the rest, or nothing at all.</summary>
    public WidgetStyle Style { get; set; } = new();
}

/// <summary>
/// How one widget differs from the rest of them. Every field is a way of not having one: null
/// means "the shared setting" - which keeps an existing config reading unchanged (a widget
/// written before this existed has no Style at all).
/// </summary>
public sealed class WidgetStyle
{
    public WidgetTheme? Theme { get; set; }
    /// <summary>A hex colour (#RRGGBB), or null for the shared accent.</summary>
    public string? Accent { get; set; }
    public double? CardOpacity { get; set; }
    public double? Corner { get; set; }
    public double? TextScale { get; set; }

    /// <summary>
    /// True only when every field is null, meaning the widget follows the shared AppSettings
    /// values.
    /// </summary>
    public bool IsEmpty => Theme is null && Accent is null && CardOpacity is null && Corner is null && TextScale is null;
}
