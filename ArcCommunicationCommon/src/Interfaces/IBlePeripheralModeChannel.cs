namespace Arc.Communication.Common.Interfaces;

using System.Threading.Tasks;


/// <summary>
/// Each call returns an int error code, and ReadFromMobileAsync pairs that code with the received
/// bytes.
/// </summary>
public interface IBlePeripheralModeChannel : ICommunicationChannelNotifications
{
  /// <summary>
  /// Preparations to start the mobile scaner.
  /// </summary>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int StartMobileScan(string deviceName);

  /// <summary>
  /// Reads rx data container from mobile connection.
  /// </summary>
  Task<System.Tuple<int, byte[]>> ReadFromMobileAsync();


  /// <summary>
  /// Writes to mobile connection.
  /// </summary>
  /// <param name="data">
  /// Data to be sent to mobile connection.
  /// </param>
  Task<int> WriteToMobileAsync(byte[] data, bool expectedCallback);
    
  /// <summary>
  /// Stops the mobile scanner session.
  /// </summary>
  int StopMobileScan();
}
