/*
 * Renders a weather forecast into a widget body with a header row (a glyph and the place name)
 * above a content slot holding either an hourly grid or a weekly DaysView. Render stores the data
 * and resets the built-column count so that Layout rebuilds. SizeChanged also calls Layout, which
 * rebuilds only when the column count or the view kind changes. Hourly columns stack the time, a
 * WeatherIcon, an HourCurve spanning all columns, and the rain chance. Daily rows pair text with a
 * RangeBar scaled to the whole week's range. RangeBar and HourCurve position their parts in their
 * own SizeChanged handlers, so placement follows their final laid-out size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NestDock.Services;

namespace NestDock.Widgets.Weather;

/// <summary>The next hours or the coming days.</summary>
[Widget("forecast", "Forecast", "Weather", Glyph = "\uEA91",
    Description = "The next hours or days of weather.",
    Width = 380, Height = 200, MinWidth = 200, MinHeight = 110, Order = 2)]
public sealed class ForecastWidget : WeatherWidgetBase
{
    /// <summary>
    /// Two-row grid: the auto-height header sits in row 0 and the forecast view fills the
    /// star-height row 1.
    /// </summary>
    private readonly Grid _body = new();
    private readonly StackPanel _header;
    private readonly TextBlock _headerText;
    private readonly ContentControl _view;
    private WeatherData? _data;
    /// <summary>
    /// Column count of the view currently shown; -1 matches no real count, so the next Layout
    /// always rebuilds.
    /// </summary>
    private int _builtColumns = -1;

    public ForecastWidget()
    {
        _headerText = Ui.Text("", "FontSmall", "SubText", FontWeights.SemiBold);

        _view = new ContentControl
        {
            IsTabStop = false,
            Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        _body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        _header.Children.Add(Ui.Glyph("\uE707", 12, "Accent"));
        _headerText.Margin = new Thickness(5, 0, 0, 0);
        _headerText.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(_headerText);
        _body.Children.Add(_header);

        Grid.SetRow(_view, 1);
        _body.Children.Add(_view);
        SetBody(_body);

        // A resize can change the column count or the header's visibility, so every size change
        // goes through Layout, which decides whether a rebuild is needed.
        SizeChanged += (_, _) => Layout();
    }

    public override IReadOnlyList<SettingField> Fields =>
        [
            new SettingField("show", "Show", FieldKind.Choice, "Hours") { Choices = ["Hours", "Days"] }
        ];

    /// <summary>
    /// Any stored value other than exactly "Days" selects the hourly view; a missing value falls
    /// back to "Hours".
    /// </summary>
    private bool Days => Context.Get("show", "Hours") == "Days";

    protected override void Render(WeatherData data)
    {
        _data = data;
        _builtColumns = -1; // force a rebuild on the next layout pass
        Layout();
    }

    /// <summary>Rebuilds the grid when its shape would change: more or fewer columns
    /// as the widget is resized, or a revealed header row.</summary>
    private void Layout()
    {
        // Before the first Render, or before the widget has a measured size, there is nothing to
        // size against. The first SizeChanged that follows with data present does the build.
        if (_data == null || ActualWidth <= 0 || ActualHeight <= 0) return;

        try
        {
            var days = Days;

            // The place's name appears only when the widget is tall enough for it.
            var headerVisible = days ? ActualHeight >= 215 : ActualHeight >= 140;
            _header.Visibility = headerVisible ? Visibility.Visible : Visibility.Collapsed;
            // The header text is refreshed on every pass, even when the view below it is kept.
            _headerText.Text = Context.App.Place + (Offline ? "  ·  offline" : "");

            // One hour column per 30 pixels of width, kept between 3 and 12. At 380 wide, 380/30 =
            // 12.67 truncates to 12; at 200 wide it gives 6; anything under 120 wide gives 3. Days
            // mode uses 7 as its comparison key with the rain column and 6 without it, so crossing
            // 250 pixels wide rebuilds.
            var columns = days ? (ActualWidth >= 250 ? 7 : 6) : Math.Clamp((int)(ActualWidth / 30), 3, 12);
            // The current view is kept only when its count matches, something is shown, and its
            // kind matches the setting. Switching from a 7-column hourly view to Days still
            // rebuilds, because the kind differs even though the counts match.
            if (columns == _builtColumns && _view.Content != null && (_view.Content is DaysView) == days)
                return;

            _builtColumns = columns;
            // The rain column in DaysView is shown only when the widget is at least 250 pixels
            // wide.
            _view.Content = days ? new DaysView(_data, Context.App.Use24Hour, ActualWidth >= 250)
                                 : BuildHours(_data, columns);
        }
        catch (Exception ex)
        {
            // The exception stops here instead of escaping the SizeChanged or Render caller.
            Log.Write("forecast", ex);
        }
    }

    /// <summary>The next hours as columns: time, condition, temperature, rain chance.</summary>
    private Grid BuildHours(WeatherData data, int count)
    {
        var grid = new Grid();
        // The grid gets one column per hour actually returned, so the loop follows hours.Count
        // rather than count.
        var hours = data.NextHours(count);

        // Four rows: time, icon, the star-height curve row that takes the leftover height, and
        // rain chance.
        for (var r = 0; r < 4; r++)
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = r == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });

        var h24 = Context.App.Use24Hour;
        for (var i = 0; i < hours.Count; i++)
        {
            var hour = hours[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The first column always reads "Now". The others show either the two-digit 24-hour
            // hour or ShortHour's form, such as "2p".
            var label = i == 0 ? "Now" : h24 ? hour.Time.ToString("HH", CultureInfo.CurrentCulture) : ShortHour(hour);
            var time = Ui.Text(label, "FontSmall", i == 0 ? "Accent" : "SubText", i == 0 ? FontWeights.SemiBold : FontWeights.Normal);

            var icon = new WeatherIcon(24) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 2) };
            icon.Set(hour.Code, hour.IsDay);

            // Chances under 10% show only a space, so that cell carries no number.
            var rain = Ui.Text(hour.Rain >= 10 ? hour.Rain + "%" : " ", "FontSmall", "Accent");

            // Each column's three cells go into rows 0, 1 and 3, leaving row 2 for the shared
            // curve. Trimming is turned off so a narrow column never cuts a label to an ellipsis.
            foreach (var (element, row) in new (FrameworkElement, int)[] { (time, 0), (icon, 1), (rain, 3) })
            {
                if (element is TextBlock tb) { tb.HorizontalAlignment = HorizontalAlignment.Center; tb.TextTrimming = TextTrimming.None; }
                Grid.SetColumn(element, i);
                Grid.SetRow(element, row);
                grid.Children.Add(element);
            }
        }

        // The temperature curve under the three text rows.
        var curve = new HourCurve(hours.Select(h => h.Temp).ToList(), hours.Select(h => Deg(h.Temp)).ToList());
        Grid.SetRow(curve, 2);
        // All columns are equal star widths, so HourCurve's step of width/n puts each point over
        // its column's center. Math.Max keeps the span at least 1 when there are no hours.
        Grid.SetColumnSpan(curve, Math.Max(1, hours.Count));
        grid.Children.Add(curve);

        return grid;
    }

    /// <summary>"2a" — the bare hour the way a clock reads it.</summary>
    private static string ShortHour(WeatherHour hour)
    {
        // Examples: hour 0 gives "12a", 11 gives "11a", 12 gives "12p", and 14 gives "2p".
        var h = hour.Time.Hour;
        return (h % 12 == 0 ? 12 : h % 12) + (h < 12 ? "a" : "p");
    }


    /// <summary>The week as rows: day, condition, temperature range with a bar.</summary>
    private sealed class DaysView : Grid
    {
        public DaysView(WeatherData data, bool h24, bool showRain)
        {
            var days = data.Days;
            // With no days the grid is left empty, which also avoids taking a range over nothing.
            if (days.Count == 0) return;

            // Seeded with the extreme doubles so the first day sets both bounds. Every RangeBar
            // then shares this week-wide min and max.
            var weekMin = double.MaxValue;
            var weekMax = double.MinValue;
            foreach (var d in days)
            {
                weekMin = Math.Min(weekMin, d.Min);
                weekMax = Math.Max(weekMax, d.Max);
            }

            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) }); // weekday
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) }); // icon
            // A zero width keeps the column indices fixed: rain cells still go to column 2 but
            // take up no space.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(showRain ? 38 : 0) }); // rain %; collapsed when narrow
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) }); // low
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // range bar
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) }); // high

            for (var i = 0; i < days.Count; i++)
            {
                var day = days[i];
                // Star rows split the height equally among the days.
                RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var name = Ui.Text(i == 0 ? "Today" : day.Date.ToString("ddd", CultureInfo.CurrentCulture), "FontBody",
                    i == 0 ? "Text" : "SubText", i == 0 ? FontWeights.SemiBold : FontWeights.Normal);
                var icon = new WeatherIcon(20) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                icon.Set(day.Code, true);
                // Chances under 10% leave the cell empty.
                var rain = Ui.Text(day.Rain >= 10 ? day.Rain + "%" : "", "FontSmall", "Accent");
                var low = Ui.Text(Deg(day.Min), "FontBody", "SubText");
                var high = Ui.Text(Deg(day.Max), "FontBody", "Text", FontWeights.SemiBold);
                low.TextAlignment = TextAlignment.Right;
                high.TextAlignment = TextAlignment.Right;

                // Today's bar also carries where right now falls.
                var bar = new RangeBar(weekMin, weekMax, day.Min, day.Max, i == 0 ? data.Now.Temp : null)
                {
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                foreach (var (element, column) in new (FrameworkElement, int)[]
                         {
                             (name, 0), (icon, 1), (rain, 2), (low, 3), (bar, 4), (high, 5)
                         })
                {
                    // Every cell in a row is centered vertically, so text, icon and bar share one
                    // midline.
                    element.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(element, column);
                    Grid.SetRow(element, i);
                    Children.Add(element);
                }
            }
        }
    }
}

/// <summary>
/// A low-to-high bar, with a dot where the value sits now when there is one.
/// Every row shares the week's overall range, so the bars line up and show where
/// each day's swing falls inside it.
/// </summary>
public sealed class RangeBar : Grid
{
    private readonly Border _fill = new() { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Created only when a current value was given; Place draws the dot only when it exists.
    /// </summary>
    private readonly Border? _dot;
    private readonly double _min;
    private readonly double _max;
    private readonly double _low;
    private readonly double _high;
    private readonly double? _now;

    public RangeBar(double min, double max, double low, double high, double? now)
    {
        _min = min;
        _max = max;
        _low = low;
        _high = high;
        _now = now;
        // The 6-pixel height also serves as the minimum fill width in Place.
        Height = 6;

        var track = new Border { CornerRadius = new CornerRadius(3) };
        track.SetResourceReference(Border.BackgroundProperty, "Track");
        _fill.CornerRadius = new CornerRadius(3);
        _fill.SetResourceReference(Border.BackgroundProperty, "Accent");
        // The track is added first, so the fill and the dot draw on top of it.
        Children.Add(track);
        Children.Add(_fill);

        if (now is double)
        {
            _dot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1.5)
            };
            _dot.SetResourceReference(Border.BackgroundProperty, "Text");
            _dot.SetResourceReference(Border.BorderBrushProperty, "Tile");
            Children.Add(_dot);
        }

        SizeChanged += (_, _) => Place();
    }

    /// <summary>
    /// Maps a value onto 0..width across the shared range, clamped at the ends. A flat range (every
    /// bound equal) maps everything to 0. Example: range 10..30, value 15, width 100 gives 0.25 ×
    /// 100 = 25.
    /// </summary>
    private double Pos(double value, double width) =>
        _max - _min < 0.000000001 ? 0 : Math.Clamp((value - _min) / (_max - _min), 0, 1) * width;

    private void Place()
    {
        var w = ActualWidth;
        if (w <= 0) return;

        var left = Pos(_low, w);
        var right = Pos(_high, w);
        _fill.Margin = new Thickness(left, 0, 0, 0);
        // The fill is at least Height wide, so a day whose low equals its high still shows a small
        // rounded pill. Example: low 15 and high 25 in 10..30 at width 100 give left 25, right 75
        // and width 50.
        _fill.Width = Math.Max(Height, right - left);

        if (_dot is not null && _now is double now)
            _dot.Margin = new Thickness(Math.Clamp(Pos(now, w) - 4, left, Math.Max(left, right - 6)), 0, 0, 0);
    }
}

/// <summary>
/// A slim curve across evenly spaced points, vertical position taken from the value:
/// cooler at the bottom, warmer at the top. Lighter than a chart so it reads at a glance.
/// </summary>
public sealed class HourCurve : Canvas
{
    private readonly IReadOnlyList<double> _values;
    /// <summary>
    /// Place replaces the whole point collection on each pass.
    /// </summary>
    private readonly Polyline _line = new()
    {
        StrokeLineJoin = PenLineJoin.Round,
        StrokeThickness = 2,
        Opacity = 0.55
    };
    /// <summary>
    /// One dot and one label holder per value, at the same index as _values.
    /// </summary>
    private readonly List<(Ellipse dot, Grid holder)> _points = [];

    public HourCurve(IReadOnlyList<double> values, IReadOnlyList<string> labels)
    {
        _values = values;
        ClipToBounds = false;

        _line.SetResourceReference(Shape.StrokeProperty, "Accent");
        Children.Add(_line);

        for (var i = 0; i < values.Count; i++)
        {
            var dot = new Ellipse { Width = 7, Height = 7 };
            dot.SetResourceReference(Shape.FillProperty, "Accent");

            // The temperature sits on the curve itself, centered in a holder as
            // wide as its column.
            var label = Ui.Text(labels[i], "FontBody", "Text", FontWeights.SemiBold);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.TextTrimming = TextTrimming.None;
            var holder = new Grid();
            holder.Children.Add(label);

            Children.Add(dot);
            Children.Add(holder);
            _points.Add((dot, holder));
        }

        SizeChanged += (_, _) => Place();
    }

    private void Place()
    {
        var n = _values.Count;
        double w = ActualWidth, h = ActualHeight;
        // Nothing is placed before the canvas is measured, or when there are no values.
        if (n == 0 || w <= 0 || h <= 0) return;

        var step = w / n;                 // columns match the hour rows
        const double labelHeight = 22;    // the temperature above the curve
        const double foot = 6;
        var min = _values.Min();
        var max = _values.Max();

        var points = new PointCollection();
        for (var i = 0; i < n; i++)
        {
            // rel runs from 0 at the coldest value to 1 at the warmest. When all values are equal,
            // every point sits at 0.5, the middle.
            var rel = max - min < 0.000000001 ? 0.5 : (_values[i] - min) / (max - min);
            double x = step * (i + 0.5);
            // A 22-pixel label band sits on top, and the plotting height is h minus that band, the
            // foot and the 7-pixel dot. Example: with h = 80 the plot is 45, so the warmest value
            // lands at y = 25.5 and the coldest at 70.5, leaving 9.5 pixels (foot plus half a dot)
            // below.
            double y = labelHeight + (1 - rel) * Math.Max(0, h - labelHeight - foot - 7) + 3.5;
            points.Add(new Point(x, y));

            var (dot, holder) = _points[i];
            // The 7-pixel dot is centered on the point by subtracting half its size.
            SetLeft(dot, x - 3.5);
            SetTop(dot, y - 3.5);
            // Each holder is one column wide and centered on x, so its centered label sits over
            // the point; its top is placed 24 pixels above the point.
            holder.Width = step;
            SetLeft(holder, x - step / 2);
            SetTop(holder, y - 24);
        }

        _line.Points = points;
    }
}

/// <summary>Weather drawn as layered glyphs: a sun or moon behind cloud behind the
/// form of precipitation, picked from the code by kind and day or night.</summary>
public sealed class WeatherIcon : Viewbox
{
    private const string Sun = "\uE706";
    private const string Moon = "\uE708";
    private const string Cloud = "\uE753";
    private const string Droplet = "\uEB42";
    private const string Waves = "\uEDA8";
    private const string Bolt = "\uE945";
    private const string Flake = "\uEA38";

    private readonly Canvas _canvas;
    /// <summary>
    /// The last drawn code and day flag; Set skips the rebuild when both match.
    /// </summary>
    private int _code = -1;
    private bool _day;

    public WeatherIcon(double size)
    {
        // Layers are placed in a fixed 100×100 space, and the Viewbox scales it uniformly to the
        // requested size.
        _canvas = new Canvas { Width = 100, Height = 100 }; // the layers' own coordinate space
        Width = size;
        Height = size;
        Stretch = Stretch.Uniform;
        Child = _canvas;
    }

    /// <summary>Sets the condition to draw; rebuilds only when the code or the day/night turns.</summary>
    public void Set(int code, bool isDay)
    {
        if (code == _code && isDay == _day) return;
        _code = code;
        _day = isDay;
        _canvas.Children.Clear();

        // Small icons draw the precipitation larger so it still reads.
        var scale = Width < 32 ? 1.5 : 1;

        var sunOrMoon = isDay ? Sun : Moon;
        var sunBrush = isDay ? "Warn" : "Text";

        // Any kind without a case leaves the canvas empty after the clear above.
        switch (WeatherCodes.Kind(code))
        {
            case WeatherKind.Clear:
                // At night the moon is drawn smaller than the daytime sun: 80 against 92.
                Layer(sunOrMoon, 50, 50, isDay ? 92 : 80, sunBrush);
                break;
            case WeatherKind.PartlyCloudy:
                Layer(sunOrMoon, 27, 27, isDay ? 46 : 42, sunBrush);
                Layer(Cloud, 57, 66, 76, "Text");
                break;
            case WeatherKind.Cloudy:
                Layer(Cloud, 50, 52, 92, "Text");
                break;
            case WeatherKind.Fog:
                Layer(Cloud, 50, 38, 84, "Text");
                Layer(Waves, 50, 83, 46, "SubText");
                break;
            case WeatherKind.Drizzle:
                Layer(Cloud, 50, 38, 84, "Text");
                Layer(Droplet, 34, 78, 12 * scale, "Accent");
                Layer(Droplet, 50, 84, 12 * scale, "Accent");
                Layer(Droplet, 66, 78, 12 * scale, "Accent");
                break;
            case WeatherKind.Rain:
                Layer(Cloud, 50, 36, 84, "Text");
                Layer(Droplet, 32, 78, 18 * scale, "Accent");
                Layer(Droplet, 50, 86, 18 * scale, "Accent");
                Layer(Droplet, 68, 78, 18 * scale, "Accent");
                break;
            case WeatherKind.Showers:
                Layer(sunOrMoon, 25, 25, isDay ? 38 : 34, sunBrush);
                Layer(Cloud, 60, 45, 74, "Text");
                Layer(Droplet, 46, 84, 18 * scale, "Accent");
                Layer(Droplet, 66, 84, 18 * scale, "Accent");
                break;
            case WeatherKind.Snow:
                Layer(Cloud, 50, 36, 84, "Text");
                Layer(Flake, 32, 78, 18 * scale, "Text");
                Layer(Flake, 50, 86, 18 * scale, "Text");
                Layer(Flake, 68, 78, 18 * scale, "Text");
                break;
            case WeatherKind.Thunderstorm:
                Layer(Cloud, 50, 36, 84, "Text");
                Layer(Bolt, 50, 78, 36, "Warn");
                break;
        }
    }

    /// <summary>One glyph laid over the icon, its center at the given point.</summary>
    private void Layer(string glyph, double cx, double cy, double size, string brush)
    {
        // The holder is as large as the glyph, so offsetting it by half the size centers the glyph
        // on (cx, cy).
        var holder = new Grid { Width = size, Height = size };
        var block = Ui.Glyph(glyph, size, brush);
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.VerticalAlignment = VerticalAlignment.Center;
        holder.Children.Add(block);
        Canvas.SetLeft(holder, cx - size / 2);
        Canvas.SetTop(holder, cy - size / 2);
        _canvas.Children.Add(holder);
    }
}
