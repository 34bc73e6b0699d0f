/*
 * Drives the Second and Minute events from one DispatcherTimer. The timer is created when the
 * first handler of either event is added, and it re-aims itself after every tick. It belongs to
 * the dispatcher of the thread that adds that first handler.
 */
using System;
using System.Windows.Threading;

namespace NestDock.Services;

/// <summary>The app's one clock for work that must happen at a specific moment rather than "every N
/// seconds" (which drifts, queues up and fires back to back after a sleep).
///
/// Both sources align to the actual clock: `Second` ticks on the wall-clock second, and `Minute` fires
/// once per minute, for work measured in minutes.
///
/// One dispatcher source serves both — a `DispatcherTimer` is cheap and always on the UI
/// thread.</summary>
public static class Ticker
{
    public static event Action? Second
    {
        add { _second += value; EnsureRunning(); }
        remove => _second -= value;
    }

    public static event Action? Minute
    {
        add { _minute += value; EnsureRunning(); }
        remove => _minute -= value;
    }

    private static DispatcherTimer? _timer;
    private static Action? _second;
    private static Action? _minute;
    private static int _lastMinute = -1;

    private static void EnsureRunning()
    {
        if (_timer != null) return;
        // 15 ms after each boundary: a tick never runs early and double-fires the second it shares
        // with the tick before.
        _timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(1000 - DateTime.Now.Millisecond + 15)
        };
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            // Example: a tick handled at 10:15:07.040 sets 975 ms and aims at 10:15:08.015, so
            // late ticks never add up to drift.
            _timer.Interval = TimeSpan.FromMilliseconds(1000 - now.Millisecond + 15);
            SafeEvents.Raise(_second);
            // Because _lastMinute starts at -1, the first tick always raises Minute. After that it
            // is raised once each time the minute number changes.
            if (now.Minute != _lastMinute)
            {
                _lastMinute = now.Minute;
                SafeEvents.Raise(_minute);
            }
        };
        _timer.Start();
    }
}
