/*
 * Shows processor, memory, graphics and disk load as four ring gauges. Start subscribes OnUpdated
 * to the shared SystemStatsService and calls it once, and Stop unsubscribes. Layout runs on each
 * size change and picks a column count and ring size for the visible gauges. Each Gauge changes
 * its ring colour past its own warn and bad limits.
 */
using System.Windows;
using System.Windows.Controls;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

// CPU, memory, GPU, disk as round gauges. It reads the shared SystemStatsService
// and does not keep its own copy of the counters.
[Widget("system-rings", "System rings", "System", Glyph = "\uEA8A", Description = "CPU, memory, GPU and disk as round gauges.", Width = 360, Height = 140, MinWidth = 220, MinHeight = 96, Order = 2)]
public sealed partial class SystemRingsWidget : Widget
{
    private readonly Gauge _cpu;
    private readonly Gauge _ram;
    private readonly Gauge _gpu;
    private readonly Gauge _disk;

    private readonly Gauge[] _all;
    private readonly Grid _host;
    private readonly WrapPanel _wrap;

    public SystemRingsWidget()
    {
        // The disk gauge gets higher limits, 85 and 95, than the other three at 75 and 92.
        _cpu = new Gauge("CPU", warn: 75, bad: 92);
        _ram = new Gauge("RAM", warn: 75, bad: 92);
        _gpu = new Gauge("GPU", warn: 75, bad: 92);
        _disk = new Gauge("Disk", warn: 85, bad: 95);

        _host = new Grid();
        _wrap = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _all = [_cpu, _ram, _gpu, _disk];
        foreach (var g in _all) _wrap.Children.Add(g.Root);

        _host.Children.Add(_wrap);
        _host.SizeChanged += (_, _) => Layout();
        Content = _host;
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("cpu", "Show CPU", FieldKind.Toggle, "true"),
        new("ram", "Show memory", FieldKind.Toggle, "true"),
        new("gpu", "Show GPU", FieldKind.Toggle, "true") { Hint = "Only shown when a GPU is found." },
        new("disk", "Show disk", FieldKind.Toggle, "true"),
    ];

    public override void SettingsChanged() => OnUpdated();

    /// <summary>
    /// Calling OnUpdated right after subscribing fills the gauges without waiting for the next
    /// Updated event.
    /// </summary>
    public override void Start()
    {
        SystemStatsService.Shared.Updated += OnUpdated;
        OnUpdated();
    }

    public override void Stop() => SystemStatsService.Shared.Updated -= OnUpdated;

    /// <summary>
    /// Returns true only when the visibility actually changed; setting a state the gauge already
    /// has does nothing.
    /// </summary>
    private static bool Set(Gauge g, bool visible)
    {
        var want = visible ? Visibility.Visible : Visibility.Collapsed;
        if (g.Root.Visibility == want) return false;

        g.Root.Visibility = want;
        return true;
    }

    // Tries every column count and keeps the one that gives the largest ring.
    private void Layout()
    {
        var w = _host.ActualWidth;
        var h = _host.ActualHeight;
        var visible = _all.Count(g => g.Root.Visibility == Visibility.Visible);
        if (w <= 0 || h <= 0 || visible == 0) return;

        var ring = -1.0;
        var cell = 80.0;

        // For 360×140 with four gauges: one column gives min(350, 35−24) = 11, two give 46, three
        // also give 46 and are skipped because a tie keeps the fewer columns, and four give
        // min(80, 116, 78) = 78. The result is four across, with cells of 90 and rings of 78.
        for (var columns = 1; columns <= visible; columns++)
        {
            var rows = (visible + columns - 1) / columns;

            // Flooring keeps columns × cell within the width, so the WrapPanel fits that many
            // gauges in each row.
            var byWidth = Math.Floor(w / columns);
            var ringFor = Math.Min(Math.Min(byWidth - 10, h / rows - 24), 78);
            if (ringFor <= ring) continue;

            ring = ringFor;
            cell = byWidth;
        }

        // If no count gives a ring above −1, cell stays 80 and the ring uses the floor of 30.
        foreach (var g in _all)
            g.Resize(cell, Math.Max(30, ring));
    }

    private sealed class Gauge
    {
        private readonly TextBlock _value = Ui.Text("–", "FontBody", "Text", FontWeights.SemiBold, true);
        private readonly TextBlock _label;
        private readonly Ring _ring;
        private readonly double _warn;
        private readonly double _bad;

        /// <summary>
        /// The brush key in use, so Set only reassigns the ring's brush when the band changes.
        /// </summary>
        private string _brush = "Accent";

        public Gauge(string label, double warn, double bad)
        {
            _warn = warn;
            _bad = bad;

            _value.HorizontalAlignment = HorizontalAlignment.Center;
            _value.VerticalAlignment = VerticalAlignment.Center;
            _ring = new Ring(5, "Accent", _value) { Width = 62, Height = 62, HorizontalAlignment = HorizontalAlignment.Center };

            _label = Ui.Text(label, "FontSmall", "SubText");
            _label.HorizontalAlignment = HorizontalAlignment.Center;
            _label.Margin = new Thickness(0, 4, 0, 0);

            Root = new StackPanel { Width = 80, Margin = new Thickness(0, 2, 0, 2) };
            Root.Children.Add(_ring);
            Root.Children.Add(_label);
        }

        public StackPanel Root { get; }

        public void Resize(double cell, double ring)
        {
            Root.Width = cell;
            _ring.Width = _ring.Height = ring;

            // The centred figure must fit inside the ring.
            _value.SetResourceReference(TextBlock.FontSizeProperty, ring < 56 ? "FontSmall" : "FontBody");
        }

        public void Set(double percent, string? label = null)
        {
            // A reading of 80 sets the ring value to 0.8.
            _ring.Value = percent / 100;
            _value.Text = SysFormat.Percent(percent);
            if (label is not null) _label.Text = label;

            // Both limits are inclusive: with 75 and 92, a reading of 74.9 is Accent, 80 is Warn
            // and 92 is Bad.
            var brush = percent >= _bad ? "Bad" : percent >= _warn ? "Warn" : "Accent";
            if (brush == _brush) return;

            _brush = brush;
            _ring.FillBrush = brush;
        }
    }
}
