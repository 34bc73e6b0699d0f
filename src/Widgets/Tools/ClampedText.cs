/*
 * Draws a piece of text in at most a set number of lines, ending the last one with an ellipsis, as
 * the clipboard rows and the shelf labels use it. Size and colour are the inherited TextElement
 * values that the callers set by resource reference; their own metadata re-measures and repaints
 * the element when a theme edit changes them. Blocks lays the text out as FormattedText for a
 * given width: one wrapping block, or one trimmed block per line when wrapping is off.
 * MeasureOverride sizes the element from those blocks, with Reserve keeping the height of every
 * line, and OnRender lays them out again for the arranged width and draws them one under another.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace NestDock.Widgets.Tools;

/// <summary>
/// Text clamped to <see cref="Lines"/> lines with an ellipsis. The plain properties are set once,
/// before the element is laid out; the widgets rebuild their rows rather than change them.
/// </summary>
public sealed class ClampedText : FrameworkElement
{
    public string Text { get; set; } = "";
    /// <summary>The most lines shown; the last one that is cut ends in an ellipsis.</summary>
    public int Lines { get; set; } = 1;
    /// <summary>Keeps the height of all <see cref="Lines"/> lines when the text needs fewer, so tiles line up.</summary>
    public bool Reserve { get; set; }
    /// <summary>Line height as a multiple of the font size; 0 keeps the font's own line spacing.</summary>
    public double LineFactor { get; set; }
    /// <summary>The font family; null uses the inherited one.</summary>
    public FontFamily? Family { get; set; }
    public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
    /// <summary>NoWrap shows each of the first lines of the text on its own, trimmed at the edge.</summary>
    public TextWrapping TextWrapping { get; set; } = TextWrapping.Wrap;

    private double LineHeight
    {
        get
        {
            var family = Family ?? TextElement.GetFontFamily(this);
            return TextElement.GetFontSize(this) * (LineFactor > 0 ? LineFactor : family.LineSpacing);
        }
    }

    /// <summary>
    /// The text laid out for a width: one block of up to Lines wrapped lines, or with wrapping off
    /// one single-line block for each of the first Lines lines.
    /// </summary>
    private List<FormattedText> Blocks(double width)
    {
        var typeface = new Typeface(Family ?? TextElement.GetFontFamily(this), TextElement.GetFontStyle(this),
            TextElement.GetFontWeight(this), TextElement.GetFontStretch(this));
        var wrap = TextWrapping != TextWrapping.NoWrap;
        string[] parts = wrap ? [Text] : Text.Replace("\r", "").Split('\n').Take(Lines).ToArray();
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var blocks = new List<FormattedText>();
        foreach (var part in parts)
        {
            var block = new FormattedText(part, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection,
                typeface, TextElement.GetFontSize(this), TextElement.GetForeground(this), dpi)
            {
                MaxLineCount = wrap ? Lines : 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment,
                LineHeight = LineHeight,
            };
            // An unbounded width leaves the text on its natural lines.
            if (double.IsFinite(width)) block.MaxTextWidth = width;
            blocks.Add(block);
        }
        return blocks;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (availableSize.Width <= 0) return default;
        var blocks = Blocks(availableSize.Width);
        var width = blocks.Max(b => b.WidthIncludingTrailingWhitespace);
        var height = blocks.Sum(b => b.Height);
        if (Reserve) height = Math.Max(height, Lines * LineHeight);
        return new Size(Math.Min(width, availableSize.Width), height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (ActualWidth <= 0) return;
        // Laid out again for the arranged width, which an alignment such as Center fills.
        var y = 0.0;
        foreach (var block in Blocks(ActualWidth))
        {
            drawingContext.DrawText(block, new Point(0, y));
            y += block.Height;
        }
    }
}
