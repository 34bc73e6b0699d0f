/*
 * Shows bottom-right notification cards that stack upward and never take focus. Show builds a card
 * and records it in the shared Open list. Closing a card removes it from the list and restacks the
 * rest. PlaceIt works out each card's position from its place in that list and the heights of the
 * cards before it. A card closes from its close button, its action button, or a timer that keeps
 * waiting while the pointer is over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfGrid = System.Windows.Controls.Grid;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindowInteropHelper = System.Windows.Interop.WindowInteropHelper;
using NestDock.Shell;

namespace NestDock.UI;

/// <summary>Bottom-right notification card, with an optional button that runs its action.</summary>
internal sealed class Toast : System.Windows.Window
{
    /// <summary>
    /// Open cards in the order they were shown. Index 0 sits lowest on screen, and each later card
    /// sits above the ones before it.
    /// </summary>
    private static readonly List<Toast> Open = [];

    public static void Show(string title, string text, string glyph, string? actionLabel = null, Action? action = null)
    {
        if (AppEnv.OffScreen) return;                                        // no toasts over a self-test
        var toast = new Toast(title, text, glyph, actionLabel, action);
        Open.Add(toast);
        // Removing the card and restacking closes the gap it leaves. The handler is attached
        // before showing, so every close is caught.
        toast.Closed += (_, _) => { Open.Remove(toast); Restack(); };
        // Window's instance Show, not a recursive call of this static method.
        toast.Show();
        System.Media.SystemSounds.Asterisk.Play();
    }

    private static void Restack()
    {
        foreach (var t in Open) t.PlaceIt();
    }

    /// <summary>
    /// ShowActivated is false so the card doesn't take focus when it appears. SizeToContent lets
    /// the height follow the wrapped text within the fixed width of 340.
    /// </summary>
    private Toast(string title, string text, string glyph, string? actionLabel, Action? action)
    {
        Title = title;
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 340;
        SizeToContent = System.Windows.SizeToContent.Height;
        FontFamily = new WpfFontFamily("Segoe UI Variable Text, Segoe UI");

        var root = GlassWindow.Dress(this);
        var grid = new WpfGrid { Margin = new System.Windows.Thickness(16, 14, 12, 14) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(36) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        grid.Children.Add(new WpfTextBlock
        {
            Text = glyph, FontFamily = new WpfFontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 20,
            VerticalAlignment = WpfVerticalAlignment.Top, Margin = new System.Windows.Thickness(0, 2, 0, 0),
            Foreground = new WpfSolidColorBrush(WpfColor.FromRgb(76, 194, 255)),
        });

        var textStack = new System.Windows.Controls.StackPanel();
        textStack.Children.Add(new WpfTextBlock
        {
            Text = title, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Style = (System.Windows.Style)FindResource("Heading"),
        });
        textStack.Children.Add(new WpfTextBlock
        {
            Text = text, FontSize = 12.5,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 3, 0, 0),
            Style = (System.Windows.Style)FindResource("Sub"),
        });
        // The button appears only when both a label and an action are given; either one alone
        // gives a card without it.
        if (actionLabel is not null && action is not null)
        {
            var btn = new WpfButton
            {
                Content = actionLabel, MinWidth = 88, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
            };
            btn.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "AccentButtonStyle");
            // Close runs first, so the card is removed and the others restacked before the action
            // runs.
            btn.Click += (_, _) => { Close(); action(); };
            textStack.Children.Add(btn);
        }
        WpfGrid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var close = new WpfButton
        {
            Content = new WpfTextBlock { Text = "\uE711", FontFamily = new WpfFontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10 },
            Width = 24, Height = 24, VerticalAlignment = WpfVerticalAlignment.Top,
            Focusable = false, Cursor = WpfCursors.Hand, Style = (System.Windows.Style)FindResource("IconButton"),
        };
        close.Click += (_, _) => Close();
        WpfGrid.SetColumn(close, 2);
        grid.Children.Add(close);

        root.Children.Add(grid);

        // Added to the existing extended style, not replacing it. The styles keep clicks on the
        // card from activating it and keep it out of the taskbar and task switcher.
        SourceInitialized += (_, _) =>
        {
            IntPtr h = new WpfWindowInteropHelper(this).Handle;
            long ex = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE);
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, (IntPtr)(ex | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        };
        Loaded += (_, _) =>
        {
            // Placed on Loaded, after layout has sized it to its content, then faded from
            // transparent to opaque over 220 ms.
            PlaceIt();
            BeginAnimation(OpacityProperty, new WpfDoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        };

        // Lasts 12 seconds, or 40 when there is an action to take. On each tick the card closes
        // unless the pointer is over it, in which case the timer runs a full interval again.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(action is null ? 12 : 40),
        };
        timer.Tick += (_, _) => { timer.Stop(); if (!IsMouseOver) Close(); else timer.Start(); };
        timer.Start();
    }

    /// <summary>
    /// Works in physical pixels on the primary monitor, or the first one listed. Starting from the
    /// work area's bottom minus the margin, it subtracts each earlier card's height plus half a
    /// margin, then its own height. At scale 1, a first card 100 high gets its top at Bottom − 112.
    /// A second card 80 high gets its top at Bottom − 12 − 100 − 6 − 80.
    /// </summary>
    private void PlaceIt()
    {
        var hwnd = new WpfWindowInteropHelper(this).Handle;
        // Before the window has a handle there is nothing to measure or move.
        if (hwnd == IntPtr.Zero) return;
        var monitor = Desktop.Monitors().FirstOrDefault(m => m.Primary) ?? Desktop.Monitors()[0];
        double scale = monitor.Scale;
        int margin = (int)(12 * scale);
        int bottom = monitor.WorkArea.Bottom - margin;
        foreach (var t in Open)
        {
            var r = Desktop.WindowRect(new WpfWindowInteropHelper(t).Handle);
            bottom -= r.Height;
            if (t == this) break;
            bottom -= margin / 2;
        }
        var me = Desktop.WindowRect(hwnd);
        // Right edge set to the work area's right minus the margin; the size is left as it is.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, monitor.WorkArea.Right - margin - me.Width, bottom, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }
}
