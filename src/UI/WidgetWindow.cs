/*
 * Hosts one widget in a borderless, non-activating window kept just above the desktop layers, and
 * builds a card of stacked layers around it: a wallpaper glass backdrop, a fill, the widget
 * content and a lit rim. Place turns the model's per-monitor widget units into a pixel rectangle,
 * and SaveRect turns the window's rectangle back into those units. Drags and keyboard nudges move
 * the native window directly, then hand the earlier WidgetPlace to the app's Commit. The shared
 * handle _hwnd is set only in OnSourceInitialized, so placement, z-order and glass calls do
 * nothing before that. Every layout edit first passes the app's lock check and the licence guard.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using NestDock.Core;
using NestDock.Shell;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using NestDock.Widgets;

namespace NestDock.UI;

/// <summary>A widget window on the desktop, with its glass backdrop and edit overlay.</summary>
internal sealed class WidgetWindow : Window
{
    private readonly NestDockApp _app;
    private readonly Grid _card = new Grid();
    private readonly Border _backdrop = new Border();    // the behind-widget glass effect
    private readonly Border _fill = new Border();        // the card surface + its border
    private readonly Border _rim = new Border();         // the lit edge, on top of the content
    private readonly Border _content = new Border();
    /// <summary>
    /// An alpha of 1 is practically invisible but still a painted surface, so the overlay takes
    /// mouse input across the whole window once it is visible.
    /// </summary>
    private readonly Grid _overlay = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(WpfColor.FromArgb(1, 0, 0, 0)) };
    /// <summary>
    /// Dashed and thin by default; ShowSelected turns it solid and thicker for the active widget in
    /// edit mode.
    /// </summary>
    private readonly System.Windows.Shapes.Rectangle _outline = new System.Windows.Shapes.Rectangle { StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };

    public WidgetModel Model { get; }
    public Widget Widget { get; }
    public WidgetInfo Info { get; }
    /// <summary>
    /// Zero until OnSourceInitialized has run.
    /// </summary>
    public IntPtr Handle => _hwnd;

    /// <summary>Where the window really is, in virtual-desktop pixels.</summary>
    public PixelRect ScreenRect => _hwnd != IntPtr.Zero ? Desktop.WindowRect(_hwnd) : default;

    public WidgetWindow(NestDockApp app, WidgetModel model, WidgetInfo info, Widget widget)
    {
        _app = app;
        Model = model;
        Info = info;
        Widget = widget;
        Title = "NestDock · " + info.Meta.Name;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        // The off-screen mode starts the window far outside the desktop; Place later applies its
        // own OffScreenShift.
        Left = AppEnv.OffScreen ? -32000 : 0;
        Top  = AppEnv.OffScreen ? -32000 : 0;
        // Only a first size in device-independent units; Place replaces it with a pixel rectangle
        // once the handle exists.
        Width = info.Meta.Width;
        Height = info.Meta.Height;

        // Card: each visual layer is shaped to its own exact outline. The backdrop is a separate
        // control so the glass paints under the card fill, the content and the rim.
        _backdrop.IsHitTestVisible = false;
        _fill.IsHitTestVisible = false;
        _rim.IsHitTestVisible = false;
        _rim.BorderThickness = new Thickness(1);

        // A little air around the content; the radius is the look's, shared by every layer.
        _content.Padding = new Thickness(14, 12, 14, 12);
        _content.Child = widget;

        // Later children paint on top, so this order is the stacking order, and the rim draws over
        // the widget's edges.
        _card.Children.Add(_backdrop);
        _card.Children.Add(_fill);
        _card.Children.Add(_content);
        _card.Children.Add(_rim);

        BuildOverlay();
        var host = new Grid();
        host.Children.Add(_card);
        // Added after the card so the overlay covers it and receives clicks while in edit mode.
        host.Children.Add(_overlay);
        Content = host;

        SourceInitialized += OnSourceInitialized;
        MouseRightButtonUp += (_, e) =>
        {
            // Right-clicking into a text field opens its edit menu; everywhere else raises the widget menu.
            if (e.OriginalSource is DependencyObject d && IsInTextBox(d)) return;
            e.Handled = true;
            _app.ShowWidgetMenu(this);
        };
        // PreviewKeyDown tunnels, so the edit keys are seen before the widget's own controls
        // handle them.
        PreviewKeyDown += OnKey;
        // Activation changes which widget shows as selected.
        Activated += (_, _) => ShowSelected();
        Deactivated += (_, _) => ShowSelected();
    }

    // ---------- placement ----------

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Every native call in this class uses this handle; it stays zero until this point.
        _hwnd = new WindowInteropHelper(this).Handle;
        var src = HwndSource.FromHwnd(_hwnd);
        src.AddHook(WndProc);
        // Together with the frame extension below, lets the parts of the window the card doesn't
        // paint show what is behind it.
        src.CompositionTarget.BackgroundColor = Colors.Transparent;

        // Tool window so the switcher stays clean.
        long ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE);
        // Clearing WS_EX_APPWINDOW matters because that bit would give the window a taskbar button
        // despite the tool style.
        ex = (ex | Native.WS_EX_TOOLWINDOW) & ~Native.WS_EX_APPWINDOW;
        Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));

        if (AppEnv.AttachToDesktop) Desktop.Attach(_hwnd);

        // Needed for real glass: a window with a border reads as opaque even with per-pixel alpha.
        var m = new Native.MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        // All four margins at -1 extend the frame over the entire client area.
        Native.DwmExtendFrameIntoClientArea(_hwnd, ref m);
        int corner = 1;         // DWMWCP_DONOTROUND
        int noTransitions = 1;
        Native.DwmSetWindowAttribute(_hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
        Native.DwmSetWindowAttribute(_hwnd, 3, ref noTransitions, sizeof(int));  // DWMWA_TRANSITIONS_FORCEDISABLED

        // Placement runs last because it needs _hwnd and the z-order hook installed above.
        Place();
    }

    /// <summary>Put this widget back on the desktop layer (after Explorer restarts).</summary>
    public void Reattach()
    {
        // Only re-attaches when a handle exists; the z-order is refreshed either way, and
        // UpdateZOrder itself returns without a handle.
        if (_hwnd != IntPtr.Zero && AppEnv.AttachToDesktop) Desktop.Attach(_hwnd);
        UpdateZOrder();
    }

    /// <summary>Forget that this widget was put somewhere visible for want of its monitor.</summary>
    public void ForgetStandIn() => _standIn = null;

    /// <summary>Where the widget stands in, in widget units, while its own display is missing.</summary>
    private (double X, double Y)? _standIn;

    /// <summary>Whether the widget is standing in on another display because its own is missing.</summary>
    public bool StandingIn => _standIn is not null;

    /// <summary>Where the window is on the desktop, with the off-screen shift undone.</summary>
    public PixelRect PlacedRect => AppEnv.OffScreen && _hwnd != IntPtr.Zero
        ? ScreenRect.Offset(OffScreenShift, OffScreenShift) : ScreenRect;

    /// <summary>How far an off-screen widget is pushed up and to the left.</summary>
    private const int OffScreenShift = 25000;

    /// <summary>Put this widget where the display it lives on says: position from its monitor's work
    /// area, size from widget units scaled by that display. A widget whose display isn't there is
    /// eased in beside one that is, and waits for it.</summary>
    public void Place()
    {
        // Called before the window has a handle, there is nothing to move; OnSourceInitialized
        // calls Place again.
        if (_hwnd == IntPtr.Zero) return;
        // When Model.Monitor isn't present, the temporary spot from StandInSpot is computed once
        // through ??= and reused on every later Place, until HasMonitor is true again and _standIn
        // is cleared.
        var mi = _app.MonitorFor(Model.Monitor);
        // Where it lives when its display is there.
        double x = Model.X, y = Model.Y;
        // When its display isn't there, it's eased in beside one that is, and from then on has a
        // position of its own until its display comes back.
        if (_app.HasMonitor(Model.Monitor)) _standIn = null;
        else (x, y) = _standIn ??= _app.StandInSpot(this, mi);
        // Example: at scale 1.5 with MinWidth 200 and Model.Width 180, the width is Max(200, 180)
        // * 1.5 = 300 pixels.
        double s = mi.Scale;
        // The minimum is in the widget's own units, scaled by its display like the position is -
        // so it's the same size on every display, and the same physical size as on the one it was
        // made for.
        int w = (int)Math.Round(Math.Max(Info.Meta.MinWidth, Model.Width) * s);
        int h = (int)Math.Round(Math.Max(Info.Meta.MinHeight, Model.Height) * s);
        var wa = mi.Bounds;
        // A display's work area can be narrower than the widget's minimum; clamp so the widget
        // still fits inside it rather than getting pushed to negative coordinates.
        w = Math.Min(w, wa.Width);
        h = Math.Min(h, wa.Height);
        // Shrinking w and h first keeps wa.Right - w at or above wa.X, since Math.Clamp throws
        // when its minimum exceeds its maximum. Example: wa.X 1920, x 100, s 1.5 gives 1920 + 150
        // = 2070 before clamping.
        int px = Math.Clamp(wa.X + (int)Math.Round(x * s), wa.X, wa.Right - w);
        int py = Math.Clamp(wa.Y + (int)Math.Round(y * s), wa.Y, wa.Bottom - h);
        // The off-screen mode pushes the real window up and left; PlacedRect and the glass code
        // add the shift back.
        if (AppEnv.OffScreen) { px -= OffScreenShift; py -= OffScreenShift; }
        SetRect(new PixelRect(px, py, w, h));
        UpdateZOrder();
        UpdateGlass();
    }

    /// <summary>
    /// SWP_NOZORDER keeps a move or resize from changing the stacking order, which UpdateZOrder
    /// manages on its own.
    /// </summary>
    private void SetRect(PixelRect r) =>
        Native.SetWindowPos(_hwnd, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);

    /// <summary>
    /// Keeps the widget topmost while the app is raised; otherwise puts it just above the desktop
    /// layers (<see cref="Desktop.AboveDesktopLayers"/>).
    /// </summary>
    public void UpdateZOrder()
    {
        if (_hwnd == IntPtr.Zero) return;
        bool raised = _app.Raised;
        // The topmost flag is set or cleared first, so a widget that was raised drops out of the
        // topmost band before being slotted in again.
        Native.SetWindowPos(_hwnd, raised ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        if (raised) return;
        // A zero handle means there is no window to go after, and the order is left as the
        // previous call set it.
        var insertAfter = Desktop.AboveDesktopLayers(_hwnd);
        if (insertAfter != IntPtr.Zero)
            Native.SetWindowPos(_hwnd, insertAfter, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    // ---------- appearance ----------

    /// <summary>Redraws the card from the widget's resolved look, which the settings window changes for a live preview.</summary>
    public void ApplyLook()
    {
        // The resolved look is kept in _look, which LightBehind and UpdateGlass both read.
        _look = Look.For(_app.Config.Settings, Model.Style);
        bool lightBehind = LightBehind();
        var res = WidgetLook.Resources(_look, lightBehind);
        // Clearing first keeps earlier looks' dictionaries from piling up, so the widget's content
        // finds only the current resources.
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(res);
        var radius = new CornerRadius(_look.Corner);
        _fill.CornerRadius = _rim.CornerRadius = _backdrop.CornerRadius = radius;
        _content.CornerRadius = radius;
        _outline.RadiusX = _outline.RadiusY = _look.Corner;
        // The outline uses the same Accent resource the widget content sees.
        _outline.Stroke = (WpfBrush)res["Accent"];

        _fill.Background = WidgetLook.CardFill(_look, lightBehind);
        // Any theme except Clear counts as solid: it gets a lit rim and no drop shadow on its
        // content.
        bool solid = _look.Theme != WidgetTheme.Clear;
        _rim.BorderBrush = solid ? Rim(lightBehind || _look.Theme == WidgetTheme.Light) : null;

        // A solid card already separates the widget from what's behind it, so it needs no shadow.
        _content.Effect = solid
            ? null
            : new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.7, Color = Colors.Black };
        // Dropping the copy makes UpdateGlass take a fresh one, so a new wallpaper or look is
        // picked up.
        _glass = null;
        UpdateGlass();
    }

    /// <summary>What's behind the widget is mostly light. Drives both the rim and the card's surface.</summary>
    private bool LightBehind()
    {
        // Only the glass theme samples the wallpaper; every other theme, an unplaced window and
        // the off-screen mode count as dark behind.
        if (_look is not { Theme: WidgetTheme.Glass }) return false;
        var r = ScreenRect;
        if (r.Width <= 0 || AppEnv.OffScreen) return false;
        // The average comes packed as one integer, red in bits 16-23, green in 8-15 and blue in
        // 0-7; each byte cast keeps the low eight bits.
        return Wallpaper.AverageBehind(r) is { } avg
            && Look.Lightness(WpfColor.FromRgb((byte)(avg >> 16), (byte)(avg >> 8), (byte)avg)) > 0.62;
    }

    /// <summary>Light catches the edge that faces it, so the border reads the way glass does.</summary>
    private static WpfBrush Rim(bool light)
    {
        // The gradient runs from the top-left to the bottom-right corner, brightest at both ends;
        // a light background gets higher alphas at every stop.
        var brush = new LinearGradientBrush
        {
            StartPoint = new WpfPoint(0, 0), EndPoint = new WpfPoint(1, 1),
            GradientStops =
            {
                new GradientStop(WpfColor.FromArgb(light ? (byte)255 : (byte)112, 255, 255, 255), 0),
                new GradientStop(WpfColor.FromArgb(light ? (byte)48 : (byte)24, 255, 255, 255), 0.4),
                new GradientStop(WpfColor.FromArgb(light ? (byte)48 : (byte)16, 255, 255, 255), 0.7),
                new GradientStop(WpfColor.FromArgb(light ? (byte)192 : (byte)64, 255, 255, 255), 1),
            }
        };
        // Freezing makes the brush read-only.
        brush.Freeze();
        return brush;
    }

    /// <summary>The copy of the wallpaper behind the widget; moving one moves its picture with it.</summary>
    private Wallpaper.Glass? _glass;
    /// <summary>
    /// Kept so later calls only move its Viewbox instead of building a new brush.
    /// </summary>
    private ImageBrush? _glassBrush;
    private Look? _look;

    /// <summary>Repaints the glass for wherever the widget is now; cheap while it stays on the same monitor.</summary>
    private void UpdateGlass()
    {
        // Without the glass theme or with glass turned off, the backdrop and cached brush are
        // cleared so nothing stale shows.
        if (_look is not { Theme: WidgetTheme.Glass } || !Glass.Enabled)
        {
            _backdrop.Background = null;
            _glassBrush = null;
            return;
        }
        var r = ScreenRect;
        if (r.Width <= 0) return;
        // The glass copy is in real desktop coordinates, so the off-screen shift is undone before
        // use.
        if (AppEnv.OffScreen) r = r.Offset(OffScreenShift, OffScreenShift);
        // Redo the copy only when the widget's centre leaves the monitor it was taken of.
        if (_glass is null || !_glass.Monitor.Contains(r.CenterX, r.CenterY))
        {
            // A null result leaves the card without a backdrop until the next call tries again.
            _glass = Wallpaper.GlassBehind(r, 28);
            if (_glass is null) { _backdrop.Background = null; _glassBrush = null; return; }
            _glassBrush = new ImageBrush(_glass.Image) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            _backdrop.Background = _glassBrush;
        }
        // The copy is of a whole monitor, so the widget shows the part of it that's behind it.
        double s = _glass.Scale;
        var m = _glass.Monitor;
        // Example: widget at x 2070 on a monitor starting at 1920 with a Scale of 0.5 gives a
        // Viewbox left of (2070 - 1920) * 0.5 = 75 in the image.
        _glassBrush!.Viewbox = new Rect((r.X - m.X) * s, (r.Y - m.Y) * s, r.Width * s, r.Height * s);
    }

    /// <summary>Pins a widget to a look, or back to following the app.</summary>
    public void ChangeTheme(WidgetTheme? theme)
    {
        // A locked layout leaves the theme unchanged and saves nothing.
        if (LayoutLockedNow()) return;
        Model.Style.Theme = theme;
        ApplyLook();
        _app.SaveConfig();
    }

    /// <summary>Whether the layout may be edited: always while no licence guard applies or it hasn't
    /// run out; after that only with a valid, unrevoked key for this PC.</summary>
    private static bool EditsAllowed()
    {
        // No guard, or a guard whose Until hasn't passed, allows edits without looking at the key.
        var g = Licence.CurrentGuard();
        if (g is null || DateTime.UtcNow < g.Until) return true;
        // The validity result is cached in the static _keyChecked per key string, so it is
        // recomputed only when the guard's key changes.
        if (_keyChecked?.key != g.Key) _keyChecked = (g.Key, Licence.Check(g.Key, GuardPc).Record is not null);
        if (!_keyChecked.Value.valid) return false;
        // A valid key still blocks edits if its record's Id is in the guard's revoked list.
        var record = Licence.Check(g.Key, GuardPc).Record;
        return record is not null && !g.Revoked.Contains(record.Id);
    }

    /// <summary>This PC's code, which a licence key is checked against.</summary>
    private static readonly string GuardPc = Licence.Paid ? Licence.MachineCode(Licence.ReadMachineId()) : "";
    /// <summary>
    /// Shared by every widget window, since the guard and this PC are the same for all of them.
    /// </summary>
    private static (string key, bool valid)? _keyChecked;

    /// <summary>
    /// Both the app's lock and the licence guard must allow edits; the app's check runs first.
    /// </summary>
    private bool LayoutLockedNow() => _app.RefuseWhileLocked() || !EditsAllowed();

    /// <summary>The wallpaper changed: redraw the look and take a new copy of the glass.</summary>
    public void WallpaperChanged()
    {
        // ApplyLook drops the glass copy, so the new wallpaper is copied on the next UpdateGlass.
        ApplyLook();
    }

    // ---------- edit overlay ----------

    private void BuildOverlay()
    {
        // An overlay to move and resize the widget, with its own tool buttons, so the widget's
        // content never has to know about any of it.
        _overlay.Children.Add(_outline);
        // The whole overlay shows the move cursor; the grip and tool buttons set their own.
        _overlay.Cursor = Cursors.SizeAll;
        var label = new TextBlock
        {
            Text = Info.Meta.Name, Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.9 }
        };
        _overlay.Children.Add(label);
        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0) };
        // Each tool calls straight into the app; the overlay holds no state of its own for them.
        tools.Children.Add(ToolButton("\uE713", "Settings", () => _app.OpenWidgetSettings(Model.Id)));
        tools.Children.Add(ToolButton("\uE8C8", "Duplicate", () => _app.Duplicate(this)));
        tools.Children.Add(ToolButton("\uE711", "Remove", () => _app.Remove(this)));
        _overlay.Children.Add(tools);
        var grip = new Border
        {
            Width = 22, Height = 22, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Background = Brushes.Transparent, Cursor = Cursors.SizeNWSE, Margin = new Thickness(0, 0, 2, 2),
            Child = new TextBlock
            {
                Text = "\uE76F", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11, Foreground = Brushes.White, Opacity = 0.9,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                RenderTransformOrigin = new WpfPoint(0.5, 0.5), RenderTransform = new RotateTransform(45),
                Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.9 }
            }
        };
        // Marking the press handled keeps the overlay's own handler from starting a move on top of
        // the resize.
        grip.MouseLeftButtonDown += (_, e) => { e.Handled = true; BeginDrag(DragMode.Resize); };
        _overlay.Children.Add(grip);

        // The whole overlay is the move grip.
        _overlay.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click opens the settings and starts no drag.
            if (e.ClickCount == 2) { _app.OpenWidgetSettings(Model.Id); return; }
            // Activating makes this the selected widget, which ShowSelected reflects through the
            // Activated event.
            Activate();
            BeginDrag(DragMode.Move);
        };
        _overlay.MouseMove += (_, _) => ContinueDrag();
        _overlay.MouseLeftButtonUp += (_, _) => EndDrag();
        // Losing capture in any other way also ends the drag, so the move is always committed.
        _overlay.LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>
    /// Focusable is false so clicking a tool doesn't take keyboard focus; the template is parsed
    /// anew for every button.
    /// </summary>
    private Button ToolButton(string glyph, string tip, Action click)
    {
        var b = new Button
        {
            Width = 26, Height = 26, Margin = new Thickness(2, 0, 0, 0), Focusable = false,
            Cursor = Cursors.Hand, ToolTip = tip,
            Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12, Foreground = Brushes.White },
            Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">\r\n" +
                "  <Border Name=\"Bg\" CornerRadius=\"13\" Background=\"#B0202228\" BorderBrush=\"#40FFFFFF\" BorderThickness=\"1\">\r\n" +
                "    <ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" />\r\n  </Border>\r\n" +
                "  <ControlTemplate.Triggers>\r\n    <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Bg\" Property=\"Background\" Value=\"#E0303440\" /></Trigger>\r\n  </ControlTemplate.Triggers>\r\n</ControlTemplate>")
        };
        b.Click += (_, _) => click();
        return b;
    }

    public void SetEditMode(bool on)
    {
        _overlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // With the widget not hit-testable, clicks fall through to the overlay instead of the
        // widget's controls.
        Widget.IsHitTestVisible = !on; // in edit mode the overlay catches everything
        if (on)
            _overlay.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        // Selection and z-order both depend on edit mode, so they are refreshed after every
        // switch.
        ShowSelected();
        UpdateZOrder();
    }

    /// <summary>The selected widget gets a stronger line, so the pick is obvious without the edit grip.</summary>
    private void ShowSelected()
    {
        // Only the active window counts as selected, and only while the app is in edit mode.
        bool selected = IsActive && _app.EditMode;
        _outline.StrokeThickness = selected ? 2.5 : 1.5;
        _outline.StrokeDashArray = selected ? null : new DoubleCollection { 4, 3 };
    }

    // ---------- drag / resize (edit mode) ----------

    private enum DragMode { None, Move, Resize }
    private DragMode _drag = DragMode.None;
    private (int x, int y) _dragFrom;
    /// <summary>
    /// The rectangle at the start of the drag; each mouse move works from it, not from the last
    /// step.
    /// </summary>
    private PixelRect _dragStart;
    /// <summary>
    /// Passed to the app's Commit when the drag ends.
    /// </summary>
    private WidgetPlace _placeBefore;

    private void BeginDrag(DragMode mode)
    {
        // A locked layout leaves _drag at None, so later moves and releases do nothing.
        if (LayoutLockedNow()) return;
        _drag = mode;
        _dragFrom = Desktop.Cursor;
        _dragStart = ScreenRect;
        _placeBefore = WidgetPlace.Of(Model); // where it was before the drag
        // Capturing the mouse keeps moves and the release arriving even when the cursor leaves the
        // window.
        _overlay.CaptureMouse();
    }

    /// <summary>The edit-mode keystrokes: arrows move (Ctrl resizes, Shift takes a grid step),
    /// Delete removes, Ctrl+Z undoes, Ctrl+D duplicates, Esc leaves edit mode.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys are ignored outside edit mode and during a mouse drag.
        if (!_app.EditMode || _drag != DragMode.None) return;
        // Key.System is reported while Alt is held; the real key then sits in SystemKey.
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        bool resize = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool big = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (k)
        {
            case Key.Left or Key.Right or Key.Up or Key.Down:
                // Example: Up gives dx 0, dy -1; with Ctrl it shrinks the height instead of
                // moving.
                Nudge(k == Key.Left ? -1 : k == Key.Right ? 1 : 0, k == Key.Up ? -1 : k == Key.Down ? 1 : 0, resize, big);
                break;
            case Key.Delete: _app.Remove(this); break;
            case Key.Z when (Keyboard.Modifiers & ModifierKeys.Control) != 0: _app.Undo(); break;
            case Key.D when (Keyboard.Modifiers & ModifierKeys.Control) != 0: _app.Duplicate(this); break;
            case Key.Escape: _app.ExitEdit(); break;
            // Unlisted keys return without marking the event handled, so they still reach the
            // widget.
            default: return;
        }
        // Handled stops the key from reaching the widget's controls.
        e.Handled = true;
    }

    /// <summary>Move or resize a widget by keyboard: one unit, or with <paramref name="big"/> a whole grid step.</summary>
    internal void Nudge(int dx, int dy, bool resize, bool big)
    {
        if (LayoutLockedNow()) return;
        var r = ScreenRect;
        if (r.Width <= 0) return;
        if (AppEnv.OffScreen) r = r.Offset(OffScreenShift, OffScreenShift);
        var mi = _app.MonitorAt(r.CenterX, r.CenterY);
        var wa = mi.Bounds;
        // Example: grid 8 at scale 1.25 gives a step of 10 pixels with Shift, Round(1.25) = 1
        // without; the outer Max keeps at least one pixel on any scale.
        int step = (int)Math.Max(1, Math.Round((big ? Math.Max(1, _app.Settings.GridSize) : 1) * mi.Scale));
        PixelRect np;
        if (resize)
        {
            int mw = (int)(Info.Meta.MinWidth * mi.Scale), mh = (int)(Info.Meta.MinHeight * mi.Scale);
            // Growth stops at the work area's right and bottom edges, while the minimum size still
            // wins over that limit.
            np = r with { Width = Math.Max(mw, Math.Min(r.Width + dx * step, wa.Right - r.X)), Height = Math.Max(mh, Math.Min(r.Height + dy * step, wa.Bottom - r.Y)) };
        }
        else
        {
            // The Max inside each clamp keeps the range valid when the widget is wider or taller
            // than the work area.
            np = r with { X = Math.Clamp(r.X + dx * step, wa.X, Math.Max(wa.X, wa.Right - r.Width)), Y = Math.Clamp(r.Y + dy * step, wa.Y, Math.Max(wa.Y, wa.Bottom - r.Height)) };
        }
        // At an edge or at the minimum nothing changes, so nothing is committed and no undo step
        // is added.
        if (np == r) return;
        var before = WidgetPlace.Of(Model);
        SetRect(AppEnv.OffScreen ? np.Offset(-OffScreenShift, -OffScreenShift) : np);
        UpdateGlass();
        // Unlike a drag end, a nudge passes true as the third argument.
        _app.Commit(this, before, true);
        // The timer is created once and restarted on every nudge, so ApplyLook runs once, 400 ms
        // after the last key press.
        _lookTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(400), System.Windows.Threading.DispatcherPriority.Background, (_, _) => { _lookTimer!.Stop(); ApplyLook(); }, Dispatcher);
        _lookTimer.Stop();
        _lookTimer.Start();
    }
    private System.Windows.Threading.DispatcherTimer? _lookTimer;

    private void ContinueDrag()
    {
        if (_drag == DragMode.None) return;
        var (x, y) = Desktop.Cursor;
        // The offset is measured from the cursor at the start of the drag, so steps never add up
        // rounding errors.
        int dx = x - _dragFrom.x, dy = y - _dragFrom.y;
        // Holding Alt skips snapping and follows the cursor exactly.
        bool free = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        PixelRect target;
        if (_drag == DragMode.Move)
        {
            target = _dragStart.Offset(dx, dy);
        }
        else
        {
            // The minimum size comes from the monitor under the starting centre, so it doesn't
            // change mid-drag.
            var mi = _app.MonitorAt(_dragStart.CenterX, _dragStart.CenterY);
            int mw = (int)(Info.Meta.MinWidth * mi.Scale), mh = (int)(Info.Meta.MinHeight * mi.Scale);
            target = _dragStart with { Width = Math.Max(mw, _dragStart.Width + dx), Height = Math.Max(mh, _dragStart.Height + dy) };
        }
        var snapped = free ? target : _app.Snap(this, target, _drag == DragMode.Resize);
        SetRect(snapped);
        UpdateGlass();
    }

    private void EndDrag()
    {
        // Both a mouse release and a lost capture call this; the first one resets _drag, so the
        // commit happens once.
        if (_drag == DragMode.None) return;
        _drag = DragMode.None;
        if (_overlay.IsMouseCaptured) _overlay.ReleaseMouseCapture();
        // Commit gets the place from before the drag.
        _app.Commit(this, _placeBefore, nudge: false);
        // Refreshes the look, since what is behind the widget may have changed.
        ApplyLook();
    }

    /// <summary>Converts the current pixel rectangle back into widget units on the monitor it sits on.</summary>
    public void SaveRect()
    {
        // The inverse of Place: example, x 2070 on a monitor starting at 1920 with scale 1.5 gives
        // Round(150 / 1.5) = 100.
        var r = ScreenRect;
        if (AppEnv.OffScreen) r = r.Offset(OffScreenShift, OffScreenShift);
        var mi = _app.MonitorAt(r.CenterX, r.CenterY);
        double s = mi.Scale;
        _standIn = null; // this is where the widget lives now
        // The monitor under the centre becomes the widget's home, so a widget dragged across
        // displays changes its Monitor.
        Model.Monitor = mi.Key;
        Model.X = Math.Round((r.X - mi.Bounds.X) / s);
        Model.Y = Math.Round((r.Y - mi.Bounds.Y) / s);
        Model.Width = Math.Round(r.Width / s);
        Model.Height = Math.Round(r.Height / s);
    }

    // ---------- z-order, placement from outside ----------

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case Native.WM_WINDOWPOSCHANGING:
                // Unless raised, keep the widget just above the desktop layers whenever its z-order changes.
                if (!_app.Raised)
                {
                    // The structure is copied out, changed and written back, since the window
                    // position is only read from lParam.
                    var wp = Marshal.PtrToStructure<Native.WINDOWPOS>(lParam);
                    // Only changes that actually touch the z-order are redirected.
                    if ((wp.flags & Native.SWP_NOZORDER) == 0)
                    {
                        var under = Desktop.AboveDesktopLayers(_hwnd);
                        if (under != IntPtr.Zero) wp.hwndInsertAfter = under;
                        else wp.flags |= Native.SWP_NOZORDER;
                        Marshal.StructureToPtr(wp, lParam, false);
                    }
                }
                break;
            case Native.WM_DPICHANGED:
                // The display's scale changed: lay the widget out again.
                if (_drag == DragMode.None) Dispatcher.BeginInvoke(Place);
                break;
            case Native.WM_SYSCOMMAND:
                // The low four bits of wParam are masked off because the system uses them
                // internally.
                int cmd = (int)wParam & 0xFFF0;
                if (cmd is 0xF020 or 0xF030 or 0xF060) // SC_MINIMIZE, SC_MAXIMIZE, SC_CLOSE
                    handled = true; // a widget isn't minimized, maximized or closed this way
                break;
        }
        // Returning zero with handled left false lets other messages keep their default handling.
        return IntPtr.Zero;
    }
    private IntPtr _hwnd;

    /// <summary>A right-click inside a text field opens its edit menu, not the widget menu.</summary>
    private static bool IsInTextBox(DependencyObject d)
    {
        // Visuals are followed up the visual tree; other elements, such as text content, are
        // followed up the logical tree.
        for (DependencyObject? cur = d; cur != null;
             cur = cur is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
        {
            if (cur is TextBox or PasswordBox) return true;
        }
        return false;
    }
}
