/*
 * Follows the media session that Windows' transport controls call current (the player whose
 * track the volume flyout shows) and drives it. Each pass of the polling loop reads that session's
 * properties, playback info and timeline into one MediaInfo; Updated follows every pass, so a
 * change of track, state or position reaches the panels within a second. The cover is read once
 * per track and kept as a frozen bitmap, so an unchanged track hands out the same image. The
 * transport calls go to the current session and then ask for a pass at once.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Foundation;
using Windows.Media.Control;

namespace NestDock.Services;

/// <summary>What the current media session is playing, with play/pause, next and previous.</summary>
public sealed class MediaService : PolledService<MediaInfo>
{
    public static MediaService Shared { get; } = new();

    protected override TimeSpan Interval => TimeSpan.FromSeconds(1);

    /// <summary>Set by the first pass; the transport calls find the current session through it.</summary>
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>The track the cached cover belongs to: source, title, artist and album.</summary>
    private string _artKey = "";
    private ImageSource? _art;

    /// <summary>The last snapshot, <see cref="MediaInfo.None"/> before the first pass and while no
    /// session exists.</summary>
    public new MediaInfo Latest => base.Latest ?? MediaInfo.None;

    public void PlayPause() => Send(s => s.TryTogglePlayPauseAsync());
    public void Next() => Send(s => s.TrySkipNextAsync());
    public void Previous() => Send(s => s.TrySkipPreviousAsync());

    protected override async Task<MediaInfo?> FetchAsync(CancellationToken cancel)
    {
        _manager ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        if (_manager.GetCurrentSession() is not { } session) return MediaInfo.None;
        var props = await session.TryGetMediaPropertiesAsync();
        var playback = session.GetPlaybackInfo();
        var controls = playback.Controls;
        var timeline = session.GetTimelineProperties();
        var source = session.SourceAppUserModelId ?? "";
        return new MediaInfo
        {
            HasSession = true,
            Title = props.Title ?? "",
            Artist = props.Artist ?? "",
            Album = props.AlbumTitle ?? "",
            Source = ShortName(source),
            Playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            CanPlayPause = controls.IsPlayPauseToggleEnabled || controls.IsPlayEnabled || controls.IsPauseEnabled,
            CanPrevious = controls.IsPreviousEnabled,
            CanNext = controls.IsNextEnabled,
            Art = await ArtOf(string.Join("\n", source, props.Title, props.Artist, props.AlbumTitle), props),
            // The timeline counts from StartTime, which most players leave at zero.
            Position = timeline.Position - timeline.StartTime,
            Duration = timeline.EndTime - timeline.StartTime,
            // A player that never stamps its timeline leaves the time at its default; the
            // position then counts as read now.
            PositionStamp = timeline.LastUpdatedTime == default ? DateTime.UtcNow : timeline.LastUpdatedTime.UtcDateTime,
            Rate = playback.PlaybackRate ?? 1,
        };
    }

    /// <summary>The cover of the track named by <paramref name="key"/>, read on its first pass with
    /// a thumbnail; a cover that fails to load is logged once and the track goes without.</summary>
    private async Task<ImageSource?> ArtOf(string key, GlobalSystemMediaTransportControlsSessionMediaProperties props)
    {
        // Players often send the cover a moment after the title, so a track with none yet is
        // asked again on the next pass.
        if (props.Thumbnail is null) return null;
        if (key == _artKey) return _art;
        _artKey = key;
        _art = null;
        try
        {
            using var stream = (await props.Thumbnail.OpenReadAsync()).AsStreamForRead();
            var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            memory.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes during EndInit, so the bitmap can be frozen and handed to the UI thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = memory;
            image.EndInit();
            image.Freeze();
            _art = image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or COMException or InvalidOperationException)
        {
            Log.Write("media art", ex);
        }
        return _art;
    }

    /// <summary>The player's short name from its app id: "Spotify.exe" gives "Spotify", and
    /// "Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic" gives "ZuneMusic".</summary>
    private static string ShortName(string appId)
    {
        var name = appId[(appId.IndexOf('!') + 1)..];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return name[(name.LastIndexOf('.') + 1)..];
    }

    /// <summary>Runs a transport command on the current session, then reads the result at once
    /// rather than on the next pass.</summary>
    private async void Send(Func<GlobalSystemMediaTransportControlsSession, IAsyncOperation<bool>> command)
    {
        try
        {
            if (_manager?.GetCurrentSession() is { } session) await command(session);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Write("media control", ex);
        }
        Refresh();
    }
}
