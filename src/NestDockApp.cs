/*
 * Runs the whole widget program as one object on the UI dispatcher. It loads the config, opens one
 * window per widget model and places the windows over the current monitors, laying them out again
 * when displays or DPI change. Every layout change passes through here: add, duplicate, remove,
 * move and undo each check the licence lock, and most push an undo step and arm a debounced save.
 * A hidden message window receives the hotkeys, tray messages, Explorer restarts and display or
 * wallpaper changes. Start must run once after construction; Exit saves, stops the widgets,
 * restores the desktop icons and deletes data files no config entry still uses.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NestDock.Core;
using NestDock.Shell;
using NestDock.UI;
using NestDock.Widgets;

namespace NestDock;

/// <summary>
/// The running program: the widget windows, the gallery, the tray icon and the hotkeys,
/// and the place both of them get their orders from.
/// </summary>
internal sealed class NestDockApp : IWidgetHost
{
    /// <summary>
    /// Every timer and deferred call runs on this dispatcher. Work that starts elsewhere, such as
    /// the foreground hook callback, is posted back here with BeginInvoke.
    /// </summary>
    private readonly Dispatcher _ui;
    /// <summary>
    /// Rooted in the app's data folder. The constructor loads Config from it, and SaveNow writes
    /// Config back through it.
    /// </summary>
    private readonly ConfigStore _store = new(AppEnv.DataFolder);
    /// <summary>
    /// One entry per model that opened successfully. Config.Widgets can hold more models than this
    /// list has windows, because unknown kinds and widgets that failed to create stay in the config
    /// with no window.
    /// </summary>
    private readonly List<WidgetWindow> _windows = [];
    /// <summary>
    /// The debounce timer behind SaveConfig. Each tick calls SaveNow, and SaveNow stops the timer,
    /// so one burst of changes is written only once.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// Empty until Start fills it. The message handler replaces it whenever a display or DPI change
    /// arrives.
    /// </summary>
    private List<MonitorInfo> _monitors = [];
    private HwndSource? _messages;
    private TrayIcon? _tray;
    /// <summary>
    /// The id Windows handed out for the registered TaskbarCreated message. It stays zero when
    /// registration failed, and MessageProc tests for zero so that case never matches.
    /// </summary>
    private uint _taskbarCreated;
    /// <summary>
    /// Set only when this program did the hiding. RestoreDesktop therefore never shows icons that
    /// the user had hidden before NestDock started.
    /// </summary>
    private bool _hidIcons;
    private GalleryWindow? _gallery;
    /// <summary>
    /// One backdrop per monitor, and only while edit mode is on. ExitEdit closes them and empties
    /// the list.
    /// </summary>
    private readonly List<EditBackdrop> _backdrops = [];
    /// <summary>
    /// The handle returned by SetWinEventHook while a peek is running, and zero at all other times.
    /// </summary>
    private nint _foregroundHook;
    /// <summary>
    /// Holds the delegate that native code calls back. Without this reference the garbage collector
    /// could collect the delegate while the hook still points at it.
    /// </summary>
    private Native.WinEventProc? _foregroundProc;
    /// <summary>
    /// The most recently queued layout pass. A new display message aborts it, so a burst of
    /// messages collapses into one pass.
    /// </summary>
    private DispatcherOperation? _pendingLayout;

    /// <summary>
    /// The window message Windows sends when a registered hotkey is pressed. Its wParam carries one
    /// of the two ids below.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// The ids that RegisterHotkeys binds and MessageProc compares wParam against.
    /// </summary>
    private const int HotkeyEdit = 1;
    private const int HotkeyPeek = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    // ------------------------------------------------------------------ backups
    private DispatcherTimer? _backupTimer;
    /// <summary>
    /// Stops the hourly timer and the Backup button from running two backups at the same time.
    /// </summary>
    private bool _backingUp;
    /// <summary>
    /// The last backup failure, shown to the user. A successful backup clears it back to null.
    /// </summary>
    public string? BackupError { get; private set; }

    /// <summary>
    /// Daily copies of the settings. The timer checks every hour rather than sleeping a
    /// day, so a backup lands the day a PC that was off yesterday is started.
    /// </summary>
    private void StartBackups()
    {
        // A sandboxed run makes no backups and starts no backup timer.
        if (AppEnv.Sandbox)
            return;
        // This constructor, which takes a callback, starts the timer as soon as it is built.
        _backupTimer = new DispatcherTimer(TimeSpan.FromHours(1),
            DispatcherPriority.Background, (_, _) => BackUpIfDue(), _ui);
        _backupTimer.Start();
        // Runs the first check once the UI goes idle, so a fresh start doesn't wait a full hour
        // before backing up.
        _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(BackUpIfDue));
    }

    private void BackUpIfDue()
    {
        // Compares calendar dates only. A backup made at 23:50 yesterday doesn't count at 00:10
        // today, so a new one is made.
        if (Settings.LastBackup is { } last && last.Date == DateTime.Today)
            return;
        // Fire and forget. The failures BackUpNowAsync catches end up in BackupError rather than
        // here.
        _ = BackUpNowAsync();
    }

    /// <summary>
    /// Writes today's copy.
    /// </summary>
    public async Task<bool> BackUpNowAsync()
    {
        // Returns false when a backup is already running, when no folder has been chosen, or when
        // there are no widgets to save.
        if (_backingUp || string.IsNullOrEmpty(Settings.BackupFolder) || Config.Widgets.Count == 0)
            return false;
        _backingUp = true;
        // Flushes any pending debounced save first, so the store's files match the in-memory
        // config being copied.
        SaveNow();
        var folder = Settings.BackupFolder;
        // A deep copy made by a JSON round trip. The background task serialises this snapshot
        // while the UI thread stays free to change Config.
        var copy = JsonSerializer.Deserialize<AppConfig>(JsonSerializer.Serialize(Config, ConfigStore.Json), ConfigStore.Json)!;
        try
        {
            // The file work runs on the thread pool. The await then continues on the UI
            // dispatcher, so the lines after it can touch Settings safely.
            var info = await Task.Run(() => Backups.Write(folder, copy, _store, AppEnv.Version));
            // Recording today's time makes BackUpIfDue skip for the rest of the day. SaveNow
            // already ran above, so this needs another SaveConfig to reach disk.
            Settings.LastBackup = info.Created;
            BackupError = null;
            Log.Write("backed up to " + info.FilePath);
            SaveConfig();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A "Documents" inside OneDrive can be mid-sync or unwritable; that's not a
            // reason to stop the widgets, so it's kept and shown on the Backup page.
            BackupError = ex.Message;
            Log.Write("backup", ex);
            return false;
        }
        finally
        {
            // Cleared in finally, so a failed or throwing backup never blocks the backups that
            // come after it.
            _backingUp = false;
        }
    }

    /// <summary>
    /// Returns an empty list when no backup folder has been chosen, without touching the disk.
    /// </summary>
    public List<BackupInfo> ListBackups() =>
        string.IsNullOrEmpty(Settings.BackupFolder) ? [] : Backups.List(Settings.BackupFolder!);

    /// <summary>
    /// Puts a backup's widgets and data back. Returns an error, or null when it worked.
    /// The widgets' own files are moved aside rather than deleted, until the widgets all
    /// open again, so a copy that turns out to be unreadable costs nothing.
    /// </summary>
    public string? Restore(string path)
    {
        // Null means the file couldn't be read as a backup. Nothing has been changed at that
        // point.
        var backup = Backups.Load(path);
        if (backup is null)
            return "That backup couldn't be read.";

        // Reading the source first means a zip that won't open stops the restore here,
        // while the widgets are still standing and untouched.
        string holder;
        // StageData unpacks the backup's widget data into holder. That folder replaces the live
        // data folder further down.
        try { holder = Backups.StageData(backup, _store); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("restore", ex);
            return "The backup couldn't be unpacked: " + ex.Message;
        }

        // Edit mode is left first, so its backdrops and gallery close before the widget windows
        // do.
        ExitEdit();
        SaveNow();           // before anything is taken away, so quitting mid-way can't revert it
        // The widgets are stopped and closed so they let go of their data files before the folder
        // is swapped.
        CloseAll();
        try { _store.ReplaceDataFolder(holder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Windows is still holding one of these files, so the widgets' own data is
            // still in place. The config on disk points at it, so put that back too —
            // otherwise every widget would reappear and open the same way again.
            Log.Write("restore", ex);
            // Config is still the pre-restore config here, so this reopens the same widgets that
            // were just closed.
            foreach (var widget in Config.Widgets.ToList())
                Open(widget);
            // Keeps the user's hidden state. Only a layout that wasn't hidden is shown again.
            if (!Settings.AllHidden)
                ShowAll();
            return "Your widgets' files are in use, so the backup wasn't restored: " + ex.Message;
        }

        // The old undo steps capture models and ids from the layout being replaced. They are
        // dropped so an undo can't re-add a widget from before the restore.
        _undo.Clear();
        var here = Settings;
        var loaded = backup.Config;
        // The backup folder is this PC's own choice about where to put backups, and the
        // file has no say in it.
        loaded.Settings.BackupFolder = here.BackupFolder;
        loaded.Settings.LastBackup = here.LastBackup;
        loaded.Settings.HideDesktopIcons = here.HideDesktopIcons;
        loaded.Settings.StartWithWindows = here.StartWithWindows;
        loaded.Settings.DesktopMenu = here.DesktopMenu;
        // The restored layout is always shown, which matches the unconditional ShowAll below.
        loaded.Settings.AllHidden = false;
        // Settings reads through Config, so from here on it returns the restored settings with
        // this PC's own values copied in above.
        Config = loaded;
        foreach (var widget in Config.Widgets.ToList())
            Open(widget);
        // AllHidden was just set to false, so everything is shown without checking it.
        ShowAll();
        // Writes immediately instead of waiting on the debounce timer, so the restore is on disk
        // before anything else can happen.
        SaveNow();
        // Re-applies looks, desktop icons, integration and hotkeys from the restored settings.
        SettingsChanged();
        Log.Write($"restored {path} ({Config.Widgets.Count} widgets)");
        return null;
    }

    /// <summary>Closes every widget without touching the saved config.</summary>
    private void CloseAll()
    {
        foreach (var w in _windows.ToList())
        {
            // Each Stop has its own try, so one widget that throws doesn't leave the rest running.
            try { w.Widget.Stop(); }
            catch (Exception ex) { Log.Write("stop " + w.Model.Kind, ex); }
            w.Close();
        }
        // Only the windows go away. Config.Widgets is untouched, so the same models can be
        // reopened.
        _windows.Clear();
    }

    /// <summary>
    /// The constructor sets this before anything else, so it is never null once the object exists.
    /// </summary>
    public AppConfig Config { get; private set; } = null!;
    public AppSettings Settings => Config.Settings;
    public ConfigStore Store => _store;
    public bool EditMode { get; private set; }
    public bool Peeking { get; private set; }
    public bool Raised => EditMode || Peeking;
    public IReadOnlyList<WidgetWindow> Windows => _windows;
    /// <summary>
    /// Zero until CreateMessageWindow has run.
    /// </summary>
    public nint MessageHandle => _messages?.Handle ?? nint.Zero;

    public NestDockApp(Dispatcher ui)
    {
        _ui = ui;
        // Loaded here, so Config is ready before Start and before any other member reads Settings.
        Config = _store.Load();
        // This constructor starts the timer immediately. IsEnabled = false stops it again, and
        // only SaveConfig arms it after that. A save fires after 600 ms without further changes.
        _saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) => SaveNow(), ui)
        { IsEnabled = false };
    }

    // ------------------------------------------------------------------ life

    public void Start(string[] args)
    {
        // Before anything else: it decides whether this copy runs everything (the trial
        // or a valid key) or is locked down, which the tray menu and every widget
        // window should reflect from the first frame.
        InitLicence();
        // Made before the tray and the hotkeys, because both need its handle and its message hook.
        CreateMessageWindow();
        // The monitors must be known before any widget is opened or placed.
        _monitors = Desktop.Monitors();
        // Read before the SaveNow below creates the store. Otherwise every start would look like a
        // first run.
        var fresh = !_store.Exists;
        // A prefix match, so "--selftest" followed by any suffix also starts the self test.
        var selfTest = args.Any(a => a.StartsWith("--selftest", StringComparison.Ordinal));

        // A first run gets the default layout. Self-test runs start empty, so the test controls
        // what exists.
        if (fresh && !selfTest)
            DefaultLayout.Add(this);

        // Runs before the widgets open, so each one finds its monitor under the current key.
        UpgradeMonitorKeys();
        foreach (var model in Config.Widgets.ToList())
            Open(model);

        // Hidden widgets are still opened and started; they just aren't shown.
        if (Settings.AllHidden == false)
            ShowAll();

        // A sandboxed run has no tray, hotkeys, desktop-icon changes, integration or backups.
        if (!AppEnv.Sandbox)
        {
            _tray = new TrayIcon(this);
            RegisterHotkeys();
            ApplyDesktopIcons();
            Integration.Apply(Settings);
            StartBackups();
        }

        // Returns at its first await, so start-up doesn't wait for the update check.
        CheckForUpdateSoon();

        // Writes the config once, which also creates the store on a first run.
        SaveNow();
        Log.Write($"{_windows.Count} widgets on {_monitors.Count} monitor(s)");

        // The self test takes over here. It never gets the welcome toast or the command handling
        // below.
        if (selfTest)
        {
            SelfTest.Run(this, args);
            return;
        }

        if (fresh && !AppEnv.Sandbox)
            Notify("NestDock is ready", "Right-click a widget to change it, or press " + Settings.EditHotkey +
                   " to add, move and resize widgets.", "\uE771");

        // The flags of this first launch are honoured the same way as those forwarded from a later
        // launch.
        HandleCommand(args);
    }

    /// <summary>
    /// Acts on flags a second launch passed along. The shortcuts that open the gallery and
    /// the settings page point straight at the exe, so without this they'd only bring NestDock
    /// already running to the front and ignore what they asked for.
    /// </summary>
    public void HandleCommand(string[] args)
    {
        // Only one flag acts, checked in this order. For example, "--peek --edit" enters edit mode
        // and ignores the peek.
        if (args.Contains("--edit"))
            EnterEdit();
        else if (args.Contains("--settings"))
            OpenSettings();
        else if (args.Contains("--peek"))
            TogglePeek();
        else if (args.Contains("--exit"))
            Exit();
    }

    public void Exit()
    {
        // Whatever fails inside is logged, and the finally block always shuts the application
        // down.
        try
        {
            // ExitEdit and StopWidgets each save, so the config on disk is current before any data
            // file is deleted.
            ExitEdit();
            StopWidgets();
            _tray?.Dispose();
            RestoreDesktop();
            // Only once everything has been written, so deleting a removed widget's data
            // can't run ahead of the settings that no longer reference it.
            var keep = Config.Widgets.Select(w => w.Id).ToHashSet();
            // Data files are named after a widget id followed by a dot. For example, "abc.json"
            // yields the id "abc".
            foreach (var file in Directory.EnumerateFiles(_store.DataFolder, "*.json"))
            {
                var id = Path.GetFileName(file).Split('.')[0];
                // Removes the data of every widget that is no longer in the config.
                if (!keep.Contains(id))
                    _store.DeleteData(id);
            }
        }
        catch (Exception ex) { Log.Write("exit", ex); }
        finally { Application.Current.Shutdown(); }
    }

    /// <summary>
    /// Runs when Windows ends the session. It only saves, stops the widgets and brings the icons
    /// back; it deletes no data and doesn't call Shutdown.
    /// </summary>
    public void SessionEnding()
    {
        StopWidgets();
        RestoreDesktop();
    }

    private void StopWidgets()
    {
        // Saves before stopping, so the config is written even if a widget's Stop throws or hangs.
        SaveNow();
        // The windows stay open and in the list; only their content is stopped.
        foreach (var w in _windows)
            try { w.Widget.Stop(); }
            catch (Exception ex) { Log.Write("stop " + w.Model.Kind, ex); }
    }

    public void RestoreDesktop()
    {
        // Does nothing unless this program hid the icons itself.
        if (!_hidIcons) return;
        // Cleared first, so a second call has nothing left to undo.
        _hidIcons = false;
        Desktop.SetIconsVisible(true);
        Desktop.SaveIconsShown();
    }

    // ------------------------------------------------------------------ windows

    private WidgetWindow? Open(WidgetModel model)
    {
        // Looks the kind up in the catalog, which supplies both the default size and the factory.
        var info = WidgetCatalog.Find(model.Kind);
        if (info is null)
        {
            // A widget kind this version of the program doesn't know. Leaving it in the
            // config means it comes back when the user upgrades again. Say so, so it
            // isn't a mystery.
            Log.Write("unknown widget kind '" + model.Kind + "' kept in the config but not shown");
            return null;
        }

        Widgets.Widget content;
        // A widget whose creation throws gets no window but keeps its model in the config.
        try { content = info.Create(); }
        catch (Exception ex) { Log.Write("create " + model.Kind, ex); return null; }

        // A stored size of zero or less falls back to the catalog size. For example, a Width of 0
        // becomes Meta.Width.
        if (model.Width <= 0) model.Width = info.Meta.Width;
        if (model.Height <= 0) model.Height = info.Meta.Height;

        var window = new WidgetWindow(this, model, info, content);
        // The content gets its context after the window exists and before Start, so Start can
        // already reach the host and the model.
        content.Attach(new WidgetContext(this, model));
        window.ApplyLook();
        // A Start that throws is logged, but the window is still added, so it can be seen, moved
        // and removed.
        try { content.Start(); }
        catch (Exception ex) { Log.Write("start " + model.Kind, ex); }

        _windows.Add(window);
        return window;
    }

    private void ShowAll()
    {
        foreach (var w in _windows)
            w.Show();
        LayOut();
        // Edit mode is applied after placement, so each window switches state at its final
        // position.
        foreach (var w in _windows)
            w.SetEditMode(EditMode);
    }

    public void SetAllHidden(bool hidden)
    {
        // The flag is written before the windows change, so anything that reads Settings during
        // the change sees the new state.
        Settings.AllHidden = hidden;
        if (hidden)
        {
            // Edit mode and hidden widgets never coexist. EnterEdit unhides first, and hiding
            // leaves edit mode.
            ExitEdit();
            foreach (var w in _windows)
                w.Hide();
        }
        else
            ShowAll();
        // Persists the flag, so the next start shows or hides the widgets the same way.
        SaveConfig();
    }

    // ------------------------------------------------------------------ widgets

    /// <summary>
    /// Adds a widget near the pointer, or where it was dropped from the gallery. A free
    /// spot on the screen it lands on is taken first; when that screen is covered, the
    /// nearest free place is used.
    /// </summary>
    public WidgetWindow? Add(string kind, (int X, int Y)? at = null)
    {
        // While locked, the toast explains why and nothing is added.
        if (RefuseWhileLocked())
            return null;
        var info = WidgetCatalog.Find(kind);
        if (info is null)
            return null;
        // The screen under the drop point, or under the cursor when the widget wasn't dropped.
        var monitor = at is { } p ? MonitorAt(p.X, p.Y) : MonitorAt(Desktop.Cursor.x, Desktop.Cursor.y);
        var model = new WidgetModel { Kind = kind, Monitor = monitor.Key, Width = info.Meta.Width, Height = info.Meta.Height };
        // Only the drop point is passed as near. A widget added from the cursor position gets a
        // free spot anywhere on that screen.
        var spot = FreeSpot(monitor, info.Meta.Width, info.Meta.Height, at);
        model.X = spot.X;
        model.Y = spot.Y;
        Config.Widgets.Add(model);
        var window = Open(model);
        if (window is null) return null;
        // Adding a widget clears the hidden flag, so the next ShowAll or start shows the layout.
        if (Settings.AllHidden == true) Settings.AllHidden = false;
        // Shown before Place, matching the order ShowOne and ShowAll use.
        window.Show();
        window.Place();
        window.ApplyLook();
        window.SetEditMode(EditMode);
        SaveConfig();
        return window;
    }

    public void Duplicate(WidgetWindow source)
    {
        if (RefuseWhileLocked())
            return;
        // The settings dictionary and the style are copied into new objects, so editing the copy
        // never changes the source widget.
        var model = new WidgetModel
        {
            Kind = source.Model.Kind,
            Monitor = MonitorOf(source).Key,
            Width = source.Model.Width,
            Height = source.Model.Height,
            Settings = new Dictionary<string, string>(source.Model.Settings),
            Style = new WidgetStyle
            {
                Theme = source.Model.Style.Theme,
                Accent = source.Model.Style.Accent,
                CardOpacity = source.Model.Style.CardOpacity,
                Corner = source.Model.Style.Corner,
                TextScale = source.Model.Style.TextScale,
            },
        };
        var monitor = MonitorFor(model.Monitor);
        // No near point is given, so the copy takes any free spot on that screen.
        var spot = FreeSpot(monitor, model.Width, model.Height, null);
        model.X = spot.X;
        model.Y = spot.Y;
        Config.Widgets.Add(model);
        var window = Open(model);
        if (window is not null)
        {
            window.Show();
            window.Place();
            window.ApplyLook();
            window.SetEditMode(EditMode);
        }
        SaveConfig();
    }

    public void Remove(WidgetWindow window)
    {
        if (RefuseWhileLocked())
            return;
        // The widget is stopped before its window and model are taken away.
        try { window.Widget.Stop(); }
        catch (Exception ex) { Log.Write("stop " + window.Model.Kind, ex); }
        _windows.Remove(window);
        // The index is captured before removal, so undo can put the model back in the same list
        // position.
        var index = Config.Widgets.IndexOf(window.Model);
        Config.Widgets.Remove(window.Model);
        var removed = window.Model;
        window.Close();

        PushUndo("remove " + window.Info.Meta.Name, null, () =>
        {
            // The clamp covers a list that has shrunk since. For example, an index of 5 with 3
            // widgets left inserts at 3, the end.
            Config.Widgets.Insert(Math.Clamp(index, 0, Config.Widgets.Count), removed);
            var undone = Open(removed);
            // Goes through ShowOne, so an undo while everything is hidden reopens the widget
            // without showing it.
            if (undone is not null)
                ShowOne(undone);
            return true;
        });
        SaveConfig();
    }

    /// <summary>Shows one widget the way ShowAll shows them all, for undoing something done to one.</summary>
    private void ShowOne(WidgetWindow window)
    {
        // A widget brought back while everything is hidden stays hidden, like the others.
        if (Settings.AllHidden)
            return;
        window.Show();
        window.Place();
        window.ApplyLook();
        window.SetEditMode(EditMode);
    }

    // ------------------------------------------------------------------ undo

    /// <summary>
    /// What Undo remembers for a while. After this, an undo is a few vanished widgets on
    /// a screen nobody is looking at — not worth the memory.
    /// </summary>
    private const int MaxUndo = 40;

    /// <summary>
    /// One step of undo: what to call it and how to put it back. Most put the geometry
    /// back; removing a widget re-adds one. Returning false means it changed nothing,
    /// so Undo goes on to the step before it.
    /// </summary>
    private sealed record UndoStep(string Label, string? Merge, DateTime At, Func<bool> Run);

    /// <summary>
    /// Oldest step first and newest last. PushUndo trims from the front.
    /// </summary>
    private readonly List<UndoStep> _undo = [];

    public bool CanUndo => _undo.Count > 0;
    /// <summary>What the next undo would put back ("move gallery"), for the settings readout.</summary>
    public string UndoLabel => _undo.Count > 0 ? _undo[^1].Label : "";

    /// <summary>
    /// Records one undoable step. Another immediately after one with the same key merges
    /// into it, so nudging a widget five times is one step back to where it started
    /// rather than five.
    /// </summary>
    private void PushUndo(string label, string? merge, Func<bool> run)
    {
        // Merges only with the newest step, with the same key, and within 2 seconds of its last
        // touch.
        if (merge is not null && _undo.Count > 0
            && _undo[^1].Merge == merge && DateTime.Now - _undo[^1].At < TimeSpan.FromSeconds(2))
        {
            // Only the timestamp is refreshed; the original Run is kept. Nudges at 0, 1.5 and 3
            // seconds merge into one step that goes back to before the first nudge, and a pause
            // over 2 seconds starts a new step.
            _undo[^1] = _undo[^1] with { At = DateTime.Now };
            return;
        }
        _undo.Add(new UndoStep(label, merge, DateTime.Now, run));
        // Adding a 41st step drops the oldest one.
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
    }

    /// <summary>An undo step that puts the given widgets back where they were.</summary>
    private Func<bool> PutBack(IReadOnlyList<(string Id, WidgetPlace Place)> places) => () =>
    {
        // Looks each id up when the undo runs, so a widget removed since then is skipped instead
        // of failing.
        var any = false;
        foreach (var (id, place) in places)
        {
            var w = Find(id);
            if (w is null) continue;
            place.ApplyTo(w.Model);
            w.Place();
            w.ApplyLook();
            any = true;
        }
        // Returns false when none of the widgets still exist, which makes Undo move on to the step
        // before.
        return any;
    };

    /// <summary>
    /// Walks back over steps, newest first, until one actually does something; spending
    /// the keypress on nothing and saying nothing looked like the button was broken.
    /// </summary>
    public void Undo()
    {
        if (RefuseWhileLocked())
            return;
        // Each popped step is gone even when it changed nothing.
        while (_undo.Count > 0)
        {
            var step = _undo[^1];
            _undo.RemoveAt(_undo.Count - 1);
            if (step.Run())
                break;
        }
        // Saves even when no step did anything. The debounce makes that cheap.
        SaveConfig();
    }

    /// <summary>
    /// Called once after a drag. When the widget's place changed, an undo step is kept
    /// that puts it back where the drag started.
    /// </summary>
    public void Commit(WidgetWindow window, WidgetPlace before, bool nudge = false)
    {
        // Runs before the comparison, which reads the place from the model.
        window.SaveRect();
        // A drag that ends where it started, such as a plain click, leaves no undo step.
        if (WidgetPlace.Of(window.Model) != before)
            PushUndo((nudge ? "nudge " : "move ") + window.Info.Meta.Name, nudge ? "nudge " + window.Model.Id : null,
                PutBack([(window.Model.Id, before)]));
        SaveConfig();
    }

    // ------------------------------------------------------------------ monitors

    public IReadOnlyList<MonitorInfo> Monitors => _monitors;

    /// <summary>
    /// A name for a display the user can recognise: its number from left to right, whether
    /// it's the main one, and its size.
    /// </summary>
    public string MonitorName(MonitorInfo monitor)
    {
        // Screens are numbered by left edge, then top edge. Screens at X of -1920, 0 and 1920
        // become Displays 1, 2 and 3. A monitor missing from the list gets 0.
        var number = _monitors.OrderBy(m => m.Bounds.X).ThenBy(m => m.Bounds.Y).ToList().IndexOf(monitor) + 1;
        // Adds a marker when this is the main display.
        var main = monitor.Primary ? " (main)" : "";
        return $"Display {number}{main}  ·  {monitor.Bounds.Width} × {monitor.Bounds.Height}";
    }

    /// <summary>
    /// The desktop a widget stands over. A widget whose screen has been switched off or
    /// unplugged still needs showing somewhere, so it wears the main display until that
    /// one comes back.
    /// </summary>
    public MonitorInfo MonitorOf(WidgetWindow window) => MonitorFor(window.Model.Monitor);

    public void MoveToMonitor(IEnumerable<WidgetWindow> windows, MonitorInfo monitor)
    {
        if (RefuseWhileLocked())
            return;
        var moved = windows.Where(w => w.StandingIn || MonitorOf(w).Key != monitor.Key).ToList();
        if (moved.Count == 0)
            return;
        // Where each one was, for the undo.
        var places = moved.Select(w => (w.Model.Id, WidgetPlace.Of(w.Model))).ToList();
        foreach (var w in moved)
        {
            // One standing in on this screen already stays where it is; that place just
            // becomes its own.
            if (w.StandingIn && MonitorOf(w).Key == monitor.Key)
            {
                w.SaveRect();
                continue;
            }
            // Its own rectangle is excluded, so the widget doesn't block the spot it could keep.
            var spot = FreeSpot(monitor, w.Model.Width, w.Model.Height, null, except: w);
            w.Model.Monitor = monitor.Key;
            w.Model.X = spot.X;
            w.Model.Y = spot.Y;
            w.Place();
            w.ApplyLook();
        }
        // One undo step for the whole batch, labelled by name only when a single widget moved.
        PushUndo(moved.Count == 1 ? "move " + moved[0].Info.Meta.Name : "move widgets", null, PutBack(places));
        SaveConfig();
    }

    /// <summary>
    /// Brings every shown widget on any other screen onto this one, for putting a desktop
    /// back together by hand.
    /// </summary>
    public void GatherTo(MonitorInfo monitor) =>
        MoveToMonitor(_windows.Where(w => w.IsVisible).ToList(), monitor);

    /// <summary>
    /// Null for an id with no open window, such as a widget of an unknown kind.
    /// </summary>
    public WidgetWindow? Find(string id) => _windows.FirstOrDefault(w => w.Model.Id == id);

    // ------------------------------------------------------------------ saving

    /// <summary>Saves shortly after things stop changing, so dragging doesn't write the file hundreds of times.</summary>
    public void SaveConfig()
    {
        // Stop followed by Start restarts the 600 ms countdown. A drag that calls this every frame
        // writes once, 600 ms after the last move.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void SaveNow()
    {
        // Stops any pending tick, because this write already covers it.
        _saveTimer.Stop();
        // A failed write is only logged. Config stays in memory and the next save tries again.
        try { _store.Save(Config); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Write("save config", ex); }
    }

    // ------------------------------------------------------------------ placement

    public MonitorInfo MonitorFor(string? saved) => Placement.Find(_monitors, saved) ?? Placement.Main(_monitors);

    /// <summary>Whether a widget is standing on its own screen right now.</summary>
    public bool HasMonitor(string? saved) => Placement.Find(_monitors, saved) is not null;

    /// <summary>
    /// Where a widget stands when it has to look for a new place: picked to keep it off
    /// the others.
    /// </summary>
    public (double X, double Y) StandInSpot(WidgetWindow window, MonitorInfo monitor) =>
        FreeSpot(monitor, window.Model.Width, window.Model.Height, null, except: window);

    /// <summary>
    /// Puts every widget where it belongs for the screens there are now. Ones with their
    /// own screen first, in the order they were made, so they only look for a new place
    /// around the ones with a good claim to theirs. The rest stand in order over whatever
    /// is left of the main display.
    /// </summary>
    internal void LayOut()
    {
        foreach (var w in _windows) w.ForgetStandIn();
        foreach (var w in _windows.Where(w => HasMonitor(w.Model.Monitor))) w.Place();
        foreach (var w in _windows.Where(w => !HasMonitor(w.Model.Monitor))) w.Place();
        // Looks are applied after every window has its final place.
        foreach (var w in _windows) w.ApplyLook();
    }

    /// <summary>Re-keys any widget that still points to a monitor by its old device name.</summary>
    private void UpgradeMonitorKeys()
    {
        foreach (var w in Config.Widgets)
        {
            // Find still matches a widget saved under its old key.
            var monitor = Placement.Find(_monitors, w.Monitor);
            // Rewrites the key in place. Widgets whose screen is absent keep their saved value, so
            // they return when that screen does.
            if (monitor is not null && w.Monitor != monitor.Key)
                w.Monitor = monitor.Key;
        }
    }

    /// <summary>
    /// Placement.MonitorAt always returns a monitor, and callers use it without a null check.
    /// </summary>
    public MonitorInfo MonitorAt(int x, int y) => Placement.MonitorAt(_monitors, x, y);

    /// <summary>Snaps a widget's rectangle to the screen, the grid and the other widgets while it's dragged or resized.</summary>
    public PixelRect Snap(WidgetWindow self, PixelRect r, bool resizing)
    {
        // Off screen there's nothing to snap against, so the rectangle is returned as it is.
        if (AppEnv.OffScreen) return r;
        // Only visible widgets other than the one being dragged are snap targets.
        var others = _windows.Where(w => w != self && w.IsVisible).Select(w => w.ScreenRect).ToList();
        // The screen under the rectangle's centre decides the scale and the edges.
        var monitor = MonitorAt(r.CenterX, r.CenterY);
        // A widget's minimum size is in its own logical pixels; on a 150% screen that's more device pixels.
        var minW = (int)Math.Ceiling(self.Info.Meta.MinWidth * monitor.Scale);
        var minH = (int)Math.Ceiling(self.Info.Meta.MinHeight * monitor.Scale);
        return Placement.Snap(r, resizing, monitor, others, Settings.Gap, Settings.GridSize, minW, minH);
    }

    /// <summary>
    /// Uses the visible windows' placed rectangles, without except, as obstacles, and keeps the
    /// configured gap around them.
    /// </summary>
    private (double X, double Y) FreeSpot(MonitorInfo monitor, double width, double height,
        (int X, int Y)? near, WidgetWindow? except = null) =>
        Placement.FreeSpot(monitor, width, height,
            _windows.Where(x => x != except && x.IsVisible).Select(x => x.PlacedRect).ToList(), Settings.Gap, near);

    // ------------------------------------------------------------------ modes

    public void EnterEdit()
    {
        // Does nothing when edit mode is already on; while locked, the user gets the toast
        // instead.
        if (EditMode || RefuseWhileLocked())
            return;
        if (Settings.AllHidden)
            SetAllHidden(false);
        // Peek is ended first, because the two raised modes don't run together and TogglePeek
        // refuses while editing.
        EndPeek();
        // The flag is set before the backdrops and windows are built, so they already see edit
        // mode.
        EditMode = true;
        // Off screen there is no desktop to cover, so no backdrops.
        foreach (var m in AppEnv.OffScreen ? [] : _monitors)
        {
            var backdrop = new EditBackdrop(this, m);
            _backdrops.Add(backdrop);
            backdrop.Show();
        }
        foreach (var w in _windows)
            w.SetEditMode(true);
        // Off screen there is no gallery; the widgets still enter edit mode.
        if (AppEnv.OffScreen) return;
        _gallery = new GalleryWindow(this);
        _gallery.Show();
        _gallery.Activate();
    }

    public void ExitEdit()
    {
        // Safe to call at any time; it does nothing outside edit mode.
        if (!EditMode)
            return;
        EditMode = false;
        // The backdrops close before the gallery and before the widgets leave edit mode.
        foreach (var b in _backdrops) b.Close();
        _backdrops.Clear();
        _gallery?.Close();
        _gallery = null;
        foreach (var w in _windows)
            w.SetEditMode(false);
        // Saves immediately, so edits made in edit mode are on disk as soon as it closes.
        SaveNow();
    }

    public void ToggleEdit()
    {
        if (EditMode) ExitEdit();
        else EnterEdit();
    }

    /// <summary>
    /// Brings every widget above other windows until merely focusing something else
    /// puts it all back below. Works while the mouse is over another program, which
    /// is the whole point.
    /// </summary>
    public void TogglePeek()
    {
        // Peek is ignored while editing, since edit mode already raises the widgets.
        if (EditMode)
            return;
        if (Peeking)
        {
            EndPeek();
            return;
        }
        if (Settings.AllHidden)
            SetAllHidden(false);
        // The flag is set before UpdateZOrder, so each window reads the raised state.
        Peeking = true;
        foreach (var w in _windows)
            w.UpdateZOrder();

        // Takes the foreground, so switching to any other program afterwards ends the peek.
        var first = _windows.FirstOrDefault(w => w.IsVisible);
        if (first is not null)
            Desktop.ForceForeground(first.Handle);

        // Whatever comes forward puts everything back below it.
        _foregroundProc = (_, _, hwnd, _, _, _, _) =>
        {
            // Finds the process that owns the window coming forward.
            Native.GetWindowThreadProcessId(hwnd, out var pid);
            // Our own widgets or dialogs coming forward don't end the peek; any other program
            // does, posted back onto the UI dispatcher.
            if ((int)pid != System.Environment.ProcessId)
                _ui.BeginInvoke(new Action(EndPeek));
        };
        // Watches only foreground changes in every process and thread. Flags of 0 deliver the
        // callbacks out of context.
        _foregroundHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _foregroundProc, 0, 0, 0);
    }

    public void EndPeek()
    {
        if (!Peeking)
            return;
        Peeking = false;
        // Unhooks only when a hook was actually installed.
        if (_foregroundHook != nint.Zero)
            Native.UnhookWinEvent(_foregroundHook);
        // Cleared, so a later EndPeek never unhooks a stale handle.
        _foregroundHook = nint.Zero;
        foreach (var w in _windows)
            w.UpdateZOrder();
    }

    public void SettingsChanged()
    {
        foreach (var w in _windows)
        {
            // Each widget's look is updated, and its content is told separately; one that throws
            // is logged and the rest go on.
            w.ApplyLook();
            try { w.Widget.AppSettingsChanged(); }
            catch (Exception ex) { Log.Write("settings changed " + w.Model.Kind, ex); }
        }
        // A sandboxed run leaves the desktop icons, integration and hotkeys alone.
        if (!AppEnv.Sandbox)
        {
            ApplyDesktopIcons();
            Integration.Apply(Settings);
            // Registers again so a changed hotkey takes effect at once.
            RegisterHotkeys();
        }
        SaveConfig();
    }

    private void ApplyDesktopIcons()
    {
        if (Settings.HideDesktopIcons)
        {
            // Marks only when the icons were visible and hiding them worked. RestoreDesktop
            // therefore never shows icons the user hid.
            if (Desktop.IconsVisible && Desktop.SetIconsVisible(false))
                _hidIcons = true;
        }
        else if (_hidIcons)
            RestoreDesktop();
    }

    // ------------------------------------------------------------------ UI helpers

    public void OpenSettings()
    {
        // The false argument opens settings on its normal page, not the licence page.
        SettingsWindow.ShowFor(this, false);
        // Fetches the revocation list now rather than at the next hourly check.
        CheckRevocationsNow();
    }

    /// <summary>
    /// Opens a widget's settings window, or does nothing when the licence has gone. The
    /// windows' own buttons are already greyed out and switched off; this catches the other
    /// paths in — clicking straight on a widget, and its right-click menu.
    /// </summary>
    public void OpenWidgetSettings(string widgetId)
    {
        if (RefuseWhileLocked())
            return;
        // Nothing happens when the id has no open window.
        var window = Find(widgetId);
        if (window is not null)
            WidgetSettingsWindow.ShowFor(this, window);
    }

    /// <summary>
    /// The overload without an action button.
    /// </summary>
    public void Notify(string title, string text, string glyph = "\uEA8F") =>
        Toast.Show(title, text, glyph);

    /// <summary>
    /// The overload with a labelled button that runs action when clicked.
    /// </summary>
    public void Notify(string title, string text, string glyph, string? actionLabel, Action? action) =>
        Toast.Show(title, text, glyph, actionLabel, action);

    public void ShowWidgetMenu(WidgetWindow window) => Menus.ShowWidgetMenu(this, window);

    // ------------------------------------------------------------------ messages

    private void CreateMessageWindow()
    {
        // A zero-sized window with no visible style, used only to receive messages.
        var parameters = new HwndSourceParameters("NestDock messages")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
            ExtendedWindowStyle = Native.WS_EX_TOOLWINDOW,
        };
        // MessageProc sees every message sent to this window.
        _messages = new HwndSource(parameters);
        _messages.AddHook(MessageProc);
        // Explorer broadcasts this registered message when its taskbar starts again.
        _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
    }

    private nint MessageProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The tray icon gets the first look at every message and claims its own.
        if (_tray?.HandleMessage(msg, wParam, lParam) == true)
        {
            handled = true;
            return nint.Zero;
        }

        // The non-zero test stops a failed registration (0) from matching message 0.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            // Explorer restarted, taking the tray icon and all the widget windows with it.
            Log.Write("Explorer restarted");
            // The tray icon is built again and each widget is reattached.
            _tray?.Recreate();
            foreach (var w in _windows)
                w.Reattach();
            // Queued at background priority, so the icons are hidden again after Explorer has
            // settled.
            if (Settings.HideDesktopIcons) _ui.BeginInvoke(DispatcherPriority.Background, new Action(ApplyDesktopIcons));
            return nint.Zero;
        }

        switch (msg)
        {
            // Only the two ids registered here are acted on; the message is marked handled either
            // way.
            case WM_HOTKEY:
                if ((int)wParam == HotkeyEdit) ToggleEdit();
                else if ((int)wParam == HotkeyPeek) TogglePeek();
                handled = true;
                break;
            case Native.WM_DISPLAYCHANGE:
            case Native.WM_DPICHANGED:
                // Several arrive together when a monitor is added or removed.
                _pendingLayout?.Abort();
                _pendingLayout = _ui.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    // Refreshes the monitors, then re-keys widgets, then lays out, because LayOut
                    // depends on both.
                    _monitors = Desktop.Monitors();
                    Wallpaper.Invalidate();
                    UpgradeMonitorKeys();
                    LayOut();
                });
                break;
            case Native.WM_SETTINGCHANGE:
                // Reacts to a wallpaper change, or to a colour or theme change named in lParam. A
                // null lParam reads as null and matches neither name.
                if (wParam == Native.SPI_SETDESKWALLPAPER ||
                    Marshal.PtrToStringUni(lParam) is "ImmersiveColorSet" or "WindowsThemeElement")
                {
                    // Deferred, so the wallpaper is read again after Windows has finished applying
                    // it.
                    _ui.BeginInvoke(DispatcherPriority.Background, () =>
                    {
                        Wallpaper.Invalidate();
                        foreach (var w in _windows)
                            w.WallpaperChanged();
                    });
                }
                break;
        }
        // Messages that aren't handled fall through to default processing.
        return nint.Zero;
    }

    private void RegisterHotkeys()
    {
        // Does nothing before the message window exists.
        if (_messages is null) return;
        // Both ids are cleared first, so a changed or emptied setting doesn't leave the old
        // combination bound.
        UnregisterHotKey(_messages.Handle, HotkeyEdit);
        UnregisterHotKey(_messages.Handle, HotkeyPeek);
        Register(HotkeyEdit, Settings.EditHotkey);
        Register(HotkeyPeek, Settings.PeekHotkey);

        void Register(int id, string text)
        {
            var hk = Hotkey.Parse(text);
            // An empty hotkey setting leaves that action with no key.
            if (hk.IsEmpty) return;
            const uint NoRepeat = 0x4000;
            // Alt is 1, Ctrl 2, Shift 4 and Win 8, plus NoRepeat so holding the keys fires once.
            // For example, Ctrl+Alt gives 0x4003.
            uint mods = NoRepeat | (hk.Alt ? 1u : 0) | (hk.Ctrl ? 2u : 0) | (hk.Shift ? 4u : 0) | (hk.Win ? 8u : 0);
            // A combination another program holds is logged and left unbound.
            if (!RegisterHotKey(_messages.Handle, id, mods, (uint)hk.VirtualKey))
                Log.Write("hotkey " + text + " is taken by another program");
        }
    }

    // ------------------------------------------------------------------ licence & updates

    /// <summary>
    /// True when the layout can't be changed right now: the trial has run out, or the key
    /// was taken away.
    /// </summary>
    public bool LayoutLocked => Licence.Locked;

    /// <summary>How many times a change to the layout was refused.</summary>
    internal int Refusals { get; private set; }

    /// <summary>How many times the "layout is locked" explanation has been put up.</summary>
    internal int RefusalNotes { get; private set; }
    /// <summary>
    /// MinValue makes the first hourly check fetch straight away.
    /// </summary>
    private DateTime _revocationsChecked = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the very first refusal show its toast.
    /// </summary>
    private DateTime _lastRefusal = DateTime.MinValue;
    /// <summary>
    /// The last state seen. LicenceChanged compares against it to act only on a real change.
    /// </summary>
    private Licence.State _licenceState;
    /// <summary>
    /// Created only for a paid copy; InitLicence returns before this for other copies.
    /// </summary>
    private DispatcherTimer? _licenceTimer;
    /// <summary>
    /// How often a paid licence fetches the revocation list to see whether its key has
    /// been withdrawn.
    /// </summary>
    internal const double RevocationsEveryHours = 1;
    // The glyph the update notifications show.
    private const string UpdateGlyph = "\uE895";
    /// <summary>
    /// Stops a button press and the automatic check from running together.
    /// </summary>
    private bool _checkingForUpdate;

    /// <summary>
    /// Reads the licence before anything else. A paid copy also gets a timer that checks
    /// the licence every minute.
    /// </summary>
    private void InitLicence()
    {
        // A sandboxed run reads the licence but doesn't persist it.
        Licence.Init(AppEnv.DataFolder, persist: !AppEnv.Sandbox);
        // The starting state that later changes are measured against.
        _licenceState = Licence.Current;
        if (!Licence.Paid)
            return;
        // This constructor starts the timer at once, and it ticks every minute for a paid copy.
        _licenceTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            (_, _) => CheckLicence(), _ui);
        // A locked layout is said once at startup.
        if (LayoutLocked && !AppEnv.Sandbox)
            _ui.BeginInvoke(new Action(() => Toast.Show(
                "NestDock's layout is locked", LockedText, "\uE72E", "Buy NestDock",
                OpenLicencePage)));
    }

    /// <summary>
    /// A revoked key and an ended trial get their own wording.
    /// </summary>
    private static string LockedText => Licence.Revoked
        ? "This PC's licence key was withdrawn. Your widgets keep showing live data, but adding, moving, resizing and restyling them is locked."
        : "The free trial has ended. Your widgets keep showing live data, but adding, moving, resizing and restyling them is locked.";

    /// <summary>
    /// A message arrives instead of an action being allowed, at most once every few seconds,
    /// so a run of right-clicks doesn't spam toasts.
    /// </summary>
    public bool RefuseWhileLocked()
    {
        // An unlocked layout never counts or shows anything.
        if (!LayoutLocked)
            return false;
        // Every refusal is counted, even the ones that show no toast.
        Refusals++;
        // At most one toast per 4 seconds. Refusals at 0, 2 and 5 seconds toast at 0 and 5.
        if ((DateTime.Now - _lastRefusal).TotalSeconds > 4)
        {
            _lastRefusal = DateTime.Now;
            RefusalNotes++;
            Toast.Show("NestDock's layout is locked", LockedText, "\uE72E", "Buy NestDock", OpenLicencePage);
        }
        // True tells the caller to abandon the change.
        return true;
    }

    /// <summary>
    /// Runs every minute: fetches the revocation list when the last fetch was an hour or
    /// more ago, then acts on any change in the licence.
    /// </summary>
    private async void CheckLicence()
    {
        // Checks the licence again, since it can change between ticks.
        if (!Licence.Paid)
            return;
        // With the last fetch at 12:00, a tick at 12:59 skips and a tick at 13:00 fetches. A
        // sandboxed run never fetches.
        if (!AppEnv.Sandbox && (DateTime.Now - _revocationsChecked).TotalHours >= RevocationsEveryHours)
        {
            // Stamped before the await, so the next minute's tick doesn't start a second fetch
            // while one is still running.
            _revocationsChecked = DateTime.Now;
            await Licence.RefreshRevocationsAsync();
        }
        // Runs every tick; it returns at once when the state hasn't changed.
        LicenceChanged();
    }

    /// <summary>
    /// Fetches the revocation list right away rather than at the next hourly check, for when
    /// the settings or the licence page opens. Without a key in use there is nothing to check.
    /// </summary>
    private async void CheckRevocationsNow()
    {
        if (!Licence.Paid || AppEnv.Sandbox)
            return;
        // Also resets the hourly clock, so the timer doesn't fetch again straight after.
        _revocationsChecked = DateTime.Now;
        // Acts only when the refresh reports true.
        if (await Licence.RefreshRevocationsAsync())
            LicenceChanged();
    }

    /// <summary>
    /// Acts on a change as soon as it's seen: when the licence has expired, leaves edit mode,
    /// closes the widget settings windows and says so once.
    /// </summary>
    internal void LicenceChanged()
    {
        var now = Licence.Current;
        // Nothing happens unless the state differs from the last one seen.
        if (now == _licenceState)
            return;
        // Only the Expired state closes editing and the widget settings windows.
        var expired = now == Licence.State.Expired;
        // Stored before acting, so a call made during the toast or the reload sees no change.
        _licenceState = now;
        Log.Write($"licence: {now}");
        if (expired)
        {
            ExitEdit();
            // Closes any open widget settings windows, as the summary above says.
            WidgetSettingsWindow.CloseAll();
            Toast.Show("Your NestDock trial has ended", LockedText, "\uE72E", "Buy NestDock", OpenLicencePage);
        }
        // Open or not, the page's own buttons switch off with the state.
        SettingsWindow.Reload();
    }

    public void OpenLicencePage()
    {
        // True opens the settings window on its licence page.
        SettingsWindow.ShowFor(this, true);
        CheckRevocationsNow();
    }

    /// <summary>
    /// Takes a key in and saves it. A name comes back first when it worked.
    /// </summary>
    public (string Name, string Problem) ActivateLicence(string key)
    {
        (string Name, string Problem) outcome = Licence.Activate(key);
        // A non-null Name means the key was accepted; otherwise Problem says why.
        if (outcome.Name is not null)
        {
            Log.Write("licence activated");
            // Picks up the new state at once, which also reloads the settings page.
            LicenceChanged();
            Toast.Show("Thank you, " + outcome.Name + "!", "NestDock is yours for good on this PC.", "\uE73E");
        }
        return outcome;
    }

    /// <summary>
    /// Opens the payment page in the browser, when there is one.
    /// </summary>
    public void OpenBuyPage()
    {
        // Does nothing when there is no payment page to open.
        if (!Licence.HasPayPage)
            return;
        Launch(Licence.BuyLink(), "Couldn't open the payment page. Open https://pages.razorpay.com/pl_PAYMENT_PAGE_ID/view" +
            " in your browser, or pay by UPI payments@upi.example and message us.");
    }

    /// <summary>Opens an email or a WhatsApp message, which is how licence keys and problems are asked for.</summary>
    public void OpenLicenceLink(bool whatsApp)
    {
        // Builds the link for the chosen channel; a failure to open it shows the fallback text.
        var link = Licence.ContactLink(whatsApp);
        Launch(link, $"Couldn't open {(whatsApp ? "WhatsApp" : "your email")}. Write to " +
            (whatsApp ? "WhatsApp 90000 00000" : "support@nestdock.example") + " instead.");
    }

    /// <summary>
    /// Opens an address in its default program. When that can't be done, the failure text
    /// goes in a notification instead.
    /// </summary>
    private static void Launch(string address, string failure)
    {
        // Shell execution opens the address in the program registered for it instead of running it
        // as a file.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Toast.Show("NestDock", failure, "\uE7BA");
        }
    }

    /// <summary>
    /// The ten-minute limit only stops a transfer that has hung.
    /// </summary>
    private static HttpClient CreateUpdateClient()
    {
        // Each check also passes its own 20-second token, which ends a check long before this
        // limit.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Every request identifies itself by the program's name and the running version.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NestDock/" + AppEnv.Version);
        return client;
    }

    /// <summary>
    /// Once on start-up, when automatic checks are on, and not again the same day.
    /// </summary>
    private async void CheckForUpdateSoon()
    {
        // Only a paid copy checks for updates.
        if (!Licence.Paid)
            return;
        // Returns when Updater.CanCheck is false.
        if (!Updater.CanCheck)
            return;
        // A sandboxed run checks only when NESTDOCK_UPDATE_URL holds text.
        if (AppEnv.Sandbox && Environment.GetEnvironmentVariable("NESTDOCK_UPDATE_URL") is not { Length: > 0 })
            return;
        // At most one automatic check per calendar day. A check at 23:00 yesterday still allows
        // one today.
        if (!Settings.AutoUpdateCheck || Settings.LastUpdateCheck?.Date == DateTime.Today)
            return;
        // A 45-second wait, so the check doesn't compete with start-up.
        await Task.Delay(TimeSpan.FromSeconds(45));
        await CheckForUpdate(userInitiated: false);
    }

    /// <summary>
    /// Fetches the version file and, when a newer version than the one running is there,
    /// says so. Only the Check for updates button and the automatic once-a-day check
    /// reach this.
    /// </summary>
    public async Task CheckForUpdate(bool userInitiated)
    {
        if (!Licence.Paid)
        {
            if (userInitiated)
                Notify("Updates", "The personal edition of NestDock doesn't update itself.", UpdateGlyph);
            return;
        }
        if (!Updater.CanCheck)
        {
            if (userInitiated)
                Notify("Updates", "Updates need a valid licence key. Enter yours in Settings > Licence.", UpdateGlyph);
            return;
        }
        // A second request while a check is running is dropped silently.
        if (_checkingForUpdate)
            return;
        _checkingForUpdate = true;
        try
        {
            // Disposed when the method ends. HttpClient reports the timeout as
            // TaskCanceledException, which is caught below.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var info = await Updater.CheckAsync(UpdateHttp, Updater.ManifestUrl, Version.Parse(AppEnv.Version),
                limit.Token, null, Licence.UpdateKey);
            // Only a check that completed is stamped, so a failed one is tried again on the next
            // start.
            Settings.LastUpdateCheck = DateTime.Now;
            SaveConfig();

            // Null means no newer version was found.
            if (info is null)
            {
                if (userInitiated)
                    Notify("Updates", "NestDock " + AppEnv.Version + " is the latest version.", UpdateGlyph);
                return;
            }

            Log.Write($"NestDock {info.Version} is available");
            Notify("NestDock " + info.Version.ToString(3) + " is available",
                info.Notes.Length > 0 ? info.Notes : "A newer version is ready to install.",
                UpdateGlyph, "Update", () => InstallUpdate(info));
        }
        catch (InvalidDataException ex)
        {
            // The update information didn't verify; said so rather than treated like a
            // server that can't be reached.
            Log.Write("update check: " + ex.Message);
            // Verification failures are always logged but only shown when the user asked.
            if (userInitiated)
                Notify("Updates", "The update information couldn't be verified, so it was ignored. "
                       + "Try again later.", UpdateGlyph);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or FormatException)
        {
            Log.Write("update check", ex);
            // Network, timeout and parse failures are only shown when the user asked.
            if (userInitiated)
                Notify("Updates", "Couldn't check for updates. Check your internet connection and try again.",
                    UpdateGlyph);
        }
        finally
        {
            // Cleared in finally, so any outcome allows the next check.
            _checkingForUpdate = false;
        }
    }

    /// <summary>
    /// One client for the whole process: a fresh one per upgrade leaked a socket each
    /// time. HttpClient isn't thread-safe for changing its headers, but these are set
    /// once here and never again.
    /// </summary>
    private static readonly HttpClient UpdateHttp = CreateUpdateClient();

    /// <summary>
    /// Downloads the new installer into the temp folder and starts it.
    /// </summary>
    public async void InstallUpdate(UpdateInfo info)
    {
        // The user is told before the download starts, since it can take a while.
        Notify("Updating NestDock", "Downloading NestDock " + info.Version.ToString(3) + "...", UpdateGlyph);
        try
        {
            // Downloads into a fixed NestDock-Update folder under the temp path.
            var path = await Updater.DownloadAsync(UpdateHttp, info, Path.Combine(Path.GetTempPath(), "NestDock-Update"),
                key: Licence.UpdateKey);
            Log.Write($"installing NestDock {info.Version} from {path}");
            // The installer is started with --install through the shell.
            Process.Start(new ProcessStartInfo(path, "--install") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or TaskCanceledException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Any of these failures is logged and shown with its message.
            Log.Write("update", ex);
            Notify("Updating NestDock", "The update couldn't be installed. " + ex.Message, UpdateGlyph);
        }
    }
}
