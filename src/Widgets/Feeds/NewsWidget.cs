/*
 * Builds a panel tile that subscribes to a shared feed service and shows its headlines either as a
 * scrolling list of clickable tiles or as one story at a time, advanced by a dispatcher timer.
 * Start and Stop bracket its lifetime: Start hooks the minute ticker and calls Attach, which reads
 * the settings, binds a service and renders at once, and Stop undoes both. Every service update
 * reruns Update, which chooses a message, the list or the rotating view. The timer moves a shared
 * index that the rotating view, the click handler and the minute refresh all read.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using NestDock.Services;

namespace NestDock.Widgets.Feeds;

/// <summary>News headlines from RSS/Atom feeds — a list, or one story at a time.</summary>
[Widget("news", "News", "Media & reminders", Glyph = "\uE7BC",
    Description = "Latest headlines from your news feeds.",
    Width = 360, Height = 240, MinWidth = 200, MinHeight = 100, Order = 20)]
public sealed class NewsWidget : Widget
{
    /// <summary>
    /// The default addresses are joined by a newline because Attach splits the setting on line
    /// breaks.
    /// </summary>
    private const string DefaultFeeds = "https://feeds.bbci.co.uk/news/world/rss.xml\nhttps://feeds.npr.org/1001/rss.xml";

    private readonly Grid _root = new();
    private readonly StackPanel _header;
    private readonly TextBlock _headerText = Ui.Text("News", "FontSmall", "SubText", FontWeights.SemiBold);
    private readonly TextBlock _status = Ui.Text("", "FontSmall", "Faint");
    private readonly StackPanel _list = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _message = Ui.Placeholder("");
    private readonly Grid _rotateHost = new();
    private readonly StackPanel _rotateContent = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _rSource = Ui.Text("", "FontSmall", "Accent", FontWeights.SemiBold);
    private readonly TextBlock _rTime = Ui.Text("", "FontSmall", "Faint");
    private readonly TextBlock _rTitle = Ui.Text("", "FontTitle", "Text", FontWeights.SemiBold);
    private readonly TextBlock _rCount = Ui.Text("", "FontSmall", "Faint");
    private readonly System.Windows.Threading.DispatcherTimer _timer = new();
    /// <summary>
    /// Pairs each list row's age label with its item, so RefreshTimes can rewrite ages without
    /// rebuilding the list; it is cleared and refilled on every BuildList.
    /// </summary>
    private readonly List<(TextBlock Time, FeedItem Item)> _times = [];

    private FeedService? _service;
    private IReadOnlyList<FeedItem> _items = [];
    /// <summary>
    /// Position of the story shown in rotate mode; it is reset to 0 on each Attach and clamped
    /// after updates, because a new item list may be shorter.
    /// </summary>
    private int _index;
    /// <summary>
    /// True while the pointer is over the rotating tile; Next does not advance then, so a story is
    /// not swapped out while the user is on it.
    /// </summary>
    private bool _hover;
    /// <summary>
    /// Lets SettingsChanged ignore changes before Start or after Stop, so no service is bound while
    /// the widget is not running.
    /// </summary>
    private bool _started;

    public NewsWidget()
    {
        // Row 0 holds the header; row 1 is shared by the list, the message and the rotating tile,
        // and their visibility decides which one shows.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        _header.Children.Add(Ui.Glyph("\uE7BC", 12, "Accent"));
        _headerText.Margin = new Thickness(6, 0, 0, 0);
        _headerText.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(_headerText);
        _status.Margin = new Thickness(8, 0, 0, 0);
        _status.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(_status);
        _root.Children.Add(_header);

        _scroll = Ui.Scroll(_list);
        Grid.SetRow(_scroll, 1);
        _root.Children.Add(_scroll);

        Grid.SetRow(_message, 1);
        _root.Children.Add(_message);

        var info = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        info.Children.Add(_rSource);
        _rTime.Margin = new Thickness(6, 0, 0, 0);
        info.Children.Add(_rTime);
        _rTitle.TextWrapping = TextWrapping.Wrap;
        _rTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        _rCount.Margin = new Thickness(0, 6, 0, 0);
        _rotateContent.Children.Add(info);
        _rotateContent.Children.Add(_rTitle);
        _rotateContent.Children.Add(_rCount);
        var tile = Ui.Tile(_rotateContent, 12, new Thickness(12, 8, 12, 8), hover: true);
        tile.Cursor = Cursors.Hand;
        tile.MouseLeftButtonUp += (_, _) => OpenCurrent();
        tile.MouseEnter += (_, _) => _hover = true;
        tile.MouseLeave += (_, _) => _hover = false;
        _rotateHost.Children.Add(tile);
        Grid.SetRow(_rotateHost, 1);
        // Stays hidden until Update finds items in rotate mode.
        _rotateHost.Visibility = Visibility.Collapsed;
        _root.Children.Add(_rotateHost);

        _timer.Tick += (_, _) => Next();
        Content = _root;
        SizeChanged += (_, _) => AdaptHeader();
    }

    public override IReadOnlyList<SettingField> Fields =>
    [
        new("feeds", "News feeds", FieldKind.MultiLine, DefaultFeeds) { Hint = "One RSS or Atom address per line" },
        new("display", "Display", FieldKind.Choice, "List") { Choices = ["List", "Rotate"] },
        new("seconds", "Rotate every (seconds)", FieldKind.Number, "8") { Min = 3, Max = 120 },
    ];

    /// <summary>
    /// Any display value other than exactly "Rotate" means list mode.
    /// </summary>
    private bool Rotating => Context.Get("display", "List") == "Rotate";

    public override IEnumerable<(string Label, Action Invoke)> MenuItems =>
    [
        ("Refresh news", () => _service?.Refresh()),
    ];

    public override void Start()
    {
        _started = true;
        Ticker.Minute += RefreshTimes;
        Attach();
    }

    public override void Stop()
    {
        _started = false;
        Ticker.Minute -= RefreshTimes;
        Detach();
    }

    /// <summary>Attach reads settings, so a change is just a rebind.</summary>
    public override void SettingsChanged()
    {
        if (!_started) return;
        // Detach runs first, so the old service's Updated handler is removed before a new one is
        // added; otherwise both services would drive Update.
        Detach();
        Attach();
    }

    private void Attach()
    {
        // Each non-empty trimmed line is one address; for example, "a\r\n\r\n b " gives "a" and
        // "b".
        var urls = Context.Get("feeds", DefaultFeeds)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _service = FeedService.For(urls);
        _service.Updated += Update;
        _index = 0;
        // Renders at once from whatever the service already holds, rather than waiting for its
        // next Updated event.
        Update();
    }

    private void Detach()
    {
        _timer.Stop();
        if (_service is not null) _service.Updated -= Update;
        _service = null;
    }

    private void Update()
    {
        try
        {
            var service = _service;
            // Returns quietly once detached.
            if (service is null) return;
            var rotating = Rotating;
            _scroll.Visibility = rotating ? Visibility.Collapsed : Visibility.Visible;
            _rotateHost.Visibility = rotating ? Visibility.Visible : Visibility.Collapsed;
            // A stale cache is noted, not displayed as if it were current.
            _status.Text = service.LastError is not null && service.Latest is not null ? "offline" : "";
            AdaptHeader();

            // The checks run in order: no feeds, nothing loaded yet (still loading or
            // unreachable), then an empty result. Each one shows a message, which also stops the
            // timer.
            if (!service.HasFeeds)
            {
                ShowMessage("Add news feed addresses in this widget's settings.");
                return;
            }
            var data = service.Latest;
            if (data is null)
            {
                ShowMessage(service.LastError is null ? "Loading headlines…" : "Can't reach the news feeds.\nTrying again soon.");
                return;
            }
            if (data.Items.Count == 0)
            {
                ShowMessage("No headlines found in these feeds.");
                return;
            }

            _message.Visibility = Visibility.Collapsed;
            _items = data.Items;
            if (rotating)
            {
                _scroll.Visibility = Visibility.Collapsed;
                _rotateHost.Visibility = Visibility.Visible;
                // Keeps the index in range when the new list is shorter; for example, index 12
                // with 5 items becomes 4.
                _index = Math.Min(_index, _items.Count - 1);
                ShowCurrent(animate: false);
                // The setting is clamped to 3–120 seconds, matching the field's limits, so a
                // stored value of 1 still gives a 3-second interval.
                _timer.Interval = TimeSpan.FromSeconds(Math.Clamp(Context.GetNumber("seconds", 8), 3, 120));
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                BuildList();
            }
        }
        catch (Exception e) { Log.Write("news", e); }
    }

    private void ShowMessage(string text)
    {
        _timer.Stop();
        _message.Text = text;
        _message.Visibility = Visibility.Visible;
        _scroll.Visibility = Visibility.Collapsed;
        _rotateHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The "News" label is a luxury; when the stories need the room, it goes. A height
    /// of zero means the widget has not been laid out yet, so the label stays.
    /// </summary>
    private void AdaptHeader() => _header.Visibility = ActualHeight >= (Rotating ? 130 : 120) || ActualHeight == 0
        ? Visibility.Visible : Visibility.Collapsed;

    private void BuildList()
    {
        _list.Children.Clear();
        _times.Clear();
        // At most 40 rows are built, however many items the feeds return.
        foreach (var item in _items.Take(40))
        {
            var title = Ui.Text(item.Title, "FontBody", "Text");
            title.TextWrapping = TextWrapping.Wrap;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var source = Ui.Text(item.Source, "FontSmall", "Accent", FontWeights.SemiBold);
            source.MaxWidth = 170;
            var time = Ui.Text(Ago(item), "FontSmall", "Faint");
            time.Margin = new Thickness(6, 0, 0, 0);
            time.TextTrimming = TextTrimming.None;
            meta.Children.Add(source);
            meta.Children.Add(time);
            var tile = new StackPanel();
            tile.Children.Add(title);
            tile.Children.Add(meta);
            var border = Ui.Tile(tile, 10, new Thickness(10, 6, 10, 7), hover: true);
            border.Margin = new Thickness(0, 0, 0, 4);
            border.Cursor = Cursors.Hand;
            border.ToolTip = item.Title;
            // The link is copied into a local so each row's click handler opens its own item.
            var link = item.Link;
            border.MouseLeftButtonUp += (_, _) => Open(link);
            _times.Add((time, item));
            _list.Children.Add(border);
        }
        Ui.FadeIn(_list);
    }

    private static string Ago(FeedItem item) => FeedService.Ago(item.Published);

    /// <summary>Keeps the relative ages of the shown headlines current, once a minute.</summary>
    private void RefreshTimes()
    {
        foreach (var (label, item) in _times) label.Text = Ago(item);
        // In rotate mode, also refreshes the age of the one story shown, clamping the index the
        // same way Fill does.
        if (Rotating && _items.Count > 0) _rTime.Text = Ago(_items[Math.Min(_index, _items.Count - 1)]);
    }

    private void Next()
    {
        // Does not advance while hovered or with fewer than two items; otherwise it wraps, so
        // index 4 of 5 goes to 0.
        if (_hover || _items.Count < 2) return;
        _index = (_index + 1) % _items.Count;
        ShowCurrent(animate: true);
    }

    private void ShowCurrent(bool animate)
    {
        if (_items.Count == 0) return;
        if (!animate)
        {
            // Removes any running opacity animation before the new text is filled in directly.
            _rotateContent.BeginAnimation(OpacityProperty, null);
            Fill();
            return;
        }
        // Fades out over 220 ms and swaps the text only once the fade has finished, then fades
        // back in over 380 ms, so the change is never seen half-done.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) => { Fill(); Ui.FadeIn(_rotateContent, 380); };
        _rotateContent.BeginAnimation(OpacityProperty, fade);
    }

    private void Fill()
    {
        var item = _items[Math.Min(_index, _items.Count - 1)];
        _rSource.Text = item.Source;
        _rTime.Text = Ago(item);
        _rTitle.Text = item.Title;
        // Shows a 1-based position; for example, index 2 of 10 items reads "3 / 10".
        _rCount.Text = (_index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture) + " / " + _items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    private void OpenCurrent()
    {
        if (_items.Count > 0) Open(_items[Math.Min(_index, _items.Count - 1)].Link);
    }

    private static void Open(string link)
    {
        try
        {
            // Only absolute http or https addresses are opened through the shell; anything else is
            // ignored, and a failed launch is logged.
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e) { Log.Write("open link", e); }
    }
}
