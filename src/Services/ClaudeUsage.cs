/*
 * Immutable snapshot of local token counts: today's totals and cache reads, one window's total
 * with its start, active sessions, and totals per model.
 */
namespace NestDock.Services;

/// <summary>What Claude Code has been doing locally. Counts of tokens, never text.</summary>
public sealed class ClaudeUsage
{
    public bool FolderFound { get; init; }
    public long TodayTokens { get; init; }
    public long TodayCacheRead { get; init; }
    public long WindowTokens { get; init; }
    public DateTime? WindowStart { get; init; }
    public int ActiveSessions { get; init; }
    public IReadOnlyList<KeyValuePair<string, long>> ByModel { get; init; } = Array.Empty<KeyValuePair<string, long>>();
}
