/*
 * Watches the Windows clipboard through a hidden message-only window and turns each change into a
 * text or image history entry. Subscribing to Changed starts the listener, and removing the last
 * handler stops it. Update messages drive Update, which runs one read at a time, skips copies made
 * by Copy itself and content whose owner opts out, captures on the UI thread and builds image
 * entries on a worker thread. Add, Trim and the pin methods keep the list newest first and
 * bounded, and keep full PNGs only for recent or pinned images. The list has no locking, and only
 * image building leaves the calling thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NestDock.Services;

/// <summary>Keeps a short in-memory history of the Windows clipboard.</summary>
public sealed class ClipboardService
{
    public static ClipboardService Shared { get; } = new();

    /// <summary>
    /// Caps the entry count, but only unpinned entries are ever trimmed, so pinned entries can push
    /// the list past this.
    /// </summary>
    public const int MaxItems = 50;
    /// <summary>
    /// Among unpinned images, only this many of the newest keep their full PNG; older ones keep
    /// just the thumbnail.
    /// </summary>
    public const int KeepFullImages = 5;
    /// <summary>
    /// Length in pixels of the longer side of a thumbnail.
    /// </summary>
    public const int ThumbSize = 240;
    /// <summary>
    /// Text is cut to this length before hashing, so two texts that differ only after it become one
    /// entry.
    /// </summary>
    public const int MaxTextLength = 50_000;
    public const int MaxPinnedImageBytes = 4 * 1024 * 1024;

    // Parent handle that makes the listener a message-only window.
    private static readonly IntPtr MessageOnly = new(-3);
    /// <summary>
    /// Message sent to windows registered through AddClipboardFormatListener.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr newOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern UIntPtr GlobalSize(IntPtr handle);

    /// <summary>
    /// Kept newest first; index 0 is the most recent copy.
    /// </summary>
    private readonly List<ClipEntry> _items = [];
    private Action? _changed;
    private HwndSource? _sink;
    /// <summary>
    /// Stamped by Copy; ReadOnce ignores any update within 900 ms of it, so the service does not
    /// record its own writes.
    /// </summary>
    private DateTime _selfSetAt = DateTime.MinValue;
    /// <summary>
    /// _busy marks a read in progress, and _again records that another update arrived during it.
    /// </summary>
    private bool _busy;
    private bool _again;
    /// <summary>
    /// Registered format ids; RegisterClipboardFormat returns zero when registration fails.
    /// </summary>
    private uint _excludeFormat, _ignoreFormat, _canIncludeFormat;

    public IReadOnlyList<ClipEntry> Items => _items;

    public event Action? Changed
    {
        // The first subscriber starts the listener and removing the last one stops it.
        add { var first = _changed is null; _changed += value; if (first) Begin(); }
        remove { _changed -= value; if (_changed is null) End(); }
    }

    private void Raise()
    {
        var handlers = _changed;
        if (handlers is null) return;
        // Each handler runs in its own try, so one throwing subscriber does not keep the rest from
        // being notified.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action)handler)(); }
            catch (Exception ex) { Log.Write("clipboard subscriber", ex); }
        }
    }

    private void Begin()
    {
        try
        {
            // Other apps put these formats on the clipboard to mark content that should not be
            // monitored or kept in history.
            _excludeFormat = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
            _ignoreFormat = RegisterClipboardFormat("Clipboard Viewer Ignore");
            _canIncludeFormat = RegisterClipboardFormat("CanIncludeInClipboardHistory");
            // A zero-size window parented to the message-only handle shows nothing and exists only
            // to receive messages.
            var parameters = new HwndSourceParameters("NestDockClipboard")
            {
                ParentWindow = MessageOnly,
                WindowStyle = 0,
                Width = 0,
                Height = 0,
            };
            _sink = new HwndSource(parameters);
            _sink.AddHook(WndProc);
            if (!AddClipboardFormatListener(_sink.Handle))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Seeds an empty history with whatever is already on the clipboard.
            if (_items.Count == 0)
                Update();
        }
        catch (Exception ex)
        {
            Log.Write("clipboard listener", ex);
            // Any failure tears the listener down again, leaving _sink null.
            End();
        }
    }

    private void End()
    {
        // The field is cleared before disposal, so a read still in flight sees a null _sink, stops
        // looping and drops its result.
        var sink = _sink;
        _sink = null;
        if (sink is null) return;
        try
        {
            RemoveClipboardFormatListener(sink.Handle);
            sink.RemoveHook(WndProc);
            sink.Dispose();
        }
        catch (Exception ex) { Log.Write("clipboard listener stop", ex); }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            handled = true;
            Update();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Updates that arrive while a read is awaiting only set _again. Three updates during one read
    /// therefore cause a single extra pass, not three overlapping reads.
    /// </summary>
    private async void Update()
    {
        if (_busy) { _again = true; return; }
        _busy = true;
        try
        {
            do
            {
                _again = false;
                await ReadOnce();
            }
            while (_again && _sink is not null);
        }
        catch (Exception ex) { Log.Write("clipboard read", ex); }
        finally { _busy = false; }
    }

    private async System.Threading.Tasks.Task ReadOnce()
    {
        // Skips updates within 900 ms of Copy writing to the clipboard.
        if ((DateTime.UtcNow - _selfSetAt).TotalMilliseconds < 900) return;
        if (IsClipboardFormatAvailable(_excludeFormat) || IsClipboardFormatAvailable(_ignoreFormat)) return;

        ClipEntry? entry = null;
        RawImage? raw = null;
        // Another process holding the clipboard open raises ExternalException. Each retry waits
        // 40, 80, … 240 ms, 840 ms in all; if all six fail, nothing is added.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // Checked inside the loop because it opens the clipboard and can throw the same
                // locked-clipboard exception.
                if (HistoryDisallowed()) return;
                (entry, raw) = Capture();
                break;
            }
            catch (ExternalException)
            {
                await System.Threading.Tasks.Task.Delay(40 * (attempt + 1));
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IOException or ArgumentException or OutOfMemoryException)
            {
                Log.Write("clipboard capture", ex);
                return;
            }
        }
        // The pixel copy happened on the UI thread; hashing, scaling and PNG encoding move to the
        // thread pool.
        if (raw is not null)
        {
            try { entry = await System.Threading.Tasks.Task.Run(() => BuildImage(raw)); }
            catch (Exception ex) { Log.Write("clipboard image", ex); return; }
        }

        // A null _sink means the listener stopped during the await, so the result is discarded.
        if (entry is not null && _sink is not null)
            Add(entry);
    }

    private bool HistoryDisallowed()
    {
        // Without the opt-out format on the clipboard, history is allowed.
        if (_canIncludeFormat == 0 || !IsClipboardFormatAvailable(_canIncludeFormat)) return false;
        if (!OpenClipboard(IntPtr.Zero))
            throw new ExternalException("Clipboard is locked", Marshal.GetLastWin32Error());
        try
        {
            var handle = GetClipboardData(_canIncludeFormat);
            if (handle == IntPtr.Zero) return false;
            // The flag is read as a 32-bit value, so blocks smaller than 4 bytes are treated as
            // allowing history.
            if (GlobalSize(handle) < (UIntPtr)4) return false;
            var data = GlobalLock(handle);
            if (data == IntPtr.Zero) return false;
            try
            {
                // A value of zero means the owner asked for the content to stay out of history.
                return Marshal.ReadInt32(data) == 0;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static (ClipEntry? Entry, RawImage? Image) Capture()
    {
        // Text wins when the clipboard holds both text and an image.
        if (Clipboard.ContainsText())
        {
            var text = Clipboard.GetText();
            // Blank or whitespace-only text is not recorded.
            if (string.IsNullOrWhiteSpace(text))
                return (null, null);
            if (text.Length > MaxTextLength)
                text = text[..MaxTextLength];
            // The hash is the text itself with a prefix, so only identical texts count as
            // duplicates.
            return (new ClipEntry
                {
                    Kind = ClipKind.Text,
                    Text = text,
                    Hash = "t:" + text,
                    IsCode = LooksLikeCode(text),
                },
                null);
        }

        if (Clipboard.ContainsImage())
        {
            var full = Clipboard.GetImage();
            return (null, full is null ? null : Grab(full));
        }

        return (null, null);
    }

    /// <summary>Pixels copied off a live clipboard bitmap, safe to pass to a background thread.</summary>
    private sealed record RawImage(byte[] Pixels, int Width, int Height);

    /// <summary>Copies just the pixels off the clipboard's bitmap, on the UI thread, before anything freezes it.</summary>
    private static RawImage? Grab(BitmapSource image)
    {
        var width = image.PixelWidth;
        var height = image.PixelHeight;
        // Caps at 60 million pixels, a 240 MB buffer at 4 bytes each, which also keeps width * 4 *
        // height within int range.
        if (width <= 0 || height <= 0 || (long)width * height > 60_000_000) return null;

        // Converting to Bgra32 makes the stride always width * 4, matching the buffer size.
        var converted = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[width * 4 * height];
        converted.CopyPixels(pixels, width * 4, 0);
        return new RawImage(pixels, width, height);
    }

    private static ClipEntry BuildImage(RawImage raw, byte[]? existingPng = null)
    {
        var width = raw.Width;
        var height = raw.Height;
        // Hashing the raw pixels lets a re-copied image, or a pinned one restored from PNG, match
        // its existing entry whatever the encoding.
        var hash = "i:" + Convert.ToHexString(SHA256.HashData(raw.Pixels));

        // The bitmaps are frozen so they can be built on a worker thread and used on the UI
        // thread.
        var full = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, raw.Pixels, width * 4);
        full.Freeze();

        // A 1920×1080 image gives scale 240/1920 = 0.125 and a 240×135 thumbnail; images no larger
        // than 240 use the full bitmap as the thumbnail.
        var scale = Math.Min(1.0, (double)ThumbSize / Math.Max(width, height));
        BitmapSource thumb = full;
        if (scale < 1)
        {
            var scaled = new TransformedBitmap(full, new ScaleTransform(scale, scale));
            var pixels = new byte[scaled.PixelWidth * 4 * scaled.PixelHeight];
            scaled.CopyPixels(pixels, scaled.PixelWidth * 4, 0);
            thumb = BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, scaled.PixelWidth * 4);
            thumb.Freeze();
        }

        // When restoring from disk, the stored PNG bytes are reused and nothing is re-encoded.
        return new ClipEntry
        {
            Kind = ClipKind.Image,
            Thumb = thumb,
            Width = width,
            Height = height,
            Hash = hash,
            FullPng = existingPng ?? Encode(full),
        };
    }

    private static byte[] Encode(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private void Add(ClipEntry entry)
    {
        // Re-copying something already in the history just bumps it back to the top.
        var existing = _items.FirstOrDefault(e => e.Hash == entry.Hash);
        if (existing is not null)
        {
            existing.Time = DateTime.Now;
            // The existing PNG is kept if present; otherwise the new one fills it in, so an image
            // whose PNG Trim dropped regains it.
            existing.FullPng ??= entry.FullPng;
            _items.Remove(existing);
            _items.Insert(0, existing);
        }
        else
        {
            _items.Insert(0, entry);
        }

        Trim();
        Raise();
    }

    private void Trim()
    {
        // Removes the oldest unpinned entry each pass and stops once only pinned entries remain.
        while (_items.Count > MaxItems)
        {
            var last = _items.FindLastIndex(e => !e.Pinned);
            if (last < 0) break;
            _items.RemoveAt(last);
        }

        // Walks newest first; the sixth and later unpinned images lose their PNG, which also makes
        // them unpinnable under CanPin.
        var kept = 0;
        foreach (var item in _items)
        {
            if (item.Kind != ClipKind.Image || item.Pinned) continue;
            if (++kept > KeepFullImages) item.FullPng = null;
        }
    }

    /// <summary>Pins a text clip brought back across a restart.</summary>
    public void AddPinnedText(string text, DateTime time)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // A clip already in the list is just pinned, and its time is left unchanged.
        var existing = _items.FirstOrDefault(e => e.Hash == "t:" + text);
        if (existing is not null)
        {
            existing.Pinned = true;
            return;
        }

        _items.Add(new ClipEntry
        {
            Kind = ClipKind.Text,
            Text = text,
            Hash = "t:" + text,
            IsCode = LooksLikeCode(text),
            Pinned = true,
            Time = time,
        });
        // Re-sorts by time so a restored pin sits among newer captures according to its age.
        var ordered = _items.OrderByDescending(e => e.Time).ToList();
        _items.Clear();
        _items.AddRange(ordered);
        Raise();
    }

    /// <summary>Pins an image clip brought back across a restart, using the PNG written to disk when it was.</summary>
    public void AddPinnedImage(byte[] png, DateTime time)
    {
        // Rejects empty data and PNGs over the pin limit.
        if (png.Length == 0 || png.Length > MaxPinnedImageBytes) return;
        using var stream = new MemoryStream(png);
        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Decoding through Grab makes the hash come out the same way as it does for live captures.
        var grabbed = Grab(decoder.Frames[0]);
        if (grabbed is null) return;

        var entry = BuildImage(grabbed, png);
        entry.Pinned = true;
        entry.Time = time;

        var existing = _items.FirstOrDefault(e => e.Hash == entry.Hash);
        if (existing is not null)
        {
            existing.Pinned = true;
            return;
        }

        _items.Add(entry);
        // These come back off disk before anything new does, so they'd otherwise all land at the bottom regardless of age.
        var ordered = _items.OrderByDescending(e => e.Time).ToList();
        _items.Clear();
        _items.AddRange(ordered);
        Raise();
    }

    /// <summary>
    /// A pinned entry can always be unpinned, and text can always be pinned. An image can be pinned
    /// only while it holds a PNG of at most 4 MB.
    /// </summary>
    public static bool CanPin(ClipEntry entry) =>
        entry.Pinned || entry.Kind == ClipKind.Text || entry.FullPng is { Length: <= MaxPinnedImageBytes };

    public void TogglePin(ClipEntry entry)
    {
        if (!CanPin(entry)) return;
        entry.Pinned = !entry.Pinned;
        // Unpinning can make Trim drop the entry or its PNG at once if the list is over a limit.
        Trim();
        Raise();
    }

    public void Remove(ClipEntry entry)
    {
        _items.Remove(entry);
        Raise();
    }

    public void ClearUnpinned()
    {
        // Pinned entries survive a clear.
        _items.RemoveAll(e => !e.Pinned);
        Raise();
    }

    /// <summary>Copies an entry back to the system clipboard.</summary>
    public bool Copy(ClipEntry entry)
    {
        var done = false;
        // Up to five attempts, sleeping 30 ms on the calling thread after each locked-clipboard
        // failure.
        for (var attempt = 0; attempt < 5 && !done; attempt++)
        {
            try
            {
                // Stamping both before and after the writes keeps the resulting update inside the
                // 900 ms window however long the retries take.
                _selfSetAt = DateTime.UtcNow;
                if (entry.Kind == ClipKind.Text)
                    Clipboard.SetText(entry.Text);
                else if (Picture(entry) is { } picture)
                    Clipboard.SetImage(picture);
                done = true;
            }
            catch (ExternalException)
            {
                System.Threading.Thread.Sleep(30);
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IOException)
            {
                Log.Write("clipboard copy back", ex);
                break;
            }
        }
        _selfSetAt = DateTime.UtcNow;

        // Because the service's own update is suppressed, the entry is moved to the top here
        // instead of through Add.
        if (done)
        {
            entry.Time = DateTime.Now;
            _items.Remove(entry);
            _items.Insert(0, entry);
            Raise();
        }
        return done;
    }

    private static BitmapSource? Picture(ClipEntry entry)
    {
        // An image whose PNG was dropped is copied back at thumbnail size.
        if (entry.FullPng is null) return entry.Thumb;
        using var stream = new MemoryStream(entry.FullPng);
        var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>Guesses whether copied text is code or a command rather than a sentence or a link.</summary>
    public static bool LooksLikeCode(string text)
    {
        // Texts under six characters are never treated as code.
        if (text.Length < 6) return false;
        var sample = text.Length > 600 ? text[..600] : text;
        var score = 0;

        // Each token adds at most one point however often it appears.
        string[] tokens = ["{", "}", "=>", ");", "();", "</", "/>", "==", "!=", "&&", "||", "::", "->", "#include", "var ", "const ", "return ", "function", "def ", "public ", "private ", "using ", "import ", "SELECT ", "<?", "<!"];
        foreach (var token in tokens)
            if (sample.Contains(token, StringComparison.Ordinal)) score++;

        var lines = sample.Split('\n');
        var indented = lines.Count(l => l.StartsWith("    ", StringComparison.Ordinal) || l.StartsWith('\t'));
        if (lines.Length > 1 && indented >= 2) score += 2;
        if (lines.Count(l => l.TrimEnd().EndsWith(';')) >= 2) score += 2;

        // "if (a == b) { x(); }" scores 5 from "{", "}", "==", ");" and "();", so it counts as
        // code. "Call me (soon);" scores only 1 for ");".
        return score >= 3;
    }
}
