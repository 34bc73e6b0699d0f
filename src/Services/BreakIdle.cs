/*
 * Returns how long the whole system has gone without keyboard or mouse input, by subtracting
 * Windows' last-input tick from the current tick count.
 */
using System.Runtime.InteropServices;

namespace NestDock.Services;

/// <summary>How long since the keyboard or mouse was last used — system-wide, not just over this window.</summary>
public static class BreakIdle
{
    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public static TimeSpan SinceLastInput()
    {
        // Size must hold the struct size before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
            return TimeSpan.Zero;
        // Both ticks are 32-bit, and unsigned subtraction keeps the gap right across the
        // wraparound. A failed call reports zero idle time.
        return TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.Time);
    }
}
