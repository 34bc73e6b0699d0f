/*
 * Ties an installed NestDock into Windows for this user: the HKCU Run entry that starts it at
 * logon with "--startup", and the desktop background's right-click verb that runs it with
 * "--edit" (the running copy takes that over the command pipe). Apply follows the two settings
 * and points both at Installer.InstalledExe; Installer's last two steps and Uninstall use the
 * same writes. Open shows a folder in Explorer.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using NestDock.Core;

namespace NestDock;

/// <summary>Start with Windows, the desktop menu entry, and opening folders.</summary>
internal static class Integration
{
    /// <summary>The per-user list of programs started at logon, and NestDock's value in it.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "NestDock";
    /// <summary>Verbs under DesktopBackground\Shell appear on the desktop's own right-click menu
    /// (under Show more options on Windows 11).</summary>
    private const string MenuKey = @"Software\Classes\DesktopBackground\Shell\NestDock";

    /// <summary>
    /// Writes or removes the Run entry and the desktop menu as the settings say. Without an
    /// installed copy it does nothing: a copy run from a download folder is not for every logon.
    /// A registry failure is logged and the program goes on.
    /// </summary>
    public static void Apply(AppSettings settings)
    {
        if (Installer.InstalledExe is not { } exe) return;
        try
        {
            SetRun(exe, settings.StartWithWindows);
            SetMenu(exe, settings.DesktopMenu);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            Log.Write("integration", ex);
        }
    }

    /// <summary>Opens the folder in an Explorer window.</summary>
    public static void Open(string folder)
    {
        try { Process.Start("explorer.exe", [folder])?.Dispose(); }
        catch (Win32Exception ex) { Log.Write("open " + folder, ex); }
    }

    /// <summary>Starts exe with "--startup" at this user's logon, or stops doing so.</summary>
    internal static void SetRun(string exe, bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunValue, $"\"{exe}\" --startup");
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// <summary>Adds "Edit widgets" to the desktop's right-click menu, running exe with "--edit",
    /// or takes it away.</summary>
    internal static void SetMenu(string exe, bool on)
    {
        if (!on)
        {
            Registry.CurrentUser.DeleteSubKeyTree(MenuKey, throwOnMissingSubKey: false);
            return;
        }
        using var key = Registry.CurrentUser.CreateSubKey(MenuKey);
        key.SetValue("", "Edit widgets");
        key.SetValue("Icon", exe);
        using var command = key.CreateSubKey("command");
        command.SetValue("", $"\"{exe}\" --edit");
    }

    /// <summary>Takes away both entries, for Uninstall.</summary>
    internal static void Remove()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
            key?.DeleteValue(RunValue, throwOnMissingValue: false);
        Registry.CurrentUser.DeleteSubKeyTree(MenuKey, throwOnMissingSubKey: false);
    }
}
