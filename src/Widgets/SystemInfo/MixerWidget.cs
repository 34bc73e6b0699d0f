/*
 * Polls the default playback endpoint and its audio sessions on a background task, then hands the
 * result to the UI thread, where Apply updates the speaker row and Reconcile keeps one AppRow per
 * session. Slider moves go through Latest, which runs volume writes on one background worker and
 * applies only the newest value. An _updating flag is raised while code writes slider values, so
 * ValueChanged handlers do not echo a just-read volume back to the device. The last read is cached
 * so a settings change can re-render at once. Start must run first, because results are dropped
 * while _running is false.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

/// <summary>Speaker volume plus a slider for every app that is currently playing sound, so the
/// loud one can be turned down while the quiet one is raised.</summary>
[Widget("mixer", "Volume mixer", "System",
    Glyph = "\uE767", Description = "Speaker volume and a slider for every app playing sound.",
    Width = 320, Height = 260, MinWidth = 220, MinHeight = 130, Order = 5)]
public sealed class MixerWidget : Widget
{
    /// <summary>
    /// _root holds _main and _none in the same cell; Apply shows exactly one of them.
    /// </summary>
    private readonly Grid _root = new();
    private readonly Grid _main = new();
    private readonly TextBlock _none = Ui.Placeholder("No audio output found");
    private readonly TextBlock _quiet = Ui.Placeholder("Nothing is playing sound");
    /// <summary>
    /// Both entries go through Open, which launches through the shell, so a settings URI works as
    /// well as an executable name.
    /// </summary>
    public override IEnumerable<(string Label, Action Invoke)> MenuItems => new (string, Action)[]
    {
        ("Sound settings", () => Open("ms-settings:sound")),
        ("Open the classic mixer", () => Open("sndvol.exe"))
    };
    private readonly StackPanel _apps = new();
    private readonly Slider _master = SlimSlider.Create();
    private readonly TextBlock _masterText = Ui.Text("", "FontSmall", "SubText");
    private readonly Button _masterMute;
    /// <summary>
    /// Keyed by process id together with the system-sounds flag, so two sessions that differ only
    /// in that flag get separate rows; a duplicate key within one read updates the same row, and
    /// the later session wins.
    /// </summary>
    private readonly Dictionary<(uint, bool), AppRow> _rows = new();
    private readonly Border _topTile;
    /// <summary>
    /// Stays null until a read with an endpoint has been applied, and SettingsChanged uses that as
    /// its gate.
    /// </summary>
    private EndpointState? _lastMaster;

    /// <summary>Volume is set on every slider move, and each set is a cross-process COM call
    /// that takes tens of milliseconds. Applying them from inside ValueChanged queued one per
    /// tick and ran after the drag ended, so the level kept moving on its own. This keeps
    /// only the latest value, drops the rest, and always finishes on the value the user
    /// actually ended on.</summary>
    private sealed class Latest
    {
        private readonly Action<float> _apply;
        /// <summary>
        /// Newest value not yet applied; null means nothing is waiting.
        /// </summary>
        private float? _pending;
        /// <summary>
        /// True while a worker task is draining _pending; it is read and written only under _lock.
        /// </summary>
        private bool _running;
        private readonly object _lock = new();

        public Latest(Action<float> apply) { _apply = apply; }

        /// <summary>
        /// Trace: Set(0.3) starts a worker. While that call runs, Set(0.4) and Set(0.5) only
        /// overwrite _pending. The worker then applies 0.5, finds nothing pending, clears _running
        /// and exits, so at most one worker exists at a time.
        /// </summary>
        public void Set(float value)
        {
            lock (_lock)
            {
                _pending = value;
                // The running worker picks up this value on its next pass.
                if (_running) return;
                _running = true;
            }
            Task.Run(() =>
            {
                while (true)
                {
                    float value;
                    lock (_lock)
                    {
                        // _running is cleared under the same lock as this check, so a Set arriving
                        // just after sees false and starts a new worker, and no value is left
                        // unapplied.
                        if (_pending is not { } pending)
                        {
                            _running = false;
                            break;
                        }
                        value = pending;
                        _pending = null;
                    }
                    // The call runs outside the lock so Set never waits on it; a failure is logged
                    // and the loop goes on to any newer value.
                    try { _apply(value); }
                    catch (Exception ex) { Log.Write("mixer volume", ex); }
                }
            });
        }
    }

    private readonly Latest _masterVolume;
    private bool _updating;
    private bool _masterMuted;
    private int _tick;
    private int _busy;
    private bool _running;

    public MixerWidget()
    {
        // Targets the default non-communications endpoint; the slider's 0–100 range is divided by
        // 100 to give 0–1.
        _masterVolume = new Latest(v =>
        {
            CoreAudio.SetEndpointVolume(defaultCommunications: false, v);
        });
        _masterMute = Ui.IconButton("\uE767", () => ToggleMasterMute(), "Mute", 30, glyphSize: 14);
        _masterText.Width = 34;
        _masterText.TextAlignment = TextAlignment.Right;
        // Text is as tall as the widest glyph the font has, which pinned this number to the
        // top of the bar while the slider sat in the middle of the same row.
        _masterText.VerticalAlignment = VerticalAlignment.Center;
        // Apply writes _master.Value under _updating; without this return, every refresh would
        // send the value it just read back to the device.
        _master.ValueChanged += (_, e) =>
        {
            if (_updating) return;
            _masterVolume.Set((float)(e.NewValue / 100));
            // The percentage is updated locally at once, before the device confirms.
            _masterText.Text = Math.Round(e.NewValue) + "%";
        };
        var masterRow = new Grid();
        masterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        masterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        masterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _master.Margin = new Thickness(6, 0, 8, 0);
        Grid.SetColumn(_master, 1);
        Grid.SetColumn(_masterText, 2);
        masterRow.Children.Add(_masterMute);
        masterRow.Children.Add(_master);
        masterRow.Children.Add(_masterText);
        // The whole tile is collapsed when the "master" setting is off.
        _topTile = Ui.Tile(masterRow, padding: new Thickness(6, 4, 10, 4));
        _topTile.Margin = new Thickness(0, 0, 0, 8);

        _main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _main.Children.Add(_topTile);
        // _scroll and _quiet share row 1, and Reconcile shows exactly one of them.
        _scroll = Ui.Scroll(_apps);
        Grid.SetRow(_scroll, 1);
        Grid.SetRow(_quiet, 1);
        _main.Children.Add(_scroll);
        _main.Children.Add(_quiet);
        _root.Children.Add(_main);
        _root.Children.Add(_none);
        Content = _root;
        _none.Visibility = Visibility.Collapsed;
    }

    private readonly ScrollViewer _scroll;

    /// <summary>
    /// Each key is read back through Context in Apply and Reconcile, with the same defaults as
    /// here.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new("master", "Show speaker volume", FieldKind.Toggle, "true"),
        new("percent", "Show speaker percentage", FieldKind.Toggle, "true"),
        new("playingOnly", "Only apps playing sound", FieldKind.Toggle, "false")
            { Hint = "Hide apps that are open but silent." },
        new("system", "Show system sounds", FieldKind.Toggle, "true"),
        new("hidden", "Hide these apps", FieldKind.MultiLine, "")
            { Hint = "One app name per line, as shown in the list." }
    ];

    /// <summary>
    /// Reuses the cached read. If no read with an endpoint has been applied yet, nothing happens,
    /// and the next refresh reads the new settings anyway.
    /// </summary>
    public override void SettingsChanged()
    {
        if (_lastMaster != null) Apply(_lastMaster, _lastSessions);
    }

    public override void Start()
    {
        _running = true;
        Ticker.Second += OnSecond;
        // With _tick at 0 the first tick refreshes too, so Start refreshes now and again a second
        // later, then on every second tick.
        _tick = 0;
        Refresh();
    }

    public override void Stop()
    {
        // Result callbacks already queued on the dispatcher see this and drop their data.
        _running = false;
        Ticker.Second -= OnSecond;
    }

    private void OnSecond()
    {
        // Two seconds: a slider that jumps on its own is more noticeable than one that is two
        // seconds behind, and paging in the master endpoint, the session list and every icon
        // each refresh showed up as a steady stream of page faults with the bar open.
        if (_tick++ % 2 != 0) return;
        Refresh();
    }

    private void Refresh()
    {
        // If a read is already in flight, this call is dropped, not queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                var master = CoreAudio.GetEndpoint(false);
                // Sessions are read only when an endpoint exists; a null endpoint makes Apply show
                // _none.
                var sessions = master == null ? null : CoreAudio.GetSessions();
                // Apply touches WPF elements, so it runs on the dispatcher, and the _running check
                // drops a result that arrives after Stop.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_running) return;
                    Apply(master, sessions);
                }));
            }
            catch (Exception ex)
            {
                Log.Write("mixer refresh", ex);
            }
            finally
            {
                // Reset in finally so a failed read does not block later ones; it is cleared once
                // the UI update is queued, not when it has run.
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    /// <summary>The last read, so settings can re-apply without another trip to the audio
    /// service.</summary>
    private List<AudioSession>? _lastSessions;

    private void Apply(EndpointState? master, List<AudioSession>? sessions)
    {
        _lastMaster = master;
        _lastSessions = sessions;
        _none.Visibility = master == null ? Visibility.Visible : Visibility.Collapsed;
        _main.Visibility = master == null ? Visibility.Collapsed : Visibility.Visible;
        if (master == null) return;

        _topTile.Visibility = Context.GetBool("master", true)
            ? Visibility.Visible : Visibility.Collapsed;
        _masterText.Visibility = Context.GetBool("percent", true)
            ? Visibility.Visible : Visibility.Collapsed;
        _updating = true;
        try
        {
            _masterMuted = master.Muted;
            // While the pointer holds the thumb, the read value is not written, so the thumb does
            // not jump back mid-drag.
            if (!_master.IsMouseCaptureWithin)
                _master.Value = master.Volume * 100;
            _master.Opacity = master.Muted ? 0.4 : 1;
            _masterText.Text = Math.Round(master.Volume * 100) + "%";
            SetMuteGlyph(_masterMute, master.Muted, master.Volume);
            _masterMute.ToolTip = master.Muted ? "Unmute" : "Mute";

            // A null session list counts as empty, so every row is removed.
            Reconcile(sessions ?? new List<AudioSession>());
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>Diffs against the rows on screen instead of rebuilding them: rebuilding tore a
    /// slider out from under a drag on every refresh, and threw away every icon we had
    /// already loaded. New apps get a row, closed ones lose theirs, and every row is updated
    /// in place.</summary>
    private void Reconcile(List<AudioSession> sessions)
    {
        var keys = sessions.Select(s => (s.Pid, s.IsSystemSounds)).ToHashSet();
        var changed = false;

        // The keys are copied with ToList because removing from _rows while enumerating its Keys
        // would throw.
        foreach (var key in _rows.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            _rows.Remove(key);
            changed = true;
        }
        foreach (var s in sessions)
        {
            if (!_rows.TryGetValue((s.Pid, s.IsSystemSounds), out var row))
            {
                row = new AppRow(s);
                _rows[(s.Pid, s.IsSystemSounds)] = row;
                changed = true;
            }
            row.Update(s);
        }

        var playingOnly = Context.GetBool("playingOnly", false);
        var system = Context.GetBool("system", true);
        // Trace: "Chrome.EXE\r\n discord ,," gives "Chrome" and "discord", matched against row
        // names ignoring case.
        var hidden = Context.Get("hidden", "").Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // Apps come first and system sounds last, each group sorted by name.
        var visible = _rows.Values
            .Where(r => (!playingOnly || r.Active) && (system || !r.IsSystem) && !hidden.Contains(r.Name))
            .OrderBy(r => r.IsSystem ? 1 : 0).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(r => r.Root).ToList();
        // Children are replaced only when a row was added or removed or the filtered order
        // differs, so the dragged slider stays attached. A filtered-out row stays in _rows, keeps
        // updating, and returns when the filter changes.
        if (changed || !visible.SequenceEqual(_apps.Children.Cast<UIElement>()))
        {
            _apps.Children.Clear();
            foreach (var r in visible) _apps.Children.Add(r);
        }
        // _quiet also shows when sessions exist but the filters hide them all.
        _quiet.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = visible.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ToggleMasterMute()
    {
        // Flips the state from the last read, not from what the glyph shows.
        var muted = !_masterMuted;
        _ = Task.Run(() =>
        {
            try { CoreAudio.SetEndpointMute(capture: false, muted); }
            catch (Exception ex) { Log.Write("mixer mute", ex); }
            // The glyph is corrected only by this refresh, which runs even if the mute failed, and
            // which is dropped if a read is already in flight.
            Dispatcher.BeginInvoke(Refresh);
        });
    }

    /// <summary>
    /// Trace: unmuted at 0.5 is above 0, not below 0.34 and below 0.67, so it gets the third level
    /// glyph. Muted always wins and switches the colour resource to "Bad".
    /// </summary>
    private static void SetMuteGlyph(Button button, bool muted, double volume)
    {
        var glyph = (TextBlock)button.Content;
        glyph.Text = muted ? "\uE74F"
            : volume <= 0 ? "\uE992"
            : volume < 0.34 ? "\uE993"
            : volume < 0.67 ? "\uE994"
            : "\uE995";
        glyph.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Bad" : "Text");
    }

    private static void Open(string target)
    {
        try
        {
            // UseShellExecute lets URIs and bare program names resolve; the returned process
            // handle is disposed at once.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>One row per session, kept alive across refreshes so the slider under the
    /// pointer is not replaced while it is being dragged.</summary>
    private sealed class AppRow
    {
        private readonly Slider _slider;
        private readonly Button _mute;
        /// <summary>
        /// Fixed for the row's lifetime, matching its dictionary key, and captured by the volume
        /// setter.
        /// </summary>
        private readonly uint _pid;
        private bool _muted;
        private bool _updating;
        private float _volume;
        private readonly Latest _volumeSetter;

        public AppRow(AudioSession s)
        {
            _slider = SlimSlider.Create();
            _pid = s.Pid;
            IsSystem = s.IsSystemSounds;
            _volumeSetter = new Latest(v => CoreAudio.SetSessionVolume(_pid, IsSystem, v));
            // Name is fixed at creation, and the hidden-apps filter and sorting compare against
            // it.
            var (name, icon) = AppInfo.Describe(s.Pid, s.IsSystemSounds, s.SessionName);
            Name = name;

            // With no icon, a glyph is used, with a different one for system sounds.
            UIElement glyph = icon == null
                ? Ui.Glyph(IsSystem ? "\uE767" : "\uE774", 15, "SubText")
                : new Image { Source = icon, Width = 20, Height = 20, SnapsToDevicePixels = true };
            if (glyph is Image picture)
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
            ((FrameworkElement)glyph).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)glyph).VerticalAlignment = VerticalAlignment.Center;
            var icons = new Grid { Width = 26 };
            icons.Children.Add(glyph);
            var label = Ui.Text(name, "FontBody", "Text");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.ToolTip = name;
            _mute = Ui.IconButton("\uE995", ToggleMute, "Mute", 28, glyphSize: 13);

            _slider.ValueChanged += (_, e) =>
            {
                if (_updating) return;
                // _volume is kept so ToggleMute draws the glyph for the level the user just chose.
                _volume = (float)(e.NewValue / 100);
                // Latest() keeps only the newest press, which is what follows a drag.
                _volumeSetter.Set(_volume);
            };

            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 40 });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star), MinWidth = 50 });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(label, 1);
            _slider.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetColumn(_slider, 2);
            Grid.SetColumn(_mute, 3);
            row.Children.Add(icons);
            row.Children.Add(label);
            row.Children.Add(_slider);
            row.Children.Add(_mute);
            Root = row;
            Update(s);
        }

        public Grid Root { get; }
        public string Name { get; }
        public bool IsSystem { get; }
        public bool Active { get; private set; }

        /// <summary>
        /// Called by the constructor and on every Reconcile; as with the speaker slider, a value
        /// read during a drag is not written.
        /// </summary>
        public void Update(AudioSession s)
        {
            Active = s.Active;
            _muted = s.Muted;
            _volume = s.Volume;
            _updating = true;
            try
            {
                if (!_slider.IsMouseCaptureWithin)
                    _slider.Value = s.Volume * 100;
                _slider.Opacity = s.Muted ? 0.4 : 1;
                SetMuteGlyph(_mute, s.Muted, s.Volume);
                _mute.ToolTip = s.Muted ? "Unmute" : "Mute";
                // Sessions not currently playing are dimmed.
                Root.Opacity = s.Active ? 1 : 0.6;
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Optimistic: the row flips its own state at once while the mute call runs in the
        /// background; if that call fails, the next refresh restores the read state.
        /// </summary>
        private void ToggleMute()
        {
            var muted = !_muted;
            // Copied into locals so the background task does not read row fields.
            var pid = _pid;
            var system = IsSystem;
            _ = Task.Run(() =>
            {
                try { CoreAudio.SetSessionMute(pid, system, muted); }
                catch (Exception ex) { Log.Write("mixer app mute", ex); }
            });
            // Show it straight away rather than waiting for the next refresh.
            _muted = muted;
            SetMuteGlyph(_mute, _muted, _volume);
            _slider.Opacity = _muted ? 0.4 : 1;
        }
    }
}
