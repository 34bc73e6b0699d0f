/*
 * Builds every themed visual piece of the widgets in code, with static factory methods that return
 * ready-made WPF elements and a small progress-bar class. Colors and font sizes are attached as
 * dynamic resource references by key, either on the element or through template setters, so a
 * change to a theme resource reaches elements that already exist. Buttons and the toggle get
 * templates built in code whose triggers change named parts on hover, press or check. Scroll areas
 * share one cached scroll-bar style that is built on first use. Callers pass plain `Action`
 * callbacks, and the factories wire them to the control events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace NestDock.Widgets;

/// <summary>
/// Widget building blocks. Every visual piece in the widgets (buttons, tiles, fields, the check, the bar, the scroll bar)
/// is a single code path here, built out of dynamic resources, so a theme edit reaches every screen without any
/// widget holding a hardcoded color or size.
/// </summary>
public static class Ui
{
    /// <summary>The glyph font behind every icon in the widgets.</summary>
    public const string GlyphFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// Cached style returned by SlimScrollBar. It is built and sealed on the first call and then
    /// shared as the implicit scroll-bar style of every ScrollViewer that Scroll creates.
    /// </summary>
    private static Style? _slimScrollBar;

    /// <summary>A themed text block. Sized and brushed by token so it tracks a theme edit without a rebuild.</summary>
    /// <param name="tabular">Gives every digit the same width, so changing figures don't shift.</param>
    public static TextBlock Text(string text = "", string size = "FontBody", string brush = "Text",
        FontWeight? weight = null, bool display = false, bool tabular = false)
    {
        // Single lines are trimmed with an ellipsis by default. Placeholder turns this off because
        // it wraps instead.
        var block = new TextBlock { Text = text, FontWeight = weight ?? FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis };
        // The size and brush arguments are resource keys, not values. The reference is resolved at
        // run time and follows later edits to that resource.
        block.SetResourceReference(TextBlock.FontSizeProperty, size);
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        // Only display text swaps the font family. All other text keeps the family it inherits.
        if (display) block.SetResourceReference(TextBlock.FontFamilyProperty, "DisplayFont");
        if (tabular) System.Windows.Documents.Typography.SetNumeralAlignment(block, FontNumeralAlignment.Tabular);
        return block;
    }

    /// <summary>An icon glyph, the shared icon language of the widgets.</summary>
    public static TextBlock Glyph(string glyph, double size = 16, string brush = "Text")
    {
        // Glyph size is a fixed number rather than a resource token. Only the color follows the
        // theme.
        var block = new TextBlock { Text = glyph, FontFamily = new FontFamily(GlyphFont), FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>A washed icon button: no fill at rest, the hover tile color on hover, dimmed on press.</summary>
    public static Button IconButton(string glyph, Action click, string? tip = null,
        double size = 32, double glyphSize = 14, string brush = "Text")
    {
        // Focusable is false, so clicking the button does not take keyboard focus away from an
        // element such as an input field. The corner radius is half the size, so the default 32 by
        // 32 button gets radius 16 and is drawn as a circle.
        var button = new Button
        {
            Width = size, Height = size, Focusable = false, Cursor = Cursors.Hand, ToolTip = tip,
            Content = Glyph(glyph, glyphSize, brush),
            Template = WashTemplate(size / 2)
        };
        // The event arguments are dropped, and the callback runs once for each Click.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A small pill — accent for the primary action, tile-colored for secondary.</summary>
    public static Button PillButton(string text, Action click, string? glyph = null, bool accent = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        // Neither the optional glyph nor the label sets a Foreground. Both inherit the button's
        // Foreground through the content presenter, so the OnAccent/Text choice below colors them
        // both.
        if (glyph is not null) content.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily(GlyphFont), FontSize = 12, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.FontSizeProperty, "FontBody");
        content.Children.Add(label);
        // The pill has no color of its own in its template. TileTemplate binds the Background and
        // Padding set on this button.
        var button = new Button
        {
            Content = content, Focusable = false, Cursor = Cursors.Hand, Padding = new Thickness(12, 5, 12, 5),
            Template = TileTemplate(14)
        };
        // The accent flag only picks which resource keys are referenced. A theme edit still
        // recolors the pill after it is created.
        button.SetResourceReference(Control.BackgroundProperty, accent ? "Accent" : "Tile");
        button.SetResourceReference(Control.ForegroundProperty, accent ? "OnAccent" : "Text");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A tile panel with an optional hover highlight.</summary>
    public static Border Tile(UIElement? child = null, double corner = 10, Thickness? padding = null, bool hover = false)
    {
        var tile = new Border { CornerRadius = new CornerRadius(corner), Padding = padding ?? new Thickness(10, 6, 10, 6), Child = child };
        tile.SetResourceReference(Border.BackgroundProperty, "Tile");
        if (hover)
        {
            // Hover swaps the resource reference rather than assigning a brush. A theme change
            // made while the pointer is over the tile still applies, and leaving restores the Tile
            // key.
            tile.MouseEnter += (_, _) => tile.SetResourceReference(Border.BackgroundProperty, "TileHover");
            tile.MouseLeave += (_, _) => tile.SetResourceReference(Border.BackgroundProperty, "Tile");
        }
        return tile;
    }

    /// <summary>An inset text field — chromeless, themed selection, and an optional faded hint that tracks the theme colors.</summary>
    public static TextBox Input(string text = "", string hint = "", bool multiLine = false)
    {
        // Declared outside the hint branch so that the local Sync function can capture it.
        VisualBrush? hintBrush = null;
        // The box has no border and a transparent background, so it takes the look of whatever
        // tile or panel it sits in.
        var box = new TextBox
        {
            Text = text, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(2, 3, 2, 3), AcceptsReturn = multiLine,
            TextWrapping = multiLine ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalScrollBarVisibility = multiLine ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled
        };
        box.SetResourceReference(Control.ForegroundProperty, "Text");
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Text");
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Accent");
        box.SetResourceReference(Control.FontSizeProperty, "FontBody");
        // With an empty hint, no brush is built and no handlers are attached, so the background
        // stays transparent for good.
        if (hint.Length > 0)
        {
            // The hint is painted as the box background by a VisualBrush. Stretch None keeps the
            // text at its natural size, anchored top-left, and the margin offsets it to sit near
            // where typed text begins inside the 2,3 padding.
            hintBrush = new VisualBrush
            {
                Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                Visual = new TextBlock { Text = hint, Opacity = 0.5, Margin = new Thickness(4, 3, 0, 0) }
            };
            // The hint TextBlock exists only inside a brush and is not in the element tree, so it
            // inherits nothing. Sync copies the box's resolved foreground and font size into it,
            // and it does so only when the text changes or the box loads.
            void Sync()
            {
                if (hintBrush.Visual is TextBlock t)
                {
                    t.Foreground = box.Foreground;
                    t.FontSize = box.FontSize;
                }
                // The hint shows only while the box is empty. For example, typing "a" switches to
                // a transparent background, and deleting it back to "" brings the hint back.
                box.Background = box.Text.Length == 0 ? hintBrush : Brushes.Transparent;
            }
            box.TextChanged += (_, _) => Sync();
            // The initial Text is set before these handlers exist, so no TextChanged fires for it.
            // Loaded sets the correct first state, showing no hint when the box starts with text.
            box.Loaded += (_, _) => Sync();
        }
        return box;
    }

    /// <summary>A themed toggle — accent ring when on; reports each change through <paramref name="changed"/>.</summary>
    public static CheckBox Check(bool isChecked, Action<bool> changed)
    {
        // The initial IsChecked is set before the handlers are attached at the lines below, so
        // creating the toggle never calls the callback.
        var check = new CheckBox
        {
            IsChecked = isChecked, Focusable = false, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Template = CheckTemplate()
        };
        // Only the two definite states are reported. The box is not three-state, so clicks move it
        // between true and false.
        check.Checked += (_, _) => changed(true);
        check.Unchecked += (_, _) => changed(false);
        return check;
    }

    /// <summary>A thin progress bar: the theme's track with a <c>value</c>-scaled accent fill.</summary>
    public static Bar Bar(double value = 0, double height = 6, string brush = "Accent") => new Bar(height, brush) { Value = value };

    /// <summary>Vertical scroll for overflow content, with the thin themed scroll bar.</summary>
    public static ScrollViewer Scroll(UIElement content) => new ScrollViewer
    {
        Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
        Resources = { [typeof(ScrollBar)] = SlimScrollBar() }
    };

    /// <summary>A section header: a small glyph and a semibold label.</summary>
    public static StackPanel Header(string glyph, string text)
    {
        // The bottom margin of 6 separates the header from the section content below it.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(Glyph(glyph, 12, "SubText"));
        // The label is built with Text, so it also picks up the ellipsis trimming for long
        // headers.
        var label = Text(text, "FontSmall", "SubText", FontWeights.SemiBold);
        label.Margin = new Thickness(6, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>A soft, centered, wrapping empty-state text.</summary>
    public static TextBlock Placeholder(string text = "")
    {
        // Trimming is switched off because wrapping replaces it. Otherwise a long message could be
        // cut short instead of flowing onto new lines.
        var t = Text(text, "FontBody", "SubText");
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>The shared 250 ms ease-out fade.</summary>
    public static void FadeIn(UIElement element, double ms = 250) => element.BeginAnimation(
        UIElement.OpacityProperty,
        new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms))
        { EasingFunction = new System.Windows.Media.Animation.CubicEase() });

    /// <summary>Ghost button: nothing at rest, tile fill on hover, dim on press.</summary>
    private static ControlTemplate WashTemplate(double corner)
    {
        // Builds the ghost-button look. Naming the border "Bg" lets the trigger setters target it
        // by name.
        var t = new ControlTemplate(typeof(Button));
        var bg = new FrameworkElementFactory(typeof(Border), "Bg");
        bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(corner));
        // A transparent brush, unlike no brush, still takes hit tests, so hover and click register
        // across the whole circle and not only on the glyph.
        bg.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bg.AppendChild(presenter);
        t.VisualTree = bg;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TileHover"), "Bg"));
        // Hover and press change different properties, so while a button is pressed it shows both
        // the hover fill and 0.7 opacity. Opacity is set on the border, so the glyph dims as well.
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "Bg"));
        t.Triggers.Add(hover);
        t.Triggers.Add(press);
        return t;
    }

    /// <summary>Tile fill button (the pill): the bound Background/Padding, dimmed on hover and press.</summary>
    private static ControlTemplate TileTemplate(double corner)
    {
        // Builds the filled pill look, with the border taking the button's own Background and
        // Padding through template bindings.
        var t = new ControlTemplate(typeof(Button));
        var bg = new FrameworkElementFactory(typeof(Border), "Bg");
        bg.SetValue(Border.CornerRadiusProperty, new CornerRadius(corner));
        bg.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bg.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bg.AppendChild(presenter);
        t.VisualTree = bg;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "Bg"));
        // Both triggers set the same Opacity on Bg. The press trigger is added later, so it wins
        // while a pressed button is also hovered, giving 0.65 rather than 0.85.
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65, "Bg"));
        t.Triggers.Add(hover);
        t.Triggers.Add(press);
        return t;
    }

    /// <summary>
    /// Builds a circular toggle made only of a ring and a tick. There is no content presenter, so
    /// any Content given to the CheckBox is not drawn.
    /// </summary>
    private static ControlTemplate CheckTemplate()
    {
        var t = new ControlTemplate(typeof(CheckBox));
        var ring = new FrameworkElementFactory(typeof(Border), "Ring");
        // 18 by 18 with radius 9 makes a full circle.
        ring.SetValue(FrameworkElement.WidthProperty, 18.0);
        ring.SetValue(FrameworkElement.HeightProperty, 18.0);
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        ring.SetValue(Border.BorderBrushProperty, new DynamicResourceExtension("SubText"));
        ring.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var tick = new FrameworkElementFactory(typeof(TextBlock), "Tick");
        tick.SetValue(TextBlock.TextProperty, "\uE73E");
        tick.SetValue(TextBlock.FontFamilyProperty, new FontFamily(GlyphFont));
        tick.SetValue(TextBlock.FontSizeProperty, 10.0);
        // The tick uses the OnAccent color because it only becomes visible on the accent fill set
        // by the checked trigger.
        tick.SetValue(TextBlock.ForegroundProperty, new DynamicResourceExtension("OnAccent"));
        tick.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        tick.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The tick starts collapsed, and only the checked trigger makes it visible.
        tick.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        ring.AppendChild(tick);
        t.VisualTree = ring;
        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "Ring"));
        checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Ring"));
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Tick"));
        // Hover and checked both set the ring border to Accent, so their order does not change the
        // border. Unchecked rings turn accent only while the pointer is over them.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Ring"));
        t.Triggers.Add(hover);
        t.Triggers.Add(checkedTrigger);
        return t;
    }

    /// <summary>The subtle vertical scroll bar used wherever content scrolls: 4 px track + faint thumb.</summary>
    private static Style SlimScrollBar()
    {
        // The XAML is parsed and the style sealed only once. Later calls return the same instance.
        if (_slimScrollBar is not null)
            return _slimScrollBar;
        var style = new Style(typeof(ScrollBar));
        // Width and MinWidth are both fixed at 4, which keeps the bar thin.
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 4d));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 4d));
        // The track must be named PART_Track for the ScrollBar to drive it. IsDirectionReversed
        // puts the minimum at the top of the vertical bar. The template has no repeat buttons,
        // only the thumb.
        style.Setters.Add(new Setter(Control.TemplateProperty,
            (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                """
                <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ScrollBar">
                  <Track Name="PART_Track" IsDirectionReversed="True">
                    <Track.Thumb>
                      <Thumb>
                        <Thumb.Template>
                          <ControlTemplate TargetType="Thumb">
                            <Border CornerRadius="2" Background="{DynamicResource Faint}" />
                          </ControlTemplate>
                        </Thumb.Template>
                      </Thumb>
                    </Track.Thumb>
                  </Track>
                </ControlTemplate>
                """)));
        // Sealing makes the style read-only, so every viewer can share the one instance.
        style.Seal();
        _slimScrollBar = style;
        return style;
    }
}

/// <summary>
/// The thin track + <c>value</c>-scaled fill that <see cref="Ui.Bar"/> returns.
/// </summary>
public sealed class Bar : Grid
{
    /// <summary>
    /// The fill is a second border stacked over the track in the same grid cell. It is
    /// left-aligned, and its width is set directly by Layout.
    /// </summary>
    private readonly Border _fill;
    private double _value;

    public Bar(double height, string brush)
    {
        Height = height;
        // A corner radius of half the height gives round ends. For example, a height of 6 gives a
        // radius of 3.
        var track = new Border { CornerRadius = new CornerRadius(height / 2) };
        track.SetResourceReference(Border.BackgroundProperty, "Track");
        _fill = new Border { CornerRadius = new CornerRadius(height / 2), HorizontalAlignment = HorizontalAlignment.Left };
        _fill.SetResourceReference(Border.BackgroundProperty, brush);
        Children.Add(track);
        Children.Add(_fill);
        // The fill width depends on ActualWidth, so it must be recomputed whenever the bar is
        // resized.
        SizeChanged += (_, _) => Layout();
    }

    /// <summary>0–1, clamped; a non-finite value counts as 0.</summary>
    public double Value
    {
        get => _value;
        // For example, 1.5 becomes 1, -0.2 becomes 0, and NaN becomes 0. Each set also recomputes
        // the fill width at once.
        set { _value = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0; Layout(); }
    }

    /// <summary>Recolors the fill live without rebuilding the bar.</summary>
    public string FillBrush { set => _fill.SetResourceReference(Border.BackgroundProperty, value); }

    /// <summary>
    /// With ActualWidth 200 and Height 6, a value of 0.5 gives 100. A value of 0.01 gives 2, which
    /// is raised to 6 so that any progress still shows as a round dot. A value of 0 gives 0. Before
    /// the first layout ActualWidth is 0, and SizeChanged corrects the width later.
    /// </summary>
    private void Layout() => _fill.Width = Math.Max(_value > 0 ? Height : 0, ActualWidth * _value);
}
