/*
 * Carries out the power widget's buttons. Lock and SignOut need nothing beyond the user's own
 * session; Sleep, Restart and ShutDown first switch on the process's shutdown privilege through
 * advapi32, which Windows requires of SetSuspendState and of ExitWindowsEx for a restart or power
 * off. A call that Windows refuses is logged and otherwise does nothing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NestDock.Services;

/// <summary>Lock, sleep, restart, shut down and sign out, as the power widget's buttons run them.</summary>
public static class PowerActions
{
    private const uint EWX_LOGOFF = 0x0, EWX_REBOOT = 0x2, EWX_POWEROFF = 0x8;
    /// <summary>SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED.</summary>
    private const uint PlannedReason = 0x80000000;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8;
    private const uint SE_PRIVILEGE_ENABLED = 0x2;

    /// <summary>TOKEN_PRIVILEGES with one entry; Pack 4 puts the LUID at offset 4, as in the native struct.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    /// <summary>Takes and returns BOOLEAN, a single byte.</summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool force, [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivileges state,
                                                     uint length, nint previous, nint returnLength);

    public static void Lock() => Check(LockWorkStation(), nameof(Lock));

    /// <summary>Sleep, not hibernation, with wake timers left working.</summary>
    public static void Sleep()
    {
        EnableShutdownPrivilege();
        Check(SetSuspendState(false, false, false), nameof(Sleep));
    }

    public static void Restart()
    {
        EnableShutdownPrivilege();
        Check(ExitWindowsEx(EWX_REBOOT, PlannedReason), nameof(Restart));
    }

    public static void ShutDown()
    {
        EnableShutdownPrivilege();
        Check(ExitWindowsEx(EWX_POWEROFF, PlannedReason), nameof(ShutDown));
    }

    public static void SignOut() => Check(ExitWindowsEx(EWX_LOGOFF, PlannedReason), nameof(SignOut));

    /// <summary>
    /// Turns on SeShutdownPrivilege in this process's token. Every user token holds it disabled, and
    /// the calls above fail with access denied until it is enabled.
    /// </summary>
    private static void EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            Check(false, "open process token");
            return;
        }
        try
        {
            var state = new TokenPrivileges { Count = 1, Attributes = SE_PRIVILEGE_ENABLED };
            // AdjustTokenPrivileges can succeed without assigning the privilege; that case leaves
            // ERROR_NOT_ALL_ASSIGNED, and the action's own failure is what gets logged.
            Check(LookupPrivilegeValueW(null, "SeShutdownPrivilege", out state.Luid)
                  && AdjustTokenPrivileges(token, false, ref state, 0, nint.Zero, nint.Zero), "enable shutdown privilege");
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Logs a refused call with the Windows error it left.</summary>
    private static void Check(bool ok, string action)
    {
        if (!ok) Log.Write("power: " + action, new Win32Exception(Marshal.GetLastPInvokeError()));
    }
}
