/*
 * Reads the test-sandbox environment variables once, when the class is first used, and derives
 * from them the data folder, the window and setup switches, and the names of the per-user mutex
 * and command pipe. A sandbox path adds a hash-based suffix to both names, so a sandboxed copy and
 * an installed copy never meet through those objects.
 */
using System.Security.Cryptography;
using System.Text;

namespace NestDock;

/// <summary>
/// The test sandbox: NESTDOCK_DATA points at a scratch folder, which puts
/// everything NestDock keeps — including the single-instance mutex and the
/// command pipe — in its own namespace, so a sandboxed instance coexists with
/// the real one.
/// </summary>
internal static class AppEnv
{
    /// <summary>
    /// An empty NESTDOCK_DATA counts as unset, so it cannot send data to the working directory or
    /// add a tag.
    /// </summary>
    public static readonly string? TestData =
        Environment.GetEnvironmentVariable("NESTDOCK_DATA") is { Length: > 0 } data ? data : null;
    public static string DataFolder => TestData ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NestDock");

    public static readonly bool Sandbox = TestData != null;

    /// <summary>NESTDOCK_SETUP_PREVIEW=1 allows the setup window even in a sandbox.</summary>
    public static readonly bool SetupPreview = Environment.GetEnvironmentVariable("NESTDOCK_SETUP_PREVIEW") == "1";

    /// <summary>Sandbox runs keep their window off-screen unless asked otherwise.</summary>
    public static readonly bool OffScreen =
        Sandbox && Environment.GetEnvironmentVariable("NESTDOCK_VISIBLE") != "1";

    /// <summary>Whether widgets ride along on the desktop's own window. Off-screen
    /// copies keep private overlays.</summary>
    public static bool AttachToDesktop => !OffScreen;

    /// <summary>
    /// Run from a dev build (a bin/Debug or bin/Release output).
    /// </summary>
    public static readonly bool DevBuild =
        (Environment.ProcessPath ?? "").Contains(@"\bin\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Empty with no override, so installed copies keep their normal named objects.</summary>
    private static readonly string _tag = TestData == null ? ""
        : "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(TestData.ToLowerInvariant())))[..12];

    /// <summary>
    /// The Local\ prefix puts the mutex in the logon session's namespace, so other sessions each
    /// get their own first instance.
    /// </summary>
    public static readonly string MutexName = @"Local\NestDock.SingleInstance" + _tag;
    public static readonly string PipeName = "NestDock.Commands." + Environment.UserName + _tag;

    public static string Version
        => typeof(AppEnv).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
}
