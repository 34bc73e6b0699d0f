/*
 * Runs one fetch-and-wait loop per service on a pool thread while at least one handler is
 * subscribed to Updated, and posts every result notification to the UI dispatcher. Adding the
 * first handler calls Begin and removing the last calls End, both under _gate, so the add and
 * remove accessors never run their checks at the same time. Refresh cuts a wait short through the
 * _wake semaphore. Latest, UpdatedAt and LastError are written by the loop and read by handlers
 * after the notification. SharedHttp holds the single HttpClient used here and by the place
 * search, the favicon fetch and the licence's revocation list.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace NestDock.Services;

/// <summary>A background worker that keeps polling something and tells its subscribers when the
/// result changes.
///
/// The snag with doing this naively is where the polling loop should live. Started on the UI thread it
/// blocks the app; started by hand on a thread pool thread it runs off the context, so its events fire
/// on that thread, not the UI. This base starts the loop on a pool thread but raises the updated event
/// on the UI dispatcher.
///
/// No-one subscribed means no loop at all, so a service costs nothing until something asks for its data.</summary>
public abstract class PolledService<T> where T : class
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _wake = new(0);
    private Action? _updated;
    private CancellationTokenSource? _stop;
    private Dispatcher? _ui;

    /// <summary>How long between fetches.</summary>
    protected abstract TimeSpan Interval { get; }

    /// <summary>A fetch that does not produce a value (a null) keeps the previous one: a service keeps
    /// the last good reading until a new one arrives rather than flashing back to nothing.</summary>
    protected abstract Task<T?> FetchAsync(CancellationToken cancel);

    public T? Latest { get; private set; }
    /// <summary>When Latest was last refreshed successfully.</summary>
    public DateTime? UpdatedAt { get; private set; }
    /// <summary>The fetch error, if the last one failed — the panel can say why the data is stale
    /// instead of showing nothing.</summary>
    public Exception? LastError { get; private set; }

    public event Action? Updated
    {
        add { lock (_gate) { var first = _updated == null; _updated += value; if (first) Begin(); } }
        remove { lock (_gate) { _updated -= value; if (_updated == null) End(); } }
    }

    /// <summary>A fetch now, once; safe to call from anywhere, including an event handler (it does not
    /// block).</summary>
    public void Refresh() => _wake.Release();

    private void Begin()
    {
        _ui = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _stop = new CancellationTokenSource();
        var cancel = _stop.Token;
        // The loop receives this token by value, so a later Begin with a fresh source never
        // revives a loop that End has already cancelled.
        _ = Task.Run(() => Loop(cancel));
    }

    private void End() { _stop?.Cancel(); _stop = null; }

    private async Task Loop(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                if (await FetchAsync(cancel).ConfigureAwait(false) is { } fresh)
                {
                    // A success clears LastError, so if an earlier error message comes back later
                    // it is logged again.
                    Latest = fresh; UpdatedAt = DateTime.Now; LastError = null;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Repeating errors (a flaky link) leave one line per distinct message.
                if (LastError?.Message != ex.Message) Log.Write(GetType().Name, ex);
                LastError = ex;
            }

            // This is raised after every pass, failed or not, so a panel can show LastError.
            // _updated is read when the posted call runs on the UI thread, so handlers removed in
            // the meantime are skipped.
            _ui?.BeginInvoke(() => SafeEvents.Raise(_updated));

            // Each Refresh release lets one wait finish at once. For example, three quick Refresh
            // calls give three fetches back to back before the normal Interval resumes.
            try { await _wake.WaitAsync(Interval, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>The one shared client.</summary>
    protected static HttpClient Http => SharedHttp.Client;
}

public static class SharedHttp
{
    private static HttpClient Create()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NestDock/" + AppEnv.Version);
        return client;
    }
    public static readonly HttpClient Client = Create();
}
