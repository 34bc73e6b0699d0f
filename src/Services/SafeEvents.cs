/*
 * Invokes each subscriber of a delegate on its own, catches whatever it throws and passes it to
 * Report, which logs at most one line per handler and exception type per minute. The Delegate
 * overload goes through reflection and so has to unwrap the TargetInvocationException it gets. The
 * Action and Action<T> overloads call each handler directly. The throttle table is static and
 * shared by every caller, so raises on different threads all go through the same lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NestDock.Services;

/// <summary>Raising an event handler-safely.
///
/// A subscriber's handler can throw — a stale window still hooked to a service while it is disposing, a
/// re-entrant handler on a watcher thread — and a plain `Raise()` of that event stops every other
/// subscriber from hearing it and takes the faulting thread with it. A watcher thread dying under an
/// exception would freeze its own readout forever without a crash report.
///
/// Each handler runs alone: one subscriber's bad handler does not starve the rest, and every
/// wiring surface goes through one policy (one line per distinct failure a minute, including the thrown
/// exception's type).
///
/// A null/empty event is a no-op, so subscribing later picks up every future raise.</summary>
public static class SafeEvents
{
    /// <summary>When each distinct failure was last logged: one line per distinct failure per minute.</summary>
    private static readonly Dictionary<string, DateTime> _lastLogged = new();

    /// <summary>Raises a non-typed event (`EventHandler`, `Action`, `MouseButtonEventHandler`): every
    /// subscriber runs, in subscription order, each isolated from the others' exceptions.</summary>
    public static void Raise(Delegate? d, params object?[] args)
    {
        if (d == null) return;
        foreach (var handler in d.GetInvocationList())
        {
            // DynamicInvoke checks args against the handler's parameters at run time. A wrong
            // argument count or type throws here and is reported like a handler failure.
            try { handler.DynamicInvoke(args); }
            catch (Exception ex)
            {
                // A handler's `Invoke` wraps whatever it threw in `TargetInvocationException`;
                // the explanation that matters is the real one.
                Report(handler, ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
            }
        }
    }

    /// <summary>Raises a typed action; every subscriber runs, see `Raise(Delegate)`.</summary>
    public static void Raise(Action? action)
    {
        if (action == null) return;
        foreach (var handler in action.GetInvocationList())
        {
            try { ((Action)handler).Invoke(); }
            catch (Exception ex) { Report(handler, ex); }
        }
    }

    /// <summary>Raises a typed `Action&lt;T&gt;`; every subscriber runs, see `Raise(Delegate)`.</summary>
    public static void Raise<T>(Action<T>? action, T arg)
    {
        if (action == null) return;
        foreach (var handler in action.GetInvocationList())
        {
            try { ((Action<T>)handler).Invoke(arg); }
            catch (Exception ex) { Report(handler, ex); }
        }
    }

    private static void Report(Delegate handler, Exception e)
    {
        var name = "event handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name;
        // Distinct failures a minute: same handler, same exception type — a fresh exception type
        // surfaces as a fresh line.
        var key = name + "|" + e.GetType().FullName;
        // Example: Panel.OnUpdated throwing NullReferenceException logs once and stays silent for
        // repeats in the next 59 seconds, then logs again after a full minute. An
        // InvalidOperationException from the same handler logs at once because its key is
        // different.
        lock (_lastLogged)
        {
            var now = DateTime.UtcNow;
            if (_lastLogged.TryGetValue(key, out var last) && now - last < TimeSpan.FromMinutes(1)) return;
            _lastLogged[key] = now;
        }
        // The log write happens outside the lock, so a slow log never holds up other reports.
        Log.Write(name, e);
    }
}
