/*
 * Works out a widget's appearance by using each widget setting where present and the app-wide one
 * otherwise, clamping the numbers, then turns that Look into frozen brushes, font sizes and a card
 * background. The caller passes the lightBehind flag to both Resources and CardFill, and only
 * Glass uses it to choose between light and dark treatment. That light-or-dark decision drives the
 * ink colour, how the accent is adjusted and which status colours are used.
 */
using System.Windows;
using System.Windows.Media;
using NestDock.Core;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>A widget's resolved appearance: the app-wide look with the widget's own overrides applied.</summary>
internal sealed record Look(WidgetTheme Theme, Color Accent, double CardOpacity, double Corner, double TextScale)
{
    /// <summary>Builds the look a widget should use.</summary>
    public static Look For(AppSettings app, WidgetStyle own)
    {
        // The accent text comes from the widget, else the app; when it is null or doesn't parse,
        // the system accent is used.
        var accent = ParseColor(own.Accent ?? app.Accent) ?? FromRgb(SystemTheme.Accent);
        // High contrast forces the dark theme.
        var theme = SystemTheme.HighContrast ? WidgetTheme.Dark : own.Theme ?? app.Theme;
        // Out-of-range values are clamped rather than rejected: a text scale of 2.5 becomes 1.8,
        // and an opacity of -0.2 becomes 0.
        return new Look(theme, accent,
            System.Math.Clamp(own.CardOpacity ?? app.CardOpacity, 0, 1),
            System.Math.Clamp(own.Corner ?? app.Corner, 0, 40),
            System.Math.Clamp(own.TextScale ?? app.TextScale, 0.7, 1.8));
    }

    /// <summary>Reads <c>#RRGGBB</c> or <c>#AARRGGBB</c>, with or without the leading hash.</summary>
    public static Color? ParseColor(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // TrimStart removes every leading hash, so "##336699" reads like "336699"; any length
        // other than 6 or 8 digits returns null.
        var t = text.Trim().TrimStart('#');
        if (t.Length == 6 && int.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            return FromRgb(rgb);
        // Eight hex digits can exceed int.MaxValue, so a uint is parsed, and its top byte becomes
        // alpha.
        if (t.Length == 8 && uint.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var argb))
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return null;
    }

    /// <summary>
    /// Alpha is dropped, so a colour parsed from #AARRGGBB formats back as #RRGGBB.
    /// </summary>
    public static string Format(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Each byte cast keeps only the low 8 bits of the shifted value, and the result is always
    /// opaque.
    /// </summary>
    private static Color FromRgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>Perceived lightness of a color, 0 (black) to 1 (white). Used to pick black or white as "on" text.</summary>
    public static double Lightness(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
}

/// <summary>Builds the theme resources for a widget window to import: every brush, dimension, and font a widget can
/// use, chosen from its resolved <see cref="Look"/>.</summary>
internal static class WidgetLook
{
    /// <param name="lightBehind">Whether the desktop behind the widget is light; only the Glass theme uses it.</param>
    public static ResourceDictionary Resources(Look look, bool lightBehind)
    {
        // Clear and Dark always get white ink, and Glass follows the desktop behind it.
        bool light = look.Theme == WidgetTheme.Light || (look.Theme == WidgetTheme.Glass && lightBehind);
        Color ink = light ? Color.FromRgb(20, 22, 28) : Colors.White;
        Color accent = look.Accent;
        // Nudge an accent too close to the background toward a tone the theme can read, and
        // leave a mid-tone accent untouched.
        double lightness = Look.Lightness(accent);
        // Example: a white accent (lightness 1) on a light theme becomes 255 × 0.65 = 165.75,
        // truncated to 165 per channel.
        if (light && lightness > 0.62) accent = Mix(accent, Colors.Black, 0.35);
        if (!light && lightness < 0.3) accent = Mix(accent, Colors.White, 0.35);

        // OnAccent is chosen from the adjusted accent, so it matches the fill that is actually
        // drawn.
        return new ResourceDictionary
        {
            ["Text"] = Solid(ink, 242),
            ["SubText"] = Solid(ink, 166),
            ["Faint"] = Solid(ink, 92),
            ["Accent"] = Solid(accent, 255),
            // A tinted, see-through fill of the same accent.
            ["AccentSoft"] = Solid(accent, 64),
            // Text/icon drawn *on* the accent fill, light or dark per the accent.
            ["OnAccent"] = Solid(Look.Lightness(accent) > 0.6 ? Color.FromRgb(20, 22, 28) : Colors.White, 255),
            ["Tile"] = Solid(ink, light ? (byte)18 : (byte)20),
            ["TileHover"] = Solid(ink, light ? (byte)34 : (byte)38),
            ["Track"] = Solid(ink, light ? (byte)28 : (byte)36),
            ["Good"] = Solid(light ? Color.FromRgb(30, 158, 90) : Color.FromRgb(94, 224, 154), 255),
            ["Warn"] = Solid(light ? Color.FromRgb(199, 122, 0) : Color.FromRgb(255, 200, 87), 255),
            ["Bad"] = Solid(light ? Color.FromRgb(209, 52, 56) : Color.FromRgb(255, 122, 122), 255),
            ["AccentColor"] = accent,
            // The raw text color, for code that paints with it directly rather than through a resource brush.
            ["TextColor"] = ink,
            // Whether that ink is the dark kind (a light theme).
            ["DarkText"] = light,
            ["FontSmall"] = 11.0 * look.TextScale,
            ["FontBody"] = 13.0 * look.TextScale,
            ["FontTitle"] = 16.0 * look.TextScale,
            ["FontLarge"] = 26.0 * look.TextScale,
            ["FontHuge"] = 48.0 * look.TextScale,
            // Segoe UI Variable Display for big numbers, falling back to Segoe UI; icons come from
            // Segoe Fluent Icons, falling back to Segoe MDL2 Assets.
            ["DisplayFont"] = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            ["Glyphs"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        };
    }

    /// <summary>A card's background. <paramref name="lightBehind"/> picks the Glass fill over a light or dark
    /// desktop.</summary>
    public static Brush CardFill(Look look, bool lightBehind)
    {
        // Look.For has already clamped CardOpacity to 0–1, which keeps every alpha within 0–255.
        // For example, opacity 0.5 on Dark gives 128 + 63.5 = 191.5, truncated to 191. Glass
        // ranges from 48 to 192 over a light desktop and from 16 to 160 over a dark one.
        double o = look.CardOpacity;
        SolidColorBrush Tint(Color c, double g) => Solid(c, (byte)g);
        return look.Theme switch
        {
            WidgetTheme.Dark => Tint(Color.FromRgb(27, 29, 36), 128 + 127 * o),
            WidgetTheme.Light => Tint(Color.FromRgb(247, 248, 250), 128 + 127 * o),
            // No background at all: content is drawn directly on the desktop.
            WidgetTheme.Clear => Brushes.Transparent,
            _ when lightBehind => Tint(Colors.White, 48 + 144 * o),
            _ => Tint(Color.FromRgb(16, 18, 24), 16 + 144 * o),
        };
    }

    public static SolidColorBrush Solid(Color c, byte alpha)
    {
        var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        // Freezing makes the brush read-only and usable from any thread, so callers cannot change
        // it afterwards.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A t of 0 gives a and 1 gives b. Each channel is interpolated linearly and truncated, and the
    /// result is always opaque.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}
