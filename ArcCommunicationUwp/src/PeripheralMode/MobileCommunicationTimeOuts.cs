using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.Uwp.PeripheralMode
{
    /// <summary>
    /// Timeouts of the phone link: a reply to a write is awaited 3 s, a read polls 50 times every
    /// 100 ms.
    /// </summary>
    public class MobileCommunicationTimeOuts : IMobileCommunicationTimeOuts
    {
        public int TimeOutMobileConnectionWriteToMobileOperation { get; set; } = 3000;
        public int WaitCounterMobileConnectionReadFromMobileOperation { get; set; } = 50;
        public int SleepTimeMobileConnectionReadFromMobileOperation { get; set; } = 100;
    }
}
