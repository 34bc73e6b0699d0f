/*
 * Names the Segoe Fluent Icons glyphs that widgets share. They are constants, so a widget's
 * attribute can name its gallery icon with one of them.
 */
namespace NestDock.Sdk;

/// <summary>Shared icon glyphs, as characters of <see cref="NestDock.Widgets.Ui.GlyphFont"/>.</summary>
public static class Glyph
{
    public const string Drive = "\uEDA2";
    public const string MicOn = "\uE720";
    public const string MicOff = "\uEC54";
    public const string World = "\uE909";
    public const string Sun = "\uE706";
    public const string Moon = "\uE708";
}
