/*
 * The update half of SystemRingsWidget: OnUpdated runs on Start, on every tick of the shared stats
 * service and on every settings change. It shows the gauges the settings ask for, sets each one's
 * reading, and reruns Layout when the number of visible gauges has changed.
 */
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

public sealed partial class SystemRingsWidget
{
    /// <summary>
    /// Until the service has a first reading the gauges keep their "–".
    /// </summary>
    private void OnUpdated()
    {
        var stats = SystemStatsService.Shared.Latest;
        if (stats is null) return;

        // Set reports a change, so Layout only reruns when a gauge came or went. The GPU gauge
        // needs a readable counter as well as its toggle.
        var changed = Set(_cpu, Context.GetBool("cpu", true));
        changed |= Set(_ram, Context.GetBool("ram", true));
        changed |= Set(_gpu, Context.GetBool("gpu", true) && stats.Gpu is not null);
        changed |= Set(_disk, Context.GetBool("disk", true));
        if (changed) Layout();

        _cpu.Set(stats.Cpu);
        _ram.Set(stats.Ram);
        if (stats.Gpu is { } gpu) _gpu.Set(gpu);
        // The disk gauge names the drive that holds Windows once the service has read it.
        _disk.Set(stats.Disk, stats.DiskLabel.Length > 0 ? "Disk " + stats.DiskLabel : null);
    }
}
