/*
 * Carries one launch's arguments as a single UTF-8 line over the per-user named pipe: Send joins
 * them with the U+001F control character, and Listen splits them back and hands them to the UI
 * dispatcher.
 */
using System.IO.Pipes;
using System.Text;

namespace NestDock;

/// <summary>Later launches hand their arguments to the running instance instead of starting another desktop.</summary>
internal static class CommandPipe
{
    /// <summary>
    /// Waits up to 3000 ms for a server. Connection and write failures are dropped without a retry,
    /// so the arguments are lost if no instance is listening.
    /// </summary>
    public static void Send(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", AppEnv.PipeName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, Encoding.UTF8);
            writer.WriteLine(string.Join('\u001F', args));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A background thread makes a fresh single-instance server for each connection and reads one
    /// line per client, so clients are served one at a time.
    /// </summary>
    public static void Listen(System.Windows.Threading.Dispatcher ui, Action<string[]> handle)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(AppEnv.PipeName,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    var line = reader.ReadLine();
                    // A client that disconnects without writing yields null and is skipped.
                    if (line == null) continue;
                    // Empty entries are dropped, so an empty argument or an empty argument list
                    // arrives as nothing.
                    var args = line.Split('\u001F', StringSplitOptions.RemoveEmptyEntries);
                    ui.BeginInvoke(() => handle(args));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The pause keeps a pipe that keeps failing from spinning the loop.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "NestDock commands" };
        thread.Start();
    }
}
