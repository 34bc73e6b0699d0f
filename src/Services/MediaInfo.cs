/*
 * An immutable snapshot of the current media session that panels bind to as a whole. Its position
 * comes with the UTC time it was observed, and PositionAt advances it by elapsed time times rate,
 * within the track's bounds. None is the empty snapshot for when there is no session.
 */
using System.Windows.Media;

namespace NestDock.Services;

/// <summary>What is playing, as one consistent snapshot.
///
/// Only the things the now-playing widget shows and drives live here: title,
/// artist, the transport state, and where in the track we are. Lyrics and the
/// rest are not the widget's concern and carrying them would make every property
/// change update twice.
///
/// The position is the one field that needs care: SMTC reports it only on
/// events and after a seek, so showing it raw makes the bar stutter and stall.
/// <see cref="PositionAt"/> projects it forward between updates, and
/// <see cref="PositionStamp"/> is the moment the reported value was true.</summary>
public sealed record MediaInfo
{
    public bool HasSession { get; init; }
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    /// <summary>The player that owns the session, by its short name. Only used
    /// to label the source of playback in the widget, never to dispatch.</summary>
    public string Source { get; init; } = "";

    public bool Playing { get; init; }
    /// <summary>
    /// The transport controls default to available, so a snapshot that leaves them unset still
    /// shows working buttons.
    /// </summary>
    public bool CanPlayPause { get; init; } = true;
    public bool CanPrevious { get; init; } = true;
    public bool CanNext { get; init; } = true;

    /// <summary>The cover, already a WPF image source so every panel can set it
    /// without touching WinRT. Null when the session has none.</summary>
    public ImageSource? Art { get; init; }

    public TimeSpan Position { get; init; }
    /// <summary>Zero when unknown (a live stream reports none).</summary>
    public TimeSpan Duration { get; init; }
    /// <summary>UTC moment <see cref="Position"/> was observed.</summary>
    public DateTime PositionStamp { get; init; } = DateTime.UtcNow;
    /// <summary>Playback rate, 1 = normal.</summary>
    public double Rate { get; init; } = 1;

    /// <summary>
    /// A zero Duration means there is no track length to clamp against or draw.
    /// </summary>
    public bool HasTimeline => Duration > TimeSpan.Zero;

    /// <summary>Where the track is at <paramref name="utcNow"/>, never past its
    /// end and never negative.</summary>
    public TimeSpan PositionAt(DateTime utcNow)
    {
        var pos = Position;
        if (Playing && Rate > 0)
            pos += TimeSpan.FromSeconds(Math.Max(0, (utcNow - PositionStamp).TotalSeconds) * Rate);
        // For example, Position 30s, stamped 2s ago at Rate 1.5, gives 33s. If Duration is 32s the
        // result is clamped to 32s.
        if (HasTimeline && pos > Duration) pos = Duration;
        return pos < TimeSpan.Zero ? TimeSpan.Zero : pos;
    }

    /// <summary>
    /// A shared default snapshot with HasSession false and empty text.
    /// </summary>
    public static readonly MediaInfo None = new();
}
