/*
 * Supplies the pieces settings pages are built from. SettingCard holds a glyph, header,
 * description, right-hand control and footer as dependency properties, so they can be set from
 * XAML or bound. Form creates configured WPF controls that report user edits through callbacks.
 * Each builder sets the starting value before attaching its handler, so a callback fires only for
 * later changes. Styles come from resources: Section falls back to a plain style when none is
 * found, while Toggle needs one on its owner's resource path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>
/// A settings row with a glyph, a title, an optional second line, a control on
/// the right and an optional footer - the layout every NestDock card shares.
/// </summary>
public sealed class SettingCard : ContentControl
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(SettingCard), new PropertyMetadata(""));
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingCard));
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingCard));
    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(nameof(Footer), typeof(object), typeof(SettingCard));

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
}

/// <summary>
/// Builders for the controls every settings page shares: cards, section headings,
/// toggles, dropdowns, sliders, colour swatches and the scrolling page body.
/// </summary>
internal static class Form
{
    /// <summary>
    /// A full-width settings row with the glyph, then <paramref name="control"/> on
    /// the right and <paramref name="footer"/> below.
    /// </summary>
    public static SettingCard Card(string glyph, string header, string? description, UIElement? control = null, UIElement? footer = null)
        => new() { Glyph = glyph, Header = header, Description = description, Content = control, Footer = footer };

    /// <summary>
    /// Uses the app-wide 'Section' style when found, else an empty one; size, weight and margin are
    /// local values, which override anything the style sets.
    /// </summary>
    public static TextBlock Section(string text) => new()
    {
        Text = text, Style = (Style?)Application.Current.TryFindResource("Section") ?? new Style(typeof(TextBlock)),
        FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 20, 0, 8)
    };

    public static CheckBox Toggle(FrameworkElement owner, bool value, Action<bool> changed)
    {
        // FindResource throws if no 'Toggle' style is reachable from owner, unlike Section's
        // fallback; searching from owner also finds window-level resources.
        var toggle = new CheckBox { IsChecked = value, Style = (Style)owner.FindResource("Toggle") };
        // Checked and Unchecked fire only on a real change of state, so setting the same value
        // twice does not call changed twice.
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    public static ComboBox Choice(IEnumerable<string> choices, string selected, Action<string> changed, double width = 180)
    {
        var box = new ComboBox { MinWidth = width };
        foreach (var choice in choices) box.Items.Add(choice);
        // A selected value not among the choices falls back to the first choice, or to no
        // selection when choices is empty; for example, 'Large' with the choices Small and Medium
        // selects Small.
        box.SelectedItem = choices.Contains(selected) ? selected : choices.FirstOrDefault();
        // Clearing the selection leaves SelectedItem null, which the pattern test filters out, so
        // changed never receives null.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is string text) changed(text); };
        return box;
    }

    public static StackPanel Slider(double min, double max, double value, double step, Func<double, string> format, Action<double> changed, double width = 180)
    {
        var label = new TextBlock { Text = format(value), MinWidth = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Snapping to ticks keeps the value on multiples of step counted from min. With min 0, max
        // 100 and step 5, dragging gives 0, 5, 10 and so on, and a large change moves 20.
        var sl = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, Value = value, Width = width, SmallChange = step, LargeChange = step * 4, TickFrequency = step, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
        // The label is updated before changed runs, so it shows the new value even if the callback
        // throws.
        sl.ValueChanged += (_, e) => { label.Text = format(e.NewValue); changed(e.NewValue); };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(label);
        panel.Children.Add(sl);
        return panel;
    }

    /// <summary>
    /// Eleven swatches, one firm choice; null or empty means "use the Windows accent",
    /// offered as a gradient dot ahead of the swatches, which reports null.
    /// </summary>
    public static readonly string[] Swatches = ["#4CC2FF", "#60CDFF", "#7A7CFF", "#B98CFF", "#FF6AC8", "#FF8A65", "#FFB547", "#FFD95A", "#7EE081", "#3DD6B5", "#E6E6E6"];

    public static WrapPanel Colours(string? selected, Action<string?> changed, string? automatic = "Windows accent")
    {
        // Every dot is kept with its value, so Select can repaint all the borders on each click.
        var dots = new List<(Border Dot, string? Value)>();
        var panel = new WrapPanel { MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        void Select(string? value)
        {
            // Values match regardless of case, so a selected '#4cc2ff' highlights the '#4CC2FF'
            // swatch. Every other dot gets a transparent border of the same thickness, so the
            // layout does not shift.
            foreach (var (dot, dotValue) in dots)
                dot.BorderBrush = string.Equals(dotValue, value, StringComparison.OrdinalIgnoreCase)
                    ? SystemColors.HighlightBrush : Brushes.Transparent;
        }
        Border Add(Brush fill, string? value, string tip)
        {
            // The inner disc fits the ring: 30 minus 2.5 of border on each side is 25, and minus 2
            // of margin on each side is 21, so a corner radius of 11 keeps it round.
            var dot = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(2.5), Cursor = Cursors.Hand, ToolTip = tip,
                Child = new Border { CornerRadius = new CornerRadius(11), Margin = new Thickness(2), Background = fill }
            };
            // A click first moves the highlight, then reports the value.
            dot.MouseLeftButtonUp += (_, _) => { Select(value); changed(value); };
            dots.Add((dot, value));
            panel.Children.Add(dot);
            return dot;
        }
        // Passing null for automatic leaves out the gradient accent dot, so only the fixed
        // swatches are offered.
        if (automatic is not null)
            Add(new LinearGradientBrush(Color.FromRgb(0x4C, 0xC2, 0xFF), Color.FromRgb(0xB9, 0x8C, 0xFF), 45), null, automatic);
        // Each swatch's hex string serves as both its reported value and its tooltip.
        foreach (var hex in Swatches) Add(new SolidColorBrush(Look.ParseColor(hex)!.Value), hex, hex);
        // An empty selection highlights the accent dot, as null does.
        Select(string.IsNullOrEmpty(selected) ? null : selected);
        return panel;
    }

    /// <summary>
    /// A page body that scrolls vertically; horizontal scrolling is off so the
    /// content fits the window's width.
    /// </summary>
    public static ScrollViewer Page(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(28, 0, 28, 24),
    };
}
