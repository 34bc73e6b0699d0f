/*
 * Reads the look Windows itself is set to: the accent colour from the DWM key, dark or light from
 * the Personalize key, and high contrast from WPF's SystemParameters. Every property reads again
 * on each call, so a window built after the user changes a setting picks up the new one; the
 * widget looks, the glass recipe and the setup window call these while building. A value that
 * can't be read falls back to what Windows shows by default: the glass colour WPF reports as the
 * accent, and the light theme.
 */
using System.Security;
using System.Windows;
using Microsoft.Win32;

namespace NestDock.Shell;

/// <summary>The accent colour, dark mode and high contrast as Windows is set.</summary>
internal static class SystemTheme
{
    /// <summary>The Windows accent colour, packed as 0xRRGGBB.</summary>
    public static int Accent
    {
        get
        {
            // DWM keeps the accent as 0xAABBGGRR; the bytes are swapped round to 0xRRGGBB.
            if (Read(@"Software\Microsoft\Windows\DWM", "AccentColor") is int abgr)
                return (abgr & 0xFF) << 16 | (abgr & 0xFF00) | (abgr >> 16 & 0xFF);
            // Without that value, the window colour DWM paints frames with.
            var glass = SystemParameters.WindowGlassColor;
            return glass.R << 16 | glass.G << 8 | glass.B;
        }
    }

    /// <summary>Whether a high-contrast theme is on.</summary>
    public static bool HighContrast => SystemParameters.HighContrast;

    /// <summary>Whether apps are set to the dark mode; a missing value means light, as Windows starts.</summary>
    public static bool Dark =>
        Read(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme") is 0;

    /// <summary>One value under HKEY_CURRENT_USER, or null when the key or the value is missing or unreadable.</summary>
    private static object? Read(string key, string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            return k?.GetValue(name);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Write("read " + name, ex);
            return null;
        }
    }
}
