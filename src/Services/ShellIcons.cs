/*
 * Turns a path into a frozen bitmap for the dock. Request checks a shared cache and, on a miss,
 * queues a job for one background STA thread that starts on first use. That thread either loads
 * and centre-crops a picture file, or reads the path's system image-list index and takes the 48px
 * or 256px icon from that list, falling back to the single-icon call. Icon handles become WPF
 * bitmaps, wide transparent margins are trimmed, and the handles are destroyed. Successful results
 * are cached under a size-bucketed key, and each callback is posted to the dispatcher captured
 * when its request was made.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NestDock.Services;

/// <summary>
/// Extracts real shell icons (exe icon, shortcut overlay, folder art) through the shell image
/// list, the way Explorer does (its extra-large folder/app-vendor art), with the classic
/// one-icon call as a fallback. Picture files are loaded and centre-cropped instead. Shell calls
/// need a single-threaded apartment, hence the dedicated STA worker; results cache forever.
/// </summary>
public static class ShellIcons
{
    /// <summary>
    /// Null until Queue runs; it is set once under Gate and never replaced, so the single worker
    /// drains it for the life of the process.
    /// </summary>
    private static BlockingCollection<Job>? _queue;

    /// <summary>
    /// Shared by the calling thread (Peek, Request) and the worker. Only non-null bitmaps are
    /// stored, so a failed path is tried again on its next request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource?>
        Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only looks in the cache and never starts a fetch; null means either not fetched yet or
    /// failed.
    /// </summary>
    public static BitmapSource? Peek(string path, int px, bool imageFile = false)
        => Cache.TryGetValue(Key(path, px, imageFile), out var src) ? src : null;

    /// <summary>Fetches on the STA worker; the callback fires on the UI dispatcher with null on
    /// failure (after which the caller's fallback glyph should stay).</summary>
    public static void Request(string path, int px, Action<BitmapSource?> done, bool imageFile = false)
    {
        var key = Key(path, px, imageFile);
        // A cache hit calls back synchronously on the caller's thread, before Request returns, not
        // through the dispatcher.
        if (Cache.TryGetValue(key, out var cached)) { done(cached); return; }
        // Captured on the requesting thread because the worker has no dispatcher of its own; with
        // no Application, the current thread's dispatcher is used.
        var ui = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        Queue().Add(new Job(key, path, px, imageFile, done, ui));
    }

    /// <summary>
    /// Example: a 32px shell request for C:\a.lnk maps to s|48|C:\a.lnk, and a 64px picture request
    /// for the same path maps to i|256|C:\a.lnk.
    /// </summary>
    private static string Key(string path, int px, bool imageFile)
        // Up to 48px shares the 48px cache entry; everything else shares the 256px one.
        => (imageFile ? "i|" : "s|") + (px <= 48 ? 48 : 256) + "|" + path;

    private static readonly object Gate = new();

    /// <summary>The job channel, created on first worker start rather than with the class so
    /// casual type access (peeking at the cache) can never spawn a thread. Lazily started.</summary>
    private static BlockingCollection<Job> Queue()
    {
        lock (Gate)
        {
            // The check sits inside the lock so that two first calls from different threads cannot
            // start two workers.
            if (_queue != null) return _queue;
            _queue = new BlockingCollection<Job>();
            // A background thread never keeps the process alive; it blocks in Work waiting for
            // jobs.
            var thread = new Thread(() => Work(_queue)) { IsBackground = true, Name = "NestDock icons" };
            // Must be set before Start; the shell and image-list calls all run in this apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return _queue;
        }
    }

    private static void Work(BlockingCollection<Job> queue)
    {
        foreach (var job in queue.GetConsumingEnumerable())
        {
            BitmapSource? src = null;
            // Checked again here because an earlier job for the same key may have filled the cache
            // after this job was queued.
            if (!Cache.TryGetValue(job.Key, out src))
            {
                // An exception is logged and leaves src null, so one bad path does not end the
                // worker loop.
                try { src = job.ImageFile ? LoadPicture(job.Path, job.Px) : LoadShell(job.Path, job.Px); }
                catch (Exception ex) { Log.Write("icon " + job.Path, ex); }
                if (src != null) Cache[job.Key] = src;
            }
            // BeginInvoke returns at once, so a slow callback never stalls the worker.
            job.Ui.BeginInvoke(() =>
            {
                // A throwing callback is logged here instead of escaping into the dispatcher.
                try { job.Done(src); }
                catch (Exception ex) { Log.Write("icon callback", ex); }
            });
        }
    }

    private sealed record Job(string Key, string Path, int Px, bool ImageFile, Action<BitmapSource?> Done, Dispatcher Ui);

    /// <summary>
    /// Picture files, such as a Steam game's library art, are not shell icons — full
    /// artwork, so it is centre-cropped to a square rather than interpreted.
    /// </summary>
    private static BitmapSource? LoadPicture(string path, int px)
    {
        if (!File.Exists(path)) return null;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards and
        // the image can be frozen.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        img.UriSource = new Uri(path);
        img.EndInit();
        img.Freeze();
        // Example: a 300x200 image gives side 200 and a crop starting at x 50, y 0. px is not used
        // to resize.
        int side = Math.Min(img.PixelWidth, img.PixelHeight);
        if (side <= 0) return null;
        if (img.PixelWidth == img.PixelHeight) return img;
        var crop = new CroppedBitmap(img, new Int32Rect(
            (img.PixelWidth - side) / 2, (img.PixelHeight - side) / 2, side, side));
        crop.Freeze();
        return crop;
    }

    private static BitmapSource? LoadShell(string path, int px)
    {
        // First ask for the file's system image-list index.
        var info = new SHFILEINFO();
        // The two fixed-length Unicode buffers are included in this size, matching what the native
        // call fills.
        uint size = (uint)Marshal.SizeOf<SHFILEINFO>();
        IntPtr ok = SHGetFileInfo(path, 0, ref info, size, SHGFI_SYSICONINDEX);
        if (ok == IntPtr.Zero)
        {
            // A path that cannot be stat'ed (a network share shortcut, a cloud placeholder) comes back
            // as nothing. Explorer retries with USEFILEATTRIBUTES, which derives the icon from the
            // NAME instead of touching the file: directories get the folder image, files the null
            // image whose overlay is still the right "this is a shortcut" mark.
            bool folder = Directory.Exists(path) || path.EndsWith('\\') || path.EndsWith('/');
            ok = SHGetFileInfo(path, folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL,
                               ref info, size, SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES);
        }
        if (ok != IntPtr.Zero)
        {
            // The list follows the cache bucket: requests up to 48px use the extra-large list,
            // larger ones the jumbo list.
            var viaList = FromImageList(px <= 48 ? SHIL_EXTRALARGE : SHIL_JUMBO, info.iIcon);
            if (viaList != null) return viaList;
        }

        // Last resort: the classic one-icon call, occasionally the only thing that answers.
        var info2 = new SHFILEINFO();
        // Reached when both index lookups fail or the image list yields no icon. hIcon is checked
        // as well before it is converted.
        if (SHGetFileInfo(path, 0, ref info2, size, SHGFI_ICON) != IntPtr.Zero && info2.hIcon != IntPtr.Zero)
            return FromHIcon(info2.hIcon);
        return null;
    }

    private static BitmapSource? FromImageList(int list, int index)
    {
        var iid = IidImageList;
        // Any non-zero HRESULT gives up, so LoadShell can move on to its last resort.
        int hr = SHGetImageList(list, ref iid, out var unk);
        if (hr != 0 || unk == IntPtr.Zero) return null;
        try
        {
            // The runtime wrapper holds its own reference, so releasing unk in finally does not
            // invalidate imgList.
            var imgList = (IImageList)Marshal.GetObjectForIUnknown(unk);
            hr = imgList.GetIcon(index, ILD_TRANSPARENT, out var hIcon);
            if (hr != 0 || hIcon == IntPtr.Zero) return null;
            return FromHIcon(hIcon);
        }
        finally { Marshal.Release(unk); }
    }

    private static BitmapSource? FromHIcon(IntPtr hIcon)
    {
        try
        {
            // This method owns the handle: finally destroys it whether conversion succeeds or
            // throws.
            var src = TrimEmptyBorder(Imaging.CreateBitmapSourceFromHIcon(
                hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
            // The CroppedBitmap that TrimEmptyBorder may return is frozen here too.
            if (src.CanFreeze) src.Freeze();
            return src;
        }
        finally { DestroyIcon(hIcon); }
    }

    /// <summary>
    /// Many .exe icons carry a large transparent border — the glyph drawn tiny inside the same
    /// square box, so every surface that shows it large downscales a scrap of artwork into mush.
    /// Crop the transparent margin so a full-size glyph comes back. Only touches icons that are
    /// clearly mostly empty; plain artwork is left exactly as the shell drew it.
    /// </summary>
    private static BitmapSource TrimEmptyBorder(BitmapSource source)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        // Icons smaller than 128px, such as 48px ones, are never trimmed.
        if (w < 128 || h < 128) return source;
        // Converted so that alpha is byte 3 of every 4-byte pixel read below.
        var bgra = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = w * 4;
        var px = new byte[stride * h];
        bgra.CopyPixels(px, stride, 0);

        int left = w, top = h, right = -1, bottom = -1;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // Alpha of 12 or less counts as empty, so faint haze does not widen the bounding box.
            if (px[y * stride + x * 4 + 3] <= 12) continue;
            if (x < left) left = x;
            if (x > right) right = x;
            if (y < top) top = y;
            if (y > bottom) bottom = y;
        }
        // No pixel passed the alpha test, so a fully transparent icon is returned unchanged.
        if (right < 0) return source;
        // Example on a 256 square: opaque pixels spanning x 96 to 159 and y 100 to 155 give cw 64
        // and ch 56. Since 64 is under 158.72, trimming goes ahead.
        int cw = right - left + 1, ch = bottom - top + 1;
        // Only icons where the opaque bounding box is well under the full square carry genuine
        // transparent border worth removing.
        if (Math.Max(cw, ch) > w * 0.62) return source;

        // Keep the square form (the glyph only fills a part of it) and re-centre it without
        // clipping anything.
        int side = Math.Min(Math.Min(w, h), Math.Max(cw, ch) + 4);
        // Continuing the example: side is min(256, 68) = 68, and both centres are 256 / 2 = 128,
        // so x0 and y0 are 94. The +4 leaves a 2px margin, and the clamp keeps the square inside
        // the source.
        int x0 = Math.Clamp((left + right + 1) / 2 - side / 2, 0, w - side);
        int y0 = Math.Clamp((top + bottom + 1) / 2 - side / 2, 0, h - side);
        return new CroppedBitmap(source, new Int32Rect(x0, y0, side, side));
    }

    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    /// <summary>Imagelist access by vtable so the app needs no extra COM projection package.</summary>
    [ComImport]
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImageList
    {
        /// <summary>
        /// Declared in vtable order, so GetIcon is reached by slot position; removing or reordering
        /// the entries before it would call the wrong slot.
        /// </summary>
        [PreserveSig] int Add(IntPtr hbmImage, IntPtr hbmMask, ref int pi);
        [PreserveSig] int ReplaceIcon(int i, IntPtr hicon, ref int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, IntPtr hbmImage, IntPtr hbmMask);
        [PreserveSig] int AddMasked(IntPtr hbmImage, int crMask, ref int pi);
        [PreserveSig] int Draw(IntPtr pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, out IntPtr picon);
    }

    /// <summary>
    /// Imported by ordinal, not by name.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "#727")]
    private static extern int SHGetImageList(int list, ref Guid iid, out IntPtr image);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_LARGEICON = 0;
    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const int SHIL_EXTRALARGE = 2; // 48px
    private const int SHIL_JUMBO = 4;      // 256px
    private const int ILD_TRANSPARENT = 1;
    /// <summary>
    /// Must equal the Guid on IImageList; it asks SHGetImageList for that interface.
    /// </summary>
    private static readonly Guid IidImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    /// <summary>
    /// Sequential Unicode layout with fixed-length buffers, so Marshal.SizeOf and the native call
    /// agree on size and field offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }
}
