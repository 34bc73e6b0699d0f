/*
 * Installs, updates and removes NestDock on this PC. Install runs the six Steps in order and
 * reports (step, fraction) to the setup window: it closes a running copy by sending "--exit" over
 * the command pipe and waiting for the single-instance mutex, copies this single-file NestDock.exe
 * into the install folder, adds the Start menu shortcut through the shell's IShellLinkW and
 * IPersistFile, writes the uninstall entry that Settings › Apps lists, and lets Integration write
 * the Run entry and the desktop menu. A per-user install lives under %LOCALAPPDATA%\Programs and
 * HKCU; an all-users install (the silent one) under Program Files and HKLM. Launch starts the
 * installed copy with "--wait-for <this pid>", so it takes the mutex once this process has gone.
 * Uninstall undoes the install and leaves the data folder alone.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using Microsoft.Win32;
using NestDock.Core;

namespace NestDock;

/// <summary>
/// Setup for NestDock: a copy of the published exe in a fixed folder, a Start menu shortcut and
/// an uninstall entry. No administrator rights are needed for the per-user install.
/// </summary>
internal static class Installer
{
    /// <summary>The installed exe keeps this name whatever the setup copy was called.</summary>
    private const string ExeName = "NestDock.exe";
    /// <summary>The entry Settings › Apps lists, under HKCU or HKLM.</summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NestDock";

    /// <summary>What each step does, in the order Install runs them; SetupWindow weighs them with
    /// its Weights, where the file copy (step 1) is the heavy one.</summary>
    public static readonly string[] Steps =
    [
        "Closing NestDock",
        "Copying files",
        "Adding it to the Start menu",
        "Adding it to Settings › Apps",
        "Setting up start with Windows",
        "Adding \"Edit widgets\" to the desktop menu",
    ];

    /// <summary>The per-user install folder, %LOCALAPPDATA%\Programs\NestDock.</summary>
    public static string InstallFolder => Folder(allUsers: false);

    /// <summary>
    /// Only a published single-file build can install, and only when it is not itself an
    /// installed copy. An empty Assembly.Location marks the single-file bundle; a dev build's
    /// NestDock.exe needs the files beside it.
    /// </summary>
    public static bool CanInstall =>
        !AppEnv.DevBuild && string.IsNullOrEmpty(typeof(Installer).Assembly.Location) && !IsInstalled;

    /// <summary>Whether this process is an installed copy: it runs from the per-user or the
    /// all-users install folder. InstalledExe tells whether one exists at all.</summary>
    public static bool IsInstalled => RunsFrom(Folder(allUsers: false)) || RunsFrom(Folder(allUsers: true));

    /// <summary>The installed copy's version as AppEnv.Version writes it ("1.2.3"), or null when
    /// nothing is installed or the file carries no version.</summary>
    public static string? InstalledVersion =>
        InstalledExe is { } exe && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var v)
            ? v.ToString(3) : null;

    /// <summary>The installed NestDock.exe, the per-user one first; null when there is none.</summary>
    internal static string? InstalledExe =>
        new[] { Exe(allUsers: false), Exe(allUsers: true) }.FirstOrDefault(File.Exists);

    /// <summary>The exe the last Install wrote, so Launch starts that one.</summary>
    private static string? _installedExe;

    /// <summary>Program Files\NestDock for all users, %LOCALAPPDATA%\Programs\NestDock for one.</summary>
    private static string Folder(bool allUsers) => allUsers
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NestDock")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NestDock");

    /// <summary>The installed exe's path for that kind of install.</summary>
    private static string Exe(bool allUsers) => Path.Combine(Folder(allUsers), ExeName);

    /// <summary>The shortcut in the user's or the common Start menu.</summary>
    private static string Shortcut(bool allUsers) => Path.Combine(Environment.GetFolderPath(allUsers
        ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), "NestDock.lnk");

    /// <summary>Where the uninstall entry goes: HKLM for all users, HKCU for one.</summary>
    private static RegistryKey Root(bool allUsers) => allUsers ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>Whether this process's exe sits directly in the folder.</summary>
    private static bool RunsFrom(string folder) =>
        string.Equals(Path.GetDirectoryName(Environment.ProcessPath), folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the six steps in order, reporting each step at 0 and 1 and the copy in between.
    /// options carries the Start with Windows and desktop menu choices; null takes the user's saved
    /// settings (the defaults on a first install). Failures throw, with a message fit to show.
    /// </summary>
    public static void Install(Action<int, double>? progress = null, AppSettings? options = null, bool allUsers = false)
    {
        var folder = Folder(allUsers);
        var target = Exe(allUsers);
        void Step(int step, Action work)
        {
            progress?.Invoke(step, 0);
            work();
            progress?.Invoke(step, 1);
        }

        Step(0, CloseRunning);
        Step(1, () =>
        {
            // Written beside the target and moved over it at the end, so a failed copy leaves the
            // installed exe as it was.
            Directory.CreateDirectory(folder);
            var partial = target + ".new";
            using (var from = File.OpenRead(Environment.ProcessPath!))
            using (var to = File.Create(partial))
            {
                var buffer = new byte[1 << 20];
                long done = 0;
                int read;
                while ((read = from.Read(buffer)) > 0)
                {
                    to.Write(buffer, 0, read);
                    done += read;
                    progress?.Invoke(1, (double)done / from.Length);
                }
            }
            File.Move(partial, target, overwrite: true);
        });
        Step(2, () => CreateShortcut(Shortcut(allUsers), target, folder));
        Step(3, () =>
        {
            using var key = Root(allUsers).CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "NestDock");
            key.SetValue("DisplayVersion", AppEnv.Version);
            key.SetValue("DisplayIcon", target);
            key.SetValue("InstallLocation", folder);
            key.SetValue("UninstallString", $"\"{target}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{target}\" --uninstall --silent");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("EstimatedSize", (int)(new FileInfo(target).Length / 1024), RegistryValueKind.DWord);
        });
        var settings = options ?? new ConfigStore(AppEnv.DataFolder).Load().Settings;
        Step(4, () => Integration.SetRun(target, settings.StartWithWindows));
        Step(5, () => Integration.SetMenu(target, settings.DesktopMenu));
        _installedExe = target;
    }

    /// <summary>
    /// Starts the installed copy and hands it this process's id, so it waits for this one to end
    /// before it reaches for the single-instance mutex.
    /// </summary>
    public static void Launch()
    {
        var exe = _installedExe ?? InstalledExe ?? throw new FileNotFoundException("NestDock isn't installed.");
        Process.Start(new ProcessStartInfo(exe, ["--wait-for", Environment.ProcessId.ToString()])
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!
        })?.Dispose();
    }

    /// <summary>Waits until the process with this id has ended; an id that is no longer running
    /// returns at once.</summary>
    public static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit();
        }
        catch (ArgumentException) { /* already gone */ }
    }

    /// <summary>Whether another process runs this very exe file.</summary>
    public static bool SameCopyRunning()
    {
        var me = Environment.ProcessPath;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(me)))
            using (process)
            {
                try
                {
                    if (process.Id != Environment.ProcessId
                        && string.Equals(process.MainModule?.FileName, me, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                // A process of another user or one that has just ended can't be read: not ours.
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            }
        return false;
    }

    /// <summary>
    /// Asks first unless silent, closes a running copy, and removes the Run entry, the desktop
    /// menu, the Start menu shortcut, the uninstall entry and the install folder. The install
    /// removed is the one this exe runs from, the per-user one otherwise. The data folder stays.
    /// </summary>
    public static void Uninstall(bool silent)
    {
        if (!silent && MessageBox.Show("Uninstall NestDock?\n\nYour widgets and settings stay in " + AppEnv.DataFolder + ".",
                "NestDock", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var allUsers = RunsFrom(Folder(allUsers: true));
        try
        {
            CloseRunning();
            Integration.Remove();
            File.Delete(Shortcut(allUsers));
            Root(allUsers).DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            // This exe and the native libraries unpacked under the install folder stay locked
            // until this process ends, so a hidden PowerShell waits for that and then removes the
            // folder.
            var folder = Folder(allUsers);
            if (Directory.Exists(folder))
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                    ["-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command",
                     $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                     $"Remove-Item -LiteralPath '{folder.Replace("'", "''")}' -Recurse -Force"])
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    // Not inside the folder, which a working directory would keep from deletion.
                    WorkingDirectory = Path.GetTempPath()
                })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SecurityException or Win32Exception)
        {
            Log.Write("uninstall", ex);
            if (!silent)
                MessageBox.Show("NestDock couldn't be fully uninstalled.\n\n" + ex.Message,
                    "NestDock", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks a running copy (the one holding this session's mutex) to exit over the command pipe
    /// and waits until it has let the mutex go. Nothing is sent when the mutex is free.
    /// </summary>
    private static void CloseRunning()
    {
        using var mutex = new Mutex(false, AppEnv.MutexName);
        try
        {
            if (!mutex.WaitOne(0))
            {
                CommandPipe.Send(["--exit"]);
                if (!mutex.WaitOne(TimeSpan.FromSeconds(20)))
                    throw new IOException("NestDock is still running. Close it from its tray icon and try again.");
            }
        }
        // The copy ended without releasing the mutex (its process is terminated): it is ours now.
        catch (AbandonedMutexException) { }
        mutex.ReleaseMutex();
    }

    /// <summary>Writes a shortcut to exe at path; the folder is its working directory.</summary>
    private static void CreateShortcut(string path, string exe, string folder)
    {
        var link = (IShellLinkW)new ShellLink();
        link.SetPath(exe);
        link.SetWorkingDirectory(folder);
        link.SetIconLocation(exe, 0);
        link.SetDescription("Live widgets on your desktop");
        ((IPersistFile)link).Save(path, true);
    }

    /// <summary>The shell's shortcut object (CLSID_ShellLink).</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// Declared in vtable order; the slots this file never calls keep their place with plain
    /// pointer parameters. Failed calls throw, with access denied as UnauthorizedAccessException.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(nint file, int max, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription(nint name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(nint dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(nint args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out ushort hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation(nint path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>IPersistFile up to Save, in vtable order (GetClassID comes from IPersist).</summary>
    [ComImport]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.Bool)] bool remember);
    }
}
