/*
 * Mirrors the mute state of the default capture device on a round button and flips it on click.
 * Poll reads the endpoint on a worker thread once a second, with _busy allowing only one read at a
 * time, and hands the result to Show on the UI thread. Show is the only place that sets _muted and
 * _last. Toggle reads _muted, so a click before the first successful read, or while no microphone
 * is found, does nothing. After each write, Toggle polls again. _running keeps a read that
 * finishes after Stop from repainting.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NestDock.Sdk;
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

/// <summary>
/// One click microphone mute.
/// </summary>
/// <remarks>
/// It acts on the default recording device. A headset with several microphones can list a
/// different one that nothing is using; the caption under the button names the device.
/// </remarks>
[Widget("mic-mute", "Mic mute", "System",
    Description = "Mute or unmute your microphone with one click.",
    Glyph = Glyph.MicOn, Width = 160, Height = 160, MinWidth = 110, MinHeight = 110,
    Order = 6)]
public sealed class MicMuteWidget : Widget
{
    private readonly RoundButton _button = new(Glyph.MicOn, 100);
    private readonly TextBlock _name = Ui.Text("", "FontSmall", "SubText");
    /// <summary>
    /// Null means the state is unknown or no device is present.
    /// </summary>
    private bool? _muted;
    /// <summary>
    /// The last reading is kept so a settings change can redraw the caption without a new device
    /// read.
    /// </summary>
    private EndpointState? _last;
    private bool _running;
    /// <summary>
    /// Holds 0 or 1 and is switched only through Interlocked, because it is cleared on a worker
    /// thread.
    /// </summary>
    private int _busy;

    public MicMuteWidget()
    {
        _name.HorizontalAlignment = HorizontalAlignment.Center;
        _name.TextAlignment = TextAlignment.Center;
        _name.Margin = new Thickness(0, 6, 0, 0);

        _button.Click += (_, _) => Toggle();

        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var viewbox = new Viewbox { Child = _button, Stretch = Stretch.Uniform };
        root.Children.Add(viewbox);
        Grid.SetRow(_name, 1);
        root.Children.Add(_name);

        Content = root;
        // The button starts in the disabled "No microphone found" look until the first poll
        // answers.
        Show(null);
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("caption", "Text under the button", FieldKind.Choice, "Device name") { Choices = ["Device name", "Muted or live", "None"] },
    ];

    public override void SettingsChanged() => Show(_last);

    public override IEnumerable<(string Label, Action Invoke)> MenuItems =>
    [
        ("Sound settings", () => Open("ms-settings:sound")),
    ];

    public override void Start()
    {
        _running = true;
        Ticker.Second += Poll;
        Poll();
    }

    public override void Stop()
    {
        _running = false;
        Ticker.Second -= Poll;
    }

    private void Poll()
    {
        // When the previous read has not returned, this tick is dropped rather than queued, so a
        // slow device never builds up a backlog of reads.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        // The read opens a COM audio session. Nobody clicked anything, so a device that
        // does not answer this instant is not worth a freeze.
        _ = Task.Run(() =>
        {
            try
            {
                var mic = CoreAudio.GetEndpoint(capture: true);
                // Show touches WPF elements, so it is marshalled back to the dispatcher. _running
                // is checked there, on the UI thread.
                Dispatcher.BeginInvoke(() => { if (_running) Show(mic); });
            }
            catch (Exception e) { Log.Write("mic poll", e); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    private void Toggle()
    {
        // The state is captured on the UI thread before the worker starts, and the worker writes
        // its opposite.
        if (_muted is not { } muted) return;
        _ = Task.Run(() =>
        {
            // A failed write is only logged, and the poll below still runs. If a read is already
            // in flight, that poll is dropped by _busy, and the next second's tick picks up the
            // change.
            try { CoreAudio.SetEndpointMute(capture: true, !muted); }
            catch (Exception e) { Log.Write("mic mute", e); }
            // Read the state back so the button shows what Windows did.
            Dispatcher.BeginInvoke(Poll);
        });
    }

    private void Show(EndpointState? mic)
    {
        _last = mic;

        if (mic is null)
        {
            _muted = null;
            _button.IsEnabled = false;
            _button.Opacity = 0.45;
            _button.Glyph = Glyph.MicOff;
            _button.Look("Tile", 1, "SubText");
            _name.Text = "No microphone found";
            _name.Visibility = Visibility.Visible;
            _button.ToolTip = null;
            return;
        }

        _muted = mic.Muted;
        _button.IsEnabled = true;
        _button.Opacity = 1;
        _button.Glyph = mic.Muted ? Glyph.MicOff : Glyph.MicOn;

        // Muted uses the "Bad" look. Live uses the accent look.
        if (mic.Muted) _button.Look("Bad", 0.25, "Bad", "Bad");
        else _button.Look("AccentSoft", 1, "Accent");

        var caption = Context.Get("caption", "Device name");
        // Every choice other than "Muted or live" fills in the shortened device name. For "None",
        // that text is then hidden by the next line.
        _name.Text = caption == "Muted or live" ? mic.Muted ? "Muted" : "Live"
                   : Short(mic.Name);
        _name.Visibility = caption == "None" ? Visibility.Collapsed : Visibility.Visible;
        _button.ToolTip = mic.Muted ? "Muted: click to unmute" : "Live: click to mute";
    }

    // "Microphone (USB Audio Device)" becomes "USB Audio Device".
    private static string Short(string name)
    {
        var from = name.IndexOf('(');
        var to = name.LastIndexOf(')');
        // The name is returned unchanged unless it starts with "Microphone" and has a non-empty
        // bracketed part. For example, "Microphone ()" stays as it is.
        return from < 0 || to <= from + 1 || !name.StartsWith("Microphone", StringComparison.OrdinalIgnoreCase)
            ? name
            : name[(from + 1)..to];
    }

    private static void Open(string uri)
    {
        // Hands the URI to the shell. If it cannot be opened, the menu item does nothing.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
