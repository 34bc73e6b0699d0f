/*
 * Small pieces that the media and reminder widgets share: the empty state, a rounded clip, and
 * the texts of a track clock and a countdown.
 */
namespace NestDock.Widgets.Media;

/// <summary>Shared helpers of the media and reminder widgets.</summary>
public static class MediaKit
{
    /// <summary>
    /// A countdown: "45s" under a minute, "12m" under an hour, then "2h 5m". It rounds up, so a
    /// fresh 20-minute timer reads "20m"; a time already past reads "0s".
    /// </summary>
    public static string Until(TimeSpan left)
    {
        var seconds = (int)Math.Ceiling(left.TotalSeconds);
        if (seconds < 60) return Math.Max(0, seconds) + "s";
        var minutes = (int)Math.Ceiling(left.TotalMinutes);
        return minutes < 60 ? minutes + "m" : minutes / 60 + "h " + minutes % 60 + "m";
    }

    /// <summary>A time of day written "HH:mm" (or "H:mm"); anything else gives the fallback.</summary>
    public static TimeSpan ParseTime(string text, TimeSpan fallback) =>
        DateTime.TryParseExact(text, "H:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var t) ? t.TimeOfDay : fallback;
}
