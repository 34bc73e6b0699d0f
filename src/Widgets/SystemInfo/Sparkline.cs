/*
 * Draws a metric's recent samples as a line across the element, newest at the right edge. The
 * owner refills it through Clear and Add on every update; each change marks the element for one
 * redraw. Maximum fixes the top of the scale, or at 0 lets the samples' own peak set it. The line
 * colour is the Stroke dependency property, which owners bind to a theme resource key.
 */
using System.Windows;
using System.Windows.Media;

namespace NestDock.Widgets.SystemInfo;

/// <summary>A small line chart of the last minute of one metric.</summary>
internal sealed class Sparkline : FrameworkElement
{
    /// <summary>One slot per sample of the minute the stats service keeps, so the time scale stays fixed.</summary>
    private const int Capacity = 60;

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(Sparkline),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly List<double> _samples = [];

    /// <param name="strokeKey">Resource key of the line's brush.</param>
    public Sparkline(string strokeKey) => SetResourceReference(StrokeProperty, strokeKey);

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    /// <summary>The value drawn at the top edge; 0 scales to the largest sample held.</summary>
    public double Maximum { get; set; }

    public void Clear()
    {
        _samples.Clear();
        InvalidateVisual();
    }

    /// <summary>Appends the newest sample, dropping the oldest past a minute's worth.</summary>
    public void Add(double value)
    {
        _samples.Add(value);
        if (_samples.Count > Capacity) _samples.RemoveAt(0);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (_samples.Count < 2 || w <= 0 || h <= 0) return;

        // With no fixed ceiling the peak fills the height; all zeros keep a tiny ceiling (1e-9),
        // so nothing divides by zero, and lie flat on the bottom.
        var top = Maximum > 0 ? Maximum : Math.Max(_samples.Max(), 1e-9);
        var step = w / (Capacity - 1);
        // The newest sample sits on the right edge, so a short history grows in from the right.
        var x0 = w - step * (_samples.Count - 1);

        var line = new StreamGeometry();
        using (var ctx = line.Open())
        {
            for (var i = 0; i < _samples.Count; i++)
            {
                // A sample above the ceiling is held at the top edge rather than drawn outside.
                var y = h - Math.Clamp(_samples[i] / top, 0, 1) * h;
                var point = new Point(x0 + i * step, y);
                if (i == 0) ctx.BeginFigure(point, false, false);
                else ctx.LineTo(point, true, true);
            }
        }
        line.Freeze();
        dc.DrawGeometry(null, new Pen(Stroke, 1.5) { LineJoin = PenLineJoin.Round }, line);
    }
}
