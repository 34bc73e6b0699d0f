/*
 * Checks the text the system widgets print: SysFormat's sizes at each binary unit step and its
 * whole percentages at the rounding edge, under a fixed culture.
 */
using System.Globalization;
using NestDock.Widgets.SystemInfo;

namespace NestDock.Tests;

/// <summary>The text the drives and system widgets print for sizes and percentages.</summary>
public class SystemTests
{
    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(10_188L, "9.9 KB")]
    [InlineData(10_240L, "10 KB")]
    [InlineData(1_047_552L, "1023 KB")]
    [InlineData(1_048_064L, "1 MB")]       // 1023.5 KB would round to "1024 KB"
    [InlineData(1_048_575L, "1 MB")]
    [InlineData(536_870_912_000L, "500 GB")]
    [InlineData(1_099_511_627_776L, "1 TB")]
    [InlineData(long.MaxValue, "8192 PB")] // the largest unit takes whatever is left
    public void Size_steps_up_a_binary_unit_at_1024(long bytes, string expected)
        => Assert.Equal(expected, InCulture("", () => SysFormat.Size(bytes)));

    [Theory]
    [InlineData(0, "0%")]
    [InlineData(42.4, "42%")]
    [InlineData(42.5, "43%")]
    [InlineData(99.4, "99%")]
    [InlineData(99.5, "100%")]
    [InlineData(100, "100%")]
    public void Percent_rounds_to_a_whole_number(double value, string expected)
        => Assert.Equal(expected, InCulture("", () => SysFormat.Percent(value)));

    [Fact]
    public void Size_uses_the_current_culture_decimal_separator()
        => Assert.Equal("1,5 GB", InCulture("de-DE", () => SysFormat.Size(1_610_612_736L)));

    private static string InCulture(string name, Func<string> format)
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(name);
        try { return format(); }
        finally { CultureInfo.CurrentCulture = before; }
    }
}
