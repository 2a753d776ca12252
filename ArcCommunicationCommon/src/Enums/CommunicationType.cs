namespace Arc.Communication.Common.Enums;

/// <summary>
/// Enum denoting the type of a communication media.
/// </summary>
public enum CommunicationType
{
  /// <summary>
  /// Values start at 1 and are cast to int in the SensorScanData hash, so renumbering changes
  /// identities.
  /// </summary>
  Bluetooth = 1,
  Zigbee = 2,
  Wired1 = 3,
  Wired2 = 4,
  Wired3 = 5,
  Wired4 = 6,
  Wired5 = 7,
  Wired6 = 8,
  BluetoothPeripheral = 9
}
