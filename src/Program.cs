/*
 * Starts the process: in a single-file build it first unpacks and loads the embedded native
 * libraries and points WPF's imports at them, then Run acts on the arguments. Uninstall, setup
 * preview and install requests run alone and exit. Otherwise the named mutex chooses the path: a
 * later copy forwards its arguments over the command pipe or asks about setup, and the first copy
 * starts the log, the WPF application, the widget host and the command listener, and runs the
 * dispatcher until shutdown. _nativeNote carries text from the native step until the log exists.
 */
using System.Runtime.InteropServices;
using NestDock.Shell;
using NestDock.UI;

namespace NestDock;

internal static class Program
{
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>
    /// Set before logging starts and written to the log only once this process holds the mutex.
    /// </summary>
    private static string _nativeNote = "";

    /// <summary>For single-file builds without embedded native libraries: loads the
    /// runtime's *_cor3.dll libraries from its native search directories in the
    /// background.</summary>
    private static void KeepNativeLibrariesLoaded()
    {
        // An empty Assembly.Location marks a single-file bundle; other builds return here.
        if (!string.IsNullOrEmpty(typeof(Program).Assembly.Location)) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // The runtime supplies a list of folders joined by the path separator; if it is
                // absent, the empty string gives no folders. A library that fails to load is
                // skipped because TryLoad returns false.
                foreach (var dir in (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "")
                             .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    if (Directory.Exists(dir))
                        foreach (var lib in Directory.EnumerateFiles(dir, "*_cor3.dll"))
                            NativeLibrary.TryLoad(lib, out nint _);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write("keep native libraries", ex);
            }
        });
    }

    /// <summary>
    /// A single-file build carries its native libraries as "native/" resources:
    /// unpack them under the install (or sandbox) folder, load them, and resolve
    /// the WPF assemblies' imports to them. Builds with a file location skip this.
    /// </summary>
    private static void LoadNativeLibraries()
    {
        var assembly = typeof(Program).Assembly;
        if (!string.IsNullOrEmpty(assembly.Location)) return;

        // Each resource is opened once only to read its length and is disposed at once; the stored
        // factory reopens it when Unpack needs the bytes. "native/foo.dll" becomes the library
        // name "foo.dll".
        var libs = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("native/", StringComparison.Ordinal))
            .Select(n => { using var s = assembly.GetManifestResourceStream(n)!;
                return new Core.NativeLibraries.Library(n["native/".Length..], s.Length, () => assembly.GetManifestResourceStream(n)); })
            .ToList();
        if (libs.Count == 0) { KeepNativeLibrariesLoaded(); return; }

        // The module version id is a GUID that is new for each build; its first 12 hex digits
        // label the unpacked set, so files from an older build are not reused.
        var version = assembly.ManifestModule.ModuleVersionId.ToString("N")[..12];
        var dir = Path.Combine(AppEnv.TestData ?? Installer.InstallFolder, "native");
        List<string> files;
        try { files = Core.NativeLibraries.Unpack(libs, dir, version); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The note keeps the reason for the log. A failure in the Temp fallback is not caught
            // here and ends startup.
            _nativeNote = $"native libraries: {dir} unusable ({ex.Message}), using Temp. ";
            dir = Path.Combine(Path.GetTempPath(), "NestDock-native");
            files = Core.NativeLibraries.Unpack(libs, dir, version);
        }
        // Keys are file names without an extension, compared without case, so an import of
        // "FOO.dll" or "foo" finds the handle stored for "foo.dll".
        var handles = new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
            handles[Path.GetFileNameWithoutExtension(file)] = NativeLibrary.Load(file);

        // Returning zero for a name that was not unpacked lets the runtime's usual search go on.
        DllImportResolver resolve = (name, _, _) =>
            handles.TryGetValue(Path.GetFileNameWithoutExtension(name), out var h) ? h : nint.Zero;
        // These types live in three WPF assemblies; Distinct keeps each assembly to a single call,
        // because a second resolver on the same assembly throws.
        foreach (var module in new[] { typeof(System.Windows.UIElement).Assembly, typeof(System.Windows.Window).Assembly,
                                       typeof(System.Windows.DependencyObject).Assembly }.Distinct())
            try { NativeLibrary.SetDllImportResolver(module, resolve); }
            catch (InvalidOperationException) { /* a resolver is already set */ }

        // Example: dir "C:\Data\native" and version "a1b2c3d4e5f6" give
        // "C:\Data\native\a1b2c3d4e5f6". The parenthesis lists the loaded names.
        _nativeNote += $"native libraries loaded from {Path.Combine(dir, version)} " +
                      $"({string.Join(", ", handles.Keys)})";

        // Clear the leftover Temp\.net\NestDock folder in the background.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Removal runs on a pool thread so startup does not wait; a missing or locked
                // folder is ignored.
                Directory.Delete(Path.Combine(Path.GetTempPath(), ".net", "NestDock"), recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        });
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before Run, whose code creates WPF objects, so the resolvers are in place before
        // any WPF import is bound.
        LoadNativeLibraries();
        var code = Run(args);
        // End the process at once with the run's exit code.
        TerminateProcess(GetCurrentProcess(), (uint)code);
        return code;
    }

    /// <summary>
    /// Setup is offered unless this is a sandbox or the copy can't install;
    /// the setup preview allows it regardless.
    /// </summary>
    private static bool SetupAllowed => AppEnv.SetupPreview ||
        (!AppEnv.Sandbox && Installer.CanInstall);

    /// <summary>
    /// The checks run in a fixed order: uninstall, setup preview, install, then wait-for, and only
    /// then the mutex. Earlier requests therefore work while another copy holds the mutex.
    /// </summary>
    private static int Run(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            Installer.Uninstall(args.Contains("--silent"));
            return 0;
        }

        // --selftest-setup <pages> renders the setup pages in a sandbox and exits.
        var previewRequest = args.SkipWhile(a => a != "--selftest-setup").Skip(1).FirstOrDefault();
        // Outside a sandbox the flag is ignored and startup goes on as normal.
        if (previewRequest != null && AppEnv.Sandbox)
        {
            // Creating the Application sets Application.Current for the setup window. With
            // OnExplicitShutdown, closing a window does not end it.
            new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            SetupWindow.RenderPages(previewRequest);
            return 0;
        }

        // If setup is not allowed, --install is ignored and the copy starts normally.
        if (args.Contains("--install") && SetupAllowed)
        {
            // A silent install is always for all users and then launches the installed copy. It
            // returns 1 only for the listed failures; other exceptions propagate.
            if (args.Contains("--silent") && !AppEnv.SetupPreview)
            {
                try
                {
                    Installer.Install(options: null, allUsers: true);
                    Installer.Launch();
                    return 0;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or System.ComponentModel.Win32Exception or System.Security.SecurityException)
                {
                    return 1;
                }
            }
            new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            SetupWindow.RunUpdate();
            return 0;
        }

        // --wait-for <pid>: let that process exit first.
        var waitFor = args.SkipWhile(a => a != "--wait-for").Skip(1).FirstOrDefault();
        // A value that is not a number is skipped without waiting.
        if (waitFor != null && int.TryParse(waitFor, out var pid)) Installer.WaitForExit(pid);

        // firstInstance is false when a copy in this session already created the mutex; this copy
        // then does not own it.
        using var mutex = new Mutex(initiallyOwned: true, AppEnv.MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // Uninstalled and running un-asked: the same question, if this is the only copy.
            if (args.Length == 0 && SetupAllowed && !Installer.IsInstalled && !Installer.SameCopyRunning())
            {
                mutex.Dispose();
                new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                SetupWindow.Ask(update: true);
                return 0;
            }
            // A bare relaunch is sent as "--edit", so the running copy receives a request instead
            // of nothing.
            CommandPipe.Send(args.Length == 0 ? ["--edit"] : args);
            return 0;
        }

        Directory.CreateDirectory(AppEnv.DataFolder);
        Log.Start(AppEnv.DataFolder);
        if (_nativeNote.Length > 0) Log.Write(_nativeNote);
        Log.Write($"NestDock {AppEnv.Version} starting ({string.Join(' ', args)})" +
                  (AppEnv.Sandbox ? " [sandbox]" : ""));

        // At logon, wait for the desktop shell before attaching widgets.
        if (args.Contains("--startup") && !AppEnv.Sandbox) WaitForShell(TimeSpan.FromSeconds(90));

        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        SessionMonitor.Attach(app);
        NestDockApp? running = null;
        // running stays null until the widget host exists, so session-end and crash handlers that
        // fire earlier do nothing.
        app.SessionEnding += (_, e) =>
        {
            Log.Write("session ending: " + e.ReasonSessionEnding);
            running?.SessionEnding();
        };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write("unhandled", e.Exception);
            e.Handled = true;        // one bad widget shouldn't end the desktop
        };
        // This handler runs when the process is about to die, so it only logs and tries to give
        // the desktop back.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Write("fatal", (Exception)e.ExceptionObject);
            running?.RestoreDesktop();
        };

        // An uninstalled copy asks whether to install, unless it runs portable,
        // at logon, or as a self-test.
        if (SetupAllowed && !Installer.IsInstalled && !args.Contains("--portable") && !args.Contains("--startup")
            && args.All(a => !a.StartsWith("--selftest", StringComparison.Ordinal)))
        {
            // The setup window is given ReleaseMutex so it can free the mutex before starting the
            // installed copy, which can then become the first instance. Every choice but Portable
            // ends this run.
            if (SetupWindow.Ask(update: false, beforeInstall: mutex.ReleaseMutex)
                    != SetupWindow.Choice.Portable)
                return 0;
        }

        var nestDock = new NestDockApp(app.Dispatcher);
        running = nestDock;
        // Start is queued, not called, so it runs once app.Run begins pumping messages. A failure
        // there shows a message and shuts down with code 1.
        app.Dispatcher.BeginInvoke(() =>
        {
            try { nestDock.Start(args); }
            catch (Exception ex)
            {
                Log.Write("start", ex);
                System.Windows.MessageBox.Show("NestDock couldn't start:\n\n" + ex.Message,
                    "NestDock", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                app.Shutdown(1);
            }
        });
        // The listener starts before the dispatcher runs; commands that arrive early are queued
        // until it does.
        CommandPipe.Listen(app.Dispatcher, nestDock.HandleCommand);

        var exitCode = app.Run();
        // Reached after the dispatcher stops, whatever the reason, so the desktop is restored on
        // every normal exit.
        running.RestoreDesktop();
        Log.Write("NestDock stopped");
        return exitCode;
    }

    /// <summary>Waits until the desktop shell is ready or the limit has passed.</summary>
    private static void WaitForShell(TimeSpan limit)
    {
        // Polls every 100 ms, so a 90-second limit means at most about 900 checks; startup goes on
        // even if the shell never reports ready.
        var t = System.Diagnostics.Stopwatch.StartNew();
        while (!Desktop.ShellReady && t.Elapsed < limit) Thread.Sleep(100);
        Log.Write($"the desktop is ready after {t.ElapsedMilliseconds} ms");
    }
}
