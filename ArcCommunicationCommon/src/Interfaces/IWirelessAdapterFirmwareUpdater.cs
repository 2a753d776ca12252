namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;


/// <summary>
/// Interface for updating wireless adapters firmware.
/// </summary>
public interface IWirelessAdapterFirmwareUpdater
{
  /// <summary>
  /// Checks if the firmware in the file is supported by the library.
  /// </summary>
  /// <param name="path">Path to the firmware file.</param>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int ValidateWirelessAdapterFwFile(SensorScanMode scanMode, SensorScanData sensor, string path);


  /// <summary>
  /// Updates the firmware of the sensor from the provided file.
  /// </summary>
  /// <param name="path">Path to the firmware file.</param>
  /// <param name="progressCallback">Callback for each progress step of the update.</param>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int UpdateWirelessAdapterFw(SensorScanMode scanMode, SensorScanData sensor, string path,
    ProgressCallback progressCallback);
}
