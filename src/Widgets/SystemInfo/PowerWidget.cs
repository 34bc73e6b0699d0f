/*
 * Shows a row of round power buttons, one per enabled setting, each bound to a PowerActions call.
 * Build rebuilds the row and the _cells list that Fit and Paint then walk; Fit sizes it from the
 * tile and Paint draws the armed state. The armed state is _armed and _armedAt: Clicked arms a
 * confirming button, a second click runs it, and the _reset timer or any rebuild clears it through
 * Disarm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

// One-click lock / sleep / restart / shut down / sign out.
//
// The buttons grow with the tile. The widget picks their size and whether the
// labels show inside itself, from one SizeChanged subscription.
//
// Restart, shut down and sign out need a confirmation: the first click flips
// that button to "Confirm?" with a red ring. A second click within four
// seconds runs it, unless it comes sooner than MinimumConfirmMilliseconds.
[Widget("power", "Power", "System", Glyph = "\uE7E8", Description = "Lock, sleep, restart, shut down or sign out.", Width = 300, Height = 110, MinWidth = 170, MinHeight = 70, Order = 4)]
public sealed class PowerWidget : Widget
{
    public PowerWidget()
    {
        // When the timer fires, the button is armed with no second click, so it goes back to its
        // normal look.
        _reset.Tick += (_, _) => Disarm();
        _root.SizeChanged += (_, _) => Fit();
        Content = _root;
        // At construction the root has no size yet, so Fit returns early and the first SizeChanged
        // does the real sizing.
        Build();
    }

    /// <summary>
    /// Each key here must equal an Item key, because Shown reads the toggle by item.Key.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new("lock", "Show Lock", FieldKind.Toggle, "true"),
        new("sleep", "Show Sleep", FieldKind.Toggle, "true"),
        new("restart", "Show Restart", FieldKind.Toggle, "true"),
        new("shutdown", "Show Shut down", FieldKind.Toggle, "true"),
        new("signout", "Show Sign out", FieldKind.Toggle, "true"),
    ];

    public override void Start() => Build();

    /// <summary>
    /// This forgets the armed key without repainting; the next Build rebuilds the buttons in their
    /// plain look.
    /// </summary>
    public override void Stop()
    {
        _reset.Stop();
        _armed = null;
    }

    public override void SettingsChanged() => Build();

    private readonly Grid _root = new();
    private bool _labels = true;

    private string? _armed;
    /// <summary>
    /// Milliseconds from Environment.TickCount64, taken when the button was armed.
    /// </summary>
    private long _armedAt;

    private const int MinimumConfirmMilliseconds = 600;
    private readonly DispatcherTimer _reset = new() { Interval = TimeSpan.FromSeconds(4) };

    private const string ConfirmGlyph = "\uE73E";

    private static readonly Item[] All =
    [
        new("lock", "Lock", "\uE72E", false, PowerActions.Lock),
        new("sleep", "Sleep", "\uE708", false, PowerActions.Sleep),
        new("restart", "Restart", "\uE777", true, PowerActions.Restart),
        new("shutdown", "Shut down", "\uE7E8", true, PowerActions.ShutDown),
        new("signout", "Sign out", "\uF3B1", true, PowerActions.SignOut),
    ];

    private readonly List<(Item Item, RoundButton Button, TextBlock Caption)> _cells = [];

    /// <summary>
    /// If the context throws InvalidOperationException, the button counts as shown, the same as the
    /// "true" default.
    /// </summary>
    private bool Shown(Item item)
    {
        try { return Context.GetBool(item.Key, true); }
        catch (InvalidOperationException) { return true; }
    }

    private void Build()
    {
        // A rebuild drops every button, so any arming is cleared first and cannot point at a
        // button that no longer exists.
        Disarm();
        _root.Children.Clear();
        _cells.Clear();

        var shown = All.Where(Shown).ToList();

        if (shown.Count == 0)
        {
            _root.Children.Add(Ui.Placeholder("All buttons are hidden. Show some in the widget's settings."));
            return;
        }

        // One row with one equal-width column per shown button, so Fit can divide the width by
        // _cells.Count.
        var strip = new UniformGrid { Rows = 1, Columns = shown.Count, VerticalAlignment = VerticalAlignment.Center };

        foreach (var item in shown)
        {
            var circle = new RoundButton(item.Glyph, 48) { ToolTip = item.Label };
            circle.Click += (_, _) => Clicked(item);

            var caption = Ui.Text(item.Label, "FontSmall", "SubText");
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Margin = new Thickness(0, 6, 0, 0);

            var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            cell.Children.Add(circle);
            cell.Children.Add(caption);

            strip.Children.Add(cell);
            _cells.Add((item, circle, caption));
        }

        _root.Children.Add(strip);
        // Fit sizes the new buttons now if the root already has a size, and Paint gives every
        // button its unarmed look.
        Fit();
        Paint();
    }

    private void Fit()
    {
        if (_cells.Count == 0 || _root.ActualWidth <= 0) return;

        // For 300×110 with five buttons, labels show (110 ≥ 78) and the diameter is min(300/5−10,
        // 110−26) = 50. For 170×70, labels hide and min(24, 66) = 24 is raised to the clamp floor
        // of 26.
        _labels = _root.ActualHeight >= 78;
        var diameter = Math.Min(_root.ActualWidth / _cells.Count - 10,
                                _root.ActualHeight - (_labels ? 26 : 4));
        diameter = Math.Clamp(diameter, 26, 60);

        foreach (var (_, circle, caption) in _cells)
        {
            circle.Diameter = diameter;
            caption.Visibility = _labels ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Clicked(Item item)
    {
        // A button that needs no confirmation also cancels any other pending confirmation before
        // it runs.
        if (!item.Confirm)
        {
            Disarm();
            item.Run();
            return;
        }

        if (_armed == item.Key)
        {
            // Too soon after arming: ignore it and keep the confirmation open.
            if (Environment.TickCount64 - _armedAt < MinimumConfirmMilliseconds) return;

            Disarm();
            item.Run();
            return;
        }

        // Arming a second button moves the confirmation to it; only one can be armed at a time.
        _armed = item.Key;
        _armedAt = Environment.TickCount64;
        // Stop then Start restarts the four-second count from this click.
        _reset.Stop();
        _reset.Start();
        Paint();
    }

    private void Disarm()
    {
        _reset.Stop();
        // Paint runs only when something was armed, so the Disarm at the top of each Build and
        // each plain click costs nothing when idle.
        if (_armed is null) return;

        _armed = null;
        Paint();
    }

    private void Paint()
    {
        foreach (var (item, circle, caption) in _cells)
        {
            // With _armed null, no key matches and every button gets its normal look.
            var armed = item.Key == _armed;

            circle.Glyph = armed ? ConfirmGlyph : item.Glyph;
            circle.Look(fillBrush: armed ? "Bad" : "Tile",
                        fillOpacity: armed ? 0.28 : 1,
                        glyphBrush: armed ? "Bad" : "Text",
                        ringBrush: armed ? "Bad" : null);

            caption.Text = armed ? "Confirm?" : item.Label;
            caption.SetResourceReference(TextBlock.ForegroundProperty, armed ? "Bad" : "SubText");
            caption.FontWeight = armed ? FontWeights.SemiBold : FontWeights.Normal;

            circle.ToolTip = armed ? $"Click again to {item.Label.ToLowerInvariant()}" : item.Label;
        }
    }

    private sealed record Item(string Key, string Label, string Glyph, bool Confirm, Action Run);
}
