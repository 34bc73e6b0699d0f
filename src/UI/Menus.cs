/*
 * Puts the app's icon in the notification area and turns its callback messages into actions: a
 * left click toggles edit mode and a right click opens the tray menu. The tray menu and each
 * widget's context menu are both built with PopupMenu. PopupMenu collects items and turns them
 * into a native menu tree whose command IDs index one shared action list. It shows the menu at the
 * cursor and runs the chosen action once the menu returns. The icon data names the app's message
 * window, so that window must exist before TrayIcon is constructed. Dispose removes the icon and
 * frees the extracted icon handle.
 */
using System.Runtime.InteropServices;
using NestDock.Core;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>
/// The native tray notification icon. Clicks arrive as callback messages on the
/// app's message window.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// A private message ID above WM_APP, so it cannot collide with system messages; the shell
    /// sends it to the message window for mouse events on the icon.
    /// </summary>
    private const int CallbackMessage = Native.WM_APP + 10;
    private const uint NIM_ADD = 0, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;

    private readonly NestDockApp _app;
    /// <summary>
    /// Small icon handle filled by ExtractIconEx; owned by this object, and Dispose frees it only
    /// when it is non-zero.
    /// </summary>
    private readonly nint _icon;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint large, out nint small, uint count);

    public TrayIcon(NestDockApp app)
    {
        _app = app;
        // The embedded exe icon.
        ExtractIconEx(Environment.ProcessPath!, 0, nint.Zero, out _icon, 1);
        // The constructor adds the icon immediately, going through the same path a shell restart
        // uses.
        Recreate();
    }

    /// <summary>
    /// Re-added after TaskbarCreated: a shell restart wipes out every notification
    /// icon the app had, and without this pass tray mode would quietly vanish.
    /// </summary>
    public void Recreate()
    {
        var data = Data(NIF_ICON | NIF_TIP | NIF_MESSAGE);
        Native.Shell_NotifyIcon(NIM_ADD, ref data);
    }

    /// <summary>
    /// The message window handle together with uID 1 identifies the icon, so NIM_ADD and NIM_DELETE
    /// address the same entry; Dispose passes no flags because deletion needs only that identity.
    /// </summary>
    private Native.NOTIFYICONDATA Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(),
        hWnd = _app.MessageHandle, uID = 1, uFlags = flags,
        uCallbackMessage = CallbackMessage, hIcon = _icon, szTip = "NestDock", szInfo = "", szInfoTitle = "",
    };

    public bool HandleMessage(int msg, nint wParam, nint lParam)
    {
        if (msg != CallbackMessage) return false;
        // The low word of lParam carries the mouse message; any other event on the icon is ignored
        // but still reported as handled.
        switch ((int)lParam & 0xFFFF)
        {
            case Native.WM_LBUTTONUP: _app.ToggleEdit(); break;
            case Native.WM_RBUTTONUP: Menus.ShowTrayMenu(_app); break;
        }
        return true;
    }

    public void Dispose()
    {
        var data = Data(0);
        Native.Shell_NotifyIcon(NIM_DELETE, ref data);
        if (_icon != 0) Native.DestroyIcon(_icon);
    }
}

/// <summary>Tray and widget context menus.</summary>
internal static class Menus
{
    public static void ShowTrayMenu(NestDockApp app)
    {
        // The '+' binds tighter than '?:', so only the 'Edit widgets' label gets the tab and
        // hotkey, and the tab right-aligns the hotkey text in a Win32 menu. Bringing widgets to
        // front is greyed out while editing.
        var menu = new PopupMenu()
            .Add(app.EditMode ? "Done editing" : "Edit widgets\t" + app.Settings.EditHotkey, app.ToggleEdit)
            .Add("Bring widgets to front\t" + app.Settings.PeekHotkey, app.TogglePeek, enabled: !app.EditMode)
            .Add(app.Settings.AllHidden ? "Show widgets" : "Hide widgets",
                () => app.SetAllHidden(!app.Settings.AllHidden))
            .Separator();
        if (app.CanUndo)
            menu.Add("Undo " + app.UndoLabel, app.Undo).Separator();
        var state = Licence.Current;
        // Only trial and expired licences get a buy entry. The plural is built by hand: 1 gives
        // 'Buy NestDock · 1 day left' and 3 gives '3 days left'.
        if (state is Licence.State.Trial or Licence.State.Expired)
            menu.Add(state == Licence.State.Expired ? "Layout locked · Buy NestDock"
                : $"Buy NestDock · {Licence.DaysLeft} day{(Licence.DaysLeft == 1 ? "" : "s")} left", app.OpenLicencePage).Separator();
        menu.Add("Settings…", app.OpenSettings)
            .Add("Open data folder", () => Integration.Open(AppEnv.DataFolder))
            .Separator()
            .Add("Exit NestDock", app.Exit);
        // The menu is rebuilt on every right click, so its labels and checks always reflect the
        // current state; it is owned by the message window that receives the icon's callbacks.
        menu.Show(app.MessageHandle);
    }

    public static void ShowWidgetMenu(NestDockApp app, WidgetWindow window)
    {
        var menu = new PopupMenu();
        // A widget's own items come first. If enumerating them throws, the failure is logged with
        // the widget kind, and the menu still opens with any items added before the throw plus the
        // standard entries.
        try
        {
            foreach (var (text, action) in window.Widget.MenuItems) menu.Add(text, action);
        }
        catch (Exception e) { Log.Write("menu " + window.Model.Kind, e); }
        // If the widget contributed nothing, Separator adds nothing, so the menu never opens with
        // a separator.
        menu.Separator()
            .Add("Settings…", () => app.OpenWidgetSettings(window.Model.Id));

        var theme = new PopupMenu();
        var own = window.Model.Style.Theme;
        // A null theme means the widget follows the shared look; the first entry selects that and
        // is checked when no theme of its own is set.
        theme.Add("Same as the other widgets", () => SetTheme(app, window, null), isChecked: own is null);
        theme.Separator();
        // Any enum value other than Glass, Dark and Light is labelled 'No card'. Auto names the
        // same value as Glass, so Distinct keeps Glass to one entry.
        foreach (WidgetTheme option in Enum.GetValues<WidgetTheme>().Distinct())
            theme.Add(option switch { WidgetTheme.Glass => "Glass", WidgetTheme.Dark => "Dark card", WidgetTheme.Light => "Light card", _ => "No card" },
                () => SetTheme(app, window, option), isChecked: own == option);
        menu.Sub("Look", theme);

        menu.Separator()
            .Add(app.EditMode ? "Done editing" : "Edit widgets", app.ToggleEdit)
            .Add("Duplicate", () => app.Duplicate(window));
        // The display submenu appears only with two or more monitors. Displays are listed left to
        // right, then top to bottom by their bounds, and the current one is found by comparing
        // keys.
        if (app.Monitors.Count > 1)
        {
            var displays = new PopupMenu();
            var current = app.MonitorOf(window);
            foreach (var monitor in app.Monitors.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y))
                displays.Add(app.MonitorName(monitor), () => app.MoveToMonitor([window], monitor),
                    isChecked: monitor.Key == current.Key);
            menu.Sub("Move to display", displays);
        }
        menu.Add("Remove", () => app.Remove(window));
        if (app.CanUndo)
            menu.Separator().Add("Undo " + app.UndoLabel + "\tCtrl+Z", app.Undo);
        // Owned by the widget's own window, so the foreground switch in Show targets that window.
        menu.Show(window.Handle);
    }

    private static void SetTheme(NestDockApp app, WidgetWindow window, WidgetTheme? theme)
    {
        window.ChangeTheme(theme);
    }
}

/// <summary>
/// A native Win32 popup menu built from a flat list of items; a null text marks a
/// separator. Shown at the cursor, and the chosen item's action runs after it closes.
/// </summary>
internal sealed class PopupMenu
{
    private const uint MF_GRAYED = 0x1, MF_CHECKED = 0x8, MF_POPUP = 0x10, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;

    /// <summary>
    /// Each entry is a separator (null text), a command (Run set) or a submenu (Sub set).
    /// </summary>
    private readonly List<(string? Text, Action? Run, bool Checked, bool Enabled, PopupMenu? Sub)> _items = [];

    public PopupMenu Add(string text, Action run, bool isChecked = false, bool enabled = true)
    {
        _items.Add((text, run, isChecked, enabled, null));
        return this;
    }

    public PopupMenu Sub(string text, PopupMenu sub)
    {
        _items.Add((text, null, false, true, sub));
        return this;
    }

    /// <summary>Adds a separator, but never at the top or twice in a row.</summary>
    public PopupMenu Separator()
    {
        // Separators are the only entries with null text, so checking the last entry's text is
        // enough to spot a separator just added.
        if (_items.Count > 0 && _items[^1].Text is not null)
            _items.Add((null, null, false, true, null));
        return this;
    }

    public void Show(nint owner)
    {
        // Let the menu follow the dark theme.
        Native.SetPreferredAppMode(1);
        Native.FlushMenuThemes();
        // One action list is shared by the whole tree, so every command, including those in
        // submenus, gets a unique ID.
        var actions = new List<Action>();
        var menu = Build(actions);
        try
        {
            var (x, y) = Desktop.Cursor;
            // Without the foreground switch the menu would not close on an outside click.
            Native.SetForegroundWindow(owner);
            // TPM_RETURNCMD makes the call return the chosen command ID instead of posting
            // WM_COMMAND, and 0 when the menu is dismissed.
            int chosen = Native.TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, x, y, owner, nint.Zero);
            // Message 0 is WM_NULL; posting it after the menu returns is the usual companion to
            // the foreground switch, so the menu behaves when it is opened again.
            Native.PostMessage(owner, 0, nint.Zero, nint.Zero);
            // IDs are 1-based positions in actions, so ID 3 runs actions[2]. The action runs after
            // the menu has closed but before the finally block destroys it.
            if (chosen > 0 && chosen <= actions.Count)
                actions[chosen - 1]();
        }
        finally
        {
            // DestroyMenu also destroys the submenus attached with MF_POPUP, so only the root is
            // freed here.
            Native.DestroyMenu(menu);
        }
    }

    private nint Build(List<Action> actions)
    {
        var menu = Native.CreatePopupMenu();
        // No trailing separator.
        while (_items.Count > 0 && _items[^1].Text is null)
            _items.RemoveAt(_items.Count - 1);
        // Trailing separators were removed from the stored list itself. Submenus are built
        // recursively into the same actions list, and their handle goes where a command ID would
        // otherwise go.
        foreach (var item in _items)
        {
            if (item.Text is null)
                Native.AppendMenu(menu, MF_SEPARATOR, nint.Zero, null);
            else if (item.Sub is not null)
                Native.AppendMenu(menu, MF_POPUP, item.Sub.Build(actions), item.Text);
            else
            {
                // The command ID is the action's position after it is added, so the first command
                // gets 1 and never the 0 that means cancel.
                actions.Add(item.Run!);
                uint flags = (item.Checked ? MF_CHECKED : 0) | (!item.Enabled ? MF_GRAYED : 0);
                Native.AppendMenu(menu, flags, actions.Count, item.Text);
            }
        }
        return menu;
    }
}
