namespace Arc.Common.Interfaces
{
    /// <summary>
    /// One scheduler per type; Start arms it once after the given time, Stop disarms it.
    /// </summary>
    public interface ISchedulerManager
    {
        IScheduler GetScheduler(SchedulerType schedulerType);

        void Start(SchedulerType schedulerType, int milliseconds);

        void Stop(SchedulerType schedulerType);
    }
}
