/*
 * Samples processor, memory, network, graphics and disk figures on each polling tick and keeps the
 * last sixty readings of the five charted series. FetchAsync wraps Sample in a completed task.
 * Sample turns cumulative processor times and per-adapter byte counters into deltas against the
 * values the previous tick left, so the constructor seeds them before any tick runs. GpuCounter
 * owns a PDH query that it reopens periodically and switches off after repeated failures.
 * GetHistory copies the lists under the same lock Sample holds, so a reader never sees a
 * half-appended window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NestDock.Services;

/// <summary>One tick of the dock's system meters.</summary>
/// <param name="Disk">Used share (0–100) of the volume that holds Windows.</param>
public sealed record SystemSnapshot(double Cpu, double Ram, double RamUsed, double RamTotal,
                                    double? Gpu, double Down, double Up, double Disk, string DiskLabel);

/// <summary>The rolling window of recent readings the charts draw. GPU records zero where there is none.</summary>
public sealed record SystemHistory(double[] Cpu, double[] Ram, double[] Gpu, double[] Down, double[] Up);

/// <summary>
/// Feeds the dock's CPU, memory, GPU, disk and network meters from a single background tick.
/// The network figures are byte rates taken over the real elapsed time.
/// </summary>
public sealed class SystemStatsService : PolledService<SystemSnapshot>
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and all counter baselines live in
    /// it.
    /// </summary>
    public static SystemStatsService Shared { get; } = new();

    /// <summary>60 samples at 1 Hz.</summary>
    const int Capacity = 60;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(1);

    /// <summary>
    /// Held by both Sample and GetHistory; the baselines and history lists are only touched under
    /// it.
    /// </summary>
    readonly object _gate = new();

    protected override Task<SystemSnapshot?> FetchAsync(CancellationToken cancel)
        => Task.FromResult(Sample());

    ulong _idle, _kernel, _user;   // cumulative counters held between ticks
    /// <summary>
    /// Stopwatch timestamp of the last accepted sample; it both rejects calls that come too close
    /// together and supplies the divisor for the network rates.
    /// </summary>
    long _stamp;
    int _ticks;                    // counter and NIC reads are microseconds, so only the disk scan is throttled
    double _diskPercent;           // carried between the ticks that skip the disk read
    string _diskLabel = "";

    readonly List<double> _cpu = new(), _ram = new(), _gpu = new(), _down = new(), _up = new();
    /// <summary>
    /// Keyed by adapter Id; holds each adapter's cumulative received and sent bytes from the
    /// previous read.
    /// </summary>
    readonly Dictionary<string, (long In, long Out)> _nics = new();
    readonly GpuCounter _gpuCounter = new();

    private SystemStatsService()
    {
        // Seeds the processor baselines so the first tick measures a one-tick delta rather than
        // time since boot.
        SysNative.GetSystemTimes(out _idle, out _kernel, out _user);
        _stamp = Stopwatch.GetTimestamp();
        // With seconds at 0 the rate check fails and both outputs are zero; only the filling of
        // _nics matters here.
        ReadNetwork(out _, out _, 0);   // prime the byte counters so the first real tick is a rate, not a lifetime total
    }

    /// <summary>The recent window, copies, safe to read while the poller appends.</summary>
    public SystemHistory GetHistory()
    {
        // ToArray gives the caller its own arrays, so later appends and trims cannot change what
        // it holds.
        lock (_gate) return new SystemHistory(_cpu.ToArray(), _ram.ToArray(), _gpu.ToArray(), _down.ToArray(), _up.ToArray());
    }

    /// <summary>
    /// One coherent reading. Null when two calls land closer together than is worth measuring.
    /// </summary>
    SystemSnapshot? Sample()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            var seconds = Stopwatch.GetElapsedTime(_stamp, now).TotalSeconds;
            // A rejected call leaves _stamp alone, so the next call measures from the older
            // timestamp.
            if (seconds < 0.25) return null;
            _stamp = now;

            double cpu = 0;
            if (SysNative.GetSystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time from GetSystemTimes includes idle time, so busy share is 1 −
                // idle/(kernel+user): idle 600, kernel 800, user 200 gives 1 − 600/1000 = 40%.
                var idleDelta = (double)(idle - _idle);
                var total = (double)(kernel - _kernel) + (double)(user - _user);
                if (total > 0) cpu = Math.Clamp((1 - idleDelta / total) * 100, 0, 100);
                // Baselines advance only on success; after a failed call the tick reports 0 and
                // the next success covers the longer span.
                _idle = idle; _kernel = kernel; _user = user;
            }

            // GlobalMemoryStatusEx requires the structure's length to be filled in before the
            // call.
            var status = new SysNative.MemoryStatusEx { Length = (uint)Marshal.SizeOf<SysNative.MemoryStatusEx>() };
            double ram = 0, totalRam = 0, usedRam = 0;
            if (SysNative.GlobalMemoryStatusEx(ref status))
            {
                totalRam = status.TotalPhys;
                usedRam = status.TotalPhys - status.AvailPhys;
                // For example, 16 GiB total with 4 GiB available gives 12 GiB used and 75%.
                ram = totalRam > 0 ? Math.Clamp(usedRam / totalRam * 100, 0, 100) : 0;
            }

            // seconds is the real gap since the last accepted sample, such as 1.02, not the
            // nominal one-second interval.
            ReadNetwork(out var down, out var up, seconds);
            // Null when the counter is unavailable; the snapshot keeps that null while the history
            // records zero.
            var gpu = _gpuCounter.Read();

            // Disk is the only one of these that touches the drive. Everything above is a counter
            // read or a syscall and rides the 1 Hz tick; the disk figure moves slowly, so it is
            // refreshed every 30 ticks.
            if (_ticks++ % 30 == 0) ReadDisk();

            // Every accepted tick pushes exactly one value to each list, so the five series stay
            // the same length and aligned in time.
            Push(_cpu, cpu);
            Push(_ram, ram);
            Push(_gpu, gpu ?? 0);   // no readable counter records zero
            Push(_down, down);
            Push(_up, up);

            // The disk figures come from the last successful ReadDisk; until one succeeds they are
            // 0 and an empty label.
            return new SystemSnapshot(cpu, ram, usedRam, totalRam, gpu, down, up, _diskPercent, _diskLabel);
        }
    }

    /// <summary>
    /// Trims from the front, so the 61st value evicts the oldest and the list never holds more than
    /// Capacity.
    /// </summary>
    static void Push(List<double> list, double value)
    {
        list.Add(value);
        while (list.Count > Capacity) list.RemoveAt(0);
    }

    void ReadDisk()
    {
        try
        {
            // The Windows system drive, resolved from where Windows actually is rather than assuming
            // C:. The label drops the trailing backslash that DriveInfo wants.
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var drive = new DriveInfo(root);
            // A drive that is not ready or reports no size leaves the previous figures in place.
            if (drive.IsReady && drive.TotalSize > 0)
            {
                // For example, 500 GB total with 125 GB free gives (1 − 0.25) × 100 = 75.
                _diskPercent = (1.0 - (double)drive.TotalFreeSpace / drive.TotalSize) * 100.0;
                _diskLabel = root.TrimEnd('\\');
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    void ReadNetwork(out double down, out double up, double seconds)
    {
        long inBytes = 0, outBytes = 0;
        try
        {
            // Ids read on this pass; anything in _nics that is not here is pruned after the loop.
            var seen = new HashSet<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

                // Virtual switches, tunnel and pseudo adapters carry Windows's own chatter rather than what
                // the user is downloading, so they are excluded on their description and name.
                var label = nic.Description + " " + nic.Name;
                // Excluded adapters never reach seen, so any entry they had in _nics is removed
                // below.
                if (label.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                    || label.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
                    || label.Contains("VMware", StringComparison.OrdinalIgnoreCase)
                    || label.Contains("Pseudo", StringComparison.OrdinalIgnoreCase)) continue;
                var stats = nic.GetIPStatistics();
                var inNow = stats.BytesReceived;
                var outNow = stats.BytesSent;
                seen.Add(nic.Id);

                // An adapter seen for the first time only records its baseline and adds nothing to
                // this tick's totals.
                if (_nics.TryGetValue(nic.Id, out var before))
                {
                    // A negative step means the adapter reset or was re-enumerated; that sample is dropped
                    // rather than carried as a million-megabit spike across one whole tick.
                    if (inNow >= before.In) inBytes += inNow - before.In;
                    if (outNow >= before.Out) outBytes += outNow - before.Out;
                }
                // The baseline is replaced even after a negative step, so the next tick measures
                // from the reset value.
                _nics[nic.Id] = (inNow, outNow);
            }

            // Adapters that have gone away are dropped, so the table does not grow on a long-running box.
            foreach (var id in new List<string>(_nics.Keys))
                if (!seen.Contains(id)) _nics.Remove(id);
        }
        catch (Exception x) when (x is NetworkInformationException or InvalidOperationException) { }

        // A gap over five seconds, such as after sleep, reports zero rates, although the baselines
        // above were still refreshed. For example, 2,000,000 bytes received over 1.0 s gives
        // 2,000,000 bytes per second.
        var has = seconds > 0 && seconds <= 5;
        down = has ? inBytes / seconds : 0;
        up = has ? outBytes / seconds : 0;
    }

    /// <summary>
    /// The 3D engines' utilisation, read through PDH and summed per adapter.
    /// </summary>
    sealed class GpuCounter
    {
        const string Path = "\\GPU Engine(*engtype_3D)\\Utilization Percentage";

        nint _query, _counter;
        /// <summary>
        /// Stopwatch timestamp of the last successful Open, checked against RefreshAfter.
        /// </summary>
        long _opened;
        bool _primed;       // the first sample only establishes a baseline
        int _failures;      // three consecutive misses are taken for "this machine has no readable 3D GPU engine"
        double _last;       // held across a dropped sample so the line does not fall off a cliff
        bool _hasValue;

        const int Retries = 3;

        /// <summary>
        /// Seconds after which the query is reopened, so the wildcard picks up the instances of
        /// processes started since.
        /// </summary>
        const double RefreshAfter = 20;

        const uint FormatDouble = 0x00000200;    // PDH_FMT_DOUBLE
        /// <summary>
        /// Returned by the size-only call when instances exist and a buffer is needed.
        /// </summary>
        const uint PDH_MORE_DATA = 0x800007D2;

        /// <returns>
        /// 0–100 for the busiest adapter; the previous value across a dropped sample; null when the
        /// counter cannot be read.
        /// </returns>
        public double? Read()
        {
            try
            {
                // The wildcard expands to per-process instances, so the set changes as processes start
                // and exit; the query is reopened on a fixed cadence to follow it.
                if (_failures >= Retries) return null;
                // A reopen closes the old query and clears _primed, so that tick returns the held
                // value instead of a fresh reading.
                if (_query == nint.Zero || Stopwatch.GetElapsedTime(_opened).TotalSeconds > RefreshAfter)
                    Open();
                if (_query == nint.Zero) return null;

                if (SysNative.PdhCollectQueryData(_query) != 0) return Fail();
                // Utilisation is a rate, so PDH needs two collections; the first one after opening
                // only sets the baseline.
                if (!_primed) { _primed = true; return _hasValue ? _last : 0; }

                var sum = Sum();
                if (sum is null) return Fail();

                // A good read clears the miss count, so only consecutive misses switch the counter
                // off.
                _failures = 0;
                _hasValue = true;
                return _last = sum.Value;
            }
            catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException or SEHException or AccessViolationException)
            {
                // Every one of these is a property of the machine, not of the moment, so the counter stays off.
                _failures = Retries;
                return null;
            }
        }

        /// <summary>A missed sample: the query is reopened next time, and after three in a row the counter stays off.</summary>
        double? Fail()
        {
            _failures++;
            Close();
            // The first and second consecutive misses return the held value; the third returns
            // null, and Read returns null on every later call.
            if (_failures < Retries) return _hasValue ? _last : 0;
            return null;
        }

        void Open()
        {
            Close();   // disposes the old query before the handle that refers to it is overwritten

            // Either step failing means the counter is unavailable on this machine.
            if (SysNative.PdhOpenQueryW(null, nint.Zero, out _query) != 0) { _query = nint.Zero; _failures = Retries; return; }
            // English counter names are accepted regardless of the Windows display language.
            if (SysNative.PdhAddEnglishCounterW(_query, Path, nint.Zero, out _counter) != 0)
                { Close(); _failures = Retries; return; }

            _opened = Stopwatch.GetTimestamp();
            _primed = false;
        }

        void Close()
        {
            if (_query != nint.Zero) SysNative.PdhCloseQuery(_query);
            // Zeroing both handles makes a second Close harmless and forces Read to call Open
            // again.
            _query = _counter = nint.Zero;
            _primed = false;
        }

        /// <returns>
        /// The busiest adapter: each adapter is the sum of its own engines, and the adapter with the most
        /// load is what the card is doing. Null when the expanded set cannot be read. Zero when the set is
        /// empty, which happens until something actually runs on the engine.
        /// </returns>
        double? Sum()
        {
            var size = 0u; var items = 0u;
            // With a zero size and no buffer, this call only asks PDH how many bytes the array
            // needs.
            var status = SysNative.PdhGetFormattedCounterArrayW(_counter, FormatDouble, ref size, ref items, nint.Zero);
            if (status == PDH_MORE_DATA)
            {
                var buffer = Marshal.AllocHGlobal((int)size);
                try
                {
                    status = SysNative.PdhGetFormattedCounterArrayW(_counter, FormatDouble, ref size, ref items, buffer);
                    if (status != 0) return null;

                    var load = new Dictionary<string, double>();
                    var entrySize = Marshal.SizeOf<SysNative.PdhItem>();
                    for (var i = 0; i < items; i++)
                    {
                        var item = Marshal.PtrToStructure<SysNative.PdhItem>(buffer + i * entrySize);
                        // Skips instances whose status is neither valid nor a new instance's first
                        // reading.
                        if (item.Status != 0 && item.Status != PDH_NEW_DATA) continue;
                        var name = Marshal.PtrToStringUni(item.Name) ?? "";
                        // For example, engines at 30 and 25 on one adapter sum to 55; with 10 on
                        // another adapter, busiest becomes 55.
                        load[Adapter(name)] = load.GetValueOrDefault(Adapter(name)) + item.Value;
                    }

                    var busiest = 0.0;
                    // Each adapter's total is clamped before comparison, so a sum above 100 reads
                    // as 100.
                    foreach (var total in load.Values) busiest = Math.Max(busiest, Math.Clamp(total, 0, 100));
                    return busiest;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // Success on the size-only call means no instances exist yet, which reads as zero
            // load.
            return status == 0 ? 0.0 : null;
        }

        // PDH_CSTATUS_NEW_DATA: a valid first reading of a new instance.
        const uint PDH_NEW_DATA = 0x00000001;

        /// <summary>
        /// The adapter key: everything from <c>luid_</c> up to <c>_eng_</c>, so the pid is dropped and one
        /// adapter's engines are summed together. Instances without it share the key "0".
        /// </summary>
        static string Adapter(string instance)
        {
            var luid = instance.IndexOf("luid_", StringComparison.Ordinal);
            var eng = instance.IndexOf("_eng_", StringComparison.Ordinal);
            // For example, "pid_4_luid_X_phys_0_eng_1_engtype_3D" yields "luid_X_phys_0".
            return luid < 0 || eng <= luid ? "0" : instance[luid..eng];
        }
    }
}
