/*
 * Watches the Windows session the program runs in: the PC being locked and unlocked, remote
 * connects, and sleep and resume. Attach subscribes to Microsoft.Win32.SystemEvents as soon as the
 * WPF application exists and writes each change to the log, so a log that shows widgets standing
 * still or data going stale can be read against when the PC slept or was locked. SystemEvents keeps
 * its handlers in static lists, so they are taken off again when the application exits.
 */
using System.Windows;
using Microsoft.Win32;

namespace NestDock;

/// <summary>Logs the session's lock, unlock, sleep and resume for the life of the application.</summary>
internal static class SessionMonitor
{
    /// <summary>Starts logging session and power changes, and stops when <paramref name="app"/> exits.</summary>
    public static void Attach(Application app)
    {
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        app.Exit += (_, _) =>
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        };
    }

    /// <summary>Locking, unlocking, and connecting or disconnecting at the console or remotely.</summary>
    private static void OnSessionSwitch(object sender, SessionSwitchEventArgs e) =>
        Log.Write("session: " + e.Reason);

    /// <summary>
    /// Suspend and Resume; a change of power source (StatusChange) arrives often on a laptop and
    /// says nothing about the session, so it isn't logged.
    /// </summary>
    private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.StatusChange)
            Log.Write("power: " + e.Mode);
    }
}
