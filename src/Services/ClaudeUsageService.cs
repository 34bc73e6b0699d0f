/*
 * Totals assistant token use from local JSONL logs without re-reading whole files each minute. The
 * poll calls FetchAsync, which runs Scan on a worker thread. Under one lock, Scan walks the folder
 * and hands each recent file to ReadNew. ReadNew resumes from that file's stored byte offset and
 * passes each complete line to Parse. Parse keeps only usage records and adds each one to the
 * cached entries list once, keyed by message and request id. Scan then prunes old files and
 * entries and sums the remainder into day, model and rolling-window totals. The offsets, entries
 * and seen keys persist between calls and change together.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace NestDock.Services;

/// <summary>Claude Code usage, summed from the local logs it writes anyway.
/// Nothing is fetched: <c>~/.claude/projects/*.jsonl</c> holds one line per
/// assistant response with the model and the token counts, so the numbers are
/// exactly what the agents spent. No account token, no endpoint.
///
/// Output tokens and new-input tokens are what count against the subscription;
/// cache reads ride along in the same window and are shown separately rather
/// than folded in, because they are not comparable amounts.</summary>
public sealed class ClaudeUsageService : PolledService<ClaudeUsage>
{
    /// <summary>
    /// One instance for the whole app, so the cached offsets and entries are built up once rather
    /// than per caller.
    /// </summary>
    public static ClaudeUsageService Shared { get; } = new();

    /// <summary>The subscription window is five hours and it rolls. A response
    /// belongs to the window its first message opened; once five hours have
    /// passed, anything later starts a new one.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(5);

    /// <summary>How often the folder is walked. The window turns over slowly
    /// and a line caught mid-write is read on the next pass, so this only needs
    /// to be frequent enough that the label is never stale.</summary>
    protected override TimeSpan Interval => TimeSpan.FromSeconds(60);

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");

    /// <summary>
    /// Uses the real clock; Scan also takes an explicit root and time.
    /// </summary>
    protected override Task<ClaudeUsage?> FetchAsync(CancellationToken cancel) =>
        Task.Run<ClaudeUsage?>(() => Scan(Root, DateTime.Now, cancel), cancel);

    public ClaudeUsageService() { }

    /// <summary>Cached per-file read offsets and the parsed entries still inside
    /// the window. Keyed by full path; a file that shrank is read from scratch.</summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every entry's key is also in _seen, and the two are pruned together, so a response dropped
    /// here can be counted again only if its line is read again.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private readonly HashSet<string> _seen = [];
    private readonly object _scanGate = new();

    /// <summary>Scans run one at a time, so callers sharing an instance never
    /// read the cached offsets and entries while another scan changes them.</summary>
    public ClaudeUsage Scan(string root, DateTime now, CancellationToken cancel = default)
    {
        lock (_scanGate) return ScanLocked(root, now, cancel);
    }

    private ClaudeUsage ScanLocked(string root, DateTime now, CancellationToken cancel)
    {
        // With no folder, every total stays at its default and no cache is touched.
        if (!Directory.Exists(root)) return new ClaudeUsage { FolderFound = false };

        // The sum has to start at midnight, not at window-start. Anchoring it to
        // the window only is the obvious-looking shortcut, and it is wrong: when
        // the anchor moves forward the first file crossing the new boundary has
        // its entire history re-read from zero, and every response in it from
        // before the boundary is counted a second time.
        var todayStart = now.Date;
        // The cutoff is the earlier of midnight and ten hours ago. At 03:00 that is 17:00 the
        // previous day; at 15:00 it is midnight. This keeps both the whole day and two windows'
        // worth of responses cached.
        var cutoff = todayStart < now - Window - Window
            ? todayStart : now - Window - Window;
        var active = 0;
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var dir = new DirectoryInfo(root);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
        };

        foreach (var file in dir.EnumerateFiles("*.jsonl", options))
        {
            cancel.ThrowIfCancellationRequested();
            var modified = file.LastWriteTime;
            // A file counts as active if it was written in the last ten minutes. This is checked
            // before the cutoff skip, though any such file also passes it.
            if (modified >= now - TimeSpan.FromMinutes(10)) active++;
            // A file untouched since the cutoff cannot hold a response after it.
            if (modified < cutoff) continue;

            live.Add(file.FullName);
            ReadNew(file, cutoff);
        }

        // Files that fell out of the search (moved, deleted, untouched since the
        // cutoff above) take their offset and their entries with them,
        // otherwise the sum keeps work that no longer exists.
        foreach (var gone in _offsets.Keys.Where(k => !live.Contains(k)).ToList())
            _offsets.Remove(gone);
        // Walks backwards so that RemoveAt never shifts an index still to be visited.
        for (var i = _entries.Count - 1; i >= 0; i--)
            if (_entries[i].Time < cutoff) { _seen.Remove(_entries[i].Key); _entries.RemoveAt(i); }

        // Keyed by model first: the same five hours run through several models
        // is exactly when the breakdown is worth having, and folding them
        // together is the one thing it cannot be unpicked from afterwards.
        long today = 0, todayCache = 0, inWindow = 0;
        var byModel = new Dictionary<string, long>();
        foreach (var e in _entries)
        {
            // Entries from before midnight stay in the cache for the window chain but are left out
            // of the day's totals.
            if (e.Time < todayStart) continue;
            today += e.Tokens;
            todayCache += e.CacheRead;
            // The key is already a ShortName, so different versions of one family share a bucket.
            byModel[e.Model] = byModel.GetValueOrDefault(e.Model) + e.Tokens;
        }

        // The window a later response inherits is the one the first response
        // opened, which is the earliest not already closed.
        DateTime? windowStart = null;
        // Windows are chained in time order: the first entry opens one, and the first entry at or
        // past its end opens the next. For entries at 09:00, 11:00 and 14:30, the window opens at
        // 09:00 and then reopens at 14:30, because 14:30 is past 14:00.
        foreach (var e in _entries.OrderBy(x => x.Time))
        {
            if (windowStart is null || e.Time >= windowStart.Value + Window)
                windowStart = e.Time;
        }
        // The chained window is reported only if it has not yet run out. For example, 14:30 plus
        // five hours is 19:30, so at 16:00 it is live. Otherwise WindowStart is null and
        // WindowTokens stays zero.
        if (windowStart is { } ws && ws + Window > now)
        {
            foreach (var e in _entries)
                if (e.Time >= ws && e.Time <= now) inWindow += e.Tokens;
        }
        else windowStart = null;

        return new ClaudeUsage
        {
            FolderFound = true,
            TodayTokens = today,
            TodayCacheRead = todayCache,
            ByModel = [.. byModel.Where(m => m.Value > 0).OrderByDescending(m => m.Value)],
            WindowTokens = inWindow,
            WindowStart = windowStart,
            ActiveSessions = active
        };
    }

    /// <summary>Reads from the stored offset to the end, keeping a trailing
    /// partial line for the next pass. Reads the bytes and splits them: string
    /// decoding per read is what turns a minute-cadence poll into real work.</summary>
    private void ReadNew(FileInfo file, DateTime cutoff)
    {
        try
        {
            // A file seen for the first time has no stored offset and starts at byte zero.
            var start = _offsets.GetValueOrDefault(file.FullName);
            // Shrunk or recreated under the same name: never trust a stored
            // offset against a fresh file.
            if (file.Length < start) start = 0;
            // An unchanged length means there is nothing new, so the file is not opened at all.
            if (file.Length == start) return;

            // The shared modes let the file be opened while the writer still has it open for
            // appending.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            stream.Seek(start, SeekOrigin.Begin);
            // A large read buffer is the difference between a syscall per line
            // and one per few thousand, which is the entire cost of this scan.
            var chunk = new byte[1 << 20];
            var partial = new MemoryStream();
            // pos counts only the bytes read in this pass, measured from start.
            long pos = 0;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                pos += read;
                var i = 0;
                while (true)
                {
                    // The search runs only over the bytes read into the chunk this time, starting
                    // after the previous newline.
                    var nl = Array.IndexOf(chunk, (byte)'\n', i, read - i);
                    // No newline remains, so the tail is kept in partial and joined to the next
                    // chunk or pass.
                    if (nl < 0) { partial.Write(chunk, i, read - i); break; }
                    if (partial.Length > 0)
                    {
                        partial.Write(chunk, i, nl - i);
                        // GetBuffer avoids a copy, but only the first Length bytes are valid.
                        Parse(partial.GetBuffer().AsSpan(0, (int)partial.Length), cutoff);
                        partial.SetLength(0);
                    }
                    else if (nl > i) Parse(chunk.AsSpan(i, nl - i), cutoff);
                    i = nl + 1;
                }
            }

            // Whatever is left in `partial` is not a complete line yet; it is
            // read again from here next pass, written in full by then.
            _offsets[file.FullName] = start + pos - partial.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A usage record is a few hundred bytes of object per log line, and
    /// a JSON document per long-running conversation is most of the garbage the
    /// app produced. The byte check keeps the vast majority of lines, which are
    /// tool calls and attachments, away from the parser entirely.</summary>
    private static readonly byte[] UsageMark = Encoding.UTF8.GetBytes("\"output_tokens\"");

    private void Parse(ReadOnlySpan<byte> line, DateTime cutoff)
    {
        // This is a raw byte search, so lines without the mark cost no decoding.
        if (line.IndexOf(UsageMark) < 0) return;
        try
        {
            // The document cannot hold a span, so the line is copied into an array first.
            using var doc = JsonDocument.Parse(line.ToArray());
            var root = doc.RootElement;
            if (!root.TryGetProperty("message", out JsonElement msg) ||
                msg.ValueKind != JsonValueKind.Object) return;
            if (!msg.TryGetProperty("usage", out JsonElement usage) ||
                usage.ValueKind != JsonValueKind.Object) return;
            if (!root.TryGetProperty("timestamp", out JsonElement ts) ||
                !DateTimeOffset.TryParse(ts.GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime))
                return;
            // The time is converted to local time so it compares against the DateTime.Now-based
            // cutoff and midnight.
            var time = parsedTime.LocalDateTime;
            if (time < cutoff) return;

            var model = msg.TryGetProperty("model", out JsonElement m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? "" : "";
            // Synthetic turns carry no usage and a `<...>` model name; counting
            // them would only ever add zeroes, but filter anyway so the model
            // breakdown cannot grow a bucket out of an error.
            if (model.Length == 0 || model.StartsWith('<')) return;

            var id = msg.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() ?? "" : "";
            var req = root.TryGetProperty("requestId", out JsonElement r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "" : "";
            // The message id and request id identify a response. Only when both are empty does the
            // key fall back to timestamp plus model. A log line repeated, or read again after an
            // offset reset, is then counted once.
            var key = id.Length + req.Length > 0 ? id + "|" + req : ts.GetString() + "|" + model;
            if (!_seen.Add(key)) return;

            // Tokens is new input plus output. Cache reads are kept apart.
            _entries.Add(new Entry(key, time, ShortName(model),
                Number(usage, "input_tokens") + Number(usage, "output_tokens"),
                Number(usage, "cache_read_input_tokens")));
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// A field that is missing, not a number, or too large for Int64 counts as zero.
    /// </summary>
    private static long Number(JsonElement usage, string name) =>
        usage.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var n) ? n : 0;

    /// <summary>Collapses model ids to the family string. They are all spelled
    /// <c>claude-&lt;family&gt;-&lt;version&gt;</c>, and the name and the version
    /// are the two things the breakdown needs; the date suffix belongs to neither.</summary>
    public static string ShortName(string model)
    {
        // For example, "claude-opus-4-1" contains "opus" and becomes "Opus". "claude-foo-1" has no
        // known family and becomes "Foo-1", while an empty id becomes "Other".
        var lower = model.ToLowerInvariant();
        foreach (var family in new[] { "opus", "sonnet", "haiku", "fable" })
            if (lower.Contains(family, StringComparison.Ordinal))
                return char.ToUpperInvariant(family[0]) + family[1..];
        var tail = lower.StartsWith("claude-", StringComparison.Ordinal) ? lower["claude-".Length..] : lower;
        return tail.Length > 0 ? char.ToUpperInvariant(tail[0]) + tail[1..] : "Other";
    }

    private sealed record Entry(string Key, DateTime Time, string Model, long Tokens, long CacheRead);
}
