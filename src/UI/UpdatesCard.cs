/*
 * Builds the settings card for updates: a button that runs an immediate check, and a switch bound
 * to the automatic-check setting that saves the config on every change.
 */
using System.Windows;
using System.Windows.Controls;
using NestDock.Core;

namespace NestDock.UI;

/// <summary>
/// The "updates" settings card: "Check for updates" checks right away, and a toggle turns the
/// automatic checks on or off.
/// </summary>
internal static class UpdatesCard
{
    public static SettingCard Create(FrameworkElement owner, NestDockApp app)
    {
        var s = app.Settings;

        var check = new Button { Content = "Check for updates", MinWidth = 150 };
        check.Click += async (_, _) =>
        {
            // Disabling the button while the check is awaited blocks overlapping checks, and the
            // finally block re-enables it even when the check throws.
            check.IsEnabled = false;
            try { await app.CheckForUpdate(true); }
            finally { check.IsEnabled = true; }
        };

        var sub = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var cb = Form.Toggle(owner, s.AutoUpdateCheck, v => { s.AutoUpdateCheck = v; app.SaveConfig(); });
        // The dock side is set before the toggle is added, so the toggle sits at the right and the
        // label added after it fills the remaining width.
        DockPanel.SetDock(cb, Dock.Right);
        sub.Children.Add(cb);
        sub.Children.Add(new TextBlock { Text = "Check for updates automatically", VerticalAlignment = VerticalAlignment.Center });

        return Form.Card("\uE895", "Keep NestDock up to date",
            $"You have NestDock {AppEnv.Version}. Once a day it checks whether a newer version is out, and offers it. It never installs without you clicking Update.",
            check, sub);
    }
}
