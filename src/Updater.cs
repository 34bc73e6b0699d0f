/*
 * Checks for a newer NestDock and downloads it. The manifest at ManifestUrl is a JSON envelope:
 * "payload", the base64 of a JSON Manifest (version, notes, installer address, its SHA-256), and
 * "signature", the base64 ECDSA P-256 signature of those bytes by the vendor's update key.
 * CheckAsync verifies the signature before it reads anything in the payload and returns an
 * UpdateInfo only for a version newer than the running one; DownloadAsync fetches the installer
 * it names and keeps it only when its hash matches. Both send the licence key, since updates are
 * for licensed copies (CanCheck).
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NestDock;

/// <summary>A newer version on offer: its number, what changed, and where its installer is.</summary>
internal sealed record UpdateInfo(Version Version, string Notes, string Url, string Sha256);

/// <summary>
/// The update check and download. Only a licensed copy checks, and only a manifest signed by the
/// vendor is believed.
/// </summary>
internal static class Updater
{
    /// <summary>The signed envelope the manifest address serves.</summary>
    private sealed record Envelope(string? Payload, string? Signature);

    /// <summary>What a verified payload says.</summary>
    private sealed record Manifest(string Version, string? Notes, string Url, string Sha256);

    /// <summary>
    /// The vendor's update key (P-256, SubjectPublicKeyInfo). Manifests are signed with its private
    /// half, which is kept by the vendor alone and never in this repository.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAgKH7c3/Z9g/sRjvDQzze5tGB9y4tANbg2yUlgiFpmNi1/jVAIgc8+9xxyfGM7dtkcoSC9EuwnHqRmMvyA1f9Q==";

    private const string VendorManifestUrl = "https://nestdock.example/update/manifest.json";

    /// <summary>The header the licence key travels in.</summary>
    private const string KeyHeader = "X-NestDock-Key";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Updates need a licence key in use.</summary>
    public static bool CanCheck => Licence.UpdateKey is not null;

    /// <summary>The vendor's manifest, or NESTDOCK_UPDATE_URL when that holds text.</summary>
    public static string ManifestUrl
        => Environment.GetEnvironmentVariable("NESTDOCK_UPDATE_URL") is { Length: > 0 } url ? url : VendorManifestUrl;

    /// <summary>
    /// Downloads and verifies the manifest. Returns the update when it is newer than current, else
    /// null. A manifest that doesn't verify throws InvalidDataException; network and parse failures
    /// throw as HttpClient and the JSON reader do.
    /// </summary>
    /// <param name="publicKey">The key the manifest must be signed with; null means the vendor's.</param>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, string manifestUrl, Version current,
        CancellationToken cancel, string? publicKey = null, string? key = null)
    {
        using var request = Request(manifestUrl, key);
        using var response = await http.SendAsync(request, cancel);
        response.EnsureSuccessStatusCode();
        var envelope = JsonSerializer.Deserialize<Envelope>(await response.Content.ReadAsStringAsync(cancel), Json);
        if (envelope is not { Payload: { } payloadText, Signature: { } signatureText })
            throw new InvalidDataException("The update manifest isn't signed.");
        var payload = Convert.FromBase64String(payloadText);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? PublicKey), out _);
        if (!ecdsa.VerifyData(payload, Convert.FromBase64String(signatureText), HashAlgorithmName.SHA256))
            throw new InvalidDataException("The update manifest's signature doesn't verify.");

        var manifest = JsonSerializer.Deserialize<Manifest>(payload, Json)
            ?? throw new InvalidDataException("The update manifest is empty.");
        var v = Version.Parse(manifest.Version);
        // Three parts always, since the notifications show Version.ToString(3).
        var version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        if (version <= current)
            return null;
        // A relative installer address is relative to the manifest.
        return new(version, manifest.Notes ?? "", new Uri(new Uri(manifestUrl), manifest.Url).AbsoluteUri, manifest.Sha256);
    }

    /// <summary>
    /// Downloads the installer into folder and returns its path. A file whose SHA-256 differs from
    /// the manifest's is deleted and InvalidDataException thrown.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo info, string folder, string? key = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"NestDock-{info.Version.ToString(3)}.exe");
        // Written under another name first, so a broken download never sits where the installer goes.
        var part = path + ".part";
        using (var request = Request(info.Url, key))
        // The body is read within the call, so the client's Timeout ends a transfer that stalls.
        using (var response = await http.SendAsync(request))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(part);
            await response.Content.CopyToAsync(file);
        }
        byte[] hash;
        await using (var file = File.OpenRead(part))
            hash = await SHA256.HashDataAsync(file);
        if (!Convert.ToHexString(hash).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException("The downloaded installer doesn't match the update information.");
        }
        File.Move(part, path, overwrite: true);
        return path;
    }

    private static HttpRequestMessage Request(string url, string? key)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (key is not null)
            request.Headers.TryAddWithoutValidation(KeyHeader, key);
        return request;
    }
}
