/*
 * Turns a free-text place name into up to eight candidate places with coordinates by calling the
 * Open-Meteo geocoding search and reading its JSON reply. Place holds one result and builds its
 * display label, and SearchAsync is what produces them. It returns an empty list for blank input
 * or for a reply that has no results property, and lets network, HTTP and parse errors reach the
 * caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NestDock.Services;

/// <summary>A place (or area) we know the exact latitude/longitude of, from Open-Meteo's geocoding API.</summary>
public sealed record Place(string Name, string Region, string Country, double Latitude, double Longitude)
{
    /// <summary>One short line for dropdowns/settings: "River Plate, Tocantins, Brazil".</summary>
    public string Label => string.Join(", ", new[] { Name, Region, Country }.Where(s => s.Length > 0).Distinct());
}

/// <summary>Free-text place lookup — Open-Meteo's geocoding API returns latitude/longitude for a city,
/// state, or country name, so we never ask the user for numbers. No key needed.</summary>
public static class Places
{
    public static async Task<IReadOnlyList<Place>> SearchAsync(string name, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(name)) return [];
        // Results come in the current UI language's two-letter code (for example "de"). The name
        // is trimmed and then escaped, so spaces or ampersands stay inside the name parameter.
        var url = "https://geocoding-api.open-meteo.com/v1/search?count=8&format=json&language="
                  + System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "&name=" + System.Uri.EscapeDataString(name.Trim());
        var json = await SharedHttp.Client.GetStringAsync(url, cancel).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results)) return [];

        var list = new List<Place>();
        foreach (var r in results.EnumerateArray())
        {
            // Missing or non-string fields become empty strings, which Label later drops from the
            // joined text.
            string Txt(string key) => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            list.Add(new Place(Txt("name"), Txt("admin1"), Txt("country"),
                r.GetProperty("latitude").GetDouble(), r.GetProperty("longitude").GetDouble()));
        }
        return list;
    }
}
