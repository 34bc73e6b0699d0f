/*
 * Builds the add-widgets sidebar as a borderless, topmost window. It holds a header with a Done
 * button, a search box, a hint and a scrolling list. Fill rebuilds the list from the widget
 * catalog on every keystroke. Each entry comes from Tile, which reads a press as either a click or
 * a drag and passes the result to the app's Add. Done, Escape and Ctrl+Z go to the app's edit-mode
 * and undo calls. Once the native handle exists, the window is placed in pixels on the monitor
 * under the cursor.
 */
using System;
using System.Linq;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfGrid = System.Windows.Controls.Grid;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
using WpfPoint = System.Windows.Point;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindow = System.Windows.Window;
using WpfWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;
using NestDock.Core;
using NestDock.Shell;
using NestDock.Widgets;

namespace NestDock.UI;

/// <summary>The sidebar: every widget, grouped, searchable; click or drag to add.</summary>
internal sealed class GalleryWindow : WpfWindow
{
    /// <summary>
    /// Receives every action taken in the sidebar: leaving edit mode, undo, monitor lookup and
    /// adding widgets.
    /// </summary>
    private readonly NestDockApp _app;
    /// <summary>
    /// Its trimmed text filters the list in Fill, and its focus decides whether Ctrl+Z reaches the
    /// app.
    /// </summary>
    private readonly WpfTextBox _search;
    /// <summary>
    /// Holds only group headings and tiles; Fill clears and refills it each time, so children added
    /// elsewhere would be lost.
    /// </summary>
    private readonly WpfStackPanel _list = new();

    public GalleryWindow(NestDockApp app)
    {
        _app = app;
        Title = "Add widgets";
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 330;
        FontFamily = new WpfFontFamily("Segoe UI Variable Text, Segoe UI");

        var root = GlassWindow.Dress(this);
        var body = new WpfDockPanel { Margin = new System.Windows.Thickness(16, 14, 16, 16) };

        var header = new WpfDockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        // Not focusable, so clicking Done leaves focus where it was. It is docked right before the
        // title is added, so the title, as the header's last child, fills the space to its left.
        var done = new WpfButton
        {
            Content = "Done",
            Padding = new System.Windows.Thickness(16, 5, 16, 5),
            Cursor = WpfCursors.Hand,
            Focusable = false,
            Template = EditBackdrop.PillTemplate(),
        };
        done.Click += (_, _) => _app.ExitEdit();
        WpfDockPanel.SetDock(done, System.Windows.Controls.Dock.Right);
        header.Children.Add(done);
        header.Children.Add(new WpfTextBlock
        {
            Text = "Add widgets",
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = WpfVerticalAlignment.Center,
            Style = (System.Windows.Style)FindResource("Heading"),
        });
        WpfDockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        body.Children.Add(header);

        _search = new WpfTextBox
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
            Padding = new System.Windows.Thickness(8, 6, 8, 6),
            FontSize = 13,
        };
        _search.TextChanged += (_, _) => Fill();
        WpfDockPanel.SetDock(_search, System.Windows.Controls.Dock.Top);
        body.Children.Add(_search);

        var hint = new WpfTextBlock
        {
            Text = "Click to add, or drag onto the desktop.",
            Style = (System.Windows.Style)FindResource("Hint"),
            Margin = new System.Windows.Thickness(2, 0, 0, 8),
        };
        WpfDockPanel.SetDock(hint, System.Windows.Controls.Dock.Top);
        body.Children.Add(hint);

        // Added last and not docked, so the DockPanel gives the scroll viewer all the height left
        // under the header, search box and hint.
        var scroll = new WpfScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
            Padding = new System.Windows.Thickness(0, 0, 4, 0),
        };
        body.Children.Add(scroll);

        root.Children.Add(body);
        Fill();

        // Runs once the native handle exists, since SetWindowPos needs it, and converts WPF units
        // to physical pixels with the monitor's scale. At scale 1.5, the inset is 24 and the width
        // is 495. The top is area.Y + 24 + 84, and the height is area.Height − 48 − 84.
        SourceInitialized += (_, _) =>
        {
            if (AppEnv.OffScreen) return;
            var (cx, cy) = Desktop.Cursor;
            var monitor = _app.MonitorAt(cx, cy);
            PixelRect area = monitor.WorkArea;
            int inset = (int)(16 * monitor.Scale);
            int width = (int)(Width * monitor.Scale);
            Native.SetWindowPos(new WpfWindowInteropHelper(this).Handle, Native.HWND_TOPMOST,
                area.X + inset, area.Y + inset + (int)(56 * monitor.Scale),
                width, area.Height - 2 * inset - (int)(56 * monitor.Scale),
                Native.SWP_NOACTIVATE);
        };

        // Preview phase, so these keys are seen before the focused child handles them; Escape
        // leaves edit mode even while typing in the search box.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) _app.ExitEdit();
            else if (e.Key == System.Windows.Input.Key.Z && (WpfKeyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0 && !_search.IsKeyboardFocusWithin)
            {
                _app.Undo();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Walks the catalog grouped by Meta.Group, with groups in the order their first entry appears.
    /// It keeps entries whose name or description contains the query, ignoring case under the
    /// current culture, and an empty query keeps all. A group with no match gets no heading.
    /// Example: " clo " trims to "clo" and matches a widget named "Clock"; its group heading then
    /// appears with only the matching tiles.
    /// </summary>
    private void Fill()
    {
        _list.Children.Clear();
        string q = _search.Text.Trim();
        foreach (var group in WidgetCatalog.All.GroupBy(i => i.Meta.Group))
        {
            var matches = group.Where(i => q.Length == 0
                || i.Meta.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || i.Meta.Description.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (matches.Count == 0) continue;
            _list.Children.Add(new WpfTextBlock
            {
                Text = group.Key,
                Style = (System.Windows.Style)FindResource("Section"),
                Margin = new System.Windows.Thickness(2, 10, 0, 6),
            });
            foreach (var info in matches) _list.Children.Add(Tile(info));
        }
    }

    /// <summary>
    /// Click vs drag: a click (no movement) adds the widget where space is; a press that moves turns into
    /// a drag, and releasing it away from the sidebar adds the widget at the cursor.
    /// </summary>
    private WpfBorder Tile(WidgetInfo info)
    {
        var grid = new WpfGrid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(40) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var badge = new WpfBorder
        {
            Width = 32, Height = 32,
            CornerRadius = new System.Windows.CornerRadius(9),
            Background = new WpfSolidColorBrush(WpfColor.FromArgb(48, 76, 194, 255)),
            VerticalAlignment = WpfVerticalAlignment.Top,
            Child = new WpfTextBlock
            {
                Text = info.Meta.Glyph, FontFamily = new WpfFontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = WpfVerticalAlignment.Center,
                Style = (System.Windows.Style)FindResource("Glyph"),
            },
        };
        grid.Children.Add(badge);
        var text = new WpfStackPanel();
        text.Children.Add(new WpfTextBlock
        {
            Text = info.Meta.Name,
            FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
            Style = (System.Windows.Style)FindResource("Heading"),
        });
        // Without a description the tile shows only the name line.
        if (info.Meta.Description.Length > 0)
            text.Children.Add(new WpfTextBlock
            {
                Text = info.Meta.Description,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Style = (System.Windows.Style)FindResource("Hint"),
                Margin = new System.Windows.Thickness(0, 1, 0, 0),
            });
        WpfGrid.SetColumn(text, 1);
        grid.Children.Add(text);

        var tile = new WpfBorder
        {
            Child = grid,
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            CornerRadius = new System.Windows.CornerRadius(10),
            Cursor = WpfCursors.Hand,
        };
        // Resource references, not fixed brushes, so the tile follows later changes to GlassCard
        // and GlassCardHover; hover only swaps the key.
        tile.SetResourceReference(WpfBorder.BackgroundProperty, "GlassCard");
        tile.MouseEnter += (_, _) => tile.SetResourceReference(WpfBorder.BackgroundProperty, "GlassCardHover");
        tile.MouseLeave += (_, _) => tile.SetResourceReference(WpfBorder.BackgroundProperty, "GlassCard");

        // Press state for this tile alone, shared by the four handlers below. down is the press
        // point in window coordinates and is null when no press is in progress.
        WpfPoint? down = null;
        bool dragging = false;
        // Capturing the mouse keeps move and release events coming to this tile after the pointer
        // leaves it or the window, which a drag onto the desktop needs.
        tile.MouseLeftButtonDown += (_, e) => { down = e.GetPosition(this); dragging = false; tile.CaptureMouse(); };
        tile.MouseMove += (_, e) =>
        {
            if (down is not { } start || dragging) return;
            var p = e.GetPosition(this);
            // Distance is |dx| + |dy|, and more than 8 makes the press a drag: 5 right and 4 down
            // gives 9. Later moves are ignored until release.
            if (Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) > 8)
            {
                dragging = true;
                WpfMouse.OverrideCursor = WpfCursors.Cross;
            }
        };
        // Capture lost without a release (edit mode ends, another window takes focus) ends the
        // press and gives the cursor back, and adds nothing.
        tile.LostMouseCapture += (_, _) =>
        {
            if (down is null) return;
            down = null;
            WpfMouse.OverrideCursor = null;
        };
        tile.MouseLeftButtonUp += (_, _) =>
        {
            if (down is null) return;
            down = null;
            tile.ReleaseMouseCapture();
            WpfMouse.OverrideCursor = null;
            var (cx, cy) = Desktop.Cursor;
            // Cursor and window rectangle are both in screen coordinates, so a drag can end
            // anywhere on the desktop.
            bool onOurWindow = Desktop.WindowRect(new WpfWindowInteropHelper(this).Handle).Contains(cx, cy);
            if (dragging && onOurWindow) return;                                 // released on the sidebar
            // A click passes null and leaves placement to Add; a drag passes the cursor point.
            // When Add returns a widget, the sidebar is raised back into the topmost band without
            // being moved, resized or activated.
            if (_app.Add(info.Kind, dragging ? (cx, cy) : null) != null)
                Native.SetWindowPos(new WpfWindowInteropHelper(this).Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        };
        return tile;
    }
}
