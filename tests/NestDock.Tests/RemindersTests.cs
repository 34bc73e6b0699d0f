/*
 * Writes assistant-response records as JSON lines into a temporary folder and checks what
 * ClaudeUsageService.Scan reports at a given moment. It covers the day's token and cache-read
 * totals, sums per model, and the current five-hour window with its tokens. Line builds one
 * record, Write puts records in a file under the project subfolder, and each test scans the root.
 * Further tests cover duplicate records, a last line still being written, a missing folder, and
 * MediaKit.ParseTime reading a reminder time.
 */
using System.Text.Json;
using NestDock.Services;
using NestDock.Widgets.Media;

namespace NestDock.Tests;

/// <summary>The Claude Code usage scan over logs written here, and the reminder time setting.</summary>
public sealed class RemindersTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and never sees
    /// another test's logs.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nestdock-usage-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Records go one level down while each test scans the root, so the scan has to look into
    /// subfolders.
    /// </summary>
    public RemindersTests() => Directory.CreateDirectory(Path.Combine(_root, "project"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Midnight of the test day with an unspecified kind, so Line stamps each record with the
    /// machine's local offset.
    /// </summary>
    private static readonly DateTime Day = new(2025, 6, 10);

    /// <summary>One assistant response as Claude Code logs it, at a local time.</summary>
    private static string Line(DateTime at, string model, long input, long output, string id, long cacheRead = 0) =>
        JsonSerializer.Serialize(new
        {
            type = "assistant",
            timestamp = new DateTimeOffset(at).ToString("o"),
            requestId = "req_" + id,
            message = new { id = "msg_" + id, model, usage = new { input_tokens = input, output_tokens = output, cache_read_input_tokens = cacheRead } },
        });

    private void Write(string name, params string[] lines) =>
        File.WriteAllText(Path.Combine(_root, "project", name), string.Join("\n", lines) + "\n");

    [Fact]
    public void Scan_SumsTodayTheWindowAndEachModel()
    {
        // Today's tokens are 150 at 09:00, 30 at 11:00, 0 for the empty record and 20 at 14:30,
        // which makes 200. The user line carries no usage, and the record four hours before
        // midnight belongs to the day before.
        Write("a.jsonl",
            Line(Day.AddHours(-4), "claude-opus-4-1-20250805", 999, 999, "yesterday"),   // before midnight: not today
            Line(Day.AddHours(9), "claude-opus-4-1-20250805", 100, 50, "1", cacheRead: 1000),
            """{"type":"user","message":{"content":"a tool result"}}""",
            Line(Day.AddHours(11), "claude-sonnet-4-5", 10, 20, "2"),
            Line(Day.AddHours(11), "<synthetic>", 0, 0, "3"));
        Write("b.jsonl", Line(Day.AddHours(14.5), "claude-opus-4-1", 5, 15, "4", cacheRead: 7));
        var service = new ClaudeUsageService();

        var u = service.Scan(_root, Day.AddHours(15));

        Assert.True(u.FolderFound);
        Assert.Equal(200, u.TodayTokens);
        Assert.Equal(1007, u.TodayCacheRead);
        // Model ids of one family with different suffixes merge under one name, giving 150 + 20 =
        // 170. The zero-token record adds no entry.
        Assert.Equal([new("Opus", 170), new KeyValuePair<string, long>("Sonnet", 30)], u.ByModel);
        // 09:00 opens a window; 14:30 is past its end at 14:00 and opens the next.
        Assert.Equal(Day.AddHours(14.5), u.WindowStart);
        Assert.Equal(20, u.WindowTokens);

        // Five hours after 14:30 the window has run out; the day's totals stay.
        var later = service.Scan(_root, Day.AddHours(19.75));
        Assert.Null(later.WindowStart);
        Assert.Equal(0, later.WindowTokens);
        Assert.Equal(200, later.TodayTokens);
    }

    [Fact]
    public void Scan_KeepsAWindowOpenedBeforeMidnight()
    {
        // The record an hour before midnight opens a window that runs until 04:00, so the 02:00
        // record still falls inside it.
        Write("a.jsonl", Line(Day.AddHours(-1), "claude-opus-4", 60, 40, "1"), Line(Day.AddHours(2), "claude-opus-4", 5, 5, "2"));

        var u = new ClaudeUsageService().Scan(_root, Day.AddHours(3));

        // Today counts only the 02:00 record, 5 + 5, while the window counts both records, 100 +
        // 10.
        Assert.Equal(10, u.TodayTokens);
        Assert.Equal(Day.AddHours(-1), u.WindowStart);
        Assert.Equal(110, u.WindowTokens);
    }

    [Fact]
    public void Scan_CountsARecordOnce()
    {
        // The same record appears twice in one file and once in another. A total of 1 + 2 = 3
        // shows it is counted only once across files.
        var line = Line(Day.AddHours(9), "claude-haiku-4-5", 1, 2, "same");
        Write("a.jsonl", line, line);
        Write("b.jsonl", line);
        var service = new ClaudeUsageService();

        Assert.Equal(3, service.Scan(_root, Day.AddHours(10)).TodayTokens);
        // A second pass over unchanged files adds nothing.
        Assert.Equal(3, service.Scan(_root, Day.AddHours(10)).TodayTokens);
    }

    [Fact]
    public void Scan_ReadsAHalfWrittenLastLineOnTheNextScan()
    {
        var path = Path.Combine(_root, "project", "a.jsonl");
        var second = Line(Day.AddHours(9.5), "claude-opus-4", 20, 30, "2");
        // The second record is cut after 40 characters and has no newline, as if it were still
        // being written.
        File.WriteAllText(path, Line(Day.AddHours(9), "claude-opus-4", 1, 2, "1") + "\n" + second[..40]);
        var service = new ClaudeUsageService();

        Assert.Equal(3, service.Scan(_root, Day.AddHours(10)).TodayTokens);

        // The same service instance finishes the line and now adds 20 + 30, for a total of 53.
        File.AppendAllText(path, second[40..] + "\n");
        Assert.Equal(53, service.Scan(_root, Day.AddHours(10)).TodayTokens);
    }

    [Fact]
    public void Scan_WithoutTheFolderSaysSo()
    {
        var u = new ClaudeUsageService().Scan(Path.Combine(_root, "missing"), Day.AddHours(10));

        Assert.False(u.FolderFound);
        Assert.Equal(0, u.TodayTokens);
        Assert.Null(u.WindowStart);
    }

    /// <summary>
    /// A one-digit hour is read as it stands. An hour of 24 or a minute of 60 is out of range.
    /// </summary>
    [Theory]
    [InlineData("07:30", 7, 30)]
    [InlineData("7:05", 7, 5)]
    [InlineData("23:59", 23, 59)]
    // Anything that isn't a time of day gives the fallback, 08:00.
    [InlineData("24:00", 8, 0)]
    [InlineData("12:60", 8, 0)]
    [InlineData("8 pm", 8, 0)]
    [InlineData("", 8, 0)]
    public void ParseTime_ReadsHoursAndMinutesOrFallsBack(string text, int hours, int minutes) =>
        Assert.Equal(new TimeSpan(hours, minutes, 0), MediaKit.ParseTime(text, TimeSpan.FromHours(8)));
}
