/*
 * Shows the current media session in one of three overlaid views: a wide card, a compact row, or
 * an empty state. Start subscribes to the shared media service's updates and to a once-a-second
 * tick, and Stop removes both handlers. Each update goes through Show, which stores the info,
 * reads the settings once started, and applies the info to both views. Layout then picks which
 * view is visible, and Tick redraws progress only on that view, using the stored info and the
 * current time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NestDock.Widgets.Media;

/// <summary>
/// What's playing now. Wide when there's room for art, track and transport; a single
/// row when it's short or narrow.
/// </summary>
[Widget("now-playing", "Now playing", "Media & reminders",
        Description = "The song or video playing now, with play, pause and skip.",
        Glyph = "\uE8D6", Width = 360, Height = 150, MinWidth = 200, MinHeight = 110, Order = 1)]
public sealed class NowPlayingWidget : Widget
{
    /// <summary>
    /// Glyph strings shared by both views; Play and Pause are swapped into the play buttons by
    /// playback state.
    /// </summary>
    const string Note = "\uE8D6", Play = "\uE768", Pause = "\uE769",
                 Prev = "\uE892", Next = "\uE893";

    readonly Grid _root = new();
    readonly WideView _wide = new();
    readonly CompactView _compact = new();
    readonly FrameworkElement _empty = MediaKit.EmptyState(
        Note, "Nothing playing", "Play something in Spotify, your browser or any media app.");

    /// <summary>
    /// The last info shown; SettingsChanged, Layout and Tick all work from it.
    /// </summary>
    Services.MediaInfo _info = Services.MediaInfo.None;
    /// <summary>
    /// Context is read only after Start, so earlier calls such as the constructor's keep the views'
    /// default flags and the Auto layout; _useWide tells Tick which view to drive.
    /// </summary>
    bool _started, _useWide = true;
    string _layout = "Auto";

    public NowPlayingWidget()
    {
        // All three children share the grid's single cell; only Visibility decides which one is
        // seen.
        _root.Children.Add(_wide);
        _root.Children.Add(_compact);
        _root.Children.Add(_empty);
        Content = _root;

        // Resizing re-runs the Auto choice and refits the wide view's art.
        SizeChanged += (_, _) => Layout();
        Show(Services.MediaInfo.None);
    }

    public override void Start()
    {
        _started = true;
        // Subscribing before reading Latest means an update arriving in between still reaches
        // OnUpdated.
        Services.MediaService.Shared.Updated += OnUpdated;
        Services.Ticker.Second += Tick;
        Show(Services.MediaService.Shared.Latest);
    }

    /// <summary>
    /// The keys and defaults here match the Context.Get calls and fallbacks in Show.
    /// </summary>
    public override IReadOnlyList<SettingField> Fields => new[]
    {
        new SettingField("layout", "Layout", FieldKind.Choice, "Auto")
            { Choices = ["Auto", "Wide", "Compact"] },
        new SettingField("art", "Show album art", FieldKind.Toggle, "true"),
        new SettingField("progress", "Show progress bar", FieldKind.Toggle, "true"),
        new SettingField("source", "Show source app", FieldKind.Toggle, "true"),
    };

    public override void SettingsChanged() => Show(_info);

    public override void Stop()
    {
        Services.MediaService.Shared.Updated -= OnUpdated;
        Services.Ticker.Second -= Tick;
    }

    /// <summary>
    /// Ignores any payload and always re-reads the service's Latest.
    /// </summary>
    void OnUpdated() => Show(Services.MediaService.Shared.Latest);

    public void Show(Services.MediaInfo info)
    {
        _info = info;

        // Settings are copied onto the views first, because Apply reads ShowArt, ShowSource and
        // ShowProgress and Layout reads _layout.
        if (_started)
        {
            _wide.ShowArt = _compact.ShowArt = Context.GetBool("art", true);
            _wide.ShowProgress = _compact.ShowProgress = Context.GetBool("progress", true);
            // Only the wide view has a source line; the compact view uses the source only as a
            // fallback for the artist.
            _wide.ShowSource = Context.GetBool("source", true);
            _layout = Context.Get("layout", "Auto");
        }

        bool some = info.HasSession;
        _empty.Visibility = some ? Visibility.Collapsed : Visibility.Visible;
        // Both views get the info even when hidden, so a resize that swaps layouts shows current
        // data at once.
        _wide.Apply(info);
        _compact.Apply(info);

        Layout();
        Tick();
    }

    void Layout()
    {
        // With Auto, a 300×150 tile goes wide, while 240×150 or 360×90 goes compact; before the
        // first layout pass both sizes are 0, so Auto starts compact.
        bool wide = _layout switch
        {
            "Wide" => true,
            "Compact" => false,
            _ => ActualWidth >= 250 && ActualHeight >= 100,
        };
        _useWide = wide;

        bool some = _info.HasSession;
        // With no session both views collapse, leaving only the empty state.
        _wide.Visibility = some && wide ? Visibility.Visible : Visibility.Collapsed;
        _compact.Visibility = some && !wide ? Visibility.Visible : Visibility.Collapsed;

        if (wide)
        {
            // Only the wide view scales with size; the compact row has fixed sizes.
            _wide.Fit(ActualWidth, ActualHeight);
        }
    }

    void Tick()
    {
        if (!_info.HasSession)
        {
            return;
        }
        // PositionAt extrapolates from the stored info to now, so the bar advances every second
        // between service updates.
        TimeSpan position = _info.PositionAt(DateTime.UtcNow);
        if (_useWide) _wide.SetProgress(_info, position);
        else _compact.SetProgress(_info, position);
    }

    static void Enable(Button button, bool enabled)
    {
        button.IsEnabled = enabled;
        // Disabled buttons are also dimmed to 35% so the state is visible.
        button.Opacity = enabled ? 1 : 0.35;
    }

    /// <summary>
    /// Two columns: an auto-sized art box and a star column holding the text, transport and
    /// timeline rows.
    /// </summary>
    sealed class WideView : Grid
    {
        public bool ShowArt { get; set; } = true;
        public bool ShowProgress { get; set; } = true;
        public bool ShowSource { get; set; } = true;

        readonly Border _artBox = new() { CornerRadius = new(12), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left };
        readonly Image _image = new() { Stretch = Stretch.UniformToFill };
        readonly TextBlock _artGlyph = Ui.Glyph(Note, 34, "Accent");
        readonly TextBlock _title = Ui.Text("", "FontTitle", "Text", FontWeights.SemiBold);
        readonly TextBlock _artist = Ui.Text("", "FontBody", "SubText");
        readonly TextBlock _source = Ui.Text("", "FontSmall", "Faint");
        readonly TextBlock _sourceGlyph = Ui.Glyph(Note, 11, "Faint");
        readonly Button _prev, _next, _play;
        readonly TextBlock _playGlyph = Ui.Glyph(Play, 17, "OnAccent");
        readonly TextBlock _elapsed = Ui.Text("", "FontSmall", "SubText");
        readonly TextBlock _total = Ui.Text("", "FontSmall", "SubText");
        readonly Bar _bar = Ui.Bar(0, 4, "Accent");
        readonly Grid _timeline = new();

        /// <summary>
        /// The art last assigned, compared by reference so an unchanged cover is not reassigned and
        /// its fade is not replayed.
        /// </summary>
        ImageSource? _shown;

        public WideView()
        {
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

            // A plate with a note in it, so a missing cover still looks like
            // something. The real art sits on top once it's there.
            Grid plate = new();
            plate.SetResourceReference(BackgroundProperty, "AccentSoft");
            _artGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            plate.Children.Add(_artGlyph);
            // The image is added after the glyph, so it draws on top of the glyph when present.
            plate.Children.Add(_image);
            _artBox.Child = plate;
            // A Border's CornerRadius does not clip its content, so the plate is clipped
            // separately to the same 12 radius.
            MediaKit.RoundClip(plate, 12);

            _artBox.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 3, Opacity = .28, Color = Colors.Black,
            };
            Children.Add(_artBox);

            // ── The rest, on a row grid ──────
            Grid info = new() { Margin = new(16, 0, 0, 0) };
            Grid.SetColumn(info, 1);
            info.RowDefinitions.Add(new() { Height = GridLength.Auto });
            info.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // The star row is a spacer that pushes the controls and timeline to the bottom.
            info.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            info.RowDefinitions.Add(new() { Height = GridLength.Auto });
            info.RowDefinitions.Add(new() { Height = GridLength.Auto });

            info.Children.Add(_title);
            Grid.SetRow(_artist, 1);
            info.Children.Add(_artist);

            _prev = Ui.IconButton(Prev, Services.MediaService.Shared.Previous, "Previous", 32, 13, "Text");
            _next = Ui.IconButton(Next, Services.MediaService.Shared.Next, "Next", 32, 13, "Text");
            _play = Ui.IconButton(Play, Services.MediaService.Shared.PlayPause, "Play / pause", 38, 17, "OnAccent");
            // The button's content is replaced with _playGlyph, so Apply can switch between the
            // play and pause glyphs by changing its Text.
            _play.Content = _playGlyph;

            // A filled disc behind the play button, so it's the obvious thing to hit.
            Border playDisc = new()
            {
                Width = 38, Height = 38, CornerRadius = new(19),
                Child = _play, Margin = new(2, 0, 2, 0),
            };
            // A 38-pixel square with a 19-pixel radius is a full circle behind the 38-pixel
            // button.
            playDisc.SetResourceReference(Border.BackgroundProperty, "Accent");

            _source.Margin = new(5, 0, 0, 0);
            _source.VerticalAlignment = VerticalAlignment.Center;

            StackPanel sourcePart = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            sourcePart.Children.Add(_sourceGlyph);
            sourcePart.Children.Add(_source);

            // Transport sits in the auto column, nudged left; the source fills the star
            // column and stays right.
            Grid controlRow = new() { Margin = new(-6, 0, 0, 0) };
            controlRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            controlRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 0 });

            StackPanel transport = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            transport.Children.Add(_prev);
            transport.Children.Add(playDisc);
            transport.Children.Add(_next);
            controlRow.Children.Add(transport);

            Grid.SetColumn(sourcePart, 1);
            controlRow.Children.Add(sourcePart);
            Grid.SetRow(controlRow, 3);
            info.Children.Add(controlRow);

            // The timeline under it: elapsed, bar, total.
            _timeline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            _timeline.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            _timeline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            _bar.Margin = new(8, 0, 8, 0);
            _bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_bar, 1);
            Grid.SetColumn(_total, 2);
            _timeline.Children.Add(_elapsed);
            _timeline.Children.Add(_bar);
            _timeline.Children.Add(_total);

            _timeline.Margin = new(0, 4, 0, 0);
            Grid.SetRow(_timeline, 4);
            info.Children.Add(_timeline);
            Children.Add(info);
        }

        /// <summary>
        /// The widget only knows its size, so this is where the proportions land. The art
        /// scales with the space; the text and buttons keep theirs.
        /// </summary>
        public void Fit(double width, double height)
        {
            // Fit runs on every wide Layout, so the art toggle is applied here as well as the
            // sizes.
            _artBox.Visibility = ShowArt ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)Children[1]).Margin = new(ShowArt ? 16 : 0, 0, 0, 0);

            // At 360×150, 360×.42 is 151.2, so side is min(150, 151.2) = 150 and the glyph is 45.
            // A forced Wide layout at 200×110 gives 84 and 25.2. Side never goes below 40, and the
            // glyph stays between 20 and 56.
            double side = Math.Max(40, Math.Min(height, width * .42));
            _artBox.Width = _artBox.Height = side;
            _artGlyph.FontSize = Math.Clamp(side * .3, 20, 56);
        }

        public void Apply(Services.MediaInfo info)
        {
            _title.Text = info.Title.Length > 0 ? info.Title : "Unknown title";
            // Falls back to the album; if that is empty too, the line collapses.
            _artist.Text = info.Artist.Length > 0 ? info.Artist : info.Album;
            _artist.Visibility = _artist.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            _source.Text = info.Source;
            bool withSource = ShowSource && info.Source.Length > 0;
            _sourceGlyph.Visibility = _source.Visibility = withSource ? Visibility.Visible : Visibility.Collapsed;

            // Shows the action a press will take: pause while playing.
            _playGlyph.Text = info.Playing ? Pause : Play;
            Enable(_prev, info.CanPrevious);
            Enable(_next, info.CanNext);
            Enable(_play, info.CanPlayPause);

            if (!ReferenceEquals(_shown, info.Art))
            {
                _shown = info.Art;
                _image.Source = info.Art;
                _artGlyph.Visibility = info.Art is null ? Visibility.Visible : Visibility.Collapsed;
                if (info.Art is not null) Ui.FadeIn(_image);
            }

            // Without a timeline the row is Hidden, not Collapsed, so it keeps its space and the
            // layout does not jump; turning the setting off collapses it.
            _timeline.Visibility = !ShowProgress ? Visibility.Collapsed
                : info.HasTimeline ? Visibility.Visible : Visibility.Hidden;
        }

        public void SetProgress(Services.MediaInfo info, TimeSpan position)
        {
            if (!info.HasTimeline)
            {
                return;
            }
            _elapsed.Text = MediaKit.Clock(position);
            _total.Text = MediaKit.Clock(info.Duration);
            // A fraction of the duration, e.g. 90 s of 180 s gives 0.5.
            _bar.Value = position.TotalSeconds / info.Duration.TotalSeconds;
        }
    }

    /// <summary>
    /// A single row: art or glyph, then text and buttons, with a thin progress track along the
    /// bottom.
    /// </summary>
    sealed class CompactView : Grid
    {
        /// <summary>
        /// With no initializers, both flags are false until Show copies the settings after Start.
        /// </summary>
        public bool ShowArt { get; set; }
        public bool ShowProgress { get; set; }

        readonly Image _image = new()
        {
            Width = 38, Height = 38, Stretch = Stretch.UniformToFill,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0),
        };
        readonly TextBlock _artGlyph = Ui.Glyph(Note, 18, "SubText");
        readonly TextBlock _title = Ui.Text("", "FontBody", "Text", FontWeights.SemiBold);
        readonly TextBlock _artist = Ui.Text("", "FontSmall", "SubText");
        readonly Button _prev, _next, _play;
        readonly TextBlock _playGlyph = Ui.Glyph(Play, 13, "Text");

        /// <summary>
        /// A 5-pixel strip along the bottom; _fill covers the part of its width that equals the
        /// played fraction.
        /// </summary>
        readonly Grid _track = new() { Height = 5, VerticalAlignment = VerticalAlignment.Bottom };
        readonly Border _fill = new() { CornerRadius = new(2, 0, 0, 2), HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// The last fraction, kept so the fill can be rescaled when the track resizes.
        /// </summary>
        double _value;

        ImageSource? _shown;

        static readonly Brush Light = Brushes.White;
        /// <summary>
        /// White at an alpha of 200 out of 255.
        /// </summary>
        static readonly Brush LightSoft = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));

        public CompactView()
        {
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // The glyph takes the image's place and size when there is no art to show.
            _artGlyph.Width = _image.Width;
            _artGlyph.Margin = _image.Margin;
            _artGlyph.TextAlignment = TextAlignment.Center;
            Children.Add(_artGlyph);
            Children.Add(_image);

            StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(_title);
            text.Children.Add(_artist);
            Grid.SetColumn(text, 1);
            Children.Add(text);

            _prev = Ui.IconButton(Prev, Services.MediaService.Shared.Previous, "Previous", 28, 11, "Text");
            _next = Ui.IconButton(Next, Services.MediaService.Shared.Next, "Next", 28, 11, "Text");
            _play = Ui.IconButton(Play, Services.MediaService.Shared.PlayPause, "Play / pause", 30, 13, "Text");
            // As in the wide view, Apply switches the glyph through _playGlyph's Text.
            _play.Content = _playGlyph;
            StackPanel transport = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 0, 0),
            };
            transport.Children.Add(_prev);
            transport.Children.Add(_play);
            transport.Children.Add(_next);
            Grid.SetColumn(transport, 2);
            Children.Add(transport);

            // The track spans the row under everything: a faint rail with the bright fill on it.
            _track.Children.Add(new Border { Background = LightSoft, Opacity = .25, CornerRadius = new(2) });
            _fill.Background = Light;
            _track.Children.Add(_fill);
            _track.SizeChanged += OnTrackSizeChanged;
            Grid.SetColumnSpan(_track, 3);
            Children.Add(_track);
        }

        public void Apply(Services.MediaInfo info)
        {
            _title.Text = info.Title.Length > 0 ? info.Title : "Unknown title";
            // Unlike the wide view, this falls back to the source app rather than the album.
            _artist.Text = info.Artist.Length > 0 ? info.Artist : info.Source;
            _artist.Visibility = _artist.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            _playGlyph.Text = info.Playing ? Pause : Play;
            Enable(_prev, info.CanPrevious);
            Enable(_next, info.CanNext);
            Enable(_play, info.CanPlayPause);

            if (!ReferenceEquals(_shown, info.Art))
            {
                _shown = info.Art;
                _image.Source = info.Art;
                if (info.Art is not null) Ui.FadeIn(_image);
            }

            // The image shows only with the setting on and art present; otherwise the glyph stands
            // in.
            bool art = ShowArt && info.Art is not null;
            _image.Visibility = art ? Visibility.Visible : Visibility.Collapsed;
            _artGlyph.Visibility = art ? Visibility.Collapsed : Visibility.Visible;
            _track.Visibility = ShowProgress && info.HasTimeline ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetProgress(Services.MediaInfo info, TimeSpan position)
        {
            if (!info.HasTimeline)
            {
                return;
            }
            // Clamped to 0–1, so 200 s reported against a 180 s duration fills the track rather
            // than overflowing it.
            _value = Math.Clamp(position.TotalSeconds / info.Duration.TotalSeconds, 0, 1);
            // ActualWidth is 0 before the track's first layout, so the fill stays empty until a
            // resize recomputes it.
            _fill.Width = _track.ActualWidth * _value;
        }

        /// <summary>
        /// Reapplies the stored fraction to the new track width.
        /// </summary>
        void OnTrackSizeChanged(object? sender, SizeChangedEventArgs e) => _fill.Width = _track.ActualWidth * _value;
    }
}
