/*
 * Runs three reminder countdowns (stretch, eyes, stand), each drawn as a row with the time left
 * and a bar. Start loads settings with fresh timers, subscribes Tick to a once-a-second ticker and
 * ticks once; Stop unsubscribes. Tick is the only place reminders fire. It pauses the countdowns
 * while the user has been idle for more than five minutes, restarts them on return, notifies for
 * each due, enabled rule and redraws every row. ReadSettings and Snooze only change due times and
 * spans, then call Tick to redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NestDock.Services;

namespace NestDock.Widgets.Media;

/// <summary>
/// Posture and wellbeing reminders: stretch, rest your eyes, stand up. Each one runs a countdown and fires a native notification when it is due (instead of a
/// nag window that would steal focus mid-typing). Nothing appears while you are away from the machine.
/// </summary>
[Widget("breaks", "Breaks", "Media & reminders", Glyph = "\uE7B3",
    Description = "Reminders to stretch, rest your eyes and stand up.",
    Width = 280, Height = 200, MinWidth = 220, MinHeight = 170, Order = 4)]
public sealed class BreaksWidget : Widget
{
    /// <summary>
    /// Holds the fixed text and default interval for one reminder, its mutable timing state, and
    /// the controls that BuildRow places for it.
    /// </summary>
    private sealed class Rule
    {
        public required string Key { get; init; }
        public required string Label { get; init; }
        public required string Glyph { get; init; }
        public required int DefaultMinutes { get; init; }
        public required string Title { get; init; }
        public required string Text { get; init; }
        public bool On { get; set; }
        /// <summary>
        /// Every is the configured interval; Span differs from it only after a snooze, so the bar
        /// can cover a longer wait.
        /// </summary>
        public TimeSpan Every { get; set; }
        /// <summary>When this one is next due.</summary>
        public DateTime Due { get; set; }
        /// <summary>Interval used for the countdown bar (the part actually counted down).</summary>
        public TimeSpan Span { get; set; }

        /// <summary>
        /// Assigned by BuildRow, which the constructor runs for every rule before any tick draws
        /// it.
        /// </summary>
        public TextBlock Icon { get; set; } = null!;
        public TextBlock NameText { get; } = Ui.Text("", "FontBody");
        public TextBlock Left { get; } = Ui.Text("", "FontSmall", "SubText");
        public Bar Bar { get; } = Ui.Bar(0, 4);
    }

    private static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SnoozeFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Array order sets each rule's band in the list grid and the order of notifications when
    /// several fall due in the same tick.
    /// </summary>
    private readonly Rule[] _rules =
    [
        new()
        {
            Key = "stretch", Label = "Stretch", Glyph = "\uE776", DefaultMinutes = 45,
            Title = "Time to stretch", Text = "Roll your shoulders and stretch your back and neck."
        },
        new()
        {
            Key = "eyes", Label = "Rest your eyes", Glyph = "\uE7B3", DefaultMinutes = 20,
            Title = "Rest your eyes", Text = "Look at something 20 feet away for 20 seconds."
        },
        new()
        {
            Key = "stand", Label = "Stand up", Glyph = "\uE805", DefaultMinutes = 60,
            Title = "Time to stand up", Text = "Get up and walk around for a few minutes."
        }
    ];

    private readonly TextBlock _status = Ui.Text("", "FontSmall", "Faint");
    private readonly Grid _list = new();
    private readonly FrameworkElement _none = Ui.Placeholder("All reminders are off. Turn them on in this widget's settings.");
    private bool _away;
    private DateTime? _snoozedUntil;

    public BreaksWidget()
    {
        // three equal bands, so the snooze row below them is never pushed off the bottom
        for (var i = 0; i < 3; i++) _list.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < _rules.Length; i++)
        {
            // Rule i goes in band i.
            var row = BuildRow(_rules[i]);
            Grid.SetRow(row, i);
            _list.Children.Add(row);
        }

        var snooze = Ui.PillButton("Snooze all 30 min", Snooze, "\uE823");
        snooze.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_status);
        Grid.SetColumn(snooze, 1);
        footer.Children.Add(snooze);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // _list and _none share the first row; Tick shows exactly one of them, depending on
        // whether any rule is enabled.
        root.Children.Add(_list);
        root.Children.Add(_none);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
    }

    /// <summary>
    /// Icon, name and time left share the top line. The bar spans the second line, indented 22
    /// pixels so it lines up under the name rather than the icon.
    /// </summary>
    private static Grid BuildRow(Rule rule)
    {
        var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        rule.Icon = Ui.Glyph(rule.Glyph, 13, "Accent");
        rule.NameText.Text = rule.Label;
        rule.Left.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(rule.NameText, 1);
        Grid.SetColumn(rule.Left, 2);
        rule.Bar.Margin = new Thickness(22, 4, 0, 0);
        Grid.SetRow(rule.Bar, 1);
        Grid.SetColumn(rule.Bar, 0);
        Grid.SetColumnSpan(rule.Bar, 3);

        row.Children.Add(rule.Icon);
        row.Children.Add(rule.NameText);
        row.Children.Add(rule.Left);
        row.Children.Add(rule.Bar);
        return row;
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("stretchOn", "Remind me to stretch", FieldKind.Toggle, "true"),
        new("stretchEvery", "Stretch every (minutes)", FieldKind.Number, "45") { Min = 5, Max = 240 },
        new("eyesOn", "Remind me to rest my eyes (20-20-20)", FieldKind.Toggle, "true"),
        new("eyesEvery", "Rest eyes every (minutes)", FieldKind.Number, "20") { Min = 5, Max = 240 },
        new("standOn", "Remind me to stand up", FieldKind.Toggle, "true"),
        new("standEvery", "Stand up every (minutes)", FieldKind.Number, "60") { Min = 5, Max = 240 }
    ];

    public override IEnumerable<(string Label, Action Invoke)> MenuItems =>
        [("Snooze all 30 min", Snooze)];

    public override void Start()
    {
        ReadSettings(resetTimers: true);
        Ticker.Second += Tick;
        Tick();
    }

    public override void Stop() => Ticker.Second -= Tick;

    public override void SettingsChanged()
    {
        ReadSettings(resetTimers: false);
        Tick();
    }

    private void ReadSettings(bool resetTimers)
    {
        // If the interval changes, treat "now" as the start of the countdown.
        var now = DateTime.Now;
        foreach (var r in _rules)
        {
            var on = Context.GetBool(r.Key + "On", true);
            // Stored values are clamped to 1–480 minutes, and a missing value falls back to the
            // rule's default.
            var every = TimeSpan.FromMinutes(Math.Clamp(Context.GetNumber(r.Key + "Every", r.DefaultMinutes), 1, 480));
            // Timers restart only when forced or when this rule's own toggle or interval changed.
            // Editing the eyes interval therefore leaves a stretch countdown with 10 minutes left
            // untouched.
            if (resetTimers || on != r.On || every != r.Every)
            {
                r.Due = now + every;
                r.Span = every;
            }
            r.On = on;
            r.Every = every;
        }
    }

    private void Snooze()
    {
        var now = DateTime.Now;
        foreach (var r in _rules)
        {
            // Disabled rules keep their state; ReadSettings restarts a rule when it is switched
            // back on.
            if (!r.On) continue;
            // snoozing pushes the *next* reminder out; it should never bring one forward
            var until = now + SnoozeFor;
            // For example, eyes due in 5 minutes moves to 30 minutes from now, while stand due in
            // 40 minutes stays where it is.
            if (until > r.Due)
            {
                r.Due = until;
                // Span is the longer of the interval and the snooze, which keeps the bar in range.
                // Eyes every 20 minutes gets a 30-minute span and starts empty. Stand every 60
                // minutes, snoozed with 10 left, becomes due in 30, and its 60-minute span shows
                // the bar half full.
                r.Span = TimeSpan.FromTicks(Math.Max(r.Every.Ticks, (until - now).Ticks));
            }
        }
        // Set even when no rule moved; it only drives the status text.
        _snoozedUntil = now + SnoozeFor;
        Tick();
    }

    private void Tick()
    {
        var now = DateTime.Now;
        // Pause the countdown while you've been away, don't fire notifications for absent reminders, and firmly
        // restart the clock when you come back. This stops "stand up" and "walk around" going off after a break.
        var away = BreakIdle.SinceLastInput() > AwayAfter;
        if (away)
        {
            _away = true;
            // slide every countdown forward a second at a time, so returning to the desk starts the clock afresh
            foreach (var r in _rules) r.Due = r.Due.AddSeconds(1);
        }
        else if (_away)
        {
            _away = false;
            // Coming back restarts every rule from a full interval, whatever was left before
            // leaving.
            foreach (var r in _rules) { r.Due = now + r.Every; r.Span = r.Every; }
        }
        // Clears an expired snooze so the status line empties.
        if (_snoozedUntil is { } until && until <= now) _snoozedUntil = null;
        var anyOn = false;
        foreach (var rule in _rules)
        {
            if (rule.On && !away && rule.Due <= now)
            {
                // Rescheduled from now rather than from the old due time, so a late tick fires
                // once instead of catching up.
                rule.Due = now + rule.Every;
                rule.Span = rule.Every;
                // A failing notification is logged and swallowed, so the remaining rules still
                // update in this tick.
                try { Context.Notify(rule.Title, rule.Text, rule.Glyph); } catch (Exception ex) { Log.Write("breaks notify", ex); }
            }
            anyOn |= rule.On;
            Show(rule, now);
        }
        _none.Visibility = anyOn ? Visibility.Collapsed : Visibility.Visible;
        _list.Visibility = anyOn ? Visibility.Visible : Visibility.Collapsed;
        // Away takes precedence over the snooze message; {0:t} formats the time in the current
        // culture's short pattern.
        _status.Text = away ? "Away: paused" : _snoozedUntil is { } wait
            ? string.Format(CultureInfo.CurrentCulture, "Snoozed until {0:t}", wait)
            : "";
    }

    private static void Show(Rule rule, DateTime now)
    {
        // The bar is the elapsed fraction: a 20-minute span with 5 minutes left gives 1 − 0.25 =
        // 0.75. The clamp keeps it within 0–1 when left is negative or longer than Span, and the
        // Span check avoids dividing by zero.
        var left = rule.Due - now;
        rule.Left.Text = rule.On ? MediaKit.Until(left) : "Off";
        // the bar counts down the current interval: how close the next reminder is
        rule.Bar.Value = rule.On && rule.Span > TimeSpan.Zero
            ? 1 - Math.Clamp(left.TotalSeconds / rule.Span.TotalSeconds, 0, 1)
            : 0;
        // Disabled rules are dimmed rather than hidden, which keeps the three bands fixed.
        rule.NameText.SetResourceReference(TextBlock.ForegroundProperty, rule.On ? "Text" : "Faint");
        rule.Icon.SetResourceReference(TextBlock.ForegroundProperty, rule.On ? "Accent" : "Faint");
        rule.Left.SetResourceReference(TextBlock.ForegroundProperty, rule.On ? "SubText" : "Faint");
        rule.Bar.Opacity = rule.On ? 1 : 0.4;
    }
}
