/*
 * Displays token usage for today and the current window from a snapshot held by
 * ClaudeUsageService.Shared. Start subscribes to the service's Updated event and to the minute
 * ticker, and both paths end in Refresh. Refresh either shows the centred message panel or fills
 * the prebuilt content grid from the snapshot and the current settings. Settings are read again on
 * every Refresh, so SettingsChanged only has to call it. Stop must detach both handlers that Start
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NestDock.Services;

namespace NestDock.Widgets.Media
{
    /// <summary>Claude Code usage — today plus the current five hour window.</summary>
    [Widget("claude-usage", "Claude Code usage", "Media & reminders", Glyph = "\uE9D9",
            Description = "Tokens used in Claude Code today and in the last 5 hours.",
            Width = 320, Height = 230, MinWidth = 260, MinHeight = 180, Order = 5)]
    public sealed class ClaudeUsageWidget : Widget
    {
        /// <summary>
        /// _content and _message share one cell of the root grid, and ShowMessage and Refresh
        /// switch their visibility so that only one of them shows at a time.
        /// </summary>
        private readonly Grid _content = new();
        private readonly FrameworkElement _message;
        private readonly TextBlock _messageTitle;
        private readonly TextBlock _messageHint;

        private readonly TextBlock _sessions;    // "2 active"
        private readonly TextBlock _sessionDot;  // the dot is green while a session is running

        private readonly TextBlock _today;       // tokens today
        private readonly TextBlock _cache;       // "X cached" caption
        private readonly TextBlock _window;      // tokens in the current window
        private readonly TextBlock _reset;       // "resets in ..."
        private readonly Bar _windowBar;
        private readonly Bar _todayBar;
        private readonly StackPanel _models;
        private readonly FrameworkElement _modelsHead, _modelsScroll;
        private readonly StackPanel _sessionRow;

        private readonly TextBlock _noModels;

        /// <summary>
        /// Latest snapshot, set by Start, OnUpdated or Show; while it is null Refresh keeps showing
        /// the "Reading usage" message.
        /// </summary>
        private ClaudeUsage? _usage;

        /// <summary>
        /// Builds the whole visual tree once; after this Refresh only changes text, bar values and
        /// visibility, except the per-model rows, which BuildModels rebuilds.
        /// </summary>
        public ClaudeUsageWidget()
        {
            _messageTitle = Ui.Text("", "FontTitle", TextRole.SubText, FontWeights.SemiBold);
            _messageHint = Ui.Placeholder();

            _sessions = Ui.Text("", "FontSmall", TextRole.SubText);
            _sessionDot = Ui.Glyph("\uEA3B", 8, TextRole.Faint);

            _today = Ui.Text("", "FontLarge", TextRole.Text, FontWeights.SemiBold, tabular: true);
            _cache = Ui.Text("", "FontSmall", TextRole.SubText);
            _window = Ui.Text("", "FontLarge", TextRole.Text, FontWeights.SemiBold, tabular: true);
            _reset = Ui.Text("", "FontSmall", TextRole.SubText);
            _windowBar = Ui.Bar(0, 3, TextRole.Accent);
            _todayBar = Ui.Bar(0, 3, TextRole.Accent);

            _models = new StackPanel();
            _sessionRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 0, 6) };
            _noModels = Ui.Text("No messages yet today", "FontSmall", TextRole.Faint);

            // The star column takes the header and the auto column sizes the session row to its
            // content, which keeps the session row at the right edge.
            var head = new Grid(); // header + live session indicator
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var header = Ui.Header("\uE9D9", "Claude Code");
            head.Children.Add(header);
            _sessionDot.Margin = new Thickness(0, 0, 5, 0);
            _sessions.VerticalAlignment = VerticalAlignment.Center;
            _sessionRow.Children.Add(_sessionDot);
            _sessionRow.Children.Add(_sessions);
            Grid.SetColumn(_sessionRow, 1);
            head.Children.Add(_sessionRow);

            // Today.
            var stats = Stat("Today", _today, _cache);
            _todayBar.Margin = new Thickness(0, 5, 0, 0);
            // Hidden until a daily budget is set; Refresh shows or hides it on every call.
            _todayBar.Visibility = Visibility.Collapsed;
            stats.Children.Add(_todayBar);
            var todayTile = Ui.Tile(stats, 12, new Thickness(12, 8, 12, 9));

            // Window.
            var window = Stat("Last 5 hours", _window, _reset);
            _windowBar.Margin = new Thickness(0, 5, 0, 0);
            window.Children.Add(_windowBar);
            var windowTile = Ui.Tile(window, 12, new Thickness(12, 8, 12, 9));

            // Side by side so neither number sits in a dead, empty wide box.
            var tiles = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Two equal star columns with a fixed 8-pixel gutter split the width evenly between
            // the two tiles.
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tiles.Children.Add(todayTile);
            Grid.SetColumn(windowTile, 2);
            tiles.Children.Add(windowTile);

            // Models, today.
            _modelsHead = Ui.Text("Today by model", "FontSmall", TextRole.SubText, FontWeights.SemiBold);
            _modelsHead.Margin = new Thickness(2, 0, 0, 4);
            _modelsScroll = Ui.Scroll(_models);

            // Three auto rows for the header, tiles and model caption; the last, star-sized row
            // gives the scrolling model list whatever height remains.
            _content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _content.Children.Add(head);
            Grid.SetRow(tiles, 1);
            _content.Children.Add(tiles);
            Grid.SetRow(_modelsHead, 2);
            _content.Children.Add(_modelsHead);
            Grid.SetRow(_modelsScroll, 3);
            _content.Children.Add(_modelsScroll);

            var msg = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var msgGlyph = Ui.Glyph("\uE9D9", 30, TextRole.Faint); msgGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            _messageTitle.HorizontalAlignment = HorizontalAlignment.Center; _messageTitle.Margin = new Thickness(0, 6, 0, 0);
            _messageHint.SetResourceReference(TextBlock.ForegroundProperty, nameof(TextRole.Faint));
            _messageHint.SetResourceReference(TextBlock.FontSizeProperty, "FontSmall");
            _messageHint.Margin = new Thickness(0, 3, 0, 0);
            msg.Children.Add(msgGlyph); msg.Children.Add(_messageTitle); msg.Children.Add(_messageHint);
            _message = msg;

            var root = new Grid();
            root.Children.Add(_content);
            root.Children.Add(_message);
            Content = root;
            // Shown until Start supplies a snapshot, so the widget never shows empty tiles.
            ShowMessage("Reading usage", "Looking through your Claude Code sessions.");
        }

        /// <summary>
        /// Reads Latest at once instead of waiting for the next Updated event; the minute tick
        /// keeps the reset countdown and the time-based window bar moving even when no new data
        /// arrives.
        /// </summary>
        public override void Start()
        {
            ClaudeUsageService.Shared.Updated += OnUpdated;
            Ticker.Minute += Refresh;
            _usage = ClaudeUsageService.Shared.Latest;
            Refresh();
        }

        /// <summary>
        /// Both limits are entered in thousands and Refresh multiplies them by 1000, so 500 means a
        /// budget of 500,000 tokens; 0 switches the limit off.
        /// </summary>
        public override IReadOnlyList<SettingField> Fields => new[]
        {
            new SettingField("windowLimit", "5-hour token limit (thousands, 0 = none)", FieldKind.Number, "0")
                { Min = 0, Max = 100_000, Hint = "Draws the 5-hour bar against this many tokens instead of against time." },
            new SettingField("dailyLimit", "Daily token budget (thousands, 0 = none)", FieldKind.Number, "0")
                { Min = 0, Max = 1_000_000, Hint = "Adds a progress bar under today's tokens." },
            new SettingField("models", "Show today by model", FieldKind.Toggle, "true"),
            new SettingField("sessions", "Show active sessions", FieldKind.Toggle, "true"),
        };

        public override void SettingsChanged() => Refresh();

        /// <summary>
        /// Without these removals the shared service and the ticker would keep calling Refresh on
        /// this stopped widget.
        /// </summary>
        public override void Stop()
        {
            ClaudeUsageService.Shared.Updated -= OnUpdated;
            Ticker.Minute -= Refresh;
        }

        private void OnUpdated()
        {
            _usage = ClaudeUsageService.Shared.Latest;
            Refresh();
        }

        /// <summary>
        /// Sets the snapshot directly without the service; the next Updated event or a later Start
        /// will replace it.
        /// </summary>
        public void Show(ClaudeUsage usage)
        {
            _usage = usage;
            Refresh();
        }

        /// <summary>
        /// Sets the margin on the number block passed in, so the caller's TextBlock field itself is
        /// changed and reused, not copied.
        /// </summary>
        private static StackPanel Stat(string label, TextBlock number, TextBlock caption)
        {
            var panel = new StackPanel();
            panel.Children.Add(Ui.Text(label, "FontSmall", TextRole.SubText, FontWeights.SemiBold));
            number.Margin = new Thickness(0, 1, 0, 0);
            panel.Children.Add(number);
            panel.Children.Add(caption);
            return panel;
        }

        private void ShowMessage(string title, string hint)
        {
            _messageTitle.Text = title;
            _messageHint.Text = hint;
            _message.Visibility = Visibility.Visible;
            _content.Visibility = Visibility.Collapsed;
        }

        private void Refresh()
        {
            // One local read, so every field below comes from the same snapshot even if _usage is
            // replaced during the call.
            var u = _usage;
            if (u is null) { ShowMessage("Reading usage", "Looking through your Claude Code sessions."); return; }
            if (!u.FolderFound)
            {
                ShowMessage("Claude Code not found", "Your usage will show here once you have used Claude Code on this PC.");
                return;
            }

            _message.Visibility = Visibility.Collapsed;
            _content.Visibility = Visibility.Visible;

            // A negative setting is clamped to 0, which the checks below treat as no limit.
            double windowLimit = Math.Max(0, Context.GetNumber("windowLimit", 0)) * 1000;
            double dailyLimit = Math.Max(0, Context.GetNumber("dailyLimit", 0)) * 1000;

            _today.Text = Tokens(u.TodayTokens);
            // Default caption; when a daily budget is set it is overwritten below with the
            // percentage.
            _cache.Text = u.TodayCacheRead > 0 ? Tokens(u.TodayCacheRead) + " cached" : "tokens";
            _todayBar.Visibility = dailyLimit > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (dailyLimit > 0)
            {
                // The bar is capped at 1 but the caption is not: 300,000 tokens against a 200,000
                // budget gives a full bar and "150% of 200k".
                _todayBar.Value = Math.Min(1, u.TodayTokens / dailyLimit);
                _cache.Text = Percent(u.TodayTokens, dailyLimit) + " of " + Tokens((long)dailyLimit);
            }

            _sessionRow.Visibility = Context.GetBool("sessions", true) ? Visibility.Visible : Visibility.Collapsed;
            bool showModels = Context.GetBool("models", true);
            // Chained assignment so the caption and the list always share the same visibility.
            _modelsHead.Visibility = _modelsScroll.Visibility = showModels ? Visibility.Visible : Visibility.Collapsed;

            _window.Text = Tokens(u.WindowTokens);
            var now = DateTime.Now;
            // The window counts as live only while start plus Window is still in the future;
            // otherwise the branch below shows 0 whatever WindowTokens holds.
            if (u.WindowStart is DateTime start && start + ClaudeUsageService.Window > now)
            {
                var left = start + ClaudeUsageService.Window - now;
                _reset.Text = "resets in " + MediaKit.Until(left);
                // With no limit the bar shows elapsed time: if two fifths of Window remain, the
                // value is 1 − 0.4 = 0.6.
                _windowBar.Value = windowLimit > 0 ? Math.Min(1, u.WindowTokens / windowLimit)
                                                   : 1 - (left.TotalSeconds / ClaudeUsageService.Window.TotalSeconds);
                // With a limit, this replaces the plain countdown with percentage and countdown in
                // one caption.
                if (windowLimit > 0) _reset.Text = Percent(u.WindowTokens, windowLimit) + " · resets " + MediaKit.Until(left);
            }
            else
            {
                _window.Text = "0";
                _reset.Text = "no recent activity";
                _windowBar.Value = 0;
            }

            // Zero reads "idle"; any other count reads as "N active", including "1 active".
            _sessions.Text = u.ActiveSessions == 0 ? "idle" : string.Format(CultureInfo.CurrentCulture, "{0} active", u.ActiveSessions);
            // A resource reference rather than a fixed brush, so the dot follows theme changes;
            // Good is used while any session is active.
            _sessionDot.SetResourceReference(TextBlock.ForegroundProperty, u.ActiveSessions > 0 ? nameof(TextRole.Good) : nameof(TextRole.Faint));

            BuildModels(u);
        }

        /// <summary>
        /// value * 100L is a long product, and it becomes a double when divided by the limit, so
        /// 150,000 of 200,000 gives 75 and "75%".
        /// </summary>
        private static string Percent(long value, double limit) =>
            Math.Round(value * 100L / limit).ToString("0", CultureInfo.CurrentCulture) + "%";

        private void BuildModels(ClaudeUsage u)
        {
            // Rows are rebuilt from scratch on every Refresh, including each minute tick, so no
            // old model rows remain.
            _models.Children.Clear();
            if (u.ByModel.Count == 0) { _models.Children.Add(_noModels); return; }

            // Each bar is scaled against the first entry; the top > 0 guard below gives empty bars
            // instead of dividing by zero when the first entry is 0.
            long top = u.ByModel[0].Value;  // ordered largest first
            foreach (var (model, tokens) in u.ByModel)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                // A fixed 58-pixel name column and a 52-pixel count column; the bar takes the
                // width between them.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });

                var name = Ui.Text(model, "FontSmall", TextRole.Text);
                row.Children.Add(name);

                var bar = Ui.Bar(top > 0 ? (double)tokens / top : 0, 5, TextRole.Accent);
                bar.VerticalAlignment = VerticalAlignment.Center;
                bar.Margin = new Thickness(0, 0, 8, 0);
                Grid.SetColumn(bar, 1);
                row.Children.Add(bar);

                var t = Ui.Text(Tokens(tokens), "FontSmall", TextRole.SubText);
                t.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(t, 2);
                row.Children.Add(t);

                _models.Children.Add(row);
            }
        }

        // 18.4 thousand becomes "18.4k", 2.1 million becomes "2.1M".
        public static string Tokens(long n)
        {
            // Checks run from the largest threshold down, so the first match wins. 184,300 gives
            // "184k" because from 100,000 upward the decimal is dropped, 1,240 gives "1.2k", and
            // 999 or any negative value is printed as a whole number.
            var c = CultureInfo.CurrentCulture;
            if (n >= 1_000_000_000) return (n / 1e9).ToString("0.#", c) + "B";
            if (n >= 1_000_000) return (n / 1e6).ToString("0.#", c) + "M";
            if (n >= 100_000) return (n / 1e3).ToString("0", c) + "k";
            if (n >= 1_000) return (n / 1e3).ToString("0.#", c) + "k";
            return n.ToString("0", c);
        }
    }
}
