/*
 * Fetches a seven-day forecast for one place from Open-Meteo and turns it into a WeatherData
 * snapshot for the dock's weather card. WeatherService is one shared poller. FetchAsync copies the
 * current place-and-units key under a lock, builds the query, downloads the body and hands it to
 * Parse. Parse reads the current, hourly and daily sections field by field, and turns missing or
 * non-numeric values into zero and drops unreadable times. WeatherCodes maps the numeric codes in
 * a snapshot to a WeatherKind and a label. SetPlace is how the weather widgets hand the service
 * the place and units from the app settings.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace NestDock.Services;

/// <summary>One check-in's weather: the current conditions, the local date and time at the place
/// when it was asked, and what follows (hourly and seven days). Pure data, so it's testable; the
/// answer drifts out of date in minutes, so it's checked in regularly rather than kept around.
/// Times are in the place's local time (which is what Open-Meteo is asked for).</summary>
public sealed class WeatherData
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public bool Fahrenheit { get; init; }
    public required WeatherNow Now { get; init; }
    /// <summary>The local date and time at the place when the answer was given.</summary>
    public DateTime LocalTime { get; init; }
    public string WindUnit { get; init; } = "km/h";
    /// <summary>Hourly, in order, for the days of the forecast.</summary>
    public IReadOnlyList<WeatherHour> Hours { get; init; } = Array.Empty<WeatherHour>();
    public IReadOnlyList<WeatherDay> Days { get; init; } = Array.Empty<WeatherDay>();

    /// <summary>Is this answer still the one you'd ask for - the same place, in the same units?</summary>
    public bool Matches(double latitude, double longitude, bool fahrenheit) =>
        Fahrenheit == fahrenheit && Math.Abs(Latitude - latitude) < 0.000001 && Math.Abs(Longitude - longitude) < 0.000001;

    /// <summary>The next <paramref name="count"/> hours from this one, in order, starting with the
    /// one that's under way.</summary>
    public IReadOnlyList<WeatherHour> NextHours(int count)
    {
        // Cuts LocalTime down to the start of its hour so the hour under way still counts as
        // ahead. At 14:37 the cutoff is 14:00, so an entry stamped 14:00 comes back first.
        DateTime hour = new(LocalTime.Year, LocalTime.Month, LocalTime.Day, LocalTime.Hour, 0, 0);
        List<WeatherHour> ahead = new();
        foreach (WeatherHour h in Hours)
        {
            // Hours must be in time order, as Parse builds them. If fewer than count hours remain,
            // the list is simply shorter.
            if (h.Time < hour)
            {
                continue;
            }
            ahead.Add(h);
            // The check comes after the add, so a count of zero or less still returns one hour
            // whenever any is ahead.
            if (ahead.Count >= count)
            {
                break;
            }
        }
        return ahead;
    }
}

/// <summary>The few kinds of weather an icon is drawn for.</summary>
public enum WeatherKind { Clear, PartlyCloudy, Cloudy, Fog, Drizzle, Rain, Showers, Snow, Thunderstorm }

public static class WeatherCodes
{
    /// <summary>WMO weather codes (what Open-Meteo reports), reduced to a few kinds: clear,
    /// partly cloudy, cloudy, fog, and the precipitation kinds.</summary>
    public static WeatherKind Kind(int code) => code switch
    {
        0 or 1 => WeatherKind.Clear,
        2 => WeatherKind.PartlyCloudy,
        3 => WeatherKind.Cloudy,
        45 or 48 => WeatherKind.Fog,
        >= 51 and <= 57 => WeatherKind.Drizzle,
        >= 61 and <= 67 => WeatherKind.Rain,
        >= 71 and <= 77 => WeatherKind.Snow,
        >= 80 and <= 82 => WeatherKind.Showers,
        85 or 86 => WeatherKind.Snow,
        >= 95 => WeatherKind.Thunderstorm,
        _ => WeatherKind.Cloudy,
    };

    /// <summary>
    /// Finer than Kind. For example, 61, 63 and 65 are all Rain in Kind but read Light rain, Rain
    /// and Heavy rain here.
    /// </summary>
    public static string Text(int code) => code switch
    {
        0 => "Clear",
        1 => "Mainly clear",
        2 => "Partly cloudy",
        3 => "Overcast",
        45 or 48 => "Fog",
        51 => "Light drizzle",
        53 => "Drizzle",
        55 => "Heavy drizzle",
        56 or 57 => "Freezing drizzle",
        61 => "Light rain",
        63 => "Rain",
        65 => "Heavy rain",
        66 or 67 => "Freezing rain",
        71 => "Light snow",
        73 => "Snow",
        75 => "Heavy snow",
        77 => "Snow grains",
        80 => "Light showers",
        81 => "Showers",
        82 => "Heavy showers",
        85 or 86 => "Snow showers",
        95 => "Thunderstorm",
        96 or 99 => "Thunderstorm with hail",
        _ => "Cloudy",
    };
}

/// <summary>The weather at the place, re-checked as it stales. It isn't one of the user's
/// widgets - the card reads it through Shared.</summary>
public sealed class WeatherService : PolledService<WeatherData>
{
    private readonly object _gate = new();
    /// <summary>
    /// Null until a place is known. While it is null, FetchAsync returns null without making any
    /// request.
    /// </summary>
    private (double Latitude, double Longitude, bool Fahrenheit)? _key;

    public static WeatherService Shared { get; } = new();

    /// <summary>Sets the place and units to ask for; a change fetches at once.</summary>
    public void SetPlace(double latitude, double longitude, bool fahrenheit)
    {
        lock (_gate) { if (_key == (latitude, longitude, fahrenheit)) return; _key = (latitude, longitude, fahrenheit); }
        Refresh();
    }

    /// <summary>
    /// Polls every 3 seconds while no place is set, so a newly chosen place is picked up quickly.
    /// It polls every minute while LastError is set and every 15 minutes otherwise.
    /// </summary>
    protected override TimeSpan Interval => _key is null ? TimeSpan.FromSeconds(3) : LastError is null ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(1);

    protected override async Task<WeatherData?> FetchAsync(CancellationToken cancel)
    {
        (double Latitude, double Longitude, bool Fahrenheit) key;
        // Copies the key under the lock and releases it before the await, because a lock can't be
        // held across one. The request uses that copy even if the key changes meanwhile.
        lock (_gate) { if (_key is null) return null; key = _key.Value; }
        // Invariant culture keeps a dot as the decimal point, and the format keeps at most four
        // decimals, so 51.507351 becomes 51.5074.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // "timezone=auto" makes every timestamp below come back as the time at the place itself.
        string url = "https://api.open-meteo.com/v1/forecast"
            + "?latitude=" + key.Latitude.ToString("0.####", inv) + "&longitude=" + key.Longitude.ToString("0.####", inv)
            + "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day"
            + "&hourly=temperature_2m,weather_code,precipitation_probability,is_day"
            + "&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max,sunrise,sunset"
            + "&timezone=auto&forecast_days=7"
            + (key.Fahrenheit ? "&temperature_unit=fahrenheit&wind_speed_unit=mph" : "&wind_speed_unit=kmh");
        string body = await Http.GetStringAsync(url, cancel).ConfigureAwait(false);
        return Parse(body, key.Latitude, key.Longitude, key.Fahrenheit);
    }

    /// <summary>
    /// Only "current" is required, since GetProperty throws if it is missing. "hourly" and "daily"
    /// are optional and leave empty lists.
    /// </summary>
    internal static WeatherData? Parse(string json, double lat, double lon, bool fahrenheit)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        JsonElement c = root.GetProperty("current");
        // Num gives 0 for a missing field, so a missing is_day reads as night. Humidity is
        // rounded, so 72.6 becomes 73.
        WeatherNow now = new(Num(c, "temperature_2m"), Num(c, "apparent_temperature"), (int)Math.Round(Num(c, "relative_humidity_2m")),
            (int)Num(c, "weather_code"), Num(c, "wind_speed_10m"), Num(c, "is_day") > 0);
        // Falls back to this computer's clock when current.time is absent or unreadable, which is
        // not the place's own local time.
        DateTime localTime = c.TryGetProperty("time", out JsonElement t) && Time(t) is { } current ? current : DateTime.Now;

        List<WeatherHour> hours = new();
        if (root.TryGetProperty("hourly", out JsonElement h))
        {
            JsonElement times = h.GetProperty("time");
            int n = times.GetArrayLength();
            for (int i = 0; i < n; i++)
            {
                // A row whose time can't be read is dropped. The other arrays are still read at
                // the same index, so each value stays aligned with its time.
                if (Time(times[i]) is not { } at)
                {
                    continue;
                }
                hours.Add(new WeatherHour(at, At(h, "temperature_2m", i), (int)At(h, "weather_code", i), (int)At(h, "precipitation_probability", i), At(h, "is_day", i) > 0));
            }
        }

        List<WeatherDay> days = new();
        if (root.TryGetProperty("daily", out JsonElement d))
        {
            JsonElement times = d.GetProperty("time");
            int n = times.GetArrayLength();
            for (int i = 0; i < n; i++)
            {
                if (Time(times[i]) is not { } at)
                {
                    continue;
                }
                // at.Date keeps only the day. Sunrise and sunset stay nullable through TimeAt,
                // unlike the numeric fields, which default to 0.
                days.Add(new WeatherDay(at.Date, (int)At(d, "weather_code", i), At(d, "temperature_2m_max", i), At(d, "temperature_2m_min", i),
                    (int)At(d, "precipitation_probability_max", i), TimeAt(d, "sunrise", i), TimeAt(d, "sunset", i)));
            }
        }

        return new WeatherData { Latitude = lat, Longitude = lon, Fahrenheit = fahrenheit, WindUnit = fahrenheit ? "mph" : "km/h",
            Now = now, LocalTime = localTime, Hours = hours, Days = days };
    }

    private static double Num(JsonElement e, string key) => e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    /// <summary>
    /// An out-of-range index or a non-number entry gives 0, so a value array shorter than "time"
    /// doesn't break the loop.
    /// </summary>
    private static double At(JsonElement e, string key, int i) =>
        e.TryGetProperty(key, out JsonElement a) && a.ValueKind == JsonValueKind.Array && i < a.GetArrayLength() && a[i].ValueKind == JsonValueKind.Number ? a[i].GetDouble() : 0;

    private static DateTime? TimeAt(JsonElement e, string key, int i) =>
        e.TryGetProperty(key, out JsonElement a) && a.ValueKind == JsonValueKind.Array && i < a.GetArrayLength() ? Time(a[i]) : null;

    /// <summary>
    /// With DateTimeStyles.None, a string without an offset keeps its wall-clock time with Kind
    /// Unspecified, so no conversion to this computer's zone happens.
    /// </summary>
    private static DateTime? Time(JsonElement e) =>
        e.ValueKind == JsonValueKind.String && DateTime.TryParse(e.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime v) ? v : null;
}
