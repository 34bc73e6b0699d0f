/*
 * Finds a display name and an icon for the process behind a volume-mixer session. Win32 maps the
 * pid to an executable path, then that path gives a version-info description and a shell icon, and
 * both results are stored in Cache. Describe is the entry point, with PathOf, IconOf and CleanName
 * feeding it. Failures give a fallback name and a null icon rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NestDock.Services;

/// <summary>Names and icons for the programs that show up as volume-mixer sessions.
///
/// An app's own title is often an empty string or a string like "@%SystemRoot%\…"; the name the user
/// sees should be whatever the executable knows about itself (its description in version info, as the
/// system's own volume mixer shows it). Both lookups touch the disk and the shell, so their results are
/// cached per executable — a session's name/icon never change for that run of the process.</summary>
internal static class AppInfo
{
    /// <summary>
    /// Entries are keyed by executable path, ignoring case, so every process of the same program
    /// shares one entry however its path is cased.
    /// </summary>
    private static readonly Dictionary<string, (string Name, ImageSource? Icon)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Name and icon for a pid's executable, falling back to the session's own name (and no
    /// icon). Pid 0 — system sounds — has its own name and no file to ask about.</summary>
    public static (string Name, ImageSource? Icon) Describe(uint pid, bool systemSounds, string? sessionName)
    {
        if (systemSounds || pid == 0) return ("System sounds", null);

        var path = PathOf(pid);
        // When no path is found nothing is cached. For example, pid 4812 with a blank session name
        // becomes "App 4812".
        if (path == null) return (CleanName(sessionName) ?? "App " + pid, null);
        if (Cache.TryGetValue(path, out var hit)) return hit;

        var name = "";
        try { name = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription ?? ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { /* no version resource or no access: the name below is the best answer available */ }
        // The fallback order is file description, then a real session name, then the file name. So
        // C:\Apps\player.exe with neither of the first two gives "player".
        if (string.IsNullOrWhiteSpace(name)) name = CleanName(sessionName) ?? Path.GetFileNameWithoutExtension(path);
        return Cache[path] = (name.Trim(), IconOf(path));
    }

    /// <summary>A session's own name when it is a real one: blank or template names
    /// ("@%SystemRoot%\…") are not worth showing.</summary>
    private static string? CleanName(string? name) =>
        string.IsNullOrWhiteSpace(name) || name.StartsWith('@') ? null : name;

    /// <summary>The executable behind a pid, if ours can open it: failure (most often "access denied"
    /// for a process of a different privilege level) is the caller's "no icon, fallback name" path.</summary>
    private static string? PathOf(uint pid)
    {
        var h = SysNative.OpenProcess(SysNative.ProcessQueryLimitedInformation, false, pid);
        if (h == nint.Zero) return null;
        try
        {
            var buf = new char[1024];
            // len goes in as the buffer capacity in characters and comes back as the number of
            // characters written, which sets the length of the new string.
            var len = (uint)buf.Length;
            return SysNative.QueryFullProcessImageNameW(h, 0, buf, ref len) ? new string(buf, 0, (int)len) : null;
        }
        finally { SysNative.CloseHandle(h); }
    }

    /// <summary>The program's icon as a frozen WPF image (null: the shell has none to give).</summary>
    private static ImageSource? IconOf(string path)
    {
        SysNative.ShFileInfo info = default;
        // A zero return or a zero icon handle both mean there is no icon. In that case there is no
        // handle to destroy, which is why this return comes before the try.
        if (SysNative.SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf<SysNative.ShFileInfo>(),
                SysNative.ShgfiIcon) == nint.Zero || info.Icon == nint.Zero)
            return null;
        try
        {
            // CreateBitmapSourceFromHIcon copies the pixels into a bitmap we own, after which the
            // HICON is ours to destroy.
            var bmp = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Once frozen, the bitmap can be cached and used from any thread.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
        { /* no icon content on that handle: the session keeps the fallback glyph */ return null; }
        finally { SysNative.DestroyIcon(info.Icon); }
    }
}
