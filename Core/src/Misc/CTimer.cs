/*
 * Runs a background loop that publishes elapsed milliseconds on IntervalElapsed at roughly every
 * Interval. One loop awaits Task.Delay and subtracts the time spent in subscribers. The other
 * busy-spins toward absolute multiples of Interval for finer timing. Start launches the chosen
 * loop on the thread pool, and Stop cancels its token and swaps in a new source for the next
 * Start. The stopwatch is paused, not reset, by Stop, so elapsed time accumulates across restarts.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading;
using System.Reactive.Subjects;
using System;
using System.Threading.Tasks;

namespace Core.Misc
{
    public class CTimer
    {
        public TimeSpan Interval;
        public TimeSpan ElapsedTime => StopWatch.Elapsed;

        private bool UseSpinWait = false;

        public Subject<long> IntervalElapsed = new Subject<long>();
        
        private Stopwatch StopWatch = new Stopwatch();
        private CancellationTokenSource CancelTimer = new CancellationTokenSource();

        public CTimer(TimeSpan interval)
        {
            this.Interval = interval;
            // Intervals under 15 ms select the spin loop: 10 ms spins, while 16 ms uses
            // Task.Delay.
            this.UseSpinWait = interval.TotalMilliseconds < 15;
        }

        public CTimer(TimeSpan interval, bool useSpinWait)
        {
            this.UseSpinWait = useSpinWait;
            this.Interval = interval;
        }

        public void Start()
        {
            // A zero interval is rejected; the spin loop divides by Interval.Ticks.
            if (this.Interval == default)
                throw new InvalidOperationException("Interval must be set before starting the timer.");

            // Resumes rather than restarts the stopwatch, so ElapsedTime carries over a Stop.
            StopWatch.Start();
            
            if (UseSpinWait)
                Task.Run(() => SpinLockLoop(CancelTimer.Token));
            else
                Task.Run(() => DelayLoop(CancelTimer.Token));
        }


        public void Stop()
        {
            StopWatch.Stop();
            // The old loop keeps the token it captured and still sees this cancellation. The new
            // source lets a later Start run a fresh loop.
            CancelTimer.Cancel();
            CancelTimer = new CancellationTokenSource();
        }

        protected async Task DelayLoop(CancellationToken token = default)
        {
            // Because lastTime starts at zero, the first report is the stopwatch's whole elapsed
            // time, which includes any time carried over from a previous run.
            var lastTime = TimeSpan.Zero;
            var delta = TimeSpan.Zero;
            var delay = TimeSpan.Zero;
            
            while (!token.IsCancellationRequested)
            {
                var elapsed = this.StopWatch.Elapsed;
                
                delta = elapsed.Subtract(lastTime);
                lastTime = elapsed;
                
                // Reports the whole delta in milliseconds, so a delta of 1.2 s is sent as 1200.
                this.IntervalElapsed.OnNext((long)delta.TotalMilliseconds);

                // Measures only the time spent inside the OnNext call, that is, in subscribers.
                delay = this.StopWatch.Elapsed.Subtract(elapsed);

                // The time spent in subscribers is taken off the wait. A negative result is
                // treated as zero, and cancellation throws, which skips OnCompleted.
                await Task.Delay(delay < this.Interval ? this.Interval.Subtract(delay) : TimeSpan.Zero, token);
            }
            
            this.IntervalElapsed.OnCompleted();
        }

    
        protected async Task SpinLockLoop(CancellationToken token = default)
        {
            try
            {
                // Starts from the number of whole intervals already elapsed, so targets line up
                // with stopwatch time after a restart. With 25 ms elapsed and a 10 ms interval, i
                // is 2 and the first target is 30 ms.
                var i = this.StopWatch.Elapsed.Ticks / this.Interval.Ticks;
                var timeMs = 0L;
                while (!token.IsCancellationRequested)
                {
                    i++;

                    // Targets are absolute multiples of Interval, so a late tick doesn't push
                    // later ticks back.
                    var nextIntervalTicks = this.Interval.Ticks * i;
                    
                    var currentTime = this.StopWatch.ElapsedMilliseconds;
                    // Milliseconds since the previous report. timeMs starts at 0, so the first
                    // value is the stopwatch's total milliseconds.
                    var actual = currentTime - timeMs;
                    timeMs = currentTime;
                    this.IntervalElapsed.OnNext(actual);

                    while (this.StopWatch.Elapsed.Ticks < nextIntervalTicks)
                    {
                        Thread.SpinWait(10);
                        // Cancellation surfaces as an exception out of the spin, which ends the
                        // task.
                        token.ThrowIfCancellationRequested();
                    }
                }
            }
            finally
            {
                // The sequence is completed only when the loop ends without cancellation having
                // been requested.
                if (!token.IsCancellationRequested)
                    this.IntervalElapsed.OnCompleted();
            }
        }
    }
}
