/*
 * Covers one display with a dimmed, dot-textured window for edit mode that catches clicks and
 * right-clicks instead of letting them reach the desktop. The constructor builds the look and
 * parks the window off-screen. On SourceInitialized it makes the window non-activating and a tool
 * window, then sizes it to the monitor's bounds as a topmost window. It fades in on load, and each
 * right-click builds a fresh menu from the app's current state. Only the primary display's
 * instance carries the hint banner, whose Done button, like the menu, calls back into the app to
 * end editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using NestDock.Shell;
using NestDock.Core;

namespace NestDock.UI;

/// <summary>
/// A per-monitor overlay shown while in edit mode: a translucent dim across the whole display, a dot grid so you can
/// see the field widgets will snap to, a (primary monitor only) prompt, and a right-click menu.
///
/// It covers the whole display with a painted background, so a click on empty space lands here rather than falling
/// through to the desktop underneath.
/// </summary>
internal sealed class EditBackdrop : Window
{
    private readonly NestDockApp _app;
    /// <summary>
    /// Kept for the gather command, which moves every widget onto this display.
    /// </summary>
    private readonly MonitorInfo _monitor;

    public EditBackdrop(NestDockApp app, MonitorInfo monitor)
    {
        _app = app;
        _monitor = monitor;

        Title = "NestDock editing";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        // Showing without activation leaves focus with whatever window was active when editing
        // began.
        ShowActivated = false;
        Topmost = true;

        Left = -32000; Top = -32000; Width = 10; Height = 10; // placed with native code once the handle exists

        // A dim rather than a blank surface: blank reads as empty space, dimmed reads as "you are editing now".
        Background = new SolidColorBrush(Color.FromArgb(0x66, 0x08, 0x0A, 0x10));
        // Dots sit four grid steps apart, with the step floored at 4: GridSize 8 gives a 32-unit
        // pitch, and GridSize 2 is raised to 4 for 16.
        double pitch = Math.Max(4, app.Settings.GridSize) * 4;
        var texture = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, pitch, pitch),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, pitch, pitch),
            ViewboxUnits = BrushMappingMode.Absolute,
        };
        var dots = new DrawingGroup();
        dots.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, pitch, pitch))));
        // One small dot near each tile's top-left corner, placed inside the tile so it is not
        // clipped at the edge.
        dots.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x48, 0xFF, 0xFF, 0xFF)), null,
            new EllipseGeometry(new Point(1.5, 1.5), 1.2, 1.2)));
        texture.Drawing = dots;

        var root = new Grid { Background = texture };
        // Only the primary display gets the banner, so with several monitors the hint appears
        // once.
        if (monitor.Primary) root.Children.Add(Banner());

        Content = root;

        SourceInitialized += (_, _) =>
        {
            // The extended styles are added to the existing ones: no-activate keeps clicks from
            // taking focus, and tool-window keeps the window off the taskbar and task switcher.
            var h = new WindowInteropHelper(this).Handle;
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE,
                Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            var r = monitor.Bounds;
            // Moves the window onto the monitor's bounds natively, replacing the off-screen
            // placeholder set in the constructor.
            Native.SetWindowPos(h, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height, Native.SWP_NOACTIVATE);
        };

        Loaded += (_, _) => BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));

        MouseRightButtonUp += (_, _) =>
        {
            // Built anew on each right-click so the display count and undo state are current.
            var menu = new PopupMenu()
                .Add("Done editing", _app.ExitEdit)
                .Add("Settings…", _app.OpenSettings);
            // Gathering is offered only when more than one display is attached.
            if (_app.Monitors.Count > 1)
                menu.Separator().Add("Bring every widget to this display", () => _app.GatherTo(_monitor));
            if (_app.CanUndo) menu.Separator().Add("Undo " + _app.UndoLabel, _app.Undo);
            menu.Show(new WindowInteropHelper(this).Handle);
        };
    }

    private UIElement Banner()
    {
        var hint = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        hint.Children.Add(new TextBlock
        {
            Text = "Drag a widget to move it · drag its corner to resize · Alt places freely · arrow keys nudge · Ctrl+Z undoes",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 16, 0),
        });
        // Not focusable, so clicking Done does not move keyboard focus onto the button.
        var done = new Button { Content = "Done", Padding = new Thickness(18, 6, 18, 6), Cursor = Cursors.Hand, Focusable = false };
        done.Template = PillTemplate();
        done.Click += (_, _) => _app.ExitEdit();
        hint.Children.Add(done);

        return new Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 0, 0),
            Padding = new Thickness(16, 8, 8, 8),
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1E, 0x20, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = hint,
        };
    }

    /// <summary>
    /// Parses a new template on every call; hover and press dim the background border rather than
    /// recolour it.
    /// </summary>
    internal static ControlTemplate PillTemplate() =>
        (ControlTemplate)XamlReader.Parse("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
              <Border Name="Bg" CornerRadius="16" Background="#FF4CC2FF" Padding="{TemplateBinding Padding}">
                <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" TextElement.Foreground="#FF0B1A24" TextElement.FontWeight="SemiBold" />
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Bg" Property="Opacity" Value="0.88" /></Trigger>
                <Trigger Property="IsPressed" Value="True"><Setter TargetName="Bg" Property="Opacity" Value="0.7" /></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
}
