/*
 * Supplies the glass look shared by the windows. Prepare sets native composition attributes on a
 * window's handle, so it can only run once that handle exists. Body, Edge and AddLayers return the
 * brushes and non-interactive layers drawn inside the window. Prepare, Body and AddLayers consult
 * Enabled, which is false in high contrast. In that case they drop the acrylic and lights, and
 * Body uses the system window brush.
 */
using System;
using System.Runtime.InteropServices;
using WpfBorder = System.Windows.Controls.Border;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfGradientStop = System.Windows.Media.GradientStop;
using WpfGrid = System.Windows.Controls.Grid;
using WpfHwndSource = System.Windows.Interop.HwndSource;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfPoint = System.Windows.Point;
using WpfRadialGradientBrush = System.Windows.Media.RadialGradientBrush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>Acrylic material + the little white rim lights; gone (solid fallback) in high contrast.</summary>
internal static class Glass
{
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private const int DWMWCP_ROUND = 2;

    /// <summary>
    /// An expression-bodied property, so each call reads the contrast setting afresh.
    /// </summary>
    public static bool Enabled => !SystemTheme.HighContrast;

    /// <summary>Backdrop, frame extension and corners — must run after HWND creation, before content matters.</summary>
    public static void Prepare(System.Windows.Window window, bool dark)
    {
        // A transparent composition target lets the backdrop show through the client area.
        var hwnd = new WpfWindowInteropHelper(window).Handle;
        // If no HwndSource wraps the handle, this step is skipped.
        if (WpfHwndSource.FromHwnd(hwnd) is { } source)
            source.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        // Sheet of glass over the whole HWND.
        var extend = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        Native.DwmExtendFrameIntoClientArea(hwnd, ref extend);
        // No open/close transitions, then the system's own rounded outline — different radius per
        // Windows version, so it is never imitated.
        int disableTransitions = 1, round = DWMWCP_ROUND;
        Native.DwmSetWindowAttribute(hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, ref disableTransitions, sizeof(int));
        Native.DwmSetWindowAttribute(hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
        // In high contrast the frame extension, corners and disabled transitions still apply; only
        // the acrylic blur is left out.
        if (!Enabled) return;
        // A packed colour value handed straight to the accent policy, with one value for dark and
        // one for light.
        int tint = dark ? 0x482A1E1C : unchecked((int)0xA8FFF6F2);
        var accent = new Native.AccentPolicy { AccentState = Native.ACCENT_ENABLE_ACRYLICBLURBEHIND, AccentFlags = 0, GradientColor = tint };
        // The policy is copied into unmanaged memory because the call takes a pointer and a size.
        // The finally frees it even if marshalling or the call throws.
        int size = Marshal.SizeOf(accent);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, ptr, false);
            var data = new Native.WindowCompositionAttributeData { Attribute = Native.WCA_ACCENT_POLICY, Data = ptr, SizeOfData = size };
            Native.SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>The sheet of glass itself: mostly transparent so the backdrop reads through, with enough
    /// light just under the edges for a little depth.</summary>
    public static WpfBrush Body(bool dark)
    {
        if (!Enabled) return System.Windows.SystemColors.WindowBrush;
        // Angle 90 runs the gradient top to bottom, from alpha 38 to 10 in dark mode and from 136
        // to 60 in light, so the upper part of the sheet is brighter.
        return new WpfLinearGradientBrush(dark
            ? WpfColor.FromArgb(38, 255, 255, 255) : WpfColor.FromArgb(136, 255, 255, 255),
            dark ? WpfColor.FromArgb(10, 255, 255, 255) : WpfColor.FromArgb(60, 255, 255, 255), 90);
    }

    /// <summary>The hairline edge — slightly darker than the fill so the sheet keeps its outline.</summary>
    public static WpfBrush Edge(bool dark)
        => new WpfSolidColorBrush(dark ? WpfColor.FromArgb(85, 0, 0, 0) : WpfColor.FromArgb(56, 58, 74, 128));

    /// <summary>The rim lights: each layer is a circle exactly the sheet's rounded-rect size (inset by the
    /// hairline), so the gradient reads as being ON the edge instead of leaking past the corners.</summary>
    public static void AddLayers(WpfGrid root, bool dark, double corner)
    {
        // High contrast gets no extra layers at all.
        if (!Enabled) return;
        // Fades to the same RGB at zero alpha, so only opacity changes across the glow. Centre and
        // radii are fractions of the layer's box, so the glows scale with the window.
        static WpfBrush Radial(double cx, double cy, double rx, double ry, WpfColor color) => new WpfRadialGradientBrush
        {
            Center = new WpfPoint(cx, cy), GradientOrigin = new WpfPoint(cx, cy), RadiusX = rx, RadiusY = ry,
            GradientStops = { new WpfGradientStop(color, 0), new WpfGradientStop(WpfColor.FromArgb(0, color.R, color.G, color.B), 1) },
        };
        // Layers never take hit tests, so clicks reach the content under them. The radius is
        // corner − 1 − inset, floored at 0: corner 8 with inset 0 gives 7, which sits inside the
        // hairline.
        WpfBorder MakeLayer(WpfBrush? background = null, WpfBrush? border = null,
            double thickness = 0, double inset = 0) => new()
        {
            IsHitTestVisible = false,
            Margin = new System.Windows.Thickness(inset),
            CornerRadius = new System.Windows.CornerRadius(Math.Max(0, corner - 1 - inset)),
            Background = background, BorderBrush = border, BorderThickness = new System.Windows.Thickness(thickness),
        };
        // Top light, a blue glow lower-right and a violet glow lower-left.
        byte hi = dark ? (byte)0x46 : (byte)0xB4;
        // Each insert at index 0 pushes earlier children up. After these three calls the top light
        // is the lowest child, then the violet glow, then the blue one, all beneath the existing
        // content.
        root.Children.Insert(0, MakeLayer(Radial(0.95, 1.0, 0.9, .7, WpfColor.FromArgb(dark ? (byte)56 : (byte)48, 76, 194, 255)), null, 0, 0));
        root.Children.Insert(0, MakeLayer(Radial(0.00, 0.85, .8, .6, WpfColor.FromArgb(dark ? (byte)48 : (byte)38, 176, 106, 255)), null, 0, 0));
        root.Children.Insert(0, MakeLayer(Radial(0.18, 0.00, .85, .3, WpfColor.FromArgb(hi, 255, 255, 255)), null, 0, 0));
        var rim = new WpfLinearGradientBrush
        {
            StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(1, 1),
            GradientStops =
            {
                new WpfGradientStop(WpfColor.FromArgb(240, 255, 255, 255), 0.00),
                new WpfGradientStop(WpfColor.FromArgb(48, 255, 255, 255), 0.30),
                new WpfGradientStop(WpfColor.FromArgb(16, 255, 255, 255), 0.65),
                new WpfGradientStop(WpfColor.FromArgb(168, 255, 255, 255), 1.00),
            },
        };
        // Added last, so it draws above everything as a 1.5-wide border. Its gradient runs corner
        // to corner: bright at top-left (240), faint through the middle (48, then 16), and bright
        // again at bottom-right (168).
        root.Children.Add(MakeLayer(null, rim, thickness: 1.5));
    }
}
