namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using Enums;
using System.Collections.Generic;


/// <summary>
/// Interface for scan start and stop callbacks.
///
/// Notifies the client when the scan is started and stopped automatically
/// after one scan run. Clients has then to decide if the scan should be
/// aborted or restarted.
///
/// </summary>
public interface ISensorScanDelegate
{
  /// <summary>
  /// Callback for scan start.
  /// </summary>
  /// <remarks>
  /// Only UI clients needs to use this callback. If not, just left the functionality void.
  /// </remarks>
  void AdvertiserScanStarted();

  /// <summary>
  /// Callback for scan stop.
  /// </summary>
  /// <remarks>
  /// Only UI clients needs to use this callback. If not, just left the functionality void.
  /// </remarks>
  void AdvertiserScanStopped();

  /// <summary>
  /// Calls to new scanned sensors.
  /// </summary>
  /// <param name="scannedSensors">
  /// Container for new scanned sensors.
  /// </param>
  /// <param name="deviceScanResult">
  /// Scan process result.
  /// </param>
  void NewDeviceScanResultAvailable(List<SensorScanData> scannedSensors, DeviceScanResult deviceScanResult);

  /// <summary>
  /// Called when an advanced dongle is detected; the matching notification is
  /// AdvancedDongleAvailable.
  /// </summary>
  void AdvancedDongle();
}
