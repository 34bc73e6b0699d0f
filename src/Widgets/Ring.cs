/*
 * Draws a themed circular progress ring as a Grid with the arc element at the bottom and an
 * optional centre element on top. The public Ring only forwards: Value clamps and passes the
 * fraction down, and FillBrush rebinds the arc's fill to a theme resource key. The nested arc
 * keeps its track brush, fill brush and fraction as dependency properties that re-render on
 * change. OnRender draws the full track circle first and then the filled arc clockwise from twelve
 * o'clock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NestDock.Widgets;

/// <summary>
/// A circular progress arc with a track and a filled portion, both bound to theme resources.
///
/// The ring is drawn directly through a DrawingContext, so the arc looks the same under every
/// system theme. An optional element can sit at the ring's centre.
/// </summary>
public sealed class Ring : Grid
{
    /// <summary>
    /// The only drawn child; every public member of Ring reads or writes through it.
    /// </summary>
    private readonly RingArc _arc;

    /// <param name="thickness">Stroke width, in pixels.</param>
    /// <param name="brush">Resource key of the filled portion.</param>
    /// <param name="center">Optional element at the ring's centre, such as a label.</param>
    public Ring(double thickness = 6, string brush = "Accent", UIElement? center = null)
    {
        // Thickness is a plain property with no render flag, so it is set only here, before the
        // first layout.
        _arc = new RingArc { Thickness = thickness };
        // Resource references re-resolve when the theme dictionary changes, so both brushes follow
        // theme switches without code.
        _arc.SetResourceReference(RingArc.TrackProperty, "Track");
        _arc.SetResourceReference(RingArc.FillProperty, brush);
        // Added before the centre element, so Grid stacks the centre element above the arc.
        Children.Add(_arc);

        if (center is not null)
            Children.Add(center);
    }

    /// <summary>Fill fraction, clamped to 0–1.</summary>
    public double Value
    {
        get => _arc.Value;
        // NaN and infinities become 0; 1.4 becomes 1 and -0.2 becomes 0.
        set => _arc.Value = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    /// <summary>Re-points the filled portion at another theme resource and repaints.</summary>
    public string FillBrush
    {
        set => _arc.SetResourceReference(RingArc.FillProperty, value);
    }

    private sealed class RingArc : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes any change re-run OnRender; Gray and White apply only until the
        /// resource reference resolves.
        /// </summary>
        public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(
            nameof(Track), typeof(Brush), typeof(RingArc),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(RingArc),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(RingArc),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Track
        {
            get => (Brush)GetValue(TrackProperty);
            set => SetValue(TrackProperty, value);
        }

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Thickness { get; set; } = 6;

        protected override void OnRender(DrawingContext dc)
        {
            var d = Math.Min(ActualWidth, ActualHeight);
            // Skips drawing when two strokes would not fit; at 10×10 with thickness 6, 10 ≤ 12, so
            // nothing is drawn.
            if (d <= Thickness * 2) return;

            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            // Shrinks the radius by half a stroke so the stroke stays inside the bounds: d = 100
            // and thickness 6 give r = 47, and the stroke spans 44 to 50 from the centre.
            var r = (d - Thickness) / 2;

            dc.DrawEllipse(null, new Pen(Track, Thickness), c, r, r);

            // Clamps again because the fraction can reach this property without passing through
            // Ring.Value.
            var v = Math.Clamp(Value, 0, 1);
            if (v <= 0) return;

            var pen = new Pen(Fill, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            // A full circle cannot be drawn as an arc between coincident points.
            if (v >= 0.9999)
            {
                dc.DrawEllipse(null, pen, c, r, r);
                return;
            }

            var angle = v * 2 * Math.PI;
            var start = new Point(c.X, c.Y - r);
            // The angle is measured clockwise from the top, and screen y grows downward; v = 0.25
            // gives angle π/2, so the end is (c.X + r, c.Y), the three o'clock point.
            var end = new Point(c.X + r * Math.Sin(angle), c.Y - r * Math.Cos(angle));

            var g = new StreamGeometry();
            using (var sc = g.Open())
            {
                sc.BeginFigure(start, false, false);
                // isLargeArc is true above one half, so v = 0.75 takes the 270° path instead of
                // the short 90° one between the same points.
                sc.ArcTo(end, new Size(r, r), 0, v > 0.5, SweepDirection.Clockwise, true, true);
            }
            // Freezing makes the geometry immutable before it is handed to the drawing context.
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
    }
}
