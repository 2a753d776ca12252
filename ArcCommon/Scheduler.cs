/*
 * Wraps a System.Threading.Timer whose callback raises Run on a thread-pool thread. A started flag
 * and the timer's arming change together under one lock in Start, Stop and Reschedule. Every
 * arming uses an infinite period, so each arming fires once.
 */
using System;
using System.Threading;
using Arc.Common.Interfaces;

namespace Arc.Common
{
    /// <summary>
    /// One-shot timer behind a scheduler type. Reschedule re-arms it only while it is started, so a
    /// handler that runs after Stop does not bring it back.
    /// </summary>
    public class Scheduler : IScheduler
    {
        private readonly object _syncObject = new object();
        private readonly Timer _timer;
        private bool _started;

        public Scheduler()
        {
            // The timer is created disarmed, with both due time and period infinite, so nothing
            // fires until Start.
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EventHandler Run;

        public void Start(int milliseconds)
        {
            lock (_syncObject)
            {
                _started = true;
                _timer.Change(milliseconds, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_syncObject)
            {
                _started = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void Reschedule(int milliseconds)
        {
            lock (_syncObject)
            {
                if (_started)
                {
                    _timer.Change(milliseconds, Timeout.Infinite);
                }
            }
        }

        public bool CheckCondition(Func<bool> condition)
        {
            // Evaluates the condition once on the caller's thread, with no waiting or retry.
            return condition();
        }

        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        private void OnTimer(object state)
        {
            // This runs without the lock, so a Stop made after the timer fired does not cancel a
            // Run already under way; only its Reschedule is then ignored.
            Run?.Invoke(this, EventArgs.Empty);
        }
    }
}
