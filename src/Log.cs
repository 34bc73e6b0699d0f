/*
 * Keeps the program's log: one timestamped line per event in nestdock.log inside the data folder.
 * Program starts it once the data folder is known; lines written before that are dropped rather
 * than failing, and a write that the disk refuses is dropped too, so logging never stops the
 * program. A lock keeps lines from the pollers' threads whole.
 */
namespace NestDock;

/// <summary>The log file in the data folder.</summary>
public static class Log
{
    private static readonly object _gate = new();

    /// <summary>Null until <see cref="Start"/> has run.</summary>
    private static string? _path;

    /// <summary>Opens the log in <paramref name="folder"/>, creating the folder when needed.</summary>
    public static void Start(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "nestdock.log");
    }

    /// <summary>Appends one line with the local time in front.</summary>
    public static void Write(string text)
    {
        if (_path is null) return;
        lock (_gate)
        {
            try { File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Logs a caught exception with what was being done when it happened.</summary>
    public static void Write(string context, Exception ex) => Write($"{context}: {ex}");
}
