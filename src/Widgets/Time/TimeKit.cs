/*
 * The texts a clock row shows: the time in 12- or 24-hour form, and the day at a place named
 * against the day here. Plain functions of the times passed in, so they read no clock of their own.
 */
using System.Globalization;

namespace NestDock.Widgets.Time;

/// <summary>Time texts shared by the time widgets.</summary>
public static class TimeKit
{
    /// <summary>"Today", "Tomorrow" or "Yesterday" for the date <paramref name="there"/> against
    /// the local date; further off (the zones span up to 26 hours), the weekday's name.</summary>
    public static string DayName(DateTime there, DateTime localNow) => (there.Date - localNow.Date).Days switch
    {
        0 => "Today",
        1 => "Tomorrow",
        -1 => "Yesterday",
        _ => there.ToString("dddd", CultureInfo.CurrentCulture),
    };

    /// <summary>"00:05" in 24-hour form; "12:05 AM" in 12-hour form, with the culture's AM and PM.</summary>
    public static string Clock(DateTime time, bool use24h) =>
        time.ToString(use24h ? "HH:mm" : "h:mm tt", CultureInfo.CurrentCulture);
}
