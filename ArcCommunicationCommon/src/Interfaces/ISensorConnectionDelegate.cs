namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;


/// <summary>
/// Interface for sensor connection state change callbacks.
/// </summary>
public interface ISensorConnectionDelegate
{
  /// <summary>
  /// Callback for new connection state of a remote sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor for which the new connection state applies.
  /// </param>
  /// <param name="connectionState">
  /// New connection state for the specified sensor.
  /// </param>
  void SensorConnectionStateChanged(SensorScanData sensor, ConnectionState connectionState);
}
