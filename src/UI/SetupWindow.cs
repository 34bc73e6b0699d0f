/*
 * Runs the setup flow as one window that swaps whole pages (welcome, progress, done, failed) into
 * a single content host. Install first calls any supplied before-install hook. It then shows the
 * progress page and starts a worker thread that calls Installer.Install. That thread marshals each
 * (step, fraction) report back through the Dispatcher into Report, which moves the bar and redraws
 * the step glyphs. When the worker ends, it leaves the window on the done or failed page and sets
 * the choice the static entry point returns. _busy blocks closing while the worker runs. _still
 * turns off every animation and automatic action, so RenderPages can lay each page out off-screen
 * and save it as a PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace NestDock.UI;

/// <summary>
/// The installer: a glass window that does the right thing on its own.
///  •  First run: asks whether to install for this user or just run from
///     here, then installs with a clear view of what is happening.
///  •  Installed copy: offers an update. Since an update has to swap the
///     running executable, "Install" doubles as "close, replace, reopen"
///     and the widgets come straight back where they were.
/// </summary>
sealed class SetupWindow : Window
{
   public enum Choice { Install, Portable, Cancel }

   enum Mode { Fresh, Update, Quiet }

   /// <summary>
   /// WPF treats the comma-separated list as a fallback chain, so the second icon font is used
   /// where the first is missing.
   /// </summary>
   static readonly FontFamily Glyphs = new("Segoe Fluent Icons, Segoe MDL2 Assets");

   // Rough shares of the bar for each step, on how long they actually take:
   // writing the files out dominates everything else.
   static readonly double[] Weights = [0.08, 0.62, 0.08, 0.08, 0.07, 0.07];

   readonly Mode _mode;
   /// <summary>
   /// Read once at construction, so the glass colours don't follow a theme change while the window
   /// is open.
   /// </summary>
   readonly bool _dark = Shell.SystemTheme.Dark;
   readonly Action? _beforeInstall;   // close the running copy before files move
   readonly bool _still;              // rendering a captured frame: no motion

   readonly ContentControl _page = new();
   readonly Grid _root = new();
   /// <summary>
   /// Starts as Cancel, so closing the window without choosing (Cancel button, close box) reports
   /// Cancel to Ask.
   /// </summary>
   Choice _choice = Choice.Cancel;
   /// <summary>
   /// True only while the worker is running; the Closing handler reads it to refuse closing.
   /// </summary>
   bool _busy;

   // The live progress readout, so the background thread can drive it.
   ProgressBar? _bar;
   TextBlock? _status;
   FrameworkElement[]? _rows;
   /// <summary>
   /// Starts at -1 so the first Report always redraws the glyphs, even for step 0.
   /// </summary>
   int _currentStep = -1;

   SetupWindow(Mode mode, Action? beforeInstall, bool still = false)
   {
      _mode = mode;
      _beforeInstall = beforeInstall;
      _still = still;
      // In update mode the welcome page reuses this title as its heading.
      Title = mode is Mode.Update or Mode.Quiet ? "Update NestDock" : "NestDock setup";
      ThemeMode = ThemeMode.System;
      Width = 560;
      Height = 470;
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
      // Its own window, in the taskbar like any other when you run it.
      Topmost = false;
      ShowInTaskbar = true;
      Background = Brushes.Transparent;

      _root.Children.Add(_page);
      Glass.AddLayers(_root, _dark, 8);
      Content = new Border
      {
         CornerRadius = new CornerRadius(8),
         BorderThickness = new Thickness(1),
         BorderBrush = Glass.Edge(_dark),
         Background = Glass.Body(_dark),
         Child = _root
      };

      // SourceInitialized fires once the native window handle exists, which is the earliest point
      // the glass setup can work on it.
      SourceInitialized += (_, _) => Glass.Prepare(this, _dark);
      // RenderPages clears _busy itself before closing its off-screen windows, so this guard can't
      // hold a capture window open.
      Closing += (_, e) => e.Cancel = _busy;   // never abandon a half-copied install
      Loaded += (_, _) =>
      {
         // Quiet mode shows no welcome page and starts installing as soon as the window loads; a
         // still capture skips this so nothing is installed while pages are rendered.
         if (mode == Mode.Quiet && !still) Install();  // the updater doesn't wait to be asked
      };

      // Quiet mode leaves the host empty until Install puts up the progress page.
      if (mode != Mode.Quiet) Go(Welcome());
   }

   // Swap pages with a gentle slide, the way the settings window moves on.
   void Go(UIElement page)
   {
      _page.Content = page;
      // Still frames get the page at full opacity and in its final place, because neither property
      // is animated.
      if (_still) return;   // a captured frame shouldn't be caught mid-motion
      page.Opacity = 0;
      var shift = new TranslateTransform(28, 0);
      page.RenderTransform = shift;
      var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
      // Fade and slide share one easing but finish at different times (240 vs 320 ms), so the page
      // is opaque before it settles.
      page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(240))
         { EasingFunction = ease });
      shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
         { EasingFunction = ease });
   }

   static StackPanel Buttons(params Button[] buttons)
   {
      var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      // Each button gets the same minimum width and a left gap, and the row is right-aligned, so
      // the first button passed ends up leftmost.
      foreach (var b in buttons) { b.MinWidth = 96; b.Margin = new Thickness(8, 0, 0, 0); row.Children.Add(b); }
      return row;
   }

   static Button Accent(string text)
   {
      var b = new Button { Content = text, IsDefault = true };
      b.SetResourceReference(StyleProperty, "AccentButtonStyle");
      return b;
   }

   // The shell every page shares: title up top, body, optional buttons at the foot.
   Grid Layout(string title, UIElement body, params Button[] buttons)
   {
      var grid = new Grid { Margin = new Thickness(32, 26, 32, 22) };
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.RowDefinitions.Add(new RowDefinition());
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

      var heading = new DockPanel();
      var logo = new Image { Width = 52, Height = 52, Source = AppIcon() };
      RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
      DockPanel.SetDock(logo, Dock.Left);
      heading.Children.Add(logo);
      heading.Children.Add(new TextBlock
      {
         Text = title,
         FontSize = 25,
         FontWeight = FontWeights.SemiBold,
         VerticalAlignment = VerticalAlignment.Center,
         Margin = new Thickness(16, 0, 0, 0),
         TextWrapping = TextWrapping.Wrap,
      });
      grid.Children.Add(heading);

      Grid.SetRow(body, 1);
      ((FrameworkElement)body).Margin = new Thickness(0, 18, 0, 0);
      grid.Children.Add(body);

      // The progress page passes no buttons, so it has no foot row and can't be dismissed by a
      // button.
      if (buttons.Length > 0)
      {
         var bar = Buttons(buttons);
         bar.Margin = new Thickness(0, 14, 0, 0);
         Grid.SetRow(bar, 2);
         grid.Children.Add(bar);
      }
      return grid;
   }

   // The real app icon, so the setup doesn't look like strangers from some other app.
   static ImageSource AppIcon()
   {
      var uri = new Uri("pack://application:,,,/app.ico");
      var decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
      // Uses the widest frame in the icon so it scales down cleanly to 52 px; an icon with no
      // frames would make First throw.
      return decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
   }

   UIElement Welcome()
   {
      bool update = _mode == Mode.Update;
      // When no installed version is found, the "Installed:" part of the text is left out and only
      // this copy's version shows.
      var installed = Installer.InstalledVersion;

      var panel = new StackPanel();
      panel.Children.Add(new TextBlock
      {
         Text = update
            ? "NestDock is already running. Install this copy in its place?\n\n"
              + (installed != null ? $"Installed: {installed}  ·  " : "")
              + $"This copy: {AppEnv.Version}\n\n"
              + "Your widgets and settings stay as they are. NestDock closes for a moment "
              + "while it's replaced, then starts again."
            : "Live widgets on your desktop: clocks, weather, calendars, to-dos, notes and more, "
              + "sitting on your wallpaper and staying put through Show Desktop.",
         TextWrapping = TextWrapping.Wrap,
         FontSize = 14.5,
         LineHeight = 21,
         Opacity = 0.88
      });

      if (!update)
      {
         panel.Children.Add(Fact("\uE8B7", "Installs in your user folder", Installer.InstallFolder));
         panel.Children.Add(Fact("\uE72E", "No administrator rights needed", "Everything stays in your own profile."));
         panel.Children.Add(Fact("\uE74D", "Uninstall any time", "From Settings › Apps."));
      }

      var install = Accent("Install");
      install.Click += (_, _) => Install();
      var cancel = new Button { Content = "Cancel", IsCancel = true };
      cancel.Click += (_, _) => Close();
      // Update mode offers only Install and Cancel, under the window title rather than the
      // fresh-install heading.
      if (update) return Layout(Title, panel, install, cancel);

      var simple = new Button { Content = "Just run it" };
      // Closes without installing; Ask then returns Portable.
      simple.Click += (_, _) => { _choice = Choice.Portable; Close(); };
      return Layout("Install NestDock", panel, install, simple, cancel);
   }

   static UIElement Fact(string glyph, string title, string detail)
   {
      var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
      var badge = new Border
      {
         Width = 30,
         Height = 30,
         CornerRadius = new CornerRadius(9),
         VerticalAlignment = VerticalAlignment.Top,
         Background = new LinearGradientBrush(Color.FromArgb(0x60, 0x4C, 0xC2, 0xFF), Color.FromArgb(0x22, 0xA7, 0x8B, 0xFA), 90),
         Child = new TextBlock { Text = glyph, FontFamily = Glyphs, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
      };
      DockPanel.SetDock(badge, Dock.Left);
      row.Children.Add(badge);

      var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
      text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
      text.Children.Add(new TextBlock { Text = detail, FontSize = 12.5, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = detail });
      row.Children.Add(text);
      return row;
   }

   UIElement Progress()
   {
      // Maximum is 1, so the weighted share Report computes maps straight onto the bar with no
      // scaling.
      _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 4, 0, 10) };
      _status = new TextBlock { FontSize = 13, Opacity = 0.75, Text = "Getting ready..." };

      var steps = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
      _rows = new FrameworkElement[Installer.Steps.Length];
      for (int i = 0; i < Installer.Steps.Length; i++)
      {
         // The state glyph lives on its own so it can be swapped for a check
         // as the step completes, without rebuilding the row.
         var state = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
         state.Children.Add(new Ellipse { Width = 10, Height = 10, StrokeThickness = 1.5,
            Stroke = new SolidColorBrush(Color.FromArgb(0x90, 0x80, 0x88, 0xA8)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });

         // Tag keeps the state grid so Report can reach it later without searching the row;
         // pending rows start dimmed at .55.
         var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Tag = state, Opacity = .55 };
         DockPanel.SetDock(state, Dock.Left);
         row.Children.Add(state);
         row.Children.Add(new TextBlock { Text = Installer.Steps[i], FontSize = 13.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
         _rows[i] = row;
         steps.Children.Add(row);
      }

      var stack = new StackPanel();
      stack.Children.Add(_bar);
      stack.Children.Add(_status);
      stack.Children.Add(steps);
      return Layout(_mode is Mode.Update or Mode.Quiet ? "Updating NestDock" : "Installing NestDock", stack);
   }

   // A step shows a ring, then a filled dot, then a check, and the whole bar
   // glides along. Steps that finish between visits to the UI jump straight
   // to their check mark.
   void Report(int step, double fraction)
   {
      // Calls made before the progress page has been built are ignored.
      if (_bar == null || _rows == null || _status == null) return;
      // Adds the full shares of the steps already done to part of the current one; for step 1 at
      // 0.6 that is 0.08 + 0.62 × 0.6 = 0.452 of the bar.
      double share = Weights.Take(step).Sum() + Weights[step] * Math.Clamp(fraction, 0, 1);
      // Otherwise each call starts a new 180 ms animation from wherever the bar currently is, so
      // frequent reports blend into steady motion.
      if (_still) _bar.Value = share;   // a single captured frame can't animate
      else _bar.BeginAnimation(RangeBase.ValueProperty,
         new DoubleAnimation(share, TimeSpan.FromMilliseconds(180)));
      // Only step 1 shows a percentage, truncated by the int cast, so 0.6 reads 60% and 0.999
      // reads 99%; a fraction of 0 shows just the step name.
      _status.Text = step == 1 && fraction > 0
         ? $"{Installer.Steps[step]}... {(int)(fraction * 100)}%"
         : Installer.Steps[step] + "...";

      // The bar and text update on every call, but the glyphs are rebuilt only when the step
      // changes, which also stops the pulsing dot from restarting on each report.
      if (step == _currentStep) return;
      _currentStep = step;
      // Falls back to a fixed blue when the theme resource can't be found.
      Brush accent = TryFindResource("AccentFillColorDefaultBrush") as Brush ?? Brushes.DodgerBlue;
      for (int i = 0; i < _rows.Length; i++)
      {
         // Every glyph is cleared and rebuilt from the new step. Steps skipped between calls
         // therefore still end up with their check marks.
         var state = (Grid)((DockPanel)_rows[i]).Tag!;
         state.Children.Clear();
         // Every step before the current one counts as done and gets an accent check at .9
         // opacity.
         if (i < step)
         {
            state.Children.Add(new TextBlock
            {
               Text = "\uE73E", FontFamily = Glyphs, FontSize = 14,
               HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
               Foreground = accent
            });
            _rows[i].Opacity = .9;
            continue;
         }
         var dot = new Ellipse { Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
         // The current step gets a filled accent dot that pulses forever between full and .35
         // opacity, except in a still frame.
         if (i == step)
         {
            dot.Fill = accent;
            if (!_still)
               dot.BeginAnimation(OpacityProperty, new DoubleAnimation(.35, TimeSpan.FromMilliseconds(520))
               {
                  AutoReverse = true,
                  RepeatBehavior = RepeatBehavior.Forever
               });
            _rows[i].Opacity = 1;
         }
         else
         {
            // Later steps go back to the hollow ring Progress drew at the start.
            dot.StrokeThickness = 1.5;
            dot.Stroke = new SolidColorBrush(Color.FromArgb(0x90, 0x80, 0x88, 0xA8));
            _rows[i].Opacity = .55;
         }
         state.Children.Add(dot);
      }
   }

   UIElement Done()
   {
      // A check mark that eases in, sitting on the logo's own gradient.
      var mark = new Border
      {
         Width = 76, Height = 76, CornerRadius = new CornerRadius(38),
         HorizontalAlignment = HorizontalAlignment.Left,
         RenderTransformOrigin = new Point(.5, .5),
         RenderTransform = new ScaleTransform(_still ? 1 : .6, _still ? 1 : .6),
         Background = new LinearGradientBrush(Color.FromRgb(0x7B, 0x4D, 0xFF), Color.FromRgb(0x16, 0xC4, 0xE8), 45),
         Child = new TextBlock
         {
            Text = "\uE73E", FontFamily = Glyphs, FontSize = 36, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
         }
      };
      if (!_still)
      {
         var pop = new DoubleAnimation(1, TimeSpan.FromMilliseconds(520))
         {
            BeginTime = TimeSpan.FromMilliseconds(120),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .5 }
         };
         ((ScaleTransform)mark.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, pop);
         ((ScaleTransform)mark.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, pop);
      }

      // Quiet counts as an update here, so the unattended path gets the update wording and
      // automatic finish.
      bool update = _mode is Mode.Update or Mode.Quiet;
      var panel = new StackPanel();
      panel.Children.Add(mark);
      panel.Children.Add(new TextBlock
      {
         Text = update ? $"NestDock {AppEnv.Version} is ready." : "NestDock is installed.",
         FontSize = 19, FontWeight = FontWeights.SemiBold,
         Margin = new Thickness(0, 16, 0, 4)
      });
      panel.Children.Add(new TextBlock
      {
         Text = update
            ? "NestDock is starting again with everything just as you left it."
            : "You'll find it in the Start menu, and its icon sits in the system tray at the bottom right. "
              + "It starts with Windows; you can change that in Settings.",
         TextWrapping = TextWrapping.Wrap,
         FontSize = 14,
         LineHeight = 21,
         Opacity = .85
      });
      var start = new CheckBox
      {
         Content = "Start NestDock now",
         IsChecked = true,
         Margin = new Thickness(0, 16, 0, 0)
      };
      // The start checkbox is only offered on a fresh install; in update modes Finish always
      // relaunches.
      if (!update) panel.Children.Add(start);

      var finish = Accent("Finish");
      finish.Click += (_, _) =>
      {
         // Launch is skipped in a setup preview and in still captures, so rendering pages never
         // starts the app.
         if (!AppEnv.SetupPreview && !_still && (update || start.IsChecked == true)) Installer.Launch();
         Close();
      };
      // In update modes a one-shot 1.8 s timer raises Click on Finish, so the app relaunches and
      // the window closes with no input; the handler's Close still passes through Closing, where
      // _busy is already false.
      if (update && !_still)
      {
         // Nobody wants to acknowledge a replacement: confirm, then carry on.
         var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
         idle.Tick += (_, _) => { idle.Stop(); finish.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
         idle.Start();
      }
      return Layout(update ? "Updated" : "All done", panel, finish);
   }

   UIElement Failed(string message)
   {
      var panel = new StackPanel();
      panel.Children.Add(new TextBlock
      {
         Text = "NestDock couldn't be installed.",
         FontSize = 19, FontWeight = FontWeights.SemiBold,
         Margin = new Thickness(0, 0, 0, 6)
      });
      // Shows the exception message as it is, so the wording depends on whatever Installer.Install
      // threw.
      panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, Opacity = .85 });
      panel.Children.Add(new TextBlock
      {
         Text = "Nothing else was changed. You can try again, or run NestDock without installing.",
         TextWrapping = TextWrapping.Wrap,
         FontSize = 13, Opacity = .7,
         Margin = new Thickness(0, 12, 0, 0)
      });
      var close = Accent("Close");
      close.Click += (_, _) => Close();
      return Layout("Something went wrong", panel, close);
   }

   void Install()
   {
      // The hook runs first, synchronously on the UI thread, before any file is touched and before
      // the progress page appears.
      _beforeInstall?.Invoke();   // an update lets the running copy go first
      // Set now so Ask reports Install even if the window is closed the moment the worker
      // finishes; the failure path puts it back to Cancel.
      _choice = Choice.Install;
      _busy = true;
      Go(Progress());

      // The install is mostly a file copy plus registry writes, so it runs
      // off the UI thread and reports back in small steps the bar can animate.
      var worker = new Thread(() =>
      {
         // Tracks the last step seen on the worker thread, so the pause comes only when a new step
         // starts, not on every fraction.
         int last = -1;
         try
         {
            Installer.Install((step, fraction) =>
            {
               if (step != last)
               {
                  // Let every milestone breathe: the eye has to register each
                  // one completing.
                  if (last >= 0) Thread.Sleep(260);
                  last = step;
               }
               // Once the dispatcher is shutting down, Invoke can no longer run work, so reports
               // are dropped rather than marshalled.
               if (Dispatcher.HasShutdownStarted) return;
               // Invoke is synchronous, so the installer waits until each report has been drawn
               // before it goes on.
               Dispatcher.Invoke(() => Report(step, fraction));
            });
            if (!Dispatcher.HasShutdownStarted)
               Dispatcher.Invoke(() =>
               {
                  // _busy is cleared on the UI thread, in the same call that shows the result
                  // page, so closing is allowed again at the moment that page appears.
                  _busy = false;
                  Go(Done());
               });
         }
         catch (Exception e)
         {
            if (!Dispatcher.HasShutdownStarted)
               Dispatcher.Invoke(() => { _busy = false; _choice = Choice.Cancel; Go(Failed(e.Message)); });
         }
      });
      worker.SetApartmentState(ApartmentState.STA);
      // A background thread doesn't keep the process alive, so the process can end while an
      // install is still running.
      worker.IsBackground = true;
      worker.Start();
   }

   // --- Entry points --------------------------------------------------

   /// <summary>Shows the setup flow. Returns what the user chose.</summary>
   public static Choice Ask(bool update = false, Action? beforeInstall = null)
   {
      var win = new SetupWindow(update ? Mode.Update : Mode.Fresh, beforeInstall);
      // ShowDialog blocks until the window closes, so the choice read next is final.
      win.ShowDialog();
      return win._choice;
   }

   /// <summary>The /update path: replaces the install without ever stopping to ask.</summary>
   public static void RunUpdate()
   {
      // Nothing is returned; success or failure is only shown on the window's own pages.
      new SetupWindow(Mode.Quiet, null).ShowDialog();
   }

   // --- Captures for the release page ---------------------------------

   /// <summary>
   /// Renders each page of the flow to a PNG so the release page can show
   /// exactly what happens on this PC. The window is moved somewhere
   /// off-screen, shown just long enough to be laid out, grabbed via WPF's
   /// own render path, and closed: nothing on the real desktop jumps about.
   /// </summary>
   public static void RenderPages(string folder)
   {
      // Each capture builds its own still window, runs the setUp action to reach the wanted page,
      // and always closes the window afterwards.
      void Draw(string name, Mode mode, Action<SetupWindow> setUp)
      {
         var win = new SetupWindow(mode, null, still: true)
         {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000,
            Top = -32000,
            ShowActivated = false,
         };
         try
         {
            win.Show();
            setUp(win);
            // Waiting for ApplicationIdle lets the queued layout and render work for the new page
            // run before the card is measured.
            win.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

            // The window is just the shadow around the card, so shoot the card.
            var card = (FrameworkElement)win.Content!;
            card.UpdateLayout();
            // The size is cut to whole pixels; at 96 DPI one pixel equals one device-independent
            // unit, so the PNG matches the laid-out size.
            int w = (int)card.ActualWidth, h = (int)card.ActualHeight;
            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
               // Paint an opaque backing first, so the saved image doesn't
               // carry real desktop through the translucent edges.
               ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x20, 0x22, 0x2A)), null, new Rect(0, 0, w, h));
               // The card is drawn through a VisualBrush on top of the backing, so the live window
               // itself is never re-parented.
               ctx.DrawRectangle(new VisualBrush(card), null, new Rect(0, 0, w, h));
            }
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var s = File.Create(System.IO.Path.Combine(folder, $"{name}.png"));
            enc.Save(s);
         }
         catch (Exception e)
         {
            // A capture failure must never break an install, but it shouldn't
            // silently drop the page from the release either.
            File.WriteAllText(System.IO.Path.Combine(folder, $"{name}-error.txt"), e.ToString());
         }
         finally
         {
            // Clears the flag so the Closing guard can't keep the window open, even if a capture
            // was left on the progress page.
            win._busy = false;
            win.Close();
         }
      }

      // Every page is written into this folder; existing files with the same names are overwritten
      // by File.Create.
      Directory.CreateDirectory(folder);
      Draw("setup-welcome", Mode.Fresh,  _ => { });
      Draw("setup-replace", Mode.Update, _ => { });
      // The first report makes step 0 current; the second moves to step 1, so step 0 shows a
      // check, step 1 the filled dot, the bar 0.452 and the text 60%.
      Draw("setup-progress", Mode.Fresh, w => { w.Go(w.Progress()); w.Report(0, 1); w.Report(1, .6); });
      Draw("setup-done",     Mode.Fresh, w => w.Go(w.Done()));
      // Quiet with still set shows no welcome page and starts no install, so this capture goes
      // straight to the update version of the done page.
      Draw("setup-updated",  Mode.Quiet, w => w.Go(w.Done()));
      Draw("setup-failed",   Mode.Fresh, w => w.Go(w.Failed(
         @"Access to the path 'C:\Users\you\AppData\Local\Programs\NestDock\NestDock.exe' is denied.")));
   }
}
