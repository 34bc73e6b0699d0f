/*
 * Finds the game store's install folder, collects every library folder it lists, and reads each
 * installed app's manifest into a game record with an image or executable path. Everything else
 * goes through one small text parser for the store's nested key/value file format. FindRoot
 * supplies the root, LibraryFolders expands it, and ReadManifest filters and builds each entry.
 * The weather records at the end are plain data holders.
 */
using System.IO;
using Microsoft.Win32;

namespace NestDock.Services;

/// <summary>
/// Stateless helpers; no results are cached, so every ReadGames call reads the disk again.
/// </summary>
public static class SteamLibrary
{
    const string DefaultRoot = @"C:\Program Files (x86)\Steam";

    /// <summary>
    /// The registry path is tried before the fixed default folder. The first candidate that has a
    /// steamapps folder or its library file wins, and null means neither qualified.
    /// </summary>
    public static string? FindRoot()
    {
        var candidates = new List<string>();
        try {
            // The registry may store forward slashes, which are turned into backslashes before the
            // path is used.
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string path && path.Length > 0)
                candidates.Add(path.Replace('/', '\\'));
        } catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException or ArgumentException) { }
        candidates.Add(DefaultRoot);
        foreach (var candidate in candidates)
            try {
                if (File.Exists(Path.Combine(candidate, "steamapps", "libraryfolders.vdf")) || Directory.Exists(Path.Combine(candidate, "steamapps")))
                    return candidate;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>
    /// With no root given or found, an empty list is returned rather than null.
    /// </summary>
    public static IReadOnlyList<SteamGame> ReadGames(string? root = null)
    {
        root ??= FindRoot();
        if (root == null) return Array.Empty<SteamGame>();

        // Keyed by app id, so an app found in two libraries keeps whichever manifest was read
        // last.
        var games = new Dictionary<string, SteamGame>();
        foreach (var library in LibraryFolders(root)) {
            var steamapps = Path.Combine(library, "steamapps");
            IEnumerable<string> manifests;
            try {
                manifests = Directory.Exists(steamapps) ? Directory.GetFiles(steamapps, "appmanifest_*.acf") : Array.Empty<string>();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var file in manifests)
                try {
                    // A manifest that fails to read or parse is skipped alone, and the remaining
                    // manifests are still read.
                    var game = ReadManifest(root, library, file);
                    if (game != null) games[game.AppId] = game;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { }
        }
        return games.Values.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The root always comes first. The other paths come from the first nested block of the library
    /// file, whose entries may be blocks holding a "path" key or bare strings.
    /// </summary>
    static List<string> LibraryFolders(string root)
    {
        var roots = new List<string> { root };
        try {
            var file = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (File.Exists(file) && ParseVdf(File.ReadAllText(file)).Values.OfType<Dictionary<string, object>>().FirstOrDefault() is { } folders)
                foreach (var value in folders.Values) {
                    string? path = value is Dictionary<string, object> entry && entry.TryGetValue("path", out var p) ? p as string : value as string;
                    // Only absolute paths are kept, so relative or blank values are dropped.
                    if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path)) roots.Add(path);
                }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Trailing separators are trimmed before the case-insensitive de-duplication, so
        // "D:\Games\" and "d:\games" collapse into the first one seen.
        return roots.Select(f => f.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static SteamGame? ReadManifest(string root, string library, string file)
    {
        var text = File.ReadAllText(file);
        // The file must have an AppState block; otherwise it is not treated as a game.
        if (!ParseVdf(text).TryGetValue("AppState", out var value) || value as Dictionary<string, object> is not { } app) return null;
        string Text(string key) => app.TryGetValue(key, out var v) && v is string s ? s : "";
        var id = Text("appid");
        var name = Text("name");
        // App ids must be all ASCII digits; for example "440" passes and "440a" is dropped.
        if (id.Length == 0 || name.Length == 0 || !id.All(char.IsAsciiDigit)) return null;
        // A missing or non-numeric flag value keeps the app. A parsed value is kept only when bit
        // 4 is set: 6 passes, 2 is skipped.
        if (int.TryParse(Text("StateFlags"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var flags) && (flags & 4) == 0)
            return null;
        if (IsTool(id, name)) return null;
        // The exe search is only the fallback when no cached image exists. An empty installdir
        // makes it search the common folder itself.
        var icon = FindIcon(root, id) ?? FindExe(Path.Combine(library, "steamapps", "common", Text("installdir")));
        return new(id, name, icon);
    }

    static bool IsTool(string id, string name) =>
        id == "228980" ||
        name.StartsWith("Steamworks", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Redistributable", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("Dedicated Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Search order: a flat "&lt;id&gt;_icon.jpg", then the id folder (a 40-character base name,
    /// then named images searched recursively, then any top-level jpg), and last the flat library
    /// and header images.
    /// </summary>
    static string? FindIcon(string root, string id)
    {
        try {
            var cache = Path.Combine(root, "appcache", "librarycache");
            var single = Path.Combine(cache, id + "_icon.jpg");
            if (File.Exists(single)) return single;
            var folder = Path.Combine(cache, id);
            if (Directory.Exists(folder)) {
                var images = Directory.GetFiles(folder, "*.jpg");
                var hash = images.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Length == 40);
                if (hash != null) return hash;
                foreach (var name in new[] { "library_capsule.jpg", "library_600x900.jpg", "header.jpg", "capsule_231x87.jpg" })
                    if (Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault() is { } found) return found;
                if (images.Length > 0) return images[0];
            }
            foreach (var name in new[] { "_library_600x900.jpg", "_header.jpg" })
                if (File.Exists(Path.Combine(cache, id + name))) return Path.Combine(cache, id + name);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Looks only at the folder's top level, after dropping files whose names contain any of the
    /// skip words.
    /// </summary>
    static string? FindExe(string folder)
    {
        try {
            if (!Directory.Exists(folder)) return null;
            string[] skip = { "unins", "crash", "redist", "setup", "vc_", "dxsetup", "dotnet", "vcredist", "installer", "launcherhelper", "benchmark" };
            var exes = Directory.GetFiles(folder, "*.exe").Where(f => !skip.Any(s => Path.GetFileName(f).Contains(s, StringComparison.OrdinalIgnoreCase))).ToList();
            var leaf = Path.GetFileName(folder.TrimEnd('\\'));
            // An exe named like the folder wins; for example "Foo\Foo.exe" beats a larger
            // "Foo\Launcher.exe". Otherwise the largest file is chosen.
            return exes.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(leaf, StringComparison.OrdinalIgnoreCase))
                ?? exes.OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Keys are case-insensitive. Values are either strings or nested dictionaries of the same
    /// shape.
    /// </summary>
    public static Dictionary<string, object> ParseVdf(string text)
    {
        int i = 0;
        return ParseBlock(text, ref i, 0);
    }

    enum Token { End, Text, Open, Close }

    /// <summary>
    /// Nesting deeper than 24 levels yields an empty block. The loop ends at a closing brace or end
    /// of text, or when a key has no value after it.
    /// </summary>
    static Dictionary<string, object> ParseBlock(string s, ref int i, int depth)
    {
        var block = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (depth > 24) return block;
        while (true) {
            var token = Next(s, ref i, out var key);
            if (token == Token.End || token == Token.Close) return block;
            // A brace where a key is expected is passed over without adding an entry.
            if (token != Token.Open) {
                token = Next(s, ref i, out var value);
                if (token == Token.Open) block[key] = ParseBlock(s, ref i, depth + 1);
                else if (token == Token.Text) block[key] = value;
                else break;
            }
        }
        return block;
    }

    /// <summary>
    /// Whitespace, a byte-order mark and "//" comments up to the end of the line are skipped before
    /// each token.
    /// </summary>
    static Token Next(string s, ref int i, out string text)
    {
        text = "";
        while (i < s.Length) {
            var c = s[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; continue; }
            break;
        }
        if (i >= s.Length) return Token.End;
        var ch = s[i];
        if (ch == '{') { i++; return Token.Open; }
        if (ch == '}') { i++; return Token.Close; }
        var sb = new System.Text.StringBuilder();
        // Inside quotes, a backslash followed by a quote, another backslash, n or t becomes that
        // character, a newline or a tab. Any other backslash is kept as written, and the closing
        // quote is consumed.
        if (ch == '"') { i++; while (i < s.Length && s[i] != '"') { var esc = s[i] == '\\' && i + 1 < s.Length && s[i + 1] is '"' or '\\' or 'n' or 't'; if (esc) i++; sb.Append(esc ? s[i] switch { 'n' => '\n', 't' => '\t', var x => x } : s[i]); i++; } i++; }
        else while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}' && s[i] != '"') sb.Append(s[i++]);
        text = sb.ToString();
        return Token.Text;
    }
}

/// <summary>
/// Immutable records that hold only the weather values named in them and have no behaviour of their
/// own. On a daily entry the sunrise and sunset may be absent.
/// </summary>
public sealed record WeatherNow(double Temp, double Feels, int Humidity, int Code, double Wind, bool IsDay);
public sealed record WeatherHour(DateTime Time, double Temp, int Code, int Rain, bool IsDay);
public sealed record WeatherDay(DateTime Date, int Code, double Max, double Min, int Rain, DateTime? Sunrise, DateTime? Sunset);
