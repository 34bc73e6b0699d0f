/*
 * Keeps a per-day glass count saved under the "data" key, draws it as a glass that fills, and
 * sends reminders while the goal is unmet. Start loads the saved Day, subscribes Minute to the
 * ticker and draws without animation, and Stop removes that handler. Add, Undo and ResetToday each
 * change the Day, save it, then call Show, which rebuilds the texts, the undo state and the glass
 * level from Goal and GlassMl. Minute catches the change of date and decides whether a reminder is
 * due, using _lastNudge as the shared timer that Add also restarts. The nested GlassVisual only
 * draws: it animates Level and paints the body, water, marks and rim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NestDock.Services;

namespace NestDock.Widgets.Media;

/// <summary>Drink water: a glass that fills through the day, a streak, reminders.</summary>
[Widget("water", "Water", "Media & reminders", Glyph = "\uEB42",
    Description = "Track your daily water and get gentle reminders.",
    Width = 220, Height = 270, MinWidth = 170, MinHeight = 200, Order = 3)]
public sealed class WaterWidget : Widget
{
    /// <summary>
    /// Holds the count together with the date string it belongs to, and RollOver compares that
    /// string with Today.
    /// </summary>
    private Day _day = new();
    /// <summary>
    /// The time the reminder interval is measured from. Start, Add, every minute outside the
    /// window, and each notification reset it.
    /// </summary>
    private DateTime _lastNudge = DateTime.Now;

    private readonly GlassVisual _glass = new();
    private readonly Button _undo;
    private readonly TextBlock _amount = Ui.Text("", "FontLarge", "Text", FontWeights.SemiBold, true);
    private readonly TextBlock _percent = Ui.Text("", "FontTitle", "Accent", FontWeights.SemiBold, true);
    private readonly TextBlock _goalText = Ui.Text("", "FontSmall", "SubText", null, false);

    public WaterWidget()
    {
        var header = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _percent.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_percent, 1);
        header.Children.Add(_amount);
        header.Children.Add(_percent);

        _undo = Ui.IconButton("\uE738", Undo, "Take one glass off", 32, 13, "Text");
        var add = Ui.PillButton("+1 glass", Add, glyph: "\uE710", accent: true);
        add.HorizontalAlignment = HorizontalAlignment.Stretch;

        var actions = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        add.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(add, 1);
        actions.Children.Add(_undo);
        actions.Children.Add(add);

        // The glass row is star-sized and the other three rows size to their content, so only the
        // glass shrinks when the tile gets smaller.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(_glass);
        Grid.SetRow(header, 1);
        root.Children.Add(header);
        Grid.SetRow(_goalText, 2);
        root.Children.Add(_goalText);
        Grid.SetRow(actions, 3);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// These keys and defaults match the keys and fallbacks that Goal, GlassMl and Minute read
    /// back.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new("goal", "Daily goal (glasses)", FieldKind.Number, "8") { Min = 1, Max = 30 },
        new("glass", "Glass size (ml)", FieldKind.Number, "250") { Min = 50, Max = 1000 },
        new("every", "Remind every (minutes, 0 = off)", FieldKind.Number, "60") { Min = 0, Max = 480 },
        new("from", "Remind from", FieldKind.Time, "08:00"),
        new("until", "Remind until", FieldKind.Time, "22:00")
    ];

    public override IEnumerable<(string Label, Action Invoke)> MenuItems => [("Reset today's count", ResetToday)];

    public override void Start()
    {
        // With nothing saved, the new Day has an empty Date, so the RollOver below stamps it with
        // today's date and saves it.
        _day = Context.LoadData<Day>("data") ?? new Day();
        // The first reminder can come no sooner than one full interval after start.
        _lastNudge = DateTime.Now;
        // Runs before Show so that a count saved on an earlier date is replaced rather than shown.
        RollOver();
        Ticker.Minute += Minute;
        Show(animate: false);
    }

    public override void Stop() => Ticker.Minute -= Minute;

    public override void SettingsChanged() => Show(animate: true);

    /// <summary>Test hook: pretend we are at this glass count right now.</summary>
    public void Load(int glasses)
    {
        // Sets the count directly without saving it and without calling RollOver.
        _day = new Day { Date = Today, Glasses = glasses };
        Show(animate: false);
    }

    /// <summary>
    /// Uses the local date in invariant culture, so the stored string compares equal whatever the
    /// user's locale, and the day changes at local midnight.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamped to the same range as the field. A minimum of 1 also keeps the division in Show from
    /// being by zero.
    /// </summary>
    private int Goal => (int)Math.Clamp(Context.GetNumber("goal", 8), 1, 30);
    private int GlassMl => (int)Math.Clamp(Context.GetNumber("glass", 250), 50, 1000);

    /// <summary>
    /// Returns true only when it replaced the Day. Callers take that to mean the count is now zero.
    /// </summary>
    private bool RollOver()
    {
        if (_day.Date == Today) return false;
        _day = new Day { Date = Today };
        Context.SaveData(_day, "data");
        return true;
    }

    private void Add()
    {
        // A glass added just after midnight first rolls the day over, so it counts as 1 for the
        // new day.
        RollOver();
        _day.Glasses++;
        // Drinking counts as a nudge and restarts the reminder interval.
        _lastNudge = DateTime.Now;
        Context.SaveData(_day, "data");
        Show(animate: true);
    }

    private void Undo()
    {
        // After a rollover the new day is shown and there is nothing to undo, and the count never
        // goes below zero.
        if (RollOver()) Show(animate: false);
        if (_day.Glasses <= 0) return;
        _day.Glasses--;
        Context.SaveData(_day, "data");
        Show(animate: true);
    }

    /// <summary>
    /// Unlike RollOver, this always replaces the Day even when the date is the same. It leaves
    /// _lastNudge untouched.
    /// </summary>
    private void ResetToday()
    {
        _day = new Day { Date = Today };
        Context.SaveData(_day, "data");
        Show(animate: true);
    }

    private void Show(bool animate)
    {
        int goal = Goal;
        int ml = GlassMl;
        int done = _day.Glasses;
        int total = done * ml;
        // Can go above 1: 10 of 8 glasses gives 1.25, shown as "125%", while SetLevel clamps the
        // glass to full.
        double fraction = (double)done / goal;

        // For example, 3 glasses of 250 ml gives "750 ml". N0 adds the culture's group separators.
        _amount.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} ml", total);
        _percent.Text = string.Format(CultureInfo.CurrentCulture, "{0:0}%", fraction * 100);
        bool reached = done >= goal;
        // A resource reference, so the colour follows theme changes.
        _percent.SetResourceReference(TextBlock.ForegroundProperty, reached ? "Good" : "Accent");
        _goalText.Text = reached
            ? string.Format(CultureInfo.CurrentCulture, "Goal reached: {0:N0} ml", goal * ml)
            : string.Format(CultureInfo.CurrentCulture, "{0} of {1} glasses · goal {2:N0} ml", done, goal, goal * ml);

        _undo.IsEnabled = done > 0;
        _undo.Opacity = done > 0 ? 1 : 0.35;

        // Marks are used only for goals up to 16. A value of 0 turns them off, because OnRender
        // draws marks only when Marks > 1.
        _glass.Marks = goal is <= 16 ? goal : 0;
        _glass.SetLevel(fraction, animate);
        _glass.Reached = reached;
        // A new goal can change the marks while the level stays, so the glass is drawn again.
        _glass.InvalidateVisual();
    }

    private void Minute()
    {
        // Minute also serves as the midnight check. Drawing without animation empties the glass at
        // once.
        if (RollOver()) Show(animate: false);

        int every = (int)Math.Clamp(Context.GetNumber("every", 60), 0, 480);
        if (every <= 0) return;
        var now = DateTime.Now;
        var from = MediaKit.ParseTime(Context.Get("from", "08:00"), TimeSpan.FromHours(8));
        var until = MediaKit.ParseTime(Context.Get("until", "22:00"), TimeSpan.FromHours(22));
        var n = now.TimeOfDay;
        // Both ends are inclusive. For a window from 22:00 until 06:00, which crosses midnight,
        // 23:30 passes through n >= from and 12:00 fails both tests.
        bool inWindow = from <= until ? (n >= from && n <= until) : (n >= from || n <= until);
        if (!inWindow)
        {
            // Holding the timer at now means the first reminder inside the window comes a full
            // interval after the window opens.
            _lastNudge = now;
            return;
        }
        // No reminders once the goal is met. With every = 60 and the last nudge at 09:00, the tick
        // at 09:59 waits and the tick at 10:00 notifies.
        if (_day.Glasses >= Goal || now - _lastNudge < TimeSpan.FromMinutes(every)) return;
        _lastNudge = now;
        Context.Notify("Time for some water", string.Format(CultureInfo.CurrentCulture,
            "{0} of {1} glasses so far today.", _day.Glasses, Goal), "\uEB42");
    }

    /// <summary>
    /// Public with settable properties so Context can save and load it under "data".
    /// </summary>
    public sealed class Day
    {
        public int Glasses { get; set; }
        public string Date { get; set; } = "";
    }

    private sealed class GlassVisual : FrameworkElement
    {
        /// <summary>
        /// Level is the fill ratio from 0 to 1. AffectsRender repaints on every animation frame.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
            nameof(Level), typeof(double), typeof(GlassVisual),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty WaterProperty = DependencyProperty.Register(
            nameof(Water), typeof(Brush), typeof(GlassVisual),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty RimProperty = DependencyProperty.Register(
            nameof(Rim), typeof(Brush), typeof(GlassVisual),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty InnerProperty = DependencyProperty.Register(
            nameof(Inner), typeof(Brush), typeof(GlassVisual),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MarkBrushProperty = DependencyProperty.Register(
            nameof(MarkBrush), typeof(Brush), typeof(GlassVisual),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
        public Brush? Water { get => (Brush?)GetValue(WaterProperty); set => SetValue(WaterProperty, value); }
        public Brush? Rim { get => (Brush?)GetValue(RimProperty); set => SetValue(RimProperty, value); }
        public Brush? Inner { get => (Brush?)GetValue(InnerProperty); set => SetValue(InnerProperty, value); }
        public Brush? MarkBrush { get => (Brush?)GetValue(MarkBrushProperty); set => SetValue(MarkBrushProperty, value); }

        /// <summary>
        /// Plain properties that do not trigger a redraw on their own. Show sets them, then asks
        /// for a redraw.
        /// </summary>
        public int Marks { get; set; }
        public bool Reached { get; set; }

        public GlassVisual()
        {
            // Resource references keep the brushes in step with the theme.
            SetResourceReference(WaterProperty, "Accent");
            SetResourceReference(RimProperty, "SubText");
            SetResourceReference(InnerProperty, "Tile");
            SetResourceReference(MarkBrushProperty, "Faint");
        }

        public void SetLevel(double fraction, bool animate)
        {
            double value = Math.Clamp(fraction, 0, 1);
            if (!animate)
            {
                // An animation's held value would otherwise keep winning over the
                // local value forever, so detach it before correcting synchronously.
                BeginAnimation(LevelProperty, null);
                Level = value;
                return;
            }
            // An animation that has only a target starts from the current animated value, so quick
            // repeated taps carry on smoothly.
            BeginAnimation(LevelProperty,
                new DoubleAnimation(value, TimeSpan.FromMilliseconds(700))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Draws nothing when the element is smaller than 30 by 40.
            if (w < 30 || h < 40) return;

            double vPad = 3, glassH = h - vPad * 2;
            // Width is capped at 82% of the glass height. For example, h = 200 gives glassH = 194
            // and a width of at most about 159.
            double glassW = Math.Min(w - 6, glassH * 0.82);
            double glassX = (w - glassW) / 2;
            const double top = 3;
            // The bottom is narrower by 13% of the width on each side, which gives the taper.
            double bottomInset = glassW * 0.13;
            double corner = Math.Min(14, glassW * 0.16);

            var body = Outline(glassX, top, glassW, glassH, bottomInset, corner, closed: true);
            // The closed outline is used for the fill and the clip. The open outline leaves out
            // the top edge, so the rim looks open.
            var rim = Outline(glassX, top, glassW, glassH, bottomInset, corner, closed: false);

            dc.DrawGeometry(Inner, null, body);

            double fraction = Math.Clamp(Level, 0, 1);
            if (fraction > 0.001)
            {
                // The fill is scaled by 0.92, so a full glass stays below the rim. With glassH =
                // 194 and fraction 0.5, surfaceY = 3 + 194 * 0.54 - 2 ≈ 105.8.
                double surfaceY = top + glassH * (1 - fraction * 0.92) - 2;
                // A full glass has a flat surface so it hides behind the rim.
                double ripple = fraction >= 0.999 ? 0 : Math.Min(3.5, glassW * 0.03);
                var wave = new StreamGeometry();
                using (var ctx = wave.Open())
                {
                    // The wave overshoots by 2 px on both sides and below the bottom, and the body
                    // clip trims it to the glass shape.
                    ctx.BeginFigure(new Point(glassX - 2, surfaceY), isFilled: true, isClosed: true);
                    for (double x = glassX - 2; x <= glassX + glassW + 2; x += 3)
                    {
                        // The sine runs through 2.2 periods across the glass width.
                        double y = surfaceY + Math.Sin((x - glassX) / glassW * Math.PI * 2.2) * ripple;
                        ctx.LineTo(new Point(x, y), true, false);
                    }
                    ctx.LineTo(new Point(glassX + glassW + 2, top + glassH + 2), true, false);
                    ctx.LineTo(new Point(glassX - 2, top + glassH + 2), true, false);
                }
                wave.Freeze();
                // Uses the colour of the Water brush when it is a solid brush, otherwise
                // DodgerBlue, with a vertical gradient between two alpha values.
                var c = (Water as SolidColorBrush)?.Color ?? Colors.DodgerBlue;
                var fill = new LinearGradientBrush(
                    Color.FromArgb(0xE6, c.R, c.G, c.B),
                    Color.FromArgb(0x99, c.R, c.G, c.B), 90);
                dc.PushClip(body);
                dc.DrawGeometry(fill, null, wave);
                dc.Pop();
            }

            if (Marks > 1)
            {
                var pen = new Pen(MarkBrush, 1.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                for (int i = 1; i < Marks; i++)
                {
                    // Uses the same formula as surfaceY, so when Marks equals the goal, mark 4 of
                    // 8 sits exactly at the level of 4 glasses.
                    double y = top + glassH * (1 - (double)i / Marks * 0.92) - 2;
                    double across = (y - top) / glassH;
                    // across runs from 0 at the top to 1 at the bottom, so each mark follows the
                    // tapered left wall, 5 px inside it.
                    double x = glassX + bottomInset * across + 5;
                    // Even-numbered marks are longer, at 10 px against 6 px.
                    dc.DrawLine(pen, new Point(x, y), new Point(x + (i % 2 == 0 ? 10 : 6), y));
                }
            }

            // The rim is drawn last so it lies over the water and the marks.
            dc.DrawGeometry(null, new Pen(Rim, 2.6) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, rim);
        }

        /// <summary>
        /// Traces a trapezoid whose bottom corners are rounded by quadratic Beziers. c1 to c4 lie r
        /// before and after each bottom corner, and the corner itself is the control point. The
        /// open form starts at the top right and ends at the top left, so it has no top edge.
        /// </summary>
        private static StreamGeometry Outline(double x, double y, double w, double h, double inset, double r, bool closed)
        {
            var tl = new Point(x, y);
            var tr = new Point(x + w, y);
            var br = new Point(x + w - inset, y + h);
            var bl = new Point(x + inset, y + h);
            Point c1 = Toward(br, tr, r), c2 = new(br.X - r, br.Y);
            Point c3 = new(bl.X + r, bl.Y), c4 = Toward(bl, tl, r);

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(closed ? tl : tr, isFilled: closed, isClosed: closed);
                if (closed) ctx.LineTo(tr, true, false);
                ctx.LineTo(c1, true, true);
                ctx.QuadraticBezierTo(br, c2, true, true);
                ctx.LineTo(c3, true, true);
                ctx.QuadraticBezierTo(bl, c4, true, true);
                ctx.LineTo(tl, true, true);
            }
            g.Freeze();
            return g;
        }

        private static Point Toward(Point from, Point to, double distance)
        {
            var d = to - from;
            double len = d.Length;
            // A side of zero length returns from, which avoids dividing by zero.
            return len < 1e-6 ? from : from + d * (distance / len);
        }
    }
}
