/*
 * Reads the ready drives on a polling tick for the drives widget. FetchAsync wraps Read in a
 * completed task; Read walks DriveInfo.GetDrives, skips the ones that are not ready, and turns each
 * of the rest into a DriveEntry with its letter, label, root and sizes. A drive that fails while it
 * is read is left out of that tick.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NestDock.Services;

/// <summary>One ready drive as the drives widget shows it.</summary>
/// <param name="Root">The path Explorer opens, such as "C:\".</param>
/// <param name="Letter">The root without its backslash, such as "C:".</param>
public sealed record DriveEntry(string Root, string Letter, string Label, long Total, long Free)
{
    public long Used => Total - Free;

    /// <summary>0–1; a drive that reports no size reads as empty.</summary>
    public double UsedFraction => Total > 0 ? (double)Used / Total : 0;
}

/// <summary>Polls the drives' sizes; Latest is the array of the drives that were ready.</summary>
public sealed class DrivesService : PolledService<DriveEntry[]>
{
    public static DrivesService Shared { get; } = new();

    /// <summary>Free space moves slowly, so the drives are read every half minute.</summary>
    protected override TimeSpan Interval => TimeSpan.FromSeconds(30);

    protected override Task<DriveEntry[]?> FetchAsync(CancellationToken cancel)
        => Task.FromResult<DriveEntry[]?>(Read());

    private static DriveEntry[] Read()
    {
        List<DriveEntry> drives = [];
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // An empty card reader or a disconnected share is not ready and has no sizes.
                if (!drive.IsReady) continue;
                drives.Add(new DriveEntry(drive.Name, drive.Name.TrimEnd('\\'), drive.VolumeLabel,
                                          drive.TotalSize, drive.TotalFreeSpace));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write("drive " + drive.Name, ex);
            }
        }
        return [.. drives];
    }
}
