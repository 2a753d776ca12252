/*
 * Names the timers a SchedulerManager keeps, one Scheduler per value.
 */
namespace Arc.Common
{
    public enum SchedulerType
    {
        ConnectSensor,
        MobileConnectionScheduler,
        BackupSchedulerType,
        Periodic
    }
}
