/*
 * Writes the native libraries that a single-file build carries as resources out to disk, so that
 * Program can load them and point WPF's imports at them. Each build's set goes into a folder named
 * after its version; a file already there with the right length is reused, and a new one is
 * written through a temp file and a move, so a half-written library is never loaded.
 */
namespace NestDock.Core;

/// <summary>Unpacks embedded native libraries.</summary>
public static class NativeLibraries
{
    /// <summary>One library: its file name, its length in bytes, and how to open its bytes.</summary>
    public sealed record Library(string Name, long Length, Func<Stream?> Open);

    /// <summary>Writes each library into <paramref name="dir"/>\<paramref name="version"/> and returns their paths.</summary>
    public static List<string> Unpack(List<Library> libs, string dir, string version)
    {
        var folder = Path.Combine(dir, version);
        Directory.CreateDirectory(folder);
        List<string> paths = [];
        foreach (var lib in libs)
        {
            var path = Path.Combine(folder, Path.GetFileName(lib.Name));
            if (!File.Exists(path) || new FileInfo(path).Length != lib.Length)
            {
                using (var source = lib.Open() ?? throw new IOException("The resource of " + lib.Name + " is missing."))
                using (var target = File.Create(path + ".tmp"))
                    source.CopyTo(target);
                File.Move(path + ".tmp", path, true);
            }
            paths.Add(path);
        }
        return paths;
    }
}
