/*
 * Draws a circular button from stacked ellipses: fill, ring, a hover wash and the glyph. Look sets
 * all colours from theme resource keys, so they follow resource changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NestDock.Widgets.SystemInfo;

// A button that is a circle rather than a centred glyph in a round-cornered
// rectangle.
internal sealed class RoundButton : Button
{
    private readonly Ellipse _fill;
    private readonly Ellipse _ring;
    private readonly Ellipse _wash;
    private readonly TextBlock _glyph;
    private readonly ScaleTransform _scale = new(1, 1);

    // Diameter sets the size and the glyph's FontSize together, so the glyph
    // stays in proportion at any size.
    public RoundButton(string glyph, double diameter = 48)
    {
        _fill = new Ellipse();
        _ring = new Ellipse { StrokeThickness = 2 };
        // The wash sits above the fill and ring but below the glyph, and takes no hit tests, so
        // the mouse still reaches the button.
        _wash = new Ellipse { Opacity = 0, IsHitTestVisible = false };
        _wash.SetResourceReference(Shape.FillProperty, "Text");

        _glyph = Ui.Glyph(glyph, 20);
        _glyph.HorizontalAlignment = HorizontalAlignment.Center;

        var visual = new Grid { RenderTransform = _scale, RenderTransformOrigin = new Point(0.5, 0.5) };
        visual.Children.Add(_fill);
        visual.Children.Add(_ring);
        visual.Children.Add(_wash);
        visual.Children.Add(_glyph);

        Focusable = false;
        Cursor = Cursors.Hand;
        // A bare ContentPresenter template, so none of the standard button chrome is drawn around
        // the circle.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        Content = visual;

        Diameter = diameter;
        Look("Tile", 1, "Text", null);

        MouseEnter += (_, _) => _wash.Opacity = 0.12;
        MouseLeave += (_, _) => _wash.Opacity = 0;
    }

    public double Diameter
    {
        // Write-only; at 48 the glyph is 19.2, replacing the size of 20 set at creation.
        set { Width = Height = value; _glyph.FontSize = value * 0.4; }
    }

    public string Glyph
    {
        get => _glyph.Text;
        set => _glyph.Text = value;
    }

    public void Look(string fillBrush, double fillOpacity, string glyphBrush, string? ringBrush = null)
    {
        _fill.SetResourceReference(Shape.FillProperty, fillBrush);
        _fill.Opacity = fillOpacity;
        _glyph.SetResourceReference(TextBlock.ForegroundProperty, glyphBrush);
        // A null ring brush clears the stroke so no outline shows.
        if (ringBrush is null)
            _ring.Stroke = null;
        else
            _ring.SetResourceReference(Shape.StrokeProperty, ringBrush);
    }

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        // The scale is a render transform about the centre, so the press shrinks the circle to 93%
        // without moving neighbouring elements.
        _scale.ScaleX = _scale.ScaleY = IsPressed ? 0.93 : 1;
    }
}
