/*
 * Builds one widget's settings window as a scrolling page of cards: a card per field the widget
 * declares in Fields, then the widget's own look. At most one window exists per widget: ShowFor
 * creates it or brings it forward, it closes with its widget's window (remove, restore from a
 * backup), and CloseAll closes every one when the licence runs out. Each field control writes its
 * value through the widget's WidgetContext, which saves the config, and then tells the widget
 * through SettingsChanged so it re-reads its options. Text boxes write when they lose focus, on
 * Enter and when the window closes, so a widget isn't rebuilt on every key.
 * The look cards set the widget's WidgetStyle overrides and redraw its card at once, as a preview.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NestDock.Core;
using NestDock.Widgets;

namespace NestDock.UI;

/// <summary>The settings of one widget: its own options, and how its card differs from the others.</summary>
sealed class WidgetSettingsWindow : Window
{
    /// <summary>
    /// The open windows by widget id. The Closed handler set in ShowFor removes an entry, so the
    /// next call after closing makes a fresh window.
    /// </summary>
    static readonly Dictionary<string, WidgetSettingsWindow> _open = [];
    readonly NestDockApp _app;
    readonly WidgetWindow _window;
    readonly Grid _root;
    /// <summary>The scrolling page now in the root grid; Rebuild replaces it.</summary>
    ScrollViewer? _page;
    /// <summary>
    /// One write per text box on the current page. Closing runs them all, so text typed just before
    /// the window closes is kept; each one writes only when the text differs from what is stored.
    /// </summary>
    readonly List<Action> _pending = [];
    /// <summary>"Use the shared look", enabled only while the widget has a look of its own.</summary>
    Button? _reset;

    /// <summary>Open the window for this widget, or bring the one already open to the front.</summary>
    public static void ShowFor(NestDockApp app, WidgetWindow window)
    {
        var id = window.Model.Id;
        if (!_open.TryGetValue(id, out var open))
        {
            open = new WidgetSettingsWindow(app, window);
            _open[id] = open;
            open.Closed += (_, _) => _open.Remove(id);
            open.Show();
        }
        open.Activate();
    }

    /// <summary>Close every widget's settings window.</summary>
    public static void CloseAll()
    {
        // A copy, because each Close removes its entry from the dictionary.
        foreach (var open in _open.Values.ToList())
            open.Close();
    }

    WidgetSettingsWindow(NestDockApp app, WidgetWindow window)
    {
        _app = app;
        _window = window;
        Title = window.Info.Meta.Name + " settings";
        Width = 600;
        Height = 720;
        MinWidth = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Icon = null;
        _root = GlassWindow.Dress(this);
        Build();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Closing += (_, _) => { foreach (var write in _pending) write(); };
        // Closes with the widget's window, so no later edit goes to a stopped widget.
        EventHandler widgetClosed = (_, _) => Close();
        window.Closed += widgetClosed;
        Closed += (_, _) => window.Closed -= widgetClosed;
    }

    Widget Widget => _window.Widget;
    WidgetContext Context => Widget.Context;

    void Build()
    {
        _pending.Clear();
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = _window.Info.Meta.Name, Style = (Style)FindResource("Heading"),
            Margin = new Thickness(0, 24, 0, 2)
        });
        body.Children.Add(new TextBlock
        {
            Text = _window.Info.Meta.Description, Style = (Style)FindResource("Sub"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
        });

        // A widget without options of its own shows only the look cards.
        var fields = Widget.Fields;
        if (fields.Count > 0)
        {
            body.Children.Add(Form.Section("Settings"));
            foreach (var field in fields)
                body.Children.Add(FieldCard(field));
        }

        body.Children.Add(Form.Section("Look"));
        LookCards(body);

        _page = Form.Page(body);
        _root.Children.Add(_page);
    }

    /// <summary>Build the page again in place, keeping the scroll position.</summary>
    void Rebuild()
    {
        var offset = _page?.VerticalOffset ?? 0;
        if (_page != null) _root.Children.Remove(_page);
        Build();
        _page!.Loaded += (_, _) => _page.ScrollToVerticalOffset(offset);
    }

    /// <summary>Writes one option through the widget's context, then lets the widget re-read it.</summary>
    void Write(string key, string value)
    {
        Context.Set(key, value);
        // A widget that throws here keeps running with what it had; the next change tries again.
        try { Widget.SettingsChanged(); }
        catch (Exception ex) { Log.Write("settings changed " + _window.Model.Kind, ex); }
    }

    // ------------------------------------------------------------------ fields

    /// <summary>A card for one field, with the control its kind asks for.</summary>
    SettingCard FieldCard(SettingField f)
    {
        var value = Context.Get(f.Key, f.Default);
        return f.Kind switch
        {
            FieldKind.Toggle => Form.Card("\uE73E", f.Label, f.Hint,
                Form.Toggle(this, bool.TryParse(value, out var on) && on, v => Write(f.Key, v ? "true" : "false"))),
            FieldKind.Choice => Form.Card("\uE8FD", f.Label, f.Hint,
                Form.Choice(f.Choices, value, v => Write(f.Key, v))),
            FieldKind.Time => Form.Card("\uE823", f.Label, f.Hint,
                Form.Choice(Times(value), value, v => Write(f.Key, v), 120)),
            FieldKind.Number => Form.Card("\uE8EF", f.Label, f.Hint ?? Range(f), NumberBox(f, value)),
            // A multi-line field takes the card's full width below the title.
            FieldKind.MultiLine => Form.Card("\uE8A5", f.Label, f.Hint, null, TextField(f.Key, value, multiLine: true)),
            _ => Form.Card("\uE8D2", f.Label, f.Hint, TextField(f.Key, value, multiLine: false)),
        };
    }

    /// <summary>
    /// Every half hour of the day as "HH:mm", the way the widgets read a time, with the stored time
    /// added in its place when it falls between them, so the box shows what is saved.
    /// </summary>
    static List<string> Times(string current)
    {
        var times = Enumerable.Range(0, 48).Select(i => TimeSpan.FromMinutes(i * 30).ToString(@"hh\:mm")).ToList();
        if (TimeSpan.TryParseExact(current, @"hh\:mm", CultureInfo.InvariantCulture, out _) && !times.Contains(current))
        {
            times.Add(current);
            times.Sort(StringComparer.Ordinal);
        }
        return times;
    }

    /// <summary>The allowed range, said under a number field that has no hint of its own.</summary>
    static string Range(SettingField f) =>
        string.Format(CultureInfo.CurrentCulture, "From {0:G} to {1:G}.", f.Min, f.Max);

    TextBox TextField(string key, string value, bool multiLine)
    {
        var box = new TextBox { Text = value };
        if (multiLine)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 96;
            box.MaxHeight = 240;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.Margin = new Thickness(0, 8, 0, 0);
        }
        else
            box.Width = 240;
        // Line ends are stored as \n whatever the box hands back, so a widget splits lines one way.
        string Text() => multiLine ? box.Text.Replace("\r\n", "\n") : box.Text;
        void Commit()
        {
            if (Text() != Context.Get(key, value))
                Write(key, Text());
        }
        Hook(box, Commit, enter: !multiLine);
        return box;
    }

    /// <summary>
    /// A number box: what is typed is read in this PC's format (or the invariant one), clamped to
    /// the field's range and stored invariantly, which is how WidgetContext.GetNumber reads it.
    /// Text that isn't a number is put back to the stored value.
    /// </summary>
    TextBox NumberBox(SettingField f, string value)
    {
        static string Show(string stored) =>
            double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d.ToString("G", CultureInfo.CurrentCulture) : stored;
        var box = new TextBox { Text = Show(value), Width = 120, TextAlignment = TextAlignment.Right };
        void Commit()
        {
            var stored = Context.Get(f.Key, f.Default);
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var d)
                && !double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                box.Text = Show(stored);
                return;
            }
            d = Math.Clamp(d, f.Min, f.Max);
            box.Text = d.ToString("G", CultureInfo.CurrentCulture);
            var text = d.ToString(CultureInfo.InvariantCulture);
            if (text != stored)
                Write(f.Key, text);
        }
        Hook(box, Commit, enter: true);
        return box;
    }

    /// <summary>Runs a text box's write when it loses focus, on Enter if asked, and when the window closes.</summary>
    void Hook(TextBox box, Action commit, bool enter)
    {
        box.LostKeyboardFocus += (_, _) => commit();
        if (enter)
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) commit(); };
        _pending.Add(commit);
    }

    // ------------------------------------------------------------------ look

    /// <summary>
    /// The widget's own look, each card starting from what the widget shows now. Changing one
    /// gives the widget its own value for it; "Use the shared look" takes them all away again.
    /// </summary>
    void LookCards(StackPanel body)
    {
        var s = _app.Settings;
        var own = _window.Model.Style;
        // The same names, in the same WidgetTheme order, as the app's settings window.
        var themes = new[] { "Glass", "Dark card", "Light card", "No card" };
        const string Shared = "Same as the other widgets";
        var choices = new[] { Shared }.Concat(themes).ToArray();
        body.Children.Add(Form.Card("\uE790", "Style", null,
            Form.Choice(choices, own.Theme is { } t ? themes[(int)t] : Shared, v =>
            {
                // ChangeTheme checks the layout lock, saves and redraws the card.
                _window.ChangeTheme(v == Shared ? null : (WidgetTheme)Array.IndexOf(themes, v));
                _reset!.IsEnabled = !_window.Model.Style.IsEmpty;
            }, 200)));
        body.Children.Add(Form.Card("\uE771", "Accent colour", null,
            null, Form.Colours(own.Accent, v => Restyle(() => own.Accent = v), Shared)));
        body.Children.Add(Form.Card("\uF0E2", "Card strength", null,
            Form.Slider(0, 1, own.CardOpacity ?? s.CardOpacity, 0.05, v => $"{v:P0}", v => Restyle(() => own.CardOpacity = v))));
        body.Children.Add(Form.Card("\uE91F", "Corners", null,
            Form.Slider(0, 32, own.Corner ?? s.Corner, 2, v => $"{v:0}", v => Restyle(() => own.Corner = v))));
        body.Children.Add(Form.Card("\uE8D2", "Text size", null,
            Form.Slider(0.8, 1.5, own.TextScale ?? s.TextScale, 0.05, v => $"{v:P0}", v => Restyle(() => own.TextScale = v))));

        _reset = new Button { Content = "Use the shared look", IsEnabled = !own.IsEmpty };
        // The cards are built again, so they show the shared values the widget now follows.
        _reset.Click += (_, _) =>
        {
            Restyle(() => _window.Model.Style = new WidgetStyle());
            Rebuild();
        };
        body.Children.Add(Form.Card("\uE777", "Shared look", "Follow the look in NestDock's settings again.", _reset));
    }

    /// <summary>
    /// Changes the widget's style and redraws its card, unless the layout is locked (restyling is
    /// one of the changes the lock stops), then saves.
    /// </summary>
    void Restyle(Action change)
    {
        if (_app.RefuseWhileLocked())
            return;
        change();
        _window.ApplyLook();
        _reset!.IsEnabled = !_window.Model.Style.IsEmpty;
        _app.SaveConfig();
    }
}
