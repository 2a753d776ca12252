namespace Arc.Communication.Common.Interfaces;

/// <summary>
/// Generalized interface for updating device (zigbee) firmware.
/// </summary>
public interface IDeviceFirmwareUpdater
{
  /// <summary>
  /// Checks if the firmware in the file is supported by the library.
  /// </summary>
  /// <param name="path">Path to the firmware file.</param>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int ValidateDeviceFwFile(string path);

  /// <summary>
  /// Updates the firmware of the device.
  /// </summary>
  /// <param name="path">Path to the firmware file.</param>
  /// <param name="progressCallback">Callback for each progress step of the update.</param>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int UpdateDeviceFwFromFile(string path, ProgressCallback progressCallback);
}
