namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Enums;
using System.Collections.Generic;

/// <summary>
/// Interface for accessing the Bluetooth communication channel
/// </summary>
public interface IBluetoothCommunicationChannel
{
  /// <summary>
  /// Returns the supported bluetooth features, depending on the hardware.
  /// </summary>
  /// <param name="features">All supported bluetooth features by the library.</param>
  /// <returns>0 if successful or error code if failed</returns>
  int GetSupportedBluetoothFeatures(out List<BluetoothFeature> features);
}
