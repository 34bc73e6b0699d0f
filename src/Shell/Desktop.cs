/*
 * Finds the shell's desktop windows and toggles desktop icons through the same command Explorer's
 * context menu sends, reading the live window state or the registry when the shell is absent.
 * Window handles are looked up fresh on every access and are zero when not found, so callers treat
 * zero as "shell not there". AboveDesktopLayers walks top-level windows, finds a full-monitor
 * wallpaper layer using the Monitors list, and returns the window to place the dock after.
 * Monitors collects bounds, work area, DPI scale and a hardware path per display, with a fallback
 * entry when enumeration yields nothing.
 */
using System.Runtime.InteropServices;
using NestDock.Core;

namespace NestDock.Shell;

internal static class Desktop
{
    // Icons toggle: the same command the Explorer desktop context menu uses.
    private const int ToggleDesktopIcons = 0x7402;

    // EnumDisplayDevices flag: report the device interface name as DeviceID.
    private const uint GetDeviceInterfaceName = 1;

    #region HWNDs

    public static nint Progman => Native.FindWindow("Progman", null);

    // On many builds the icons' DefView is a child of it; some builds parent it
    // under a WorkerW, so also look for one that holds a DefView.
    public static nint DefView
    {
        get
        {
            // The first lookup covers builds where the view hangs directly under Progman; a zero
            // result sends the search on to the WorkerW windows.
            var d = Native.FindWindowEx(Progman, 0, "SHELLDLL_DefView", null);
            if (d != 0) return d;
            var found = nint.Zero;
            // Returning false from the callback stops enumeration at the first WorkerW holding a
            // view; found stays zero when none does.
            Native.EnumWindows((hwnd, _) =>
            {
                if (Native.ClassName(hwnd) != "WorkerW") return true;
                var c = Native.FindWindowEx(hwnd, 0, "SHELLDLL_DefView", null);
                if (c == 0) return true;
                found = c;
                return false;
            }, 0);
            return found;
        }
    }

    /// <summary>
    /// Without a DefView this returns 0 without searching for the list view.
    /// </summary>
    public static nint IconList => DefView is { } d && d != 0
        ? Native.FindWindowEx(d, 0, "SysListView32", null) : 0;

    #endregion

    #region Desktop icons

    // Live state. Matches what the Explorer toggle does: SysListView32 hidden
    // vs visible on the desktop window.
    public static bool IconsVisible
    {
        get
        {
            var list = IconList;
            if (list != 0) return Native.IsWindowVisible(list);
            // No shell window yet (Explorer restarting): fall back to the
            // persisted preference, which defaults to shown.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
            // Only a non-zero integer hides icons: a missing key, a missing value or a non-integer
            // value all read as shown, and HideIcons = 1 gives false.
            return key?.GetValue("HideIcons") is not int h || h == 0;
        }
    }

    // Desktop icon size in pixels, as Explorer stores it. 32/48/96 are the
    // stops of the desktop View size radio; 48 is Explorer's default. Bags\1
    // is the Desktop folder's own view settings.
    public static int IconSize()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Bags\1\Desktop");
            // A stored 16 becomes 24 and 256 becomes 128; an absent key or value gives 48.
            return key?.GetValue("IconSize") is int s ? Math.Clamp(s, 24, 128) : 48;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return 48; }
    }

    public static bool SetIconsVisible(bool visible)
    {
        // The command toggles rather than sets, so it must not be sent when the state already
        // matches, or it would flip the icons the wrong way.
        if (IconsVisible == visible) return true;
        var view = DefView;
        if (view == 0) return false;
        // SendMessage waits for the shell to handle the command, so the re-read below sees its
        // effect; false means the toggle did not reach the wanted state.
        Native.SendMessage(view, Native.WM_COMMAND, ToggleDesktopIcons, 0);
        return IconsVisible == visible;
    }

    // Explorer stores the same bit the context-menu toggle flips. Always leave
    // it on: a force-kill while icons are hidden must not boot into a bare
    // desktop.
    public static void SaveIconsShown()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced")!;
            // The write happens only when the value is not already an integer zero.
            if (key.GetValue("HideIcons") is not int h || h != 0)
                key.SetValue("HideIcons", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Write("save icons shown", ex);
        }
    }

    #endregion

    /// <summary>
    /// Requires both the desktop view and the taskbar window, so it stays false while the shell is
    /// still starting up.
    /// </summary>
    public static bool ShellReady =>
        DefView != 0 && Native.FindWindow("Shell_TrayWnd", null) != 0;

    public static void Attach(nint hwnd)
    {
        var progman = Progman;
        // For a top-level window this index sets the owner, here Progman; nothing changes when
        // Progman is missing.
        if (progman != 0) Native.SetWindowLongPtr(hwnd, Native.GWL_HWNDPARENT, progman);
    }

    // The layer the shell is currently showing above its own wallpaper. Live
    // walls are WorkerW windows between icons and background: the blob lives
    // there too (a web wallpaper) or just above it, depending on the
    // wallpaper, and Window ▸ SendToBack then hides the dock behind it.
    // Static walls sit on DefView itself, for which this returns HWND_BOTTOM.
    //
    // A zero-area WorkerW hosts a video wallpaper playing fullscreen
    // elsewhere: parenting the dock to it would drag the dock along to that
    // monitor, so such windows never count. Whatever is found, the dock must
    // never end up below HWND_BOTTOM: windows opened by an app launched from
    // the dock are shown non-activating and come up exactly there, leaving
    // the dock hidden behind fullscreen apps.
    public static nint AboveDesktopLayers(nint self)
    {
        var progman = Progman;
        var monitors = Monitors();
        // Only windows spanning a whole monitor qualify as the wallpaper
        // layer, which also drops smaller leftovers from transition
        // animations.
        var layer = nint.Zero;
        var ourPid = (uint)Environment.ProcessId;
        Native.EnumWindows((hwnd, _) =>
        {
            if (!Native.IsWindowVisible(hwnd)) return true;
            var owner = Native.GetWindow(hwnd, Native.GW_OWNER);
            // Only windows owned by Progman or by a WorkerW are candidates for the wallpaper
            // layer.
            if (owner == 0 || (owner != progman && !ClassNameIs(owner, "WorkerW"))) return true;
            // Our own app windows are owned by this process too: an engaged
            // dock must not hide itself behind its own docked app.
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == ourPid) return true;
            // Full monitor cover at the wallpaper layer: the active live
            // wallpaper (also on secondary screens), not a standby one.
            // Edge tolerance absorbs DPI rounding; zero-area rigs match
            // nothing.
            var r = WindowRect(hwnd);
            // With a monitor at 0,0–1920,1080, a window spanning 1,0–1919,1080 still matches,
            // since 1 <= 2 and 1919 >= 1918.
            if (!monitors.Any(m =>
                r.X <= m.Bounds.X + 2 && r.Y <= m.Bounds.Y + 2 &&
                r.Right >= m.Bounds.Right - 2 && r.Bottom >= m.Bounds.Bottom - 2)) return true;
            layer = hwnd;
            return false;
        }, 0);
        if (layer == 0) return Native.HWND_BOTTOM;   // no live wall: the shell draws direct
        var below = Native.GetWindow(layer, Native.GW_HWNDPREV);   // the layer's Z-predecessor
        // Zero tells the caller no move is needed, because the dock already sits just above the
        // layer.
        if (below == self) return 0;                  // already in place
        if (below != 0) return below;                 // sit directly above the layer
        return Native.HWND_TOP;                       // layer is bottom-most: keep off it
    }

    /// <summary>
    /// Compares the exact class name, so the match is case-sensitive.
    /// </summary>
    private static bool ClassNameIs(nint hwnd, string name) => Native.ClassName(hwnd) == name;

    /// <summary>
    /// Clears the owner set by Attach.
    /// </summary>
    public static void Detach(nint hwnd) => Native.SetWindowLongPtr(hwnd, Native.GWL_HWNDPARENT, 0);

    /// <summary>
    /// Tests whichever window lies under the screen point.
    /// </summary>
    public static bool IsDesktopAt(int x, int y) => IsDesktopWindow(Native.WindowFromPoint(new Native.POINT(x, y)));

    public static bool IsDesktopWindow(nint hwnd)
    {
        if (hwnd == 0) return false;
        var cls = Native.ClassName(hwnd);
        // Only the shell's own desktop classes pass this first filter.
        if (cls != "SysListView32" && cls != "SHELLDLL_DefView" && cls != "WorkerW" && cls != "Progman") return false;
        // The top-level ancestor must also be Progman or WorkerW, so a list view of that class
        // inside another app's window does not count.
        var root = Native.ClassName(Native.GetAncestor(hwnd, Native.GA_ROOT));
        return root is "Progman" or "WorkerW";
    }

    /// <summary>
    /// Any Progman or WorkerW window also counts here, whatever its root.
    /// </summary>
    public static bool IsShellDesktop(nint hwnd) => IsDesktopWindow(hwnd) || Native.ClassName(hwnd) is "Progman" or "WorkerW";

    #region Monitors

    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        Native.EnumDisplayMonitors(0, 0, (nint mon, nint _, ref Native.RECT _, nint _) =>
        {
            var mi = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            // A monitor whose info cannot be read is skipped, and enumeration goes on.
            if (!Native.GetMonitorInfo(mon, ref mi)) return true;
            // 144 DPI gives a scale of 1.5; if the DPI query fails the scale is 1.0.
            double scale = Native.GetDpiForMonitor(mon, Native.MDT_DEFAULT, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
            list.Add(new MonitorInfo(mi.szDevice, ToRect(mi.rcMonitor), ToRect(mi.rcWork),
                scale, (mi.dwFlags & Native.MONITORINFOF_PRIMARY) != 0, HardwarePath(mi.szDevice)));
            return true;
        }, 0);
        // With no monitors reported, one primary 1920×1080 display is assumed, with a
        // 1040-pixel-tall work area and no hardware path.
        if (list.Count == 0)
            list.Add(new MonitorInfo("primary", new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), 1, true, ""));
        // Mirrored displays share GDI device names: such duplicates get an
        // empty id.
        list = list.Select(m => list.Count(o => o.Id == m.Id) > 1 ? m with { Id = "" } : m).ToList();
        // Sorted left to right, then top to bottom: displays at X = -1920 and X = 0 come out in
        // that order.
        return [.. list.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y)];
    }

    // Device interface path of the display attached to an adapter, which
    // lets a saved monitor be recognised after the display numbering
    // changes. An attached device wins; otherwise the first one reported.
    // Empty for drivers that don't report one (e.g. RDP sessions).
    private static string HardwarePath(string device)
    {
        var fallback = "";
        var j = 0u;
        while (true)
        {
            var display = new Native.DISPLAY_DEVICE { cb = Marshal.SizeOf<Native.DISPLAY_DEVICE>() };
            // The index j walks the devices on the adapter until the call fails, which ends the
            // loop.
            if (!Native.EnumDisplayDevices(device, j, ref display, GetDeviceInterfaceName)) break;
            if (!string.IsNullOrEmpty(display.DeviceID))
            {
                if ((display.StateFlags & Native.DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                    return display.DeviceID;
                // Only the first device with an id is kept as the fallback.
                if (fallback.Length == 0) fallback = display.DeviceID;
            }
            j++;
        }
        return fallback;
    }

    public static PixelRect ToRect(Native.RECT r) => PixelRect.FromEdges(r.Left, r.Top, r.Right, r.Bottom);

    public static PixelRect WindowRect(nint hwnd) => Native.GetWindowRect(hwnd, out var r) ? ToRect(r) : default;

    #endregion

    // Try to get a window to the foreground reliably, attaching to the
    // foreground thread's input while doing so.
    public static void ForceForeground(nint hwnd)
    {
        var current = Native.GetForegroundWindow();
        if (current == hwnd) return;
        // With no foreground window, current is zero and the thread id is expected to be zero,
        // which skips attaching.
        var cur = Native.GetWindowThreadProcessId(current, out _);
        var me = Native.GetCurrentThreadId();
        // Input is attached only to a different thread, and the flag makes sure the finally block
        // detaches exactly what was attached.
        var attached = cur != 0 && cur != me && AttachThreadInput(me, cur, true);
        try { Native.SetForegroundWindow(hwnd); }
        finally { if (attached) AttachThreadInput(me, cur, false); }
    }

    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint to, bool on);

    /// <summary>
    /// Yields (0, 0) when the cursor position cannot be read.
    /// </summary>
    public static (int x, int y) Cursor => Native.GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);
}
