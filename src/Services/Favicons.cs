/*
 * Fetches a host's /favicon.ico at most once and gives every caller the same task for the decoded,
 * frozen bitmap. GetAsync keeps one task per host in a dictionary under a lock, so callers that
 * arrive while a load is running share it. LoadAsync downloads the file, checks its size and
 * decodes it on a pool thread. A null result counts as a miss, and that host is tried again only
 * after ten minutes.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace NestDock.Services;

/// <summary>Site icons for Quick links. Downloaded once per host, then held in memory only.</summary>
public static class Favicons
{
    /// <summary>
    /// Hosts that differ only in letter case share one entry. Started is the time the load began,
    /// which decides when a miss becomes old enough to retry.
    /// </summary>
    static readonly Dictionary<string, (Task<BitmapSource?> Task, DateTime Started)> Cache = new(StringComparer.OrdinalIgnoreCase);

    // no page lookup, on purpose: following every link to its <head> is a real crawl, slow on what
    // is often the only connection, and one markup quirk away from a CPU spike. Most sites publish
    // their icon at /favicon.ico; where they don't, nothing.
    public static Task<BitmapSource?> GetAsync(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return Task.FromResult<BitmapSource?>(null);
        lock (Cache)
        {
            // a load in flight or a found icon is shared; a miss is tried again after ten minutes
            if (Cache.TryGetValue(host, out var held)
                && (!held.Task.IsCompleted || held.Task.Result is not null || DateTime.Now - held.Started < TimeSpan.FromMinutes(10)))
                return held.Task;
            // Task.Run moves the synchronous decoding work off the caller's thread, so a UI caller
            // is not held up.
            var load = Task.Run(() => LoadAsync(host));
            Cache[host] = (load, DateTime.Now);
            return load;
        }
    }

    static async Task<BitmapSource?> LoadAsync(string host)
    {
        try
        {
            using var response = await SharedHttp.Client.GetAsync($"https://{host}/favicon.ico",
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // A missing Content-Length makes this comparison false, so the byte-count check below
            // catches oversized bodies.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 1_000_000)
                return null;
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes.Length is < 16 or > 1_000_000)
                return null;
            // .ico holds several sizes; take the largest that isn't a page of them
            var decoder = BitmapDecoder.Create(new MemoryStream(bytes),
                BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            // Widths clamp at 128, then ties go to the smaller one. With frames of 16, 32, 128 and
            // 256 px, both 128 and 256 rank as 128, so 128 is chosen.
            var frame = decoder.Frames.OrderByDescending(f => Math.Min(f.PixelWidth, 128))
                .ThenBy(f => f.PixelWidth).First();
            if (frame.PixelWidth < 8)
                return null;
            // Freezing lets a bitmap built on a pool thread be used on the UI thread.
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;   // a logo we cannot draw is not an error; cache the miss and move on
        }
    }
}
