namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;


/// <summary> Interface for the communication facade needed for different communications. </summary>
public interface ICommunicationFacade
{
  /// Starts scanning for advertising wireless devices.
  /// 
  /// 
  /// @param a_scanMode   Container for scan mode.
  /// @param p_cllScanDelgt  Pointer to scan delegate instance.
  ///                         Use only one delegate instance if the delegate instance is used in a MULTIdevice environment.
  /// @return Error code for specified communication type or generalized error code if communication type is unknown. As specified in CommErrors.h.
  int StartAdvertiserScan(SensorScanMode scanMode, ISensorScanDelegate sensorScanDelegate);
  /// <summary>
  /// Methods that return int give error codes as specified in CommErrors.h, and out values are
  /// meaningful only when the code reports success.
  /// </summary>
  void StopAdvertiserScan();
  Task Exit();
  int GetAvailComPorts(out List<AvailComPort> comPorts);
  int GetComPorts(out List<AvailComPort> comPorts, bool onlyAvailable);
  int SetSupportedComPorts(List<SupportedComPort> comPorts);
  bool RegisterForSensorConnectionEvents(ISensorConnectionDelegate clientInstance);
  bool UnregisterFromSensorConnectionEvents();
  Task<int> ConnectToSensor(SensorScanData sensor);
  Task<int> DisconnectFromSensor(SensorScanData sensor);
  Task<int> DisconnectAllSensors();
  Task<System.Tuple<int, byte[]>> ReadRegister(SensorScanData sensor, uint regAddr, uint length);
  Task<int> WriteRegister(SensorScanData sensor, uint regAddress, byte[] regContent);
  Task<System.Tuple<int, byte[]>> ReadRecordData(SensorScanData sensor);
  int StartMobileScan(string deviceName, IMobileConnectionDelegate clientInstance);
  /// <summary>
  /// Synchronous counterpart of the channel's async mobile read.
  /// </summary>
  int ReadFromMobile(out byte[] data);
  int WriteToMobile(byte[] data, bool callbackExpected);
  int StopMobileScan();
  int ValidateSensorFwFile(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd);
  /// <summary>
  /// Unlike the validation call, returns a result object that carries both versions.
  /// </summary>
  SensorFirmwareUpdateResult UpdateSensor(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd, ProgressCallback progressCallback);

  int GetWirelessAdapters(SensorScanMode scanMode, out List<SensorScanData> adapters);

  int ValidateWirelessAdapterFwFile(SensorScanMode scanMode, SensorScanData sensor, string path);
  int UpdateWirelessAdapter(SensorScanMode scanMode, SensorScanData sensor, string path,
    ProgressCallback progressCallback);

  /// <summary> Checks if the bluetooth connection is active (a bluetooth device is connected). </summary>
  int IsBluetoothConnectionActive(out bool connected);

  /// <summary>
  /// Returns a plain bool with no error code, unlike IsBluetoothConnectionActive.
  /// </summary>
  bool IsWirelessConnectionActive();

  int ValidateBluetoothDeviceFwFile(string path);
  int UpdateBluetoothDongle(string path, ProgressCallback progressCallback);

  /// <summary>
  /// The out value is named connected but reports whether Zigbee communication is available.
  /// </summary>
  int IsZigbeeCommunicationAvailable(out bool connected);
  int ValidateZigbeeDongleFwFile(string path);
  int UpdateZigbeeDongle(string path, ProgressCallback progressCallback);
  int GetSupportedBluetoothFeatures(out List<BluetoothFeature> features);
}
