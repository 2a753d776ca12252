namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;


/// <summary>
/// Interface for updating sensor firmware.
/// </summary>
public interface ISensorFirmwareUpdater
{
  /// <summary>
  /// Checks if the firmware in the file is supported by the connected sensor.
  /// </summary>
  /// <param name="scanMode">Container for current scan mode.</param>
  /// <param name="sensor">Container for the sensor for which the firmware should be validated.</param>
  /// <param name="path">
  /// Path to the firmware file.</param>
  /// <returns>
  /// - Error code as specified in CommErrors.h.
  /// </returns>
  int ValidateSensorFwFile(SensorScanMode scanMode, SensorScanData sensor,
    string path, uint opLevel, uint opLevelPwd);

  /// <summary>
  /// Updates the firmware of the sensor from the provided file.
  /// </summary>
  /// <param name="scanMode">Container for current scan mode.</param>
  /// <param name="sensor">Container for the sensor for which the firmware should be updated.</param>
  /// <param name="path">Path to the firmware</param>
  /// <param name="progressCallback">Callback for each progress step of the update.</param>
  /// <returns>
  /// - Item 1 contains the error code as specified in CommErrors.h and the firmware version previous to the update.
  /// </returns>
  SensorFirmwareUpdateResult UpdateSensorFw(SensorScanMode scanMode, SensorScanData sensor,
    string path, uint opLevel, uint opLevelPwd, ProgressCallback progressCallback);
}
