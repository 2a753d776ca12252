/*
 * Contract for starting and stopping scanning and refreshing channel connection states.
 */
namespace Arc.Communication.Common.Interfaces;



public interface IScanningHandler
{
  void StartScanning();
  void StopScanning();
  void UpdateChannelsConnectionState();
}
