/*
 * Formats the figures the system widgets print: a load or fill share as a whole percentage, and a
 * byte count in the largest binary unit that keeps it under 1024. Both follow the current culture,
 * as the other widgets' numbers do. It touches no WPF, so the tests can run it.
 */
using System.Globalization;

namespace NestDock.Widgets.SystemInfo;

/// <summary>Text for the percentages and sizes shown by the drives and system widgets.</summary>
internal static class SysFormat
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>A 0–100 share as a whole percentage: 42.5 gives "43%".</summary>
    public static string Percent(double value) => value.ToString("0", CultureInfo.CurrentCulture) + "%";

    /// <summary>
    /// Bytes in binary units, one decimal under ten and whole above: 1536 gives "1.5 KB",
    /// 500 × 2^30 gives "500 GB".
    /// </summary>
    public static string Size(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // The step is taken on the rounded figure, so 1,048,575 bytes reads "1 MB", not "1024 KB".
        while (Math.Round(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }
}
