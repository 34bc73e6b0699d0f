/*
 * Shows one row per configured city with its local time, its day name and its hour difference from
 * this machine. Rebuild parses the "cities" setting into CityRow records, builds one tile per
 * record, and keeps _rows and _list in the same order. Tick only rewrites the text and glyph of
 * rows that already exist, so it is cheap enough to run every minute. Start hooks Tick to the
 * minute ticker and Stop must unhook it. A widget settings change rebuilds every row, while an app
 * settings change only re-ticks, since there only the 12 or 24 hour format can differ.
 */
using System.Windows;
using System.Windows.Controls;
using NestDock.Sdk;
using NestDock.Services;

namespace NestDock.Widgets.Time;

/// <summary>
/// The time in another city.
///
/// Time zones come from the operating system as the ids Windows uses, which can be
/// spelled "Europe/London" as well as "GMT Standard Time".
/// </summary>
[Widget("world-clock", "World clock", "Time & planning",
    Description = "The time in other cities, and how far ahead or behind they are.",
    Glyph = Glyph.World, Width = 280, Height = 200, MinWidth = 200, MinHeight = 90,
    Order = 7)]
public sealed class WorldClockWidget : Widget
{
    private const string DefaultCities = "London = Europe/London\nNew York = America/New_York\nTokyo = Asia/Tokyo";

    /// <summary>
    /// Holds the parsed label and zone of one row plus the three text blocks Tick rewrites. Zone
    /// stays null when the id could not be resolved. The TextBlocks are only assigned in Build, so
    /// a row must pass through Build before Tick touches it.
    /// </summary>
    private sealed class CityRow
    {
        public string Label = "";
        public TimeZoneInfo? Zone;
        public TextBlock Glyph = null!;
        public TextBlock Time = null!;
        public TextBlock Sub = null!;
    }

    private readonly StackPanel _list = new();
    private readonly TextBlock _empty = Ui.Placeholder("Add cities in the widget settings, one per line:\nLondon = Europe/London");
    private readonly List<CityRow> _rows = new();

    public WorldClockWidget()
    {
        var root = new Grid();
        root.Children.Add(Ui.Scroll(_list));
        root.Children.Add(_empty);
        Content = root;
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("cities", "Cities", FieldKind.MultiLine, DefaultCities)
        {
            Hint = "One per line: Label = Time zone id (e.g. Paris = Europe/Paris or Romance Standard Time)",
        },
    ];

    public override void Start()
    {
        // Tick is subscribed before Rebuild, and Stop removes the same handler, so repeated Start
        // and Stop pairs never stack up subscriptions.
        Ticker.Minute += Tick;
        Rebuild();
    }

    public override void Stop() => Ticker.Minute -= Tick;

    public override void SettingsChanged() => Rebuild();

    public override void AppSettingsChanged() => Tick();

    private void Rebuild()
    {
        _list.Children.Clear();
        _rows.Clear();

        // Each non-empty trimmed line is one city. For example, "Paris = Europe/Paris" gives split
        // 6, label "Paris" and id "Europe/Paris".
        foreach (var raw in Context.Get("cities", DefaultCities).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var split = raw.IndexOf('=');
            var label = split >= 0 ? raw[..split].Trim() : raw.Trim();
            var id = (split >= 0 ? raw[(split + 1)..] : raw).Trim();
            // A line with nothing on one side of '=', such as "Paris =", is skipped and gets no
            // row.
            if (label.Length == 0 || id.Length == 0) continue;
            // A line without '=' takes its label from the id, so "America/New_York" becomes "New
            // York". LastIndexOf returns -1 when there is no slash, so the whole id is kept.
            if (split < 0) label = label[(label.LastIndexOf('/') + 1)..].Replace('_', ' ');

            TimeZoneInfo? zone = null;
            // An id that cannot be resolved still gets a row with a null zone, so the line shows
            // as "Unknown time zone" instead of quietly vanishing.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { }

            var row = new CityRow { Label = label, Zone = zone };
            _rows.Add(row);
            _list.Children.Add(Build(row));
        }

        // The hint appears only when no line produced a row at all. A bad id still counts as a
        // row.
        _empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Fills the new rows at once, rather than leaving them blank until the next minute tick.
        Tick();
    }

    private FrameworkElement Build(CityRow row)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        row.Glyph = Ui.Glyph(Glyph.Sun, 16, "Warn");
        row.Glyph.HorizontalAlignment = HorizontalAlignment.Left;

        var label = Ui.Text(row.Label, "FontBody", "Text", FontWeights.SemiBold);
        row.Sub = Ui.Text("", "FontSmall", "SubText");
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(label);
        names.Children.Add(row.Sub);
        Grid.SetColumn(names, 1);

        row.Time = Ui.Text("", "FontTitle", "Text", FontWeights.SemiBold, tabular: true);
        row.Time.TextTrimming = TextTrimming.None;
        row.Time.VerticalAlignment = VerticalAlignment.Center;
        row.Time.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(row.Time, 2);

        grid.Children.Add(row.Glyph);
        grid.Children.Add(names);
        grid.Children.Add(row.Time);

        var tile = Ui.Tile(grid, 10, new Thickness(10, 6, 10, 6));
        tile.Margin = new Thickness(0, 0, 0, 4);
        return tile;
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        var localNow = DateTime.Now;
        var use24 = Context.App.Use24Hour;

        foreach (var row in _rows)
        {
            if (row.Zone is null)
            {
                row.Time.Text = "--";
                row.Sub.Text = "Unknown time zone";
                row.Glyph.Text = Glyph.World;
                row.Glyph.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
                continue;
            }

            var there = TimeZoneInfo.ConvertTimeFromUtc(now, row.Zone);
            // Both UTC offsets are taken at the same instant, so daylight saving on either side is
            // included. Example: Tokyo at +9:00 seen from a machine at +1:00 gives +8:00.
            var offset = row.Zone.GetUtcOffset(now) - TimeZoneInfo.Local.GetUtcOffset(now);
            var day = TimeKit.DayName(there, localNow);
            // Hours and minutes are printed separately as absolute values, so an offset of minus
            // five and a half hours reads "-5:30".
            var diff = offset == TimeSpan.Zero ? "same time"
                : (offset < TimeSpan.Zero ? "-" : "+") + $"{Math.Abs(offset.Hours)}:{Math.Abs(offset.Minutes):00}";

            row.Time.Text = TimeKit.Clock(there, use24);
            row.Sub.Text = day + " · " + diff;

            // In that city, 06:00 through 17:59 counts as day and shows a sun in the "Warn" brush.
            // Any other hour shows a moon in "Accent".
            var isDay = there.Hour is >= 6 and < 18;
            row.Glyph.Text = isDay ? Glyph.Sun : Glyph.Moon;
            row.Glyph.SetResourceReference(TextBlock.ForegroundProperty, isDay ? "Warn" : "Accent");
        }
    }
}
