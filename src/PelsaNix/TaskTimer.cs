using System;
using System.Threading;

namespace PelsaNix
{
    /// <summary>
    /// Runs a callback on a thread-pool thread every interval. A tick never overlaps the one
    /// before it: a tick that comes while the callback still runs is skipped.
    /// </summary>
    public class TaskTimer : IDisposable
    {
        private readonly TimerCallback callback;
        private readonly TimeSpan interval;
        private readonly Timer timer;
        private int running;

        public TaskTimer(TimerCallback callback, TimeSpan interval, bool startTimerNow)
        {
            this.callback = callback;
            this.interval = interval;
            timer = new Timer(Tick, null, Timeout.Infinite, Timeout.Infinite);
            if (startTimerNow)
            {
                Start(true);
            }
        }

        /// <summary>
        /// Starts the timer; with runNow the first tick comes at once, else after one interval.
        /// </summary>
        public void Start(bool runNow)
        {
            timer.Change(runNow ? TimeSpan.Zero : interval, interval);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Runs a tick now, and the next ones an interval apart from here.
        /// </summary>
        public void Kick()
        {
            Start(true);
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
            {
                return;
            }
            try
            {
                callback(state);
            }
            catch (Exception e)
            {
                QLogger.LogException(e, "Timer task failed");
            }
            finally
            {
                Interlocked.Exchange(ref running, 0);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
