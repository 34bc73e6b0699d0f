/*
 * Checks the weather and world-clock helpers against fixed inputs: WeatherCodes.Kind's mapping of
 * codes to kinds, WeatherService.Parse on stored forecast replies, and TimeKit's day names and
 * clock texts. The parse tests compare the resulting records field by field for a full reply, then
 * for a reply with missing, null and non-numeric values, then for replies missing whole sections.
 * The clock tests run under the invariant culture, so weekday names and AM/PM markers come out the
 * same on every machine.
 */
using System.Globalization;
using NestDock.Services;
using NestDock.Widgets.Time;

namespace NestDock.Tests;

/// <summary>The weather codes, the parse of a stored forecast reply, and the world clock's texts.</summary>
public class WeatherTimeTests
{
    /// <summary>
    /// The rows pin both ends of each range, so moving any boundary by one makes a row fail.
    /// </summary>
    [Theory]
    [InlineData(0, WeatherKind.Clear)]
    [InlineData(1, WeatherKind.Clear)]
    [InlineData(2, WeatherKind.PartlyCloudy)]
    [InlineData(3, WeatherKind.Cloudy)]
    [InlineData(45, WeatherKind.Fog)]
    [InlineData(48, WeatherKind.Fog)]
    [InlineData(51, WeatherKind.Drizzle)]
    [InlineData(57, WeatherKind.Drizzle)]
    [InlineData(61, WeatherKind.Rain)]
    [InlineData(67, WeatherKind.Rain)]
    [InlineData(71, WeatherKind.Snow)]
    [InlineData(77, WeatherKind.Snow)]
    [InlineData(80, WeatherKind.Showers)]
    [InlineData(82, WeatherKind.Showers)]
    [InlineData(85, WeatherKind.Snow)]
    [InlineData(86, WeatherKind.Snow)]
    [InlineData(95, WeatherKind.Thunderstorm)]
    [InlineData(99, WeatherKind.Thunderstorm)]
    // Codes between the ranges read as cloudy.
    [InlineData(4, WeatherKind.Cloudy)]
    [InlineData(50, WeatherKind.Cloudy)]
    [InlineData(90, WeatherKind.Cloudy)]
    public void Kind_MapsEachCodeRange(int code, WeatherKind kind) => Assert.Equal(kind, WeatherCodes.Kind(code));

    [Fact]
    public void Parse_ReadsCurrentHourlyAndDaily()
    {
        const string reply = """
            {"current":{"time":"2025-06-10T14:37","temperature_2m":21.4,"apparent_temperature":20.1,"relative_humidity_2m":72.6,
                        "weather_code":61,"wind_speed_10m":11.2,"is_day":1},
             "hourly":{"time":["2025-06-10T13:00","2025-06-10T14:00","2025-06-10T15:00"],
                       "temperature_2m":[20,21,22],"weather_code":[3,61,2],"precipitation_probability":[10,40,5],"is_day":[1,1,1]},
             "daily":{"time":["2025-06-10","2025-06-11"],"weather_code":[61,0],"temperature_2m_max":[23,25],"temperature_2m_min":[14,15],
                      "precipitation_probability_max":[60,0],"sunrise":["2025-06-10T04:43","2025-06-11T04:43"],"sunset":["2025-06-10T21:18","2025-06-11T21:19"]}}
            """;

        // The coordinates and the Fahrenheit flag are kept with the data. Matches compares against
        // them, and the flag also selects mph for the wind.
        var data = WeatherService.Parse(reply, 51.5, -0.12, fahrenheit: true)!;

        // Humidity of 72.6 rounds to 73, and an is_day of 1 reads as daytime.
        Assert.Equal(new WeatherNow(21.4, 20.1, 73, 61, 11.2, true), data.Now);
        Assert.Equal(new DateTime(2025, 6, 10, 14, 37, 0), data.LocalTime);
        Assert.Equal("mph", data.WindUnit);
        Assert.True(data.Matches(51.5, -0.12, true));
        Assert.False(data.Matches(51.5, -0.12, false));
        Assert.Equal(new WeatherHour(new DateTime(2025, 6, 10, 14, 0, 0), 21, 61, 40, true), data.Hours[1]);
        // The hour under way comes first.
        Assert.Equal([14, 15], data.NextHours(5).Select(h => h.Time.Hour));
        Assert.Equal(new WeatherDay(new DateTime(2025, 6, 11), 0, 25, 15, 0, new DateTime(2025, 6, 11, 4, 43, 0), new DateTime(2025, 6, 11, 21, 19, 0)), data.Days[1]);
    }

    [Fact]
    public void Parse_TurnsMissingAndNonNumericFieldsIntoZero()
    {
        // No humidity, a text weather code, an unreadable hour whose row is dropped, value arrays
        // shorter than their times, and a day with no sunrise or sunset.
        const string reply = """
            {"current":{"time":"2025-06-10T14:37","temperature_2m":"warm","weather_code":"x","wind_speed_10m":5},
             "hourly":{"time":["2025-06-10T14:00","not a time","2025-06-10T16:00"],"temperature_2m":[18,19,null],"weather_code":[1]},
             "daily":{"time":["2025-06-10"],"temperature_2m_max":[22]}}
            """;

        var data = WeatherService.Parse(reply, 1, 2, fahrenheit: false)!;

        // The text temperature, the missing apparent temperature and humidity, and the text
        // weather code all read as 0. The absent is_day reads as night.
        Assert.Equal(new WeatherNow(0, 0, 0, 0, 5, false), data.Now);
        Assert.Equal("km/h", data.WindUnit);
        // The unreadable middle time drops its whole row. At 16:00 the temperature is null and the
        // one-element code array has no entry, so both read as 0.
        Assert.Equal(
            [new WeatherHour(new DateTime(2025, 6, 10, 14, 0, 0), 18, 1, 0, false), new WeatherHour(new DateTime(2025, 6, 10, 16, 0, 0), 0, 0, 0, false)],
            data.Hours);
        // The day has only a high, so the code, low and rain chance are 0 and sunrise and sunset
        // stay null.
        Assert.Equal(new WeatherDay(new DateTime(2025, 6, 10), 0, 22, 0, 0, null, null), Assert.Single(data.Days));
    }

    [Fact]
    public void Parse_WithoutCurrentThrowsAndWithoutHoursOrDaysGivesEmptyLists()
    {
        // A reply with no current section throws instead of returning null.
        Assert.Throws<KeyNotFoundException>(() => WeatherService.Parse("""{"hourly":{"time":[]}}""", 0, 0, false));

        // A current section alone is enough: the hours and days come back as empty lists.
        var data = WeatherService.Parse("""{"current":{"time":"2025-06-10T14:37"}}""", 0, 0, false)!;
        Assert.Empty(data.Hours);
        Assert.Empty(data.Days);
    }

    /// <summary>
    /// The calendar date there is compared with the local date. The same date gives Today, one day
    /// later gives Tomorrow, one day earlier gives Yesterday, and any wider gap gives the weekday
    /// there.
    /// </summary>
    [Theory]
    [InlineData("2025-06-10 23:30", "2025-06-10 23:59", "Today")]
    [InlineData("2025-06-11 00:30", "2025-06-10 23:30", "Tomorrow")]
    [InlineData("2025-06-10 23:30", "2025-06-11 00:30", "Yesterday")]
    // UTC-12 seen from UTC+14 just after midnight is two days back: the weekday's name.
    [InlineData("2025-06-08 22:30", "2025-06-10 00:30", "Sunday")]
    public void DayName_NamesTheDayThereAgainstTheDayHere(string there, string localNow, string expected) =>
        InvariantCulture(() => Assert.Equal(expected, TimeKit.DayName(DateTime.Parse(there, CultureInfo.InvariantCulture), DateTime.Parse(localNow, CultureInfo.InvariantCulture))));

    /// <summary>
    /// The 12-hour form shows midnight as 12 AM and noon as 12 PM.
    /// </summary>
    [Theory]
    [InlineData("2025-06-10 23:59", "23:59", "11:59 PM")]
    [InlineData("2025-06-11 00:00", "00:00", "12:00 AM")]
    [InlineData("2025-06-11 00:05", "00:05", "12:05 AM")]
    [InlineData("2025-06-11 12:00", "12:00", "12:00 PM")]
    public void Clock_Writes24And12HourForms(string time, string h24, string h12) => InvariantCulture(() =>
    {
        var t = DateTime.Parse(time, CultureInfo.InvariantCulture);
        Assert.Equal(h24, TimeKit.Clock(t, use24h: true));
        Assert.Equal(h12, TimeKit.Clock(t, use24h: false));
    });

    /// <summary>Runs the check with the invariant culture's day names and AM/PM.</summary>
    private static void InvariantCulture(Action check)
    {
        // Restoring the culture in finally means a failed assertion cannot leave later tests on
        // the invariant culture.
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { check(); }
        finally { CultureInfo.CurrentCulture = before; }
    }
}
