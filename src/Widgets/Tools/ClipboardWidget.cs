/*
 * Shows the shared clipboard service's history as a list of rows, and rebuilds that list whenever
 * the service changes, a setting changes or the search text changes. Start first reloads saved
 * pins into the service, then subscribes and turns on the started flag; Stop undoes both. Pinning
 * or deleting a pinned row rewrites the saved pin list through the widget context. Each row
 * registers its time label in _times so a minute ticker can update "ago" text without a rebuild.
 * The shelf classes at the end are plain settable holders for a list of items.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NestDock.Services;

namespace NestDock.Widgets.Tools;

/// <summary>Keeps recent copied text and images; click a row to copy it again.</summary>
[Widget("clipboard", "Clipboard history", "Launch & tools",
    Glyph = "\uE77F",
    Description = "Your last copied texts and images, ready to copy again.",
    Width = 320, Height = 360, MinWidth = 220, MinHeight = 160, Order = 2)]
public sealed class ClipboardWidget : Widget
{
    /// <summary>
    /// WPF tries these comma-separated family names in order, so code previews fall back to the
    /// next installed monospace font.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New");
    /// <summary>
    /// Matches any whitespace run, including newlines, so a plain-text preview becomes a single
    /// line.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    private readonly StackPanel _list = new();
    private readonly Grid _searchRow;
    private readonly TextBox _search;
    private readonly TextBlock _count;
    private readonly StackPanel _flash;
    private readonly TextBlock _flashText;
    private readonly TextBlock _empty;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Each tick hides the "Copied" flash and stops the timer, so it fires once per Flash call.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromMilliseconds(1400) };

    // Relative times — the one visual thing on this widget that needs live updates, so they're kept here.
    private readonly List<(TextBlock Text, ClipEntry Entry, bool Detail)> _times = [];

    /// <summary>
    /// Rebuild does nothing while this is false, so service events or setting changes before Start
    /// or after Stop build no rows.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Holds the row that received the left-button press, so a release copies only when press and
    /// release land on the same row; leaving the row clears it.
    /// </summary>
    private ClipEntry? _pressed;

    public ClipboardWidget()
    {
        _search = Ui.Input("", "", false);
        _count = Ui.Text("", "FontSmall", "SubText");

        _flash = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var check = Ui.Glyph("\uE73E", 11, "Good");
        check.Margin = new Thickness(0, 0, 4, 0);
        _flash.Children.Add(check);
        _flashText = Ui.Text("", "FontSmall", "Good", FontWeights.SemiBold);
        _flash.Children.Add(_flashText);

        _empty = Ui.Placeholder("");
        _flashTimer.Tick += (_, _) =>
        {
            _flashTimer.Stop();
            _flash.Visibility = Visibility.Collapsed;
        };

        // There are three rows: the header, a search row that stays collapsed until needed, and a
        // body that takes the remaining height.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        var title = Ui.Header("\uE77F", "Clipboard");
        title.Margin = new Thickness(0);
        _count.Margin = new Thickness(6, 0, 0, 0);
        _count.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(_count);
        head.Children.Add(title);
        head.Children.Add(_flash);
        Grid.SetRow(head, 0);

        var searchBox = new Grid();
        searchBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Ui.Glyph("\uE721", 12, "SubText");
        icon.Margin = new Thickness(2, 0, 4, 0);
        Grid.SetColumn(_search, 1);
        _search.VerticalAlignment = VerticalAlignment.Center;
        searchBox.Children.Add(icon);
        searchBox.Children.Add(_search);
        var hint = Ui.Text("Search", "FontBody", "SubText");
        hint.Margin = new Thickness(6, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        // The hint sits in the same cell as the TextBox as a watermark, and clicks pass through it
        // to the box.
        hint.IsHitTestVisible = false;
        Grid.SetColumn(hint, 1);
        searchBox.Children.Add(hint);
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var searchTile = Ui.Tile(searchBox, 10, new Thickness(8, 2, 8, 2));

        // Rebuild shows this row once more than 8 items are shown or a query is typed, so the row
        // never disappears while a search is in progress.
        _searchRow = new Grid { Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        _searchRow.Children.Add(searchTile);
        Grid.SetRow(_searchRow, 1);
        // Every keystroke rebuilds the whole list.
        _search.TextChanged += (_, _) => Rebuild();

        _scroll = Ui.Scroll(_list);

        var body = new Grid();
        body.Children.Add(_scroll);
        _empty.Margin = new Thickness(12);
        // The placeholder overlays the scroll viewer in the same cell, and Rebuild makes exactly
        // one of the two visible.
        body.Children.Add(_empty);
        Grid.SetRow(body, 2);

        root.Children.Add(head);
        root.Children.Add(_searchRow);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>
    /// The UI limits the count to 5–50, but Rebuild clamps it separately to 1–50.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new("limit", "Items to show", FieldKind.Number, "50") { Min = 5, Max = 50, Hint = "Pinned items are always shown" },
        new("images", "Show images", FieldKind.Toggle, "true"),
        new("lines", "Lines of text per item", FieldKind.Choice, "2") { Choices = ["1", "2", "3"] }
    ];

    public override void SettingsChanged() => Rebuild();

    public override IEnumerable<(string Label, Action Invoke)> MenuItems
    {
        get
        {
            yield return ("Clear history", () => ClipboardService.Shared.ClearUnpinned());
        }
    }

    public override void Start()
    {
        var clips = ClipboardService.Shared;

        // Saved pins go into the shared service before subscribing. An image that fails to decode
        // is logged and skipped, so the remaining pins still load.
        var data = Context.LoadData<ClipboardData>("data");
        if (data is not null)
        {
            foreach (var pin in data.Items)
            {
                if (string.IsNullOrEmpty(pin.ImageBase64)) { clips.AddPinnedText(pin.Text, pin.Time); continue; }
                try { clips.AddPinnedImage(Convert.FromBase64String(pin.ImageBase64), pin.Time); }
                catch (Exception ex) { Log.Write("clipboard pinned image", ex); }
            }
        }

        // Subscribe, raise the flag, then rebuild once to show whatever the service already holds.
        clips.Changed += Rebuild;
        Ticker.Minute += RefreshTimes;
        _started = true;
        Rebuild();
    }

    public override void Stop()
    {
        // Nothing is saved here, because pin changes are written at the moment they happen.
        _started = false;
        ClipboardService.Shared.Changed -= Rebuild;
        Ticker.Minute -= RefreshTimes;
        _flashTimer.Stop();
        // Pins survive a restart.
    }

    private void Save()
    {
        // Pinned text is always written. A pinned image is written only when its PNG exists and is
        // at most MaxPinnedImageBytes, 4,194,304 bytes, so larger pins stay pinned only until
        // restart. The whole list replaces "data" on each save.
        var pins = ClipboardService.Shared.Items
            .Where(e => e.Pinned && (e.Kind == ClipKind.Text || (e.FullPng is { Length: <= ClipboardService.MaxPinnedImageBytes })))
            .Select(e => e.Kind == ClipKind.Text
                ? new PinnedClip { Text = e.Text, Time = e.Time }
                : new PinnedClip { ImageBase64 = Convert.ToBase64String(e.FullPng!), Time = e.Time })
            .ToList();
        Context.SaveData(new ClipboardData { Items = pins }, "data");
    }

    private void Rebuild()
    {
        if (!_started) return;

        var images = Context.GetBool("images", true);
        var limit = (int)Math.Clamp(Context.GetNumber("limit", 50), 1, 50);

        var unpinned = 0;
        // Only unpinned entries that pass the image filter increase the counter, so pins never use
        // up the limit. For example, with limit 5 and 2 pins among 10 items, 7 rows show. This
        // works because ToList runs the lambda exactly once per item, in service order.
        var shown = ClipboardService.Shared.Items.Where(e =>
        {
            if (!images && e.Kind != ClipKind.Text) return false;
            return e.Pinned || ++unpinned <= limit;
        }).ToList();

        var query = _search.Text.Trim();
        // The count and the visibility of the search row use the list before searching.
        _searchRow.Visibility = shown.Count > 8 || query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _count.Text = shown.Count > 0 ? shown.Count.ToString(CultureInfo.CurrentCulture) : "";

        // Only text entries can match a query, so images are hidden while searching. OrderBy is
        // stable, so pins come first and both groups keep service order.
        var filtered = shown
            .Where(e => query.Length == 0 || (e.Kind == ClipKind.Text && e.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(e => e.Pinned ? 0 : 1)
            .ToList();

        // Old labels are dropped along with their rows, so RefreshTimes never touches rows that
        // are gone.
        _times.Clear();
        _list.Children.Clear();
        foreach (var entry in filtered)
        {
            _list.Children.Add(BuildRow(entry));
        }

        _empty.Text = shown.Count == 0
            ? "Copy some text or an image and it will show up here"
            : "Nothing matches your search";
        _empty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private UIElement BuildRow(ClipEntry entry)
    {
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var meta = Ui.Text("", "FontSmall", "SubText");
        meta.Margin = new Thickness(0, 3, 0, 0);

        if (entry.Kind == ClipKind.Text)
        {
            // The line count is read again for each row and clamped to 1–3.
            var preview = new ClampedText { Lines = (int)Math.Clamp(Context.GetNumber("lines", 2), 1, 3), Text = Preview(entry) };
            preview.SetResourceReference(TextElement.FontSizeProperty, entry.IsCode ? "FontSmall" : "FontBody");
            preview.SetResourceReference(TextElement.ForegroundProperty, "Text");
            // Code shows in the monospace font without wrapping, so indentation lines up.
            if (entry.IsCode) { preview.Family = Mono; preview.TextWrapping = TextWrapping.NoWrap; }
            content.Children.Add(preview);
        }
        else
        {
            var image = new Image
            {
                Source = entry.Thumb,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxHeight = 64,
                MaxWidth = 200
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // The rounded clip needs the laid-out size, so it is rebuilt whenever the image
            // resizes.
            image.SizeChanged += (_, _) => image.Clip = new RectangleGeometry(new Rect(0, 0, image.ActualWidth, image.ActualHeight), 6, 6);
            content.Children.Add(image);
        }

        content.Children.Add(meta);
        _times.Add((meta, entry, entry.Kind == ClipKind.Image));
        meta.Text = MetaText(entry);

        var pin = Ui.IconButton("\uE718", () => TogglePin(entry), entry.Pinned ? "Unpin" : "Pin to the top", 22, 11,
            entry.Pinned ? "Accent" : "SubText");
        var delete = Ui.IconButton("\uE711", () => Delete(entry), "Remove", 22, 10, "SubText");

        // Evaluated once when the row is built and reused by the hover handler.
        var canPin = ClipboardService.CanPin(entry);
        // Hidden rather than Collapsed keeps the space reserved, so the row doesn't shift on
        // hover. Pinned rows always show the pin, and other rows show it on hover only when
        // pinning is possible.
        pin.Visibility = entry.Pinned ? Visibility.Visible : Visibility.Hidden;
        delete.Visibility = Visibility.Hidden;

        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        actions.Children.Add(pin);
        actions.Children.Add(delete);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(content);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        var tile = Ui.Tile(grid, 10, new Thickness(10, 7, 6, 7), hover: true);
        tile.Margin = new Thickness(0, 0, 0, 5);
        tile.Cursor = Cursors.Hand;
        tile.MouseEnter += (_, _) => { pin.Visibility = canPin ? Visibility.Visible : Visibility.Hidden; delete.Visibility = Visibility.Visible; };
        tile.MouseLeave += (_, _) => { pin.Visibility = entry.Pinned ? Visibility.Visible : Visibility.Hidden; delete.Visibility = Visibility.Hidden; _pressed = null; };
        tile.MouseLeftButtonDown += (_, _) => _pressed = entry;
        tile.MouseLeftButtonUp += (_, e) =>
        {
            // If a child such as an action button has already marked the release handled, the row
            // doesn't also copy.
            if (e.Handled || !ReferenceEquals(_pressed, entry)) return;
            _pressed = null;
            CopyBack(entry);
        };
        return tile;
    }

    private void CopyBack(ClipEntry entry)
    {
        var ok = ClipboardService.Shared.Copy(entry);
        // A false result from Copy shows "Clipboard is busy" instead of "Copied".
        Flash(ok ? "Copied" : "Clipboard is busy");
    }

    private void TogglePin(ClipEntry entry)
    {
        ClipboardService.Shared.TogglePin(entry);
        Save();
    }

    private void Delete(ClipEntry entry)
    {
        // Pinned is read before Remove, because only removing a pinned item changes the saved
        // data.
        var wasPinned = entry.Pinned;
        ClipboardService.Shared.Remove(entry);
        if (wasPinned) Save();
    }

    private void Flash(string text)
    {
        _flashText.Text = text;
        _flash.Visibility = Visibility.Visible;
        Ui.FadeIn(_flash, 140);
        // Restarting the timer gives repeated copies a full 1400 ms from the most recent one.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    private static string Preview(ClipEntry entry)
    {
        // Code preview: drop CR, skip blank lines, keep the first two, trim line ends, expand tabs
        // to four spaces and strip the common indent. For example, "    if (x)\n        y();" has
        // indent 4 and becomes "if (x)\n    y();". The empty check avoids Min throwing on an empty
        // list.
        if (entry.IsCode)
        {
            var lines = entry.Text.Replace("\r", "").Split('\n')
                .Where(l => l.Trim().Length > 0)
                .Take(2)
                .Select(l => l.TrimEnd().Replace("\t", "    "))
                .ToList();

            // Work out how far the code is indented overall and snip that off, or it reads as a ragged left edge.
            var indent = lines.Count == 0 ? 0 : lines.Min(l => l.Length - l.TrimStart().Length);
            return string.Join("\n", lines.Select(l => l[Math.Min(indent, l.Length)..]));
        }

        // Collapses whitespace and cuts the text at 240 characters. ClampedText then limits how
        // many lines show.
        var text = Spaces.Replace(entry.Text, " ").Trim();
        return text.Length <= 240 ? text : text[..240];
    }

    private static string MetaText(ClipEntry entry)
    {
        var ago = Ago(entry.Time);
        return entry.Kind == ClipKind.Image ? $"Image · {entry.Width} × {entry.Height} · {ago}" : ago;
    }

    /// <summary>
    /// Under 45 s gives "just now". Under 60 min gives rounded minutes with a floor of 1: 50 s
    /// becomes "1 min ago" and 59.6 min becomes "60 min ago". Under 24 h gives truncated hours, so
    /// 5.9 h is "5 h ago". Under 48 h gives "yesterday", and anything older gives the day and short
    /// month.
    /// </summary>
    private static string Ago(DateTime time)
    {
        var span = DateTime.Now - time;
        if (span.TotalSeconds < 45) return "just now";
        if (span.TotalMinutes < 60) return $"{Math.Max(1, (int)Math.Round(span.TotalMinutes))} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        if (span.TotalHours < 48) return "yesterday";
        return time.ToString("d MMM", CultureInfo.CurrentCulture);
    }

    private void RefreshTimes()
    {
        // Only times on screen; "just now" goes stale after a minute otherwise.
        foreach (var (text, entry, _) in _times) text.Text = MetaText(entry);
    }
}

// --- Shelf ------------------------------------------------------------------

public sealed class ShelfItem
{
    /// <summary>
    /// Target, Name and Kind default to empty or "file", so a fresh item never has null text there;
    /// Icon may be null.
    /// </summary>
    public string Target { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "file";
    public string? Icon { get; set; }
}

public sealed class ShelfData
{
    /// <summary>
    /// Starts as an empty list, so a new instance has an Items list to add to.
    /// </summary>
    public List<ShelfItem> Items { get; set; } = [];
}
