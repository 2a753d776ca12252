/*
 * Settable timing values for mobile connection work: a write timeout, a read wait counter and a
 * read sleep time.
 */
namespace Arc.Communication.Common.Interfaces;

public interface IMobileCommunicationTimeOuts
{
  int TimeOutMobileConnectionWriteToMobileOperation { get; set; } 
  int WaitCounterMobileConnectionReadFromMobileOperation { get; set; }
  int SleepTimeMobileConnectionReadFromMobileOperation { get; set; }
}
