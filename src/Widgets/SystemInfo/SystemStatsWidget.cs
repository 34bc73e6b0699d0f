/*
 * Shows one row each for CPU, memory, GPU, download and upload, stacked in a one-column grid; each
 * row has a label, an optional chart and the current reading. Start subscribes to the shared stats
 * service's Updated event and runs OnUpdated at once, so the rows fill without waiting for the
 * first update. Stop unsubscribes, and a settings change reruns the same handler. Apply works out
 * which rows and charts are visible. Each Row owns its chart scaling and the load-based colour of
 * its reading.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

/// <summary>CPU, RAM, GPU and network utilisation as one row per metric, with an optional chart of how that metric has moved over the last minute.</summary>
[Widget("system-stats", "System vitals", "System", Glyph = "\uE9D9",
    Description = "CPU, memory, GPU and network with a live chart of the last minute.",
    Width = 320, Height = 230, MinWidth = 250, MinHeight = 170, Order = 1)]
public sealed partial class SystemStatsWidget : Widget
{
    /// <summary>
    /// The labels are shown as they stand. A percent row gets the larger value font, a wider
    /// readout column, a chart ceiling of 100 and load colouring; the two network rows get none of
    /// these.
    /// </summary>
    private readonly Row _cpu = new("CPU", percent: true), _ram = new("RAM", percent: true), _gpu = new("GPU", percent: true), _down = new("↓  Down", percent: false), _up = new("↑  Up", percent: false);
    private readonly UniformGrid _rows = new() { Columns = 1 };

    public SystemStatsWidget()
    {
        foreach (var row in new[] { _cpu, _ram, _gpu, _down, _up }) _rows.Children.Add(row.Root);
        // Fill leaves Maximum untouched when it is given no minimum scale, so the zero set here
        // stays for both network charts.
        _down.Spark.Maximum = _up.Spark.Maximum = 0; // network follows current traffic: the peak reaches the top
        Content = _rows;
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("cpu",  "Show CPU",     FieldKind.Toggle, "true"),
        new("ram",  "Show memory",  FieldKind.Toggle, "true"),
        new("gpu",  "Show GPU",     FieldKind.Toggle, "true") { Hint = "Only shown when a GPU is found." },
        new("net",  "Show network", FieldKind.Toggle, "true"),
        new("charts", "Show charts", FieldKind.Toggle, "true"),
    ];

    public override void SettingsChanged() => OnUpdated();

    public override void Start() { SystemStatsService.Shared.Updated += OnUpdated; OnUpdated(); }

    public override void Stop() => SystemStatsService.Shared.Updated -= OnUpdated;

    private void Apply(bool hasGpu)
    {
        // The GPU toggle is masked by hasGpu before the all-off check, so a GPU toggle left on
        // without a GPU counts as off.
        bool cpu = Context.GetBool("cpu", true), ram = Context.GetBool("ram", true), gpu = Context.GetBool("gpu", true) && hasGpu, net = Context.GetBool("net", true);
        // With every row hidden the widget would be empty, so all of them are switched back on.
        // For example, CPU, memory and network off with no GPU makes all four false here, then all
        // true.
        if (!cpu && !ram && !gpu && !net) cpu = ram = gpu = net = true;
        // GPU is masked again because the line above can switch it on; in that example the result
        // is CPU, memory and both network rows.
        gpu &= hasGpu;
        var chart = Context.GetBool("charts", true);
        SetRow(_cpu, cpu, chart);
        SetRow(_ram, ram, chart);
        SetRow(_gpu, gpu, chart);
        SetRow(_down, net, chart);
        SetRow(_up, net, chart);
    }

    private static void SetRow(Row row, bool visible, bool chart)
    {
        row.Root.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        row.Spark.Visibility = chart ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One status row: label, the last minute of this metric drawn to scale, then the current reading.</summary>
    private sealed class Row
    {
        private readonly TextBlock _value, _sub = Ui.Text("", "FontSmall", "SubText");
        private readonly bool _percent;
        private string _brush = "Accent";
        private bool _tall = true;

        public Row(string label, bool percent)
        {
            _percent = percent;
            _value = Ui.Text("–", percent ? "FontTitle" : "FontBody", "Text", FontWeights.SemiBold, true);
            _value.HorizontalAlignment = HorizontalAlignment.Right;
            _sub.HorizontalAlignment = HorizontalAlignment.Right;
            _sub.Visibility = Visibility.Collapsed;
            Spark = new Sparkline("Accent") { Margin = new Thickness(8, 5, 12, 5), Maximum = 100 };

            var name = Ui.Text(label, "FontSmall", "SubText", FontWeights.SemiBold);
            name.VerticalAlignment = VerticalAlignment.Center;
            var readout = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            readout.Children.Add(_value);
            readout.Children.Add(_sub);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 20 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(percent ? 86 : 78) });
            Grid.SetColumn(Spark, 1);
            Grid.SetColumn(readout, 2);
            grid.Children.Add(name);
            grid.Children.Add(Spark);
            grid.Children.Add(readout);
            Root = Ui.Tile(grid, 9, new Thickness(10, 2, 10, 2), false);
            Root.Margin = new Thickness(0, 2, 0, 2);
            // the unit sits under the tile's padding, so allow for it; short tiles drop it
            Root.SizeChanged += (_, _) => { _tall = Root.ActualHeight >= 38; _sub.Visibility = _tall && _sub.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed; };
        }

        public Border Root { get; }
        public Sparkline Spark { get; }

        /// <summary>Loads a chart, scaled by whichever is larger of <paramref name="minScale"/> and the samples' own maximum. Percentages pass 100 so a metric idling near the bottom still reads as near the bottom; network passes 0 and tracks itself, since a chart is far more legible when it fills the row than when it sits in the bottom twenty percent of a fixed scale.</summary>
        public void Fill(double[] values, double minScale = 0)
        {
            // With minScale 100 and a peak sample of 40 the ceiling becomes 110; with a peak of
            // 120 it becomes 132. With 0 the ceiling is left as it was.
            if (minScale > 0)
            {
                // headroom over the sample maximum, so a line doesn't sit on the top edge
                var scale = minScale;
                foreach (var sample in values) scale = Math.Max(scale, sample);
                Spark.Maximum = scale * 1.1;
            }
            Spark.Clear();
            // The chart is rebuilt from the whole array on each call rather than appended to.
            foreach (var sample in values) Spark.Add(sample);
        }

        /// <summary>Sets the reading; <paramref name="load"/> drives the colour of percentage rows (0-100, ignored for rates). The unit caption sits under the value, but in a short tile it has nowhere to go, so it is dropped rather than being drawn across the value.</summary>
        public void Show(string value, string sub, double load)
        {
            _value.Text = value;
            _sub.Text = sub;
            _sub.Visibility = _tall && sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // network traffic is not a measure of load, so it keeps the accent colour
            var brush = !_percent ? "Accent" : load >= 92 ? "Bad" : load >= 75 ? "Warn" : "Accent";
            // _brush starts as Accent, which matches the chart's initial stroke, so resource
            // references are only reset when the colour band actually changes.
            if (brush == _brush) return;
            _brush = brush;
            Spark.SetResourceReference(Sparkline.StrokeProperty, brush);
            // In the normal band the number uses the plain text colour; only Warn and Bad colour
            // the value as well as the chart.
            _value.SetResourceReference(TextBlock.ForegroundProperty, brush == "Accent" ? "Text" : brush);
        }
    }
}
