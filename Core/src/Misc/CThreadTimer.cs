/*
 * A thread-pool timer that, on each tick, publishes the time since the previous tick as measured
 * by a stopwatch. Start restarts the stopwatch and fires the first tick at once. Subscribers run
 * on timer threads, and Interval is only read when Start arms the timer.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System;
using System.Threading;

namespace Core.Misc;

public class CThreadTimer : IDisposable
{
    private readonly Subject<TimeSpan> ElapsedSubject = new();
    private TimeSpan LastTick;
        
    private readonly Timer Timer;
    private readonly Stopwatch StopWatch;

    public TimeSpan Interval { get; set; }
    public IObservable<TimeSpan> OnElapsed => ElapsedSubject.AsObservable();
    public TimeSpan ElapsedTime => StopWatch.Elapsed;

    public CThreadTimer(TimeSpan interval)
    {
        StopWatch = new Stopwatch();
        // Created disarmed, so nothing fires until Start.
        Timer = new Timer(Heartbeat, null, Timeout.Infinite, Timeout.Infinite);
        Interval = interval;
    }

    public void Start()
    {
        StopWatch.Restart();
        // A due time of zero fires the first tick immediately. Interval is read here, so changing
        // it later takes effect only at the next Start.
        Timer.Change(TimeSpan.Zero, Interval);
        LastTick = StopWatch.Elapsed;
    }

    public void Stop()
    {
        Timer.Change(Timeout.Infinite, Timeout.Infinite);
        StopWatch.Stop();
    }

    private void Heartbeat(object? state)
    {
        var currentTime = StopWatch.Elapsed;
        // Reports the real gap rather than Interval: with a 100 ms interval, ticks at 0.100 s and
        // 0.205 s report 0.105 s.
        var elapsed = currentTime - LastTick;
        LastTick = currentTime;
        
        ElapsedSubject.OnNext(elapsed);
    }

    public void Dispose()
    {
        Timer?.Dispose();
        ElapsedSubject?.OnCompleted();
        ElapsedSubject?.Dispose();
    }
}
