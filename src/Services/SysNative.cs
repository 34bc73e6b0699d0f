/*
 * The Win32 imports behind the system meters and the mixer's app names. SystemStatsService reads
 * processor times and memory status from kernel32 and the GPU engine counters from pdh;
 * AppInfo maps a pid to its executable through kernel32 and asks shell32 for that file's icon,
 * which user32 destroys once WPF has copied it. The structs mirror the native layouts the calls
 * fill, so their field order is fixed.
 */
using System.Runtime.InteropServices;

namespace NestDock.Services;

/// <summary>P/Invoke declarations shared by SystemStatsService and AppInfo.</summary>
internal static class SysNative
{
    /// <summary>PROCESS_QUERY_LIMITED_INFORMATION: enough to read another process's image path.</summary>
    public const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>SHGFI_ICON: SHGetFileInfoW fills <see cref="ShFileInfo.Icon"/> with the large icon.</summary>
    public const uint ShgfiIcon = 0x100;

    /// <summary>MEMORYSTATUSEX; Length must hold the struct size before the call.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>SHFILEINFOW; the two fixed-length Unicode buffers are part of the size the call fills.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    /// <summary>
    /// PDH_FMT_COUNTERVALUE_ITEM_W read as a double: the instance name, the value's status and the
    /// value itself (the union's double member, which sits on an 8-byte boundary after the status).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdhItem
    {
        public nint Name;
        public uint Status;
        public double Value;
    }

    // kernel32

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

    /// <summary>size goes in as the buffer's capacity in characters and comes back as the length written.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] buffer, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>Cumulative idle, kernel (idle included) and user time of all processors, in 100 ns units.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    // shell32 and user32

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfoW(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    // pdh: each call returns an ERROR_SUCCESS or PDH_* status code.

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint query);

    /// <summary>With a zero size and no buffer it only reports the bytes needed (PDH_MORE_DATA).</summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint items);

    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint query);
}
