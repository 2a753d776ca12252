namespace Arc.Communication.Common.Fw;

using System.Collections.Generic;

/// <summary>
/// Interface for handling with Firmware binary files.
/// </summary>
public interface IFileHandler
{
  /// <summary>
  /// Version of bootloader.
  /// </summary>
  string BootLoaderVersion { get; }

  /// <summary>
  /// Version of the firmware file.
  /// </summary>
  string FwFileVersion { get; }

  /// <summary>
  /// Maximum supported version of the firmware file.
  /// </summary>
  string FwMaxVersion { get; }

  /// <summary>
  /// Minimum supported version of the firmware file.
  /// </summary>
  string FwMinVersion { get; }

  /// <summary>
  /// Opens the sensor firmware file.
  /// </summary>
  /// <param name="fwFile">
  /// Complete file name.
  /// </param>
  /// <returns>
  /// true openening succeeded
  /// </returns>
  bool OpenFile(string fwFile);

  /// <summary>
  /// Reads the HEX data from the specified firmware bank.
  /// </summary>
  /// <param name="fwBank">
  /// which bank of the firmware file should be read.
  /// </param>
  /// <param name="pDataArray">
  /// data array to save the read data into
  /// </param>
  /// <returns>
  /// - true read operation was successful
  /// - false error
  /// </returns>
  bool FileReadHexBt(uint fwBank, List<byte> pDataArray);
}
