namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;


/// <summary>
/// Implemented by RS-485 channels that can detect the attached ArcWi bus unit.
/// </summary>
public interface IRs485CommChannel
{
  /// <summary>
  /// Check whether or not an Arcwi BusUnit of type Standard or Pivot is connected.
  /// </summary>
  /// <param name="sensor">Sensor to check.</param>
  bool HasArcWiPivotConnected(SensorScanData sensor);
}
