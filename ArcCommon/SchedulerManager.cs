/*
 * Keeps one lazily created Scheduler per SchedulerType, so GetScheduler, Start and Stop for the
 * same type act on the same timer. A Run handler attached through GetScheduler is therefore driven
 * by later Start and Stop calls for that type.
 */
using System.Collections.Generic;
using Arc.Common.Interfaces;

namespace Arc.Common
{
    public class SchedulerManager : ISchedulerManager
    {
        private readonly Dictionary<SchedulerType, Scheduler> _schedulers = new Dictionary<SchedulerType, Scheduler>();

        public IScheduler GetScheduler(SchedulerType schedulerType)
        {
            return Get(schedulerType);
        }

        public void Start(SchedulerType schedulerType, int milliseconds)
        {
            Get(schedulerType).Start(milliseconds);
        }

        public void Stop(SchedulerType schedulerType)
        {
            Get(schedulerType).Stop();
        }

        private Scheduler Get(SchedulerType schedulerType)
        {
            // Locking the dictionary makes concurrent first requests for one type share a single
            // instance instead of creating two.
            lock (_schedulers)
            {
                if (!_schedulers.TryGetValue(schedulerType, out var scheduler))
                {
                    scheduler = new Scheduler();
                    _schedulers[schedulerType] = scheduler;
                }

                return scheduler;
            }
        }
    }
}
