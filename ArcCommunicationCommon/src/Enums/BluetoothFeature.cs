/*
 * Lists Bluetooth features; members after EncryptionBle50 take 51 onward.
 */
namespace Arc.Communication.Common.Enums;

public enum BluetoothFeature
{
  EncryptionNone = 0x00,
  EncryptionBle40 = 40,
  EncryptionBle50 = 50,
  BleCsd,
  Rx,
  SensorRxEncryption,
  RequestSensorAndDataRxEncryption
}
