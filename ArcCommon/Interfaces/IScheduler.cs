using System;

namespace Arc.Common.Interfaces
{
    /// <summary>
    /// A one-shot timer: Run is raised once per arming, and a handler re-arms it with Reschedule.
    /// </summary>
    public interface IScheduler
    {
        event EventHandler Run;

        void Reschedule(int milliseconds);

        bool CheckCondition(Func<bool> condition);

        void Sleep(int milliseconds);
    }
}
