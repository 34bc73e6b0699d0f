/*
 * Builds the app-wide settings window as one scrolling page of cards, each wired straight to a
 * property of the shared settings object and followed by a call that tells the app something
 * changed. Only one window exists at a time: ShowFor creates it or brings it forward, and Reload
 * rebuilds its page in place, keeping the scroll position. Build reads every value fresh, adds the
 * licence and updates sections only while Licence.Paid is true, and greys out the look cards while
 * the app's layout is locked. Helper methods build the licence, backup, hotkey and place cards,
 * each keeping its own small state in local closures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NestDock.Core;
using NestDock.Services;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>Settings for NestDock as a whole. Each widget's own settings are on its right-click menu,
/// because they differ per widget.</summary>
sealed class SettingsWindow : Window
{
    /// <summary>
    /// The one open window, or null. The Closed handler set in ShowFor clears it, so the next call
    /// after closing makes a fresh window instead of touching a closed one.
    /// </summary>
    static SettingsWindow? _open;
    readonly NestDockApp _app;
    readonly Grid _root;
    /// <summary>
    /// Recomputed by every Build from the app's layout lock. When true, the look and spacing cards
    /// on the current page were disabled.
    /// </summary>
    internal bool AppearanceLocked { get; private set; }
    /// <summary>
    /// The scrolling page now in the root grid. Every Build replaces it, so Rebuild must read its
    /// offset and remove it before building again.
    /// </summary>
    ScrollViewer? _page;
    /// <summary>
    /// The red error line under the licence cards. It is assigned only when the licence section is
    /// built for a state other than Licensed, and the copy and activate handlers write into it.
    /// </summary>
    TextBlock? _licenceError;

    /// <summary>Open the window, or bring the one already open to the front.</summary>
    public static void ShowFor(NestDockApp app, bool licence = false)
    {
        // A new window is made only when none is open, so repeated tray or menu calls reuse the
        // same window and its scroll position.
        if (_open == null)
        {
            _open = new SettingsWindow(app);
            // Clearing the static on close is what lets ShowFor and Reload tell that no window is
            // open.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        // A tray click wants the licence, which sits at the top.
        if (licence) _open._page?.ScrollToTop();
        // Runs for both new and existing windows, raising an already open window above others.
        _open.Activate();
    }

    /// <summary>Start over on what is new (a layout just arrived) if the window is open.</summary>
    public static void Reload() => _open?.Rebuild();

    /// <summary>Start over on what is new (a layout just arrived), keeping the scroll position.
    /// Everything on this page is re-read when it is drawn, so this is all it needs.</summary>
    void Rebuild()
    {
        // Taken before the old page is removed. If no page exists yet, the offset falls back to 0,
        // the top.
        var offset = _page?.VerticalOffset ?? 0;
        // The old page must leave the root grid first, or the new page from Build would be stacked
        // over it.
        if (_page != null) _root.Children.Remove(_page);
        Build();
        // The offset can only be applied once the new ScrollViewer has been laid out, so it waits
        // for Loaded. For example, a window scrolled to 640 reopens the rebuilt page at 640,
        // clamped by the ScrollViewer if the page is now shorter.
        _page!.Loaded += (_, _) => _page.ScrollToVerticalOffset(offset);
    }

    internal SettingsWindow(NestDockApp app)
    {
        _app = app;
        Title = "NestDock settings";
        Width = 720;
        Height = 820;
        MinWidth = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Icon = null;
        // GlassWindow.Dress returns the grid that pages go into. It has to run before Build, which
        // adds the page to _root.
        _root = GlassWindow.Dress(this);
        Build();
        // Escape closes the window from anywhere in it, since the window sees the key before any
        // child control.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    void Build()
    {
        // Read again on every build, so a rebuild shows what changed since start-up.
        var s = _app.Settings;
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "Settings", Style = (Style)FindResource("Heading"),
            Margin = new Thickness(0, 24, 0, 2)
        });
        body.Children.Add(new TextBlock
        {
            Text = "These apply to every widget. A widget's own settings (right-click it) can change its look.",
            Style = (Style)FindResource("Sub"), Margin = new Thickness(0, 0, 0, 4)
        });

        // The licence section goes first, which is why ShowFor can reach it by scrolling to the
        // top.
        if (Licence.Paid)
            body.Children.Add(LicenceSection());

        // --- Look ---
        var look = Form.Section("Look");
        body.Children.Add(look);
        // The order of these names must follow the numbering of WidgetTheme, because the current
        // theme indexes into this array and the chosen name is turned back into a theme by its
        // index.
        var themes = new[] { "Glass", "Dark card", "Light card", "No card" };
        body.Children.Add(Form.Card("\uE790", "Style", "Glass shows the blurred wallpaper through the widget.",
            Form.Choice(themes, themes[(int)s.Theme], v =>
            {
                // The value always comes from themes, so IndexOf never returns -1 here.
                s.Theme = (WidgetTheme)Array.IndexOf(themes, v);
                Changed();
            })));
        body.Children.Add(Form.Card("\uE771", "Accent colour", "For highlights, progress and charts.",
            null, Form.Colours(s.Accent, v => { s.Accent = v; Changed(); }, "Windows accent")));
        body.Children.Add(Form.Card("\uF0E2", "Card strength", "How much the card covers what is behind it.",
            Form.Slider(0, 1, s.CardOpacity, 0.05, v => $"{v:P0}", v => { s.CardOpacity = v; Changed(); })));
        body.Children.Add(Form.Card("\uE91F", "Corners", null,
            Form.Slider(0, 32, s.Corner, 2, v => $"{v:0}", v => { s.Corner = v; Changed(); })));
        body.Children.Add(Form.Card("\uE8D2", "Text size", null,
            Form.Slider(0.8, 1.5, s.TextScale, 0.05, v => $"{v:P0}", v => { s.TextScale = v; Changed(); })));

        // --- Time and units ---
        body.Children.Add(Form.Section("Time and units"));
        body.Children.Add(Form.Card("\uE823", "24-hour clock", null,
            Form.Toggle(this, s.Use24Hour, v => { s.Use24Hour = v; Changed(); })));
        body.Children.Add(Form.Card("\uE787", "Weeks start on Monday", null,
            Form.Toggle(this, s.WeekStartsMonday, v => { s.WeekStartsMonday = v; Changed(); })));
        body.Children.Add(Form.Card("\uE9CA", "Fahrenheit", "Temperatures in °F instead of °C.",
            Form.Toggle(this, s.Fahrenheit, v => { s.Fahrenheit = v; Changed(); })));

        // --- Weather ---
        body.Children.Add(Form.Section("Weather"));
        body.Children.Add(PlaceCard());

        // --- Behaviour ---
        body.Children.Add(Form.Section("Desktop"));
        body.Children.Add(Form.Card("\uE7F4", "Hide desktop icons", "Leaves the desktop to your widgets. They come back when NestDock closes.",
            Form.Toggle(this, s.HideDesktopIcons, v => { s.HideDesktopIcons = v; Changed(); })));
        // The hint shows only while Installer.IsInstalled is false. The toggle still stores the
        // choice either way.
        body.Children.Add(Form.Card("\uE7E8", "Start with Windows", Installer.IsInstalled ? null : "Only once NestDock is installed (run the published NestDock.exe).",
            Form.Toggle(this, s.StartWithWindows, v => { s.StartWithWindows = v; Changed(); })));
        body.Children.Add(Form.Card("\uE8A7", "\"Edit widgets\" on the desktop menu", "Right-click the desktop (Show more options on Windows 11).",
            Form.Toggle(this, s.DesktopMenu, v => { s.DesktopMenu = v; Changed(); })));
        body.Children.Add(Form.Card("\uE80A", "Space between widgets", "Widgets snap this far apart, and this far in from the screen's edges.",
            Form.Slider(0, 24, s.Gap, 2, v => $"{v:0} px", v => { s.Gap = (int)v; Changed(); })));

        // --- Backup ---
        body.Children.Add(Form.Section("Backup"));
        body.Children.Add(BackupCard());

        // --- Keyboard ---
        body.Children.Add(Form.Section("Keyboard"));
        body.Children.Add(Form.Card("\uE70F", "Edit widgets", "Add, move and resize widgets.",
            HotkeyBox(s.EditHotkey, v => s.EditHotkey = v)));
        body.Children.Add(Form.Card("\uE8A1", "Bring widgets to front", "Shows them above your windows until you click elsewhere.",
            HotkeyBox(s.PeekHotkey, v => s.PeekHotkey = v)));

        if (Licence.Paid)
        {
            body.Children.Add(Form.Section("Updates"));
            body.Children.Add(UpdatesCard.Create(this, _app));
        }

        // --- About ---
        body.Children.Add(Form.Section("About"));
        var about = new StackPanel();
        about.Children.Add(new TextBlock { Text = "NestDock " + AppEnv.Version, FontWeight = FontWeights.SemiBold });
        about.Children.Add(new TextBlock
        {
            Text = "Weather and places by Open-Meteo.com (CC BY 4.0).",
            Style = (Style)FindResource("Hint")
        });
        body.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = about });

        // While the layout is locked the look can't change, so those cards are greyed out (still
        // readable) rather than letting a click do nothing.
        AppearanceLocked = _app.LayoutLocked;
        // Only direct children of body are checked, so cards inside the licence or backup sections
        // are never disabled by this.
        if (AppearanceLocked)
        {
            // Cards are matched by header text, so these names must stay identical to the titles
            // passed to Form.Card above, or a renamed card stays editable while locked.
            foreach (var card in body.Children.OfType<SettingCard>())
                if (card.Header as string is "Style" or "Accent colour" or "Card strength"
                    or "Corners" or "Text size" or "Space between widgets")
                {
                    card.IsEnabled = false;
                    card.Opacity = 0.55;
                }
            // The notice goes right after the Look heading, above the first disabled card.
            body.Children.Insert(body.Children.IndexOf(look) + 1, new TextBlock
            {
                Text = "Locked until NestDock is bought: the look and spacing of the widgets can't change. Everything else here still works.",
                Style = (Style)FindResource("Hint"), Margin = new Thickness(2, 0, 0, 8), TextWrapping = TextWrapping.Wrap
            });
        }

        // Form.Page wraps the body for scrolling. Storing it lets Rebuild and ShowFor scroll it
        // later.
        _page = Form.Page(body);
        _root.Children.Add(_page);
    }

    /// <summary>
    /// Every control writes to the shared settings object first and then calls this, so the app
    /// sees the new value when it reacts.
    /// </summary>
    void Changed() => _app.SettingsChanged();

    UIElement LicenceSection()
    {
        var stack = new StackPanel();
        stack.Children.Add(Form.Section("Licence"));

        var state = Licence.Current;
        // The trial terms are explained in every state except Licensed.
        if (state != Licence.State.Licensed)
            stack.Children.Add(new TextBlock
            {
                Text = "NestDock is free to try for 3 days. After that the layout is locked until a licence key for this PC is entered: your widgets keep working, but can't be added, moved, resized or restyled.",
                Style = (Style)FindResource("Sub"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });

        // DaysLeft of 1 gives "1 day left", and 2 or 0 gives "2 days" or "0 days".
        var daysWord = Licence.DaysLeft == 1 ? "day" : "days";
        // The state is said in a card of its own, in larger type.
        var status = new TextBlock
        {
            Text = state switch
            {
                Licence.State.Licensed => "Licensed to " + Licence.LicensedTo + ". Thank you! NestDock is yours for good on this PC.",
                Licence.State.Expired => Licence.Revoked
                    ? "This PC's licence key was withdrawn, so the layout is locked. Message us to sort it out."
                    : "The 3-day free trial has ended, so the layout is locked. Buy NestDock for ₹499, one time: it's yours for good on this PC.",
                _ => $"Free trial: {Licence.DaysLeft} {daysWord} left. After that the layout locks until you buy NestDock: ₹499, one time, for this PC."
            },
            FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        };
        if (state == Licence.State.Expired)
            status.Foreground = new SolidColorBrush(SystemTheme.Dark ? Color.FromRgb(240, 138, 138) : Color.FromRgb(196, 43, 49));
        stack.Children.Add(new Border
        {
            Style = (Style)FindResource("Card"), Padding = new Thickness(24, 20, 24, 20),
            Margin = new Thickness(0, 4, 0, 8), Child = status
        });

        // A licensed PC sees only the status card. Nothing below is built, so _licenceError is not
        // set in that case.
        if (state == Licence.State.Licensed)
            return stack;

        _licenceError = new TextBlock
        {
            Style = (Style)FindResource("Hint"), Foreground = new SolidColorBrush(Color.FromRgb(240, 138, 138)),
            Margin = new Thickness(2, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };

        // --- This PC ---
        var copy = new Button { Content = "Copy code" };
        copy.Click += (_, _) =>
        {
            // On success any earlier error is cleared. The clipboard can be held by another
            // process and throw COMException, so the code is then written out in full for copying
            // by hand.
            try { System.Windows.Clipboard.SetText(Licence.PcCode); _licenceError.Text = ""; }
            catch (System.Runtime.InteropServices.COMException)
            { _licenceError.Text = "Couldn't copy. This PC's code is " + Licence.PcCode + "."; }
        };
        stack.Children.Add(Form.Card("\uE770", "This PC's code  ·  " + Licence.PcCode,
            "A licence key is made for this code, and works on this PC only.", copy));

        // The Buy card appears only when Licence.HasPayPage is true. Without it, the contact card
        // below takes on the payment wording instead.
        if (Licence.HasPayPage)
        {
            var buy = new Button { Content = "Buy now" };
            buy.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            buy.Click += (_, _) => _app.OpenBuyPage();
            stack.Children.Add(Form.Card("\uE719", "Buy now  ·  ₹499, one time",
                "Opens the secure payment page (UPI, cards or net banking) with this PC's code filled in. Your key comes by WhatsApp or email.", buy));
        }

        var whatsApp = new Button { Content = "WhatsApp", Margin = new Thickness(0, 0, 8, 0) };
        // The flag picks the WhatsApp link when true and email when false.
        whatsApp.Click += (_, _) => _app.OpenLicenceLink(true);
        var email = new Button { Content = "Email" };
        email.Click += (_, _) => _app.OpenLicenceLink(false);
        var contact = new StackPanel { Orientation = Orientation.Horizontal };
        contact.Children.Add(whatsApp);
        contact.Children.Add(email);
        stack.Children.Add(Form.Card("\uE8C7",
            Licence.HasPayPage
                ? "Or pay ₹499 (UPI payments@upi.example) and send us that code"
                : "Buy NestDock  ·  ₹499, one time",
            Licence.HasPayPage
                ? "WhatsApp 90000 00000  ·  support@nestdock.example"
                : "Pay by UPI to payments@upi.example, then send us this PC's code with your payment reference. WhatsApp 90000 00000  ·  support@nestdock.example",
            contact));

        var key = new TextBox();
        var activate = new Button { Content = "Activate", Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(activate, Dock.Right);
        void Activate()
        {
            // ActivateLicence gets the key text exactly as typed. A null result means it failed,
            // and its error text is shown under the cards. On success the error line is left as it
            // was.
            var (result, error) = _app.ActivateLicence(key.Text);
            if (result == null) _licenceError.Text = error;
        }
        activate.Click += (_, _) => Activate();
        // Enter in the key box does the same as the Activate button.
        key.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Activate(); };
        var keyRow = new DockPanel { Width = 420 };
        // The button is docked right before the text box is added, so the text box fills the space
        // that remains in the fixed 420-wide row.
        keyRow.Children.Add(activate);
        keyRow.Children.Add(key);
        stack.Children.Add(Form.Card("\uE192", "Enter your licence key",
            "Paste the key you get back (it starts with ND1).", keyRow));

        stack.Children.Add(_licenceError);
        return stack;
    }

    /// <summary>Where the widgets are backed up, once a day, and the backups that can be put back.</summary>
    SettingCard BackupCard()
    {
        // The same settings object the app holds, so folder changes here are what SaveConfig
        // writes.
        var s = _app.Settings;
        var where = new TextBlock { Style = (Style)FindResource("Hint"), Margin = new Thickness(0, 0, 0, 8) };
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var now = new Button { Content = "Back up now", Margin = new Thickness(0, 0, 8, 0) };
        var choose = new Button { Content = "Choose folder…", Margin = new Thickness(0, 0, 8, 0) };
        var off = new Button { Content = "Turn off" };
        // Null when no such folder is found, which hides the drive button and drops it as a
        // starting folder.
        var drive = Backups.GoogleDriveFolder();
        var useDrive = new Button { Content = "Back up to Google Drive", Margin = new Thickness(0, 0, 8, 0) };
        void Refresh()
        {
            // An empty or null BackupFolder means backups are off. The whole card state follows
            // from this one value.
            var on = !string.IsNullOrEmpty(s.BackupFolder);
            useDrive.Visibility = !on && drive != null ? Visibility.Visible : Visibility.Collapsed;
            // The drive shortcut shows only while backups are off and a drive folder exists. Turn
            // off shows only while they are on.
            off.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            where.Text = on
                ? "Once a day to " + s.BackupFolder +
                  (s.LastBackup is { } when ? " · last " + when.ToString("g") : "") +
                  (_app.BackupError != null ? "\nThe last backup failed: " + _app.BackupError : "")
                : "Backups are off. Choose a folder to turn them on (one in Google Drive keeps them safe off this PC).";
            // Back up now and Turn off are disabled while off, which also re-enables Back up now
            // after the Back up now handler disabled it.
            now.IsEnabled = off.IsEnabled = on;

            // The restore list is rebuilt from ListBackups each time, so it reflects backups
            // written or restored since.
            list.Children.Clear();
            var backups = _app.ListBackups();
            if (backups.Count > 0)
                list.Children.Add(new TextBlock { Text = "Restore a backup", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 6) });
            // At most twelve backups are listed, in the order ListBackups returns them.
            foreach (var b in backups.Take(12))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var restore = new Button { Content = "Restore", MinWidth = 80 };
                restore.Click += (_, _) =>
                {
                    // Putting the widgets back replaces the whole layout, so say so.
                    if (MessageBox.Show(this, $"Put your widgets back as they were on {b.Computer} at {b.Created:g}?\n\nThe widgets you have now are replaced.",
                        "Restore widgets", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // Restore returns null on success or an error message to show.
                    var error = _app.Restore(b.FilePath);
                    if (error != null)
                        MessageBox.Show(this, error, "Restore widgets", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The card refreshes after either outcome, since a restore may change the
                    // backup list.
                    Refresh();
                };
                DockPanel.SetDock(restore, Dock.Right);
                row.Children.Add(restore);
                row.Children.Add(new TextBlock
                {
                    Text = $"{b.Created:g} · {b.Computer} · {b.WidgetCount} widgets", VerticalAlignment = VerticalAlignment.Center
                });
                list.Children.Add(row);
            }
        }

        void Choose(string folder)
        {
            s.BackupFolder = folder;
            // Cleared so the card does not show a last-backup time that belongs to the previous
            // folder.
            s.LastBackup = null;
            _app.SaveConfig();
            // Back up to the new folder straight away, and show the result once it is done.
            _ = _app.BackUpNowAsync().ContinueWith(t => Dispatcher.BeginInvoke(new System.Action(Refresh)));
            // This refresh shows the new folder at once. The one above updates the card again when
            // the backup ends.
            Refresh();
        }
        // The button stays disabled during the backup so it can't be started twice. Refresh
        // re-enables it afterwards.
        now.Click += async (_, _) => { now.IsEnabled = false; await _app.BackUpNowAsync(); Refresh(); };
        choose.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                InitialDirectory = !string.IsNullOrEmpty(s.BackupFolder) ? s.BackupFolder : drive ?? ""
            };
            if (dialog.ShowDialog(this) == true) Choose(dialog.FolderName);
        };
        useDrive.Click += (_, _) => { if (drive != null) Choose(drive); };
        // An empty folder turns backups off, which Refresh then reflects.
        off.Click += (_, _) => { s.BackupFolder = ""; _app.SaveConfig(); Refresh(); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(useDrive);
        buttons.Children.Add(now);
        buttons.Children.Add(choose);
        buttons.Children.Add(off);
        var body = new StackPanel();
        body.Children.Add(where);
        body.Children.Add(buttons);
        body.Children.Add(list);
        // Run once so the card is correct when first shown.
        Refresh();
        return Form.Card("\uE753", "Back up your widgets", "The widgets, where they are, and what is in them (except clipboard history, which stays on this PC).", null, body);
    }

    /// <summary>A box that records the next key combination pressed, rather than asking for it typed.</summary>
    TextBox HotkeyBox(string value, System.Action<string> set)
    {
        var box = new TextBox { Text = value, Width = 180, IsReadOnly = true, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click, then press the keys. Backspace clears it." };
        box.PreviewKeyDown += (_, e) =>
        {
            // Every key is swallowed, so nothing reaches the read-only box as text.
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            if (key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete)
            {
                // Backspace or Delete stores an empty string, clearing the shortcut.
                box.Text = "";
                set("");
                Changed();
                return;
            }
            // Ignore Tab and a modifier on its own: these are for naming a whole combination.
            if (key is System.Windows.Input.Key.Tab
                or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
                or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
                or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
                or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
                return;
            // Keyboard.Modifiers gives the modifiers held when the non-modifier key went down.
            var mods = System.Windows.Input.Keyboard.Modifiers;
            if (mods == System.Windows.Input.ModifierKeys.None) return; // a bare key would fire while typing
            // Parts are always in the order Ctrl, Alt, Shift, Win, then the key. Pressing E with
            // Shift and Ctrl held gives "Ctrl+Shift+" followed by Hotkey.KeyName's name for E's
            // virtual-key code.
            var parts = new List<string>();
            if (mods.HasFlag(System.Windows.Input.ModifierKeys.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(System.Windows.Input.ModifierKeys.Alt)) parts.Add("Alt");
            if (mods.HasFlag(System.Windows.Input.ModifierKeys.Shift)) parts.Add("Shift");
            if (mods.HasFlag(System.Windows.Input.ModifierKeys.Windows)) parts.Add("Win");
            parts.Add(Hotkey.KeyName(System.Windows.Input.KeyInterop.VirtualKeyFromKey(key)));
            // The box text and the stored setting get the same string, so the box shows exactly
            // what is saved.
            box.Text = string.Join("+", parts);
            set(box.Text);
            Changed();
        };
        return box;
    }

    SettingCard PlaceCard()
    {
        var s = _app.Settings;
        // Shows "Not set" until a place has been chosen.
        var current = new TextBlock { Text = s.Place ?? "Not set", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var search = new TextBox { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
        var searchButton = new Button { Content = "Search" };
        var results = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var status = new TextBlock { Style = (Style)FindResource("Hint") };

        // Counts the searches started, so only the newest one shows its answer.
        var searches = 0;
        // The method is async void so the handlers can call it. An exception escaping it would
        // reach the dispatcher unhandled, so every failure is caught below and shown in the status
        // line.
        async void Search()
        {
            // Old results go before the search starts, and a search that a newer one has overtaken
            // shows nothing, so a slow search never shows stale choices.
            var mine = ++searches;
            results.Children.Clear();
            status.Text = "Searching…";
            try
            {
                // The text is passed exactly as typed, so the case of an empty box is left to
                // Places.SearchAsync.
                var found = await Places.SearchAsync(search.Text);
                if (mine != searches) return;
                status.Text = found.Count == 0 ? "Nothing found. Try the town's name only." : "";
                foreach (var place in found)
                {
                    var button = new Button { Content = place.Label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), HorizontalContentAlignment = HorizontalAlignment.Left };
                    button.Click += (_, _) =>
                    {
                        // A chosen result sets the label and both coordinates together, so the
                        // weather location and its name always match.
                        s.Place = place.Label;
                        s.Latitude = place.Latitude;
                        s.Longitude = place.Longitude;
                        current.Text = place.Label;
                        // The results list empties once a place is picked, so one search gives one
                        // choice.
                        results.Children.Clear();
                        status.Text = "";
                        Changed();
                    };
                    results.Children.Add(button);
                }
            }
            catch (System.Exception e)
            {
                if (mine == searches) status.Text = "Couldn't search: " + e.Message;
            }
        }
        searchButton.Click += (_, _) => Search();
        search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Search(); };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(search);
        row.Children.Add(searchButton);
        var body = new StackPanel();
        body.Children.Add(row);
        body.Children.Add(status);
        body.Children.Add(results);
        // The current place sits beside the title, and the search row, status and results sit
        // below it.
        return Form.Card("\uE707", "Place", "Where the weather widgets look. Search for your town.", current, body);
    }
}
