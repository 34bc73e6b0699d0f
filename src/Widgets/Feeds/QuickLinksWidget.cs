/*
 * Shows a saved list of links as a wrapping grid of equal-width tiles with an add tile at the end,
 * and swaps that grid for an inline form while a link is being added. Start loads the saved data.
 * ApplyMetrics turns the size and label settings into icon and tile dimensions, and Build
 * recreates every tile from the list. Resize then stretches the tiles to the available width
 * whenever the control resizes. Adding, removing and settings changes all save where needed and
 * end in a full Build, so tiles hold no state of their own. Each tile starts with a letter disc
 * and swaps in the site's favicon when it arrives asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NestDock.Services;

namespace NestDock.Widgets.Feeds;

/// <summary>
/// An apps-page-style grid of tiles, each holding the favicon of a site you keep coming back to. Click one to open
/// it, hover to reveal its remove button. Links have no live data, so the only action in the menu is adding one.
/// </summary>
[Widget("quick-links", "Quick links", "Launch & tools", Glyph = "\uE71B", Description = "Your favourite websites, one click away.",
    Width = 320, Height = 200, MinWidth = 150, MinHeight = 110, Order = 20)]
public sealed class QuickLinksWidget : Widget
{
    /// <summary>
    /// Resize subtracts this from the tile width, so width plus margin still divides each row
    /// evenly.
    /// </summary>
    private const double Gap = 8; // margin on each tile's right and bottom edge

    /// <summary>
    /// Holds the tile scroller and the add form in the same cell; only one of the two is visible at
    /// a time.
    /// </summary>
    private readonly Grid _root = new();
    private readonly WrapPanel _tiles = new();
    private readonly ScrollViewer _scroll;
    private readonly Grid _addPanel = new() { Visibility = Visibility.Collapsed };
    private readonly System.Windows.Controls.TextBox _title = Ui.Input("", "Name (optional)");
    private readonly System.Windows.Controls.TextBox _url = Ui.Input("", "Web address, e.g. github.com");
    private readonly TextBlock _error = Ui.Text("", "FontSmall", "Bad");

    /// <summary>
    /// Replaced wholesale on Start; every add and remove changes its Links list and saves it back
    /// through Context.
    /// </summary>
    private QuickLinksData _data = new();

    // size/labels
    private double _tileWidth = 90, _iconSize = 34, _tileHeight = 74, _tileMin = 80;
    /// <summary>
    /// Read together with the size in ApplyMetrics because hiding names also shrinks the tile
    /// heights; _tileWidth is set only by Resize.
    /// </summary>
    private bool _labels = true;

    public QuickLinksWidget()
    {
        _scroll = Ui.Scroll(_tiles);
        _root.Children.Add(_scroll);
        BuildAddPanel();
        _root.Children.Add(_addPanel);
        Content = _root;
        // Resize only recomputes widths on existing cells, so it is cheap enough to run on every
        // size change.
        SizeChanged += (_, _) => Resize();
    }

    /// <summary>
    /// Keys read back by ApplyMetrics; a missing or unrecognised size falls through to the Medium
    /// metrics there.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new SettingField("size", "Icon size", FieldKind.Choice, "Medium") { Choices = ["Small", "Medium", "Large"] },
        new SettingField("labels", "Show names", FieldKind.Toggle, "true"),
    ];

    public override IEnumerable<(string Label, Action Invoke)> MenuItems =>
    [
        ("Add link…", ShowAdd),
    ];

    public override void Start()
    {
        // A null result, as when nothing has been saved yet, starts an empty list.
        _data = Context.LoadData<QuickLinksData>() ?? new QuickLinksData();
        ApplyMetrics();
        Build();
    }

    public override void SettingsChanged()
    {
        // Tiles bake their sizes and labels in when created, so a settings change must rebuild
        // them rather than just remeasure.
        ApplyMetrics();
        Build();
    }

    private void ApplyMetrics()
    {
        // Example: Medium with names shown gives a 34 icon in a 74-high tile with an 80 minimum
        // width; hiding names drops the height to 52 and leaves the width rule alone.
        _labels = Context.GetBool("labels", true);
        (_iconSize, _tileHeight, _tileMin) = Context.Get("size", "Medium") switch
        {
            "Small" => (26.0, _labels ? 62.0 : 44.0, 64.0),
            "Large" => (52.0, _labels ? 104.0 : 76.0, 104.0),
            _ => (34.0, _labels ? 74.0 : 52.0, 80.0),
        };
    }

    private void Build()
    {
        _tiles.Children.Clear();
        // Iterates a ToList copy of the links; the add tile is always appended last, after every
        // link.
        foreach (var link in _data.Links.ToList()) _tiles.Children.Add(MakeTile(link));
        _tiles.Children.Add(MakeAddTile());
        // Applies the current width to the new cells; before first layout ActualWidth is 0, Resize
        // returns early and the later SizeChanged does the work.
        Resize();
    }

    /// <summary>Fill every row rather than wrap into an odd last row: divide the width into an even number of columns.</summary>
    private void Resize()
    {
        var available = ActualWidth - 6;
        // Zero or negative width means the control has not been laid out yet, so nothing is
        // changed.
        if (available <= 0) return;
        // Counts how many minimum-width tiles plus their gap fit, at least one, then splits the
        // width evenly among them. Example: width 320 leaves 314, Medium fits 314/88 = 3 columns,
        // and floor(314/3) − 8 = 96, so three cells of 96 + 8 take 312 of the 314.
        var columns = Math.Max(1, (int)(available / (_tileMin + Gap)));
        _tileWidth = Math.Floor(available / columns) - Gap;
        // Every child of the wrap panel is a cell grid, the add tile's included, so all of them
        // get the same width.
        foreach (var child in _tiles.Children) ((FrameworkElement)child).Width = _tileWidth;
    }

    private FrameworkElement MakeTile(QuickLink link)
    {
        var host = HostOf(link.Url);
        // An empty title falls back to the host, which then drives the tooltip, the name label and
        // the letter.
        var title = link.Title.Length > 0 ? link.Title : host;

        var icon = new Grid { Width = _iconSize, Height = _iconSize, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        icon.Children.Add(Letter(title, _iconSize));
        // Not awaited: the letter stays visible until LoadIcon replaces it, or for good if no
        // favicon comes back.
        LoadIcon(icon, host, _iconSize);

        var column = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        column.Children.Add(icon);
        if (_labels)
        {
            var name = Ui.Text(title, "FontSmall", "Text");
            name.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            name.TextAlignment = TextAlignment.Center;
            name.Margin = new Thickness(0, 6, 0, 0);
            column.Children.Add(name);
        }

        var tile = Ui.Tile(column, 12, new Thickness(6, 8, 6, 8), true);
        tile.Height = _tileHeight;
        tile.Cursor = Cursors.Hand;
        tile.ToolTip = title + "\n" + host;
        // The click opens the stored URL, not the displayed host.
        tile.MouseLeftButtonUp += (_, _) => Open(link.Url);

        var remove = Ui.IconButton("\uE711", () => Remove(link), "Remove", 20, 9, "SubText");
        remove.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        remove.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        remove.Margin = new Thickness(0, 3, 3, 0);
        remove.Visibility = Visibility.Collapsed;

        // The right and bottom margin of Gap matches what Resize subtracts, keeping cells in whole
        // columns.
        var cell = new Grid { Margin = new Thickness(0, 0, Gap, Gap), Width = _tileWidth };
        cell.Children.Add(tile);
        cell.Children.Add(remove);
        // Enter and leave are on the cell, which contains both the tile and the button, so the
        // button stays visible while the pointer moves onto it.
        cell.MouseEnter += (_, _) => remove.Visibility = Visibility.Visible;
        cell.MouseLeave += (_, _) => remove.Visibility = Visibility.Collapsed;
        return cell;
    }

    /// <summary>A tile that opens the add panel. Faint rather than accented, so it is not mistaken for a link.</summary>
    private FrameworkElement MakeAddTile()
    {
        var icon = new Grid { Width = _iconSize, Height = _iconSize, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var ring = new Border
        {
            CornerRadius = new CornerRadius(_iconSize / 2), BorderThickness = new Thickness(1.5),
            Opacity = 0.7,
        };
        ring.SetResourceReference(Border.BorderBrushProperty, "Faint");
        icon.Children.Add(ring);
        // The glyph scales from 14 at the Medium icon size of 34, about 21.4 at Large.
        icon.Children.Add(Ui.Glyph("\uE710", 14 * _iconSize / 34, "SubText"));

        var column = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        column.Children.Add(icon);
        if (_labels)
        {
            // The longer wording shows only while the list is empty.
            var label = Ui.Text(_data.Links.Count == 0 ? "Add a link" : "Add", "FontSmall", "SubText");
            label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            label.Margin = new Thickness(0, 6, 0, 0);
            column.Children.Add(label);
        }

        var tile = Ui.Tile(column, 12, new Thickness(6, 8, 6, 8), true);
        tile.Height = _tileHeight;
        tile.Cursor = Cursors.Hand;
        tile.ToolTip = "Add a link";
        tile.MouseLeftButtonUp += (_, _) => ShowAdd();

        var cell = new Grid { Margin = new Thickness(0, 0, Gap, Gap), Width = _tileWidth };
        cell.Children.Add(tile);
        return cell;
    }

    private static FrameworkElement Letter(string name, double size)
    {
        var disc = new Border { CornerRadius = new CornerRadius(size / 2), Width = size, Height = size };
        disc.SetResourceReference(Border.BackgroundProperty, "Accent");
        // Uppercases the first non-space character of the name; an empty name shows a question
        // mark.
        var letter = Ui.Text(name.Length > 0 ? char.ToUpperInvariant(name.TrimStart()[..1][0]).ToString() : "?",
            "FontTitle", "OnAccent", FontWeights.SemiBold, true);
        letter.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        letter.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        disc.Child = letter;
        return disc;
    }

    /// <summary>Replaces the letter disc with the site's favicon once it has been fetched.</summary>
    private static async void LoadIcon(Grid icon, string host, double size)
    {
        // With async void no caller can observe errors, so any failure, including from the favicon
        // fetch, is caught and logged here.
        try
        {
            if (await Favicons.GetAsync(host) is not { } bitmap) return; // keep the letter
            // Image size and corner radius scale from the Medium baseline of 34: there the image
            // is 22 and the radius 9, at Large about 33.6 and 13.8.
            var image = new Image { Source = bitmap, Width = size * 22 / 34, Height = size * 22 / 34, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var disc = new Border { CornerRadius = new CornerRadius(size * 9 / 34), Background = Brushes.White, Opacity = 0.94, Child = image };
            // Clearing removes the letter disc, so only the favicon disc remains in the icon grid.
            icon.Children.Clear();
            icon.Children.Add(disc);
            Ui.FadeIn(disc, 200);
        }
        catch (Exception ex)
        {
            Log.Write("favicon " + host, ex);
        }
    }

    private void Remove(QuickLink link)
    {
        // Changes the saved list, persists it, then rebuilds the whole grid, so the add tile's
        // label also updates when the last link goes.
        _data.Links.Remove(link);
        Context.SaveData(_data);
        Build();
    }

    private static void Open(string url)
    {
        // UseShellExecute hands the URL to the system's default handler; a failure to launch is
        // logged and otherwise ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open link", ex); }
    }

    // MARK: adding

    private void BuildAddPanel()
    {
        var form = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        form.Children.Add(Ui.Header("\uE710", "New link"));
        form.Children.Add(Ui.Tile(_title, 10, new Thickness(8, 3, 8, 3)));
        var urlTile = Ui.Tile(_url, 10, new Thickness(8, 3, 8, 3));
        urlTile.Margin = new Thickness(0, 6, 0, 0);
        form.Children.Add(urlTile);
        _error.Margin = new Thickness(2, 4, 0, 0);
        _error.Visibility = Visibility.Collapsed;
        form.Children.Add(_error);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Ui.PillButton("Add", Commit, "\uE710", true));
        var cancel = Ui.PillButton("Cancel", HideAdd);
        cancel.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(cancel);
        form.Children.Add(buttons);
        _addPanel.Children.Add(Ui.Scroll(form));

        // Return in the address box commits, Return in the name box moves on to the address, and
        // Escape in either cancels.
        _url.KeyDown += (_, e) => { if (e.Key == Key.Return) Commit(); };
        foreach (var field in new[] { _title, _url }) field.KeyDown += (_, e) => { if (e.Key == Key.Escape) HideAdd(); };
        _title.KeyDown += (_, e) => { if (e.Key == Key.Return) _url.Focus(); };
    }

    private void ShowAdd()
    {
        // Clears the previous entry and error so each opening starts fresh.
        _title.Text = _url.Text = "";
        _error.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Collapsed;
        _addPanel.Visibility = Visibility.Visible;
        Ui.FadeIn(_addPanel, 150);
        // Focus is queued on the dispatcher at Input priority because the field has only just
        // become visible and can take focus once layout has caught up.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Func<bool>(_title.Focus));
    }

    private void HideAdd()
    {
        // Leaves the typed text in place; ShowAdd clears it on the next opening.
        _addPanel.Visibility = Visibility.Collapsed;
        _scroll.Visibility = Visibility.Visible;
    }

    private void Commit()
    {
        // Default to https:// when the scheme was omitted, so "github.com" works as typed.
        var url = _url.Text.Trim();
        if (url.Length > 0 && !url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        // Rejects non-absolute input, any scheme other than http or https, and hosts without a dot
        // unless loopback, so "localhost" passes but "intranet" does not.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                                                               || (!uri.Host.Contains('.') && !uri.IsLoopback))
        {
            _error.Text = "Enter a web address, like github.com";
            _error.Visibility = Visibility.Visible;
            return;
        }
        _data.Links.Add(new QuickLink { Title = _title.Text.Trim(), Url = uri.AbsoluteUri });
        Context.SaveData(_data);
        HideAdd();
        Build();
    }

    /// <summary>
    /// Falls back to the raw string when it does not parse as an absolute URI, so a tile still gets
    /// a label and a letter.
    /// </summary>
    private static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}
