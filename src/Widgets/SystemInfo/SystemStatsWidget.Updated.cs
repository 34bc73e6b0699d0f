/*
 * The update half of SystemStatsWidget: OnUpdated runs on Start, on every tick of the shared stats
 * service and on every settings change. It shows or hides the rows through Apply, reloads each
 * chart from the service's history and writes each row's reading through Row.Show.
 */
using NestDock.Services;

namespace NestDock.Widgets.SystemInfo;

public sealed partial class SystemStatsWidget
{
    /// <summary>
    /// Until the service has a first reading the rows keep their "–" and every row stays shown.
    /// </summary>
    private void OnUpdated()
    {
        var stats = SystemStatsService.Shared.Latest;
        if (stats is null) return;

        // A null GPU figure means the machine has no readable counter, so the GPU row is hidden.
        Apply(stats.Gpu is not null);

        // Percent charts keep a ceiling of at least 100; the network charts follow their own peak.
        var history = SystemStatsService.Shared.GetHistory();
        _cpu.Fill(history.Cpu, 100);
        _ram.Fill(history.Ram, 100);
        _gpu.Fill(history.Gpu, 100);
        _down.Fill(history.Down);
        _up.Fill(history.Up);

        _cpu.Show(SysFormat.Percent(stats.Cpu), "", stats.Cpu);
        _ram.Show(SysFormat.Percent(stats.Ram), SysFormat.Size((long)stats.RamUsed) + " used", stats.Ram);
        _gpu.Show(SysFormat.Percent(stats.Gpu ?? 0), "", stats.Gpu ?? 0);
        // The rates are bytes per second; the load argument is ignored for them.
        _down.Show(SysFormat.Size((long)stats.Down) + "/s", "", 0);
        _up.Show(SysFormat.Size((long)stats.Up) + "/s", "", 0);
    }
}
