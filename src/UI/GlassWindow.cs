/*
 * Gives app windows a translucent, frosted look. Dress merges the shared theme, builds the Glow
 * layer and calls Apply. Apply either hides the glow under high contrast, or makes the window
 * transparent, lightens the light-theme card brushes and, on SourceInitialized, asks DWM for an
 * acrylic backdrop over the whole client area. The DWM calls must wait for SourceInitialized
 * because the window handle does not exist before then, so Apply has to run before the window is
 * shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>
/// One recipe for every window the app shows: the DWM acrylic backdrop and the
/// dialogue glow. Render-only objects — no timers, no input handling.
/// Under high contrast everything drops to system colours.
/// </summary>
internal static class GlassWindow
{
    /// <summary>
    /// Makes <paramref name="window"/> a glass membrane: transparent, with the
    /// acrylic frosting visible through the whole surface, and <paramref name="glow"/>
    /// (see <see cref="Glow"/>) added as its backmost layer. Call in the constructor.
    /// </summary>
    public static void Apply(Window window, UIElement glow)
    {
        // Under high contrast the window keeps its default background and gets no DWM backdrop, so
        // only the glow needs hiding; returning here also skips the light-mode brushes.
        if (SystemTheme.HighContrast)
        {
            glow.Visibility = Visibility.Collapsed;
            return;
        }

        window.Background = Brushes.Transparent;

        // Pull the light card fills toward transparent so the translucency reads as
        // frosted, not white.
        if (!SystemTheme.Dark)
        {
            const double Interior = 0.35;
            // These entries sit directly in the window's resources, so they take precedence over
            // the same keys in merged dictionaries such as the shared theme. Gradient(184, 128,
            // 0.35) runs white from alpha 184 at the top-left to alpha 128 at the point (0.35, 1),
            // so the fade runs mostly top to bottom.
            window.Resources["GlassCard"] = Gradient(184, 128, Interior);
            window.Resources["GlassCardHover"] = Gradient(224, 176, Interior);
            window.Resources["GlassPanel"] = Gradient(153, 85, 0.4);
            window.Resources["GlassRim"] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.0),
                    new GradientStop(Color.FromArgb(0x38, 0x60, 0x70, 0x98), 0.4),
                    new GradientStop(Color.FromArgb(0x26, 0x60, 0x70, 0x98), 0.65),
                    new GradientStop(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF), 1.0),
                }
            };
        }

        // The handle only exists once SourceInitialized fires; subscribing here is why Apply must
        // be called before the window is shown.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;

            // The surface itself must be composited with alpha too.
            var source = HwndSource.FromHwnd(hwnd);
            if (source is not null) source.CompositionTarget.BackgroundColor = Colors.Transparent;

            // Sheet of glass over the whole client area.
            var margins = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);

            // The dark-mode flag is read from the theme once, when the handle is created, so it
            // also sets how DWM tints the acrylic for this window.
            int darkMode = SystemTheme.Dark ? 1 : 0;
            int acrylic = 3; // DWMSBT_TRANSIENTWINDOW
            Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
            Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_SYSTEMBACKDROP_TYPE, ref acrylic, sizeof(int));
        };
    }

    /// <summary>
    /// A low-opacity light source the blur samples from: three wide soft
    /// spots behind everything, so the acrylic displaces something even when
    /// nothing bright is on screen. Add it to <c>Dress</c>'s grid, or as the first
    /// layer of a window that does its own content layout.
    /// </summary>
    public static Grid Glow()
    {
        static System.Windows.Shapes.Rectangle Spot(double x, double y, double rx, double ry, uint argb)
        {
            // Unpacks argb from the high byte down: 0x484CC2FF gives alpha 0x48, red 0x4C, green
            // 0xC2 and blue 0xFF.
            var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            // Centre and radii are relative to the rectangle's bounds, so each spot scales with
            // the window; the colour fades to the same RGB at zero alpha rather than to
            // transparent black, which would darken the edge.
            return new()
            {
                Fill = new RadialGradientBrush
                {
                    Center = new Point(x, y), GradientOrigin = new Point(x, y), RadiusX = rx, RadiusY = ry,
                    GradientStops = { new(color, 0), new(Color.FromArgb(0, color.R, color.G, color.B), 1) }
                }
            };
        }
        // Hit testing is off so clicks over the glow fall through to whatever is layered above it.
        var glow = new Grid { IsHitTestVisible = false };
        glow.Children.Add(Spot(0.95, 0.05, 0.7, 0.7, 0x484CC2FF));   // top right, cool
        glow.Children.Add(Spot(0.05, 0.95, 0.75, 0.7, 0x44B06AFF));  // bottom left, violet
        glow.Children.Add(Spot(0.9, 0.95, 0.45, 0.4, 0x30FF6AC8));   // bottom right
        return glow;
    }

    /// <summary>
    /// The standard decoration for a window: <see cref="Apply"/>, the glow and the
    /// theme merged in, and a grid with the glow behind the window's XAML content.
    /// Returns the grid (also set as the content) so the caller can set its own
    /// margin.
    /// </summary>
    public static Grid Dress(Window window)
    {
        // Follow the Windows light/dark setting for the built-in control styles.
        window.ThemeMode = ThemeMode.System;
        // Merged rather than assigned, so resources already declared on the window stay in place.
        window.Resources.MergedDictionaries.Add(Theme());
        var glow = Glow();
        Apply(window, glow);
        var host = new Grid();
        // The glow goes in first so children added to the grid later draw above it; whatever the
        // window held before moves into the grid above the glow.
        host.Children.Add(glow);
        if (window.Content is UIElement content)
        {
            window.Content = null;
            host.Children.Add(content);
        }
        window.Content = host;
        return host;
    }

    /// <summary>The shared XAML theme — merge it once in <see cref="Dress"/>.</summary>
    public static ResourceDictionary Theme() => new()
    {
        Source = new Uri("/NestDock;component/UI/GlassTheme.xaml", UriKind.Relative)
    };

    /// <summary>
    /// The colour is always white and only alpha varies, from `from` at the top-left to `to` at the
    /// end point (slant, 1).
    /// </summary>
    private static LinearGradientBrush Gradient(byte from, byte to, double slant) => new()
    {
        StartPoint = new Point(0, 0), EndPoint = new Point(slant, 1),
        GradientStops = { new(Color.FromArgb(from, 0xFF, 0xFF, 0xFF), 0), new(Color.FromArgb(to, 0xFF, 0xFF, 0xFF), 1) }
    };
}
