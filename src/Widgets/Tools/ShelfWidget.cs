/*
 * Keeps a persisted list of pinned targets and shows each as a clickable tile that opens it
 * through the shell. Items come in from drag-and-drop, file and folder pickers, or a background
 * scan of installed Steam games, and every path goes through Add, which skips duplicates, saves
 * and redraws. Rebuild recreates all tiles from _data whenever the list or the settings change.
 * Each rebuild bumps a generation counter, so icon callbacks from a previous rebuild or after Stop
 * are ignored instead of painting onto discarded tiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NestDock.Services;
using Grid = System.Windows.Controls.Grid;
using Path = System.IO.Path;

namespace NestDock.Widgets.Tools;

/// <summary>
/// Pinned apps, folders and files in one place: drop things on it or use the
/// menu, and the tiles open the target in one click.
/// </summary>
[Widget("shelf", "Launcher shelf", "Launch & tools",
    Glyph = "\uE74C", Description = "Pin apps, folders, files and games, and open them with a click.",
    Width = 340, Height = 150, MinWidth = 160, MinHeight = 100, Order = 1)]
public sealed class ShelfWidget : Widget
{
    private readonly Grid _root;
    private readonly WrapPanel _wrap;
    private readonly UIElement _scroll;
    private readonly TextBlock _title;
    private readonly TextBlock _empty;
    private readonly Border _dropFrame;
    /// <summary>
    /// The pinned list; it stays empty until Start replaces it with saved data, and every change to
    /// it is followed by SaveData and Rebuild.
    /// </summary>
    private ShelfData _data = new();
    /// <summary>
    /// Set while a Steam scan is running, so a second menu click during the scan returns at once
    /// instead of starting a parallel scan.
    /// </summary>
    private bool _steamBusy;

    /// <summary>
    /// Invalidates any icon callbacks still in flight when the shelf changes.
    /// </summary>
    private int _generation;

    public ShelfWidget()
    {
        // A transparent background, unlike a null one, makes the empty areas of the grid
        // hit-testable, so drag events fire anywhere over the widget.
        _root = new Grid { Background = Brushes.Transparent, AllowDrop = true };
        _title = Ui.Text("", "FontSmall", "SubText", FontWeights.SemiBold);
        _wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        _empty = Ui.Placeholder("Drop apps, files or folders here");

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _title.Margin = new Thickness(2, 0, 0, 6);
        _scroll = Ui.Scroll(_wrap);
        _dropFrame = BuildDropFrame();
        _empty.Margin = new Thickness(8);

        // All three children share one cell; the drop frame is added last so it draws over the
        // tiles and the placeholder.
        var body = new Grid();
        body.Children.Add(_scroll);
        body.Children.Add(_empty);
        body.Children.Add(_dropFrame);
        Grid.SetRow(_title, 0);
        Grid.SetRow(body, 1);
        _root.Children.Add(_title);
        _root.Children.Add(body);

        // DragEnter and DragOver share one handler so the frame and the effect are recomputed for
        // every move of the drag.
        _root.DragEnter += OnDrag;
        _root.DragOver += OnDrag;
        _root.DragLeave += (_, _) => _dropFrame.Visibility = Visibility.Collapsed;
        _root.Drop += OnDrop;
        Content = _root;
    }

    /// <summary>
    /// The keys "title" and "size" are read back by Apply and Metrics; the choice strings must
    /// match the switch in Metrics exactly, or the size falls back to Medium.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields =>
    [
        new("title", "Title", FieldKind.Text, "") { Hint = "Shown as a small header" },
        new("size", "Icon size", FieldKind.Choice, "Medium")
        {
            Choices = ["Small", "Medium", "Large"],
        },
    ];

    public override IEnumerable<(string Label, Action Invoke)> MenuItems
    {
        get
        {
            yield return ("Add app or file…", AddFile);
            yield return ("Add folder…", AddFolder);
            yield return ("Add Steam games…", AddSteamGames);
        }
    }

    public override void Start()
    {
        // A missing or unreadable save starts the shelf empty rather than failing.
        _data = Context.LoadData<ShelfData>() ?? new ShelfData();
        Apply();
    }

    /// <summary>
    /// Bumping the generation makes every outstanding icon callback drop its image, since none of
    /// them can match the new value.
    /// </summary>
    public override void Stop() => _generation++;

    public override void SettingsChanged() => Apply();

    /// <summary>
    /// Reflects the settings: the optional title and the tile size.
    /// </summary>
    private void Apply()
    {
        // Whitespace-only titles trim to empty and collapse the header row.
        var title = Context.Get("title", "").Trim();
        _title.Text = title;
        _title.Visibility = title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        Rebuild();
    }

    /// <summary>
    /// The tile geometry for the configured size: icon, width, label lines.
    /// </summary>
    private (double Icon, double Width, int Lines) Metrics() => Context.Get("size", "Medium") switch
    {
        "Small" => (26, 62, 1),
        "Large" => (52, 96, 2),
        _ => (36, 72, 2),
    };

    private void Rebuild()
    {
        // Captured by every tile built below, which lets a late icon callback tell whether its
        // tile still exists.
        _generation++;
        _wrap.Children.Clear();
        // With the default Medium size this gives 36-pixel icons, 72-pixel tiles and two label
        // lines.
        var (icon, width, lines) = Metrics();
        // Iterates over a copy of the list while building the tiles.
        foreach (var item in _data.Items.ToList())
            _wrap.Children.Add(BuildTile(item, icon, width, lines, _generation));

        // The placeholder and the scroll area swap, so exactly one of them is visible.
        _empty.Visibility = _data.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = _data.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private UIElement BuildTile(ShelfItem item, double iconSize, double tileWidth, int lines, int generation)
    {
        var isSteam = item.Kind == "steam";
        var picture = new System.Windows.Controls.Image
        {
            Width = iconSize, Height = iconSize, Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, SnapsToDevicePixels = false,
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(picture, System.Windows.Media.BitmapScalingMode.HighQuality);

        // Square Steam heroes come off a rounded plate; app icons stay square.
        if (isSteam)
        {
            // The corner radius scales with the icon: a 36-pixel Medium icon gets 7.2-pixel
            // corners, a 26-pixel Small one 5.2.
            var radius = iconSize * 0.2;
            picture.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, iconSize, iconSize), radius, radius);
        }

        // The glyph shows until a real icon arrives, or for good if none does; it is 70% of the
        // icon size, 25.2 pixels at Medium.
        var fallback = Ui.Glyph(isSteam ? "\uE7FC" : Directory.Exists(item.Target) ? "\uE8B7" : "\uE8A5",
            iconSize * 0.7, "SubText");
        fallback.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var iconBox = new Grid { Width = iconSize, Height = iconSize, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        iconBox.Children.Add(fallback);
        // The picture sits above the glyph in the same cell, and the glyph is collapsed once an
        // image loads.
        iconBox.Children.Add(picture);

        // A custom icon counts only when it is set and the file still exists; otherwise the tile
        // falls back to the target's own icon.
        var showing = item.Icon is { Length: > 0 } && File.Exists(item.Icon) ? item.Icon : null;
        var prefersPicture = showing is not null && IsPicture(showing);
        // Steam items have no file target to pull an icon from, so without a custom icon they
        // request nothing and keep the glyph.
        var source = showing ?? (isSteam ? null : item.Target);
        if (source is not null)
            ShellIcons.Request(source, (int)Math.Ceiling(iconSize), image =>
            {
                // A callback from an older rebuild, or one with no image, leaves the tile
                // unchanged.
                if (generation != _generation || image is null)
                    return;
                picture.Source = image;
                fallback.Visibility = Visibility.Collapsed;
                Ui.FadeIn(picture, 160);
            }, prefersPicture);

        var label = new ClampedText
        {
            Text = item.Name, Lines = lines, Reserve = true,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0), LineFactor = 1.2,
        };
        label.SetResourceReference(System.Windows.Documents.TextElement.FontSizeProperty, "FontSmall");
        label.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Text");

        var stack = new StackPanel();
        stack.Children.Add(iconBox);
        stack.Children.Add(label);

        var tile = Ui.Tile(stack, padding: new Thickness(4, 8, 4, 6));
        tile.Width = tileWidth;
        tile.Cursor = System.Windows.Input.Cursors.Hand;

        // The remove control floats over the tile's corner rather than taking
        // space in the label row, so long names keep their full width.
        var remove = Ui.IconButton("\uE711", () => Remove(item), "Remove from the shelf",
            20, 9, "SubText");
        remove.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        remove.VerticalAlignment = VerticalAlignment.Top;
        remove.Margin = new Thickness(0, 3, 3, 0);
        remove.Visibility = Visibility.Collapsed;

        var cell = new Grid { Margin = new Thickness(0, 0, 4, 4) };
        // Steam targets are launch addresses, so the tooltip names the kind instead of printing
        // the address.
        cell.ToolTip = item.Kind == "steam"
            ? item.Name + "\nSteam game"
            : item.Name + "\n" + item.Target;
        cell.Children.Add(tile);
        cell.Children.Add(remove);

        // The remove button never appears in edit mode, where tile clicks do not launch either.
        cell.MouseEnter += (_, _) => remove.Visibility = Context.EditMode ? Visibility.Collapsed : Visibility.Visible;
        cell.MouseLeave += (_, _) => remove.Visibility = Visibility.Collapsed;

        // Raising the widget in edit mode uses the same stroke outside a tile,
        // so re-check the press on release: one click, one launch.
        var pressed = false;
        cell.MouseLeftButtonDown += (_, _) => pressed = true;
        cell.MouseLeave += (_, _) => pressed = false;
        cell.MouseLeftButtonUp += (_, e) =>
        {
            // An up event that another element already handled, or one with no matching press on
            // this cell, does not launch.
            if (!pressed || e.Handled)
                return;
            pressed = false;
            Launch(item);
        };
        return cell;
    }

    /// <summary>
    /// Whether a file is a picture the decoder reads directly, rather than an
    /// executable whose icon has to be pulled out of its resources.
    /// </summary>
    private static bool IsPicture(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".bmp";

    private void Launch(ShelfItem item)
    {
        // Clicks in edit mode belong to arranging the widget, so nothing opens.
        if (Context.EditMode)
            return;
        try
        {
            // Web addresses, Steam games and other protocol handlers launch by
            // handing the string to the shell.
            var isUri = item.Target.Contains("://", StringComparison.Ordinal);

            // Existence is only testable for plain paths; a protocol target is
            // considered launchable and any failure falls to the catch below.
            var isFolder = !isUri && Directory.Exists(item.Target);
            if (!isUri && !isFolder && !File.Exists(item.Target))
            {
                Context.Notify("Not found", $"{item.Name} is not at {item.Target} any more.",
                    "\uE783");
                return;
            }
            // Shell execution is what lets folders, documents and addresses open in their
            // associated handlers rather than only executables.
            var info = new ProcessStartInfo(item.Target) { UseShellExecute = true };

            // A document doesn't know where it belongs, so hand it its own
            // folder (the behaviour of opening with a double click).
            if (isFolder)
                info.WorkingDirectory = item.Target;
            else if (!isUri)
            {
                var dir = Path.GetDirectoryName(item.Target);
                if (dir is { Length: > 0 })
                    info.WorkingDirectory = dir;
            }
            // Start can return null when the shell reuses an existing process; the process object
            // is not kept, only released.
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Context.Notify("Couldn't open " + item.Name, ex.Message, "\uE783");
        }
    }

    private int Add(IEnumerable<ShelfItem> items)
    {
        var added = 0;
        foreach (var item in items)
        {
            // Duplicates match on target ignoring case, and because each accepted item joins
            // _data.Items before the next check, a repeat within the same batch is also skipped.
            if (item.Target.Length == 0 || _data.Items.Any(existing =>
                    string.Equals(existing.Target, item.Target, StringComparison.OrdinalIgnoreCase)))
                continue;
            _data.Items.Add(item);
            added++;
        }
        // Nothing is saved or redrawn when every item was a duplicate or empty.
        if (added > 0)
        {
            Context.SaveData(_data);
            Rebuild();
        }
        return added;
    }

    private void Remove(ShelfItem item)
    {
        // Removal is by reference, matching the item the tile was built from.
        _data.Items.Remove(item);
        Context.SaveData(_data);
        Rebuild();
    }

    /// <summary>
    /// Turns a path into a shelf entry, or null when it is neither a file nor a
    /// folder (a drag of text or selection).
    /// </summary>
    private static ShelfItem? FromPath(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Trailing separators are trimmed so "C:\Games\" is named "Games"; when the
                // trimmed name is still empty, the full path becomes the label.
                var folderName = Path.GetFileName(path.TrimEnd('\\', '/'));
                return new ShelfItem { Target = path, Name = folderName.Length > 0 ? folderName : path };
            }
            if (File.Exists(path))
                return new ShelfItem { Target = path, Name = Path.GetFileNameWithoutExtension(path) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        return null;
    }

    private void AddFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add to the shelf",
            Multiselect = true,
            CheckFileExists = true,

            // Keep a shortcut as a shortcut instead of resolving to its target.
            DereferenceLinks = false,
        };
        if (dialog.ShowDialog() != true)
            return;
        // FromPath returns null for paths that are neither file nor folder, and OfType drops those
        // before Add.
        Add(dialog.FileNames.Select(FromPath).OfType<ShelfItem>());
    }

    private void AddFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Add a folder to the shelf", Multiselect = true };
        if (dialog.ShowDialog() != true)
            return;
        Add(dialog.FolderNames.Select(FromPath).OfType<ShelfItem>());
    }

    /// <summary>
    /// Pins every installed Steam game. The library and manifest reads touch the
    /// disk, so they run off the UI thread; re-running the menu item onto an
    /// unchanged install adds nothing, since pins match by launch address.
    /// </summary>
    private async void AddSteamGames()
    {
        // Checked and set before the first await, on the same thread, so overlapping clicks see
        // the flag.
        if (_steamBusy)
            return;
        _steamBusy = true;
        try
        {
            // The disk scan runs on a worker thread; the code after the await updates _data and
            // the tiles.
            var games = await Task.Run(() => SteamLibrary.ReadGames());
            if (games.Count == 0)
            {
                Context.Notify("No Steam games found",
                    SteamLibrary.FindRoot() is null
                        ? "Steam doesn't seem to be installed on this PC."
                        : "No installed games were found in your Steam libraries.",
                    "\uE7FC");
                return;
            }

            // Targets are built from the app id, so rescanning the same install produces the same
            // targets and Add's duplicate check skips them.
            var added = Add(games.Select(g => new ShelfItem
            {
                Target = "steam://rungameid/" + g.AppId,
                Name = g.Name,
                Kind = "steam",
                Icon = g.IconPath,
            }));
            // The count drives the wording: 1 reads "1 game pinned to the shelf.", 3 reads "3
            // games pinned to the shelf."
            Context.Notify(added > 0 ? "Steam games added" : "Nothing new to add",
                added > 0
                    ? $"{added} game{(added == 1 ? "" : "s")} pinned to the shelf."
                    : "All your installed Steam games are on the shelf already.",
                "\uE7FC");
        }
        catch (Exception ex)
        {
            Log.Write("shelf steam", ex);
            Context.Notify("Couldn't read Steam", "Steam's game list could not be read.", "\uE7FC");
        }
        finally
        {
            // Reset on every exit path, including the early return and the catch, so the menu item
            // works again afterwards.
            _steamBusy = false;
        }
    }

    /// <summary>
    /// Shown over the grid while something draggable hovers, so where the drop
    /// lands is obvious even on a shelf full of icons.
    /// </summary>
    private Border BuildDropFrame()
    {
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var glyph = Ui.Glyph("\uE710", 22, "Accent");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        var word = Ui.Text("Drop to pin", "FontBody", "Accent", FontWeights.SemiBold);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        word.Margin = new Thickness(0, 4, 0, 0);
        content.Children.Add(glyph);
        content.Children.Add(word);

        // Not hit-testable, so the drop events still reach the root grid beneath it while the
        // frame is shown.
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1.5),
            Child = content,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Accent");
        frame.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        return frame;
    }

    private void OnDrag(object sender, System.Windows.DragEventArgs e)
    {
        var accepts = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop);
        // Only file drops are accepted, and Link tells the source that the files are referenced,
        // not moved or copied.
        e.Effects = accepts ? System.Windows.DragDropEffects.Link : System.Windows.DragDropEffects.None;
        _dropFrame.Visibility = accepts ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        _dropFrame.Visibility = Visibility.Collapsed;
        e.Handled = true;
        try
        {
            // Any other payload type is ignored; reading the clipboard-style data can throw, which
            // is logged rather than surfaced.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
                Add(paths.Select(FromPath).OfType<ShelfItem>());
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Log.Write("shelf drop", ex);
        }
    }
}
