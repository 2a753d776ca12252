namespace Arc.Communication.Common
{
    /// <summary>
    /// Numeric codes returned by the communication layer; Ok is zero and every other value is a
    /// failure.
    /// </summary>
    public class ErrorCodes
    {
        public const int Ok = 0;

        /// <summary>
        /// Codes below 100 concern serial ports, wireless scans and firmware updates; codes from
        /// 101 describe Bluetooth LE, connection and scan mode states.
        /// </summary>
        public const int ec_openComPortFailed = 1;
        public const int ec_comPortNotOpen = 2;

        /// <summary>
        /// The three no-sensor codes differ only in which scan type found nothing.
        /// </summary>
        public const int ec_mbScanNoSensorFound = 10;
        public const int ec_zbScanNoSensorFound = 11;
        public const int ec_bleScanNoSensorFound = 12;
        public const int ec_noResponseFromSensorReceived = 20;
        public const int ec_linkTableIsEmpty = 31;
        public const int ec_wirelessAdapterIsBusyByAnotherMaster = 26;
        public const int ec_interruptedConnection = 40;

        /// <summary>
        /// Codes 60 to 72 are file and firmware update failures.
        /// </summary>
        public const int eError_fileOpenFailed = 60;
        public const int eError_fileReadFailed = 61;
        public const int eError_fileWrongFW = 62;
        public const int eError_updateFwNotIdentical = 63; // new FW file is identical to existing FW
        public const int eError_updateFwSetOperatorFailed = 64;
        public const int eError_updateFwSendCodeFailed = 66;
        public const int eError_updateFwUpdateCanceled = 67;
        public const int eError_updateFwErrorSendData = 68;
        public const int eError_updateFwWrongResponse = 69;
        public const int eError_updateFwNoResponse = 70;
        public const int eError_fileDataMissing = 71;
        public const int eError_deviceNotAllowed = 72;

        /// <summary>
        /// Codes 81 to 87 are steps of a firmware flashing sequence, one code per failed step.
        /// </summary>
        public const int eError_visifermFwCheckChipID = 81;
        public const int eError_visifermFwEraseFlash = 82;
        public const int eError_visifermFwWriteFlash = 83;
        public const int eError_visifermFwVerifyFlash = 84;
        public const int eError_visifermFwProtectFlash = 85;
        public const int eError_visifermFwRestartChip = 86;
        public const int eError_visifermFwArcUSBPowerCable = 87;

        /// <summary>
        /// Bluetooth LE or application is already scanning.
        /// </summary>
        public const int AlreadyScanning = 101;

        /// <summary>
        /// Bluetooth LE was turned off.
        /// </summary>
        public const int BluetoothLeTurnedOff = 102;

        /// <summary>
        /// Bluetooth LE is not available by OS.
        /// </summary>
        public const int BluetoothLeUnsupported = 103;

        /// <summary>
        /// App is forbidden to use Bluetooth LE.
        /// </summary>
        public const int BluetoothLeUnauthorized = 104;

        /// <summary>
        /// The verification state of the Bluetooth LE hardware is still unknown.
        /// </summary>
        public const int UnknownBluetoothLeState = 105;

        /// <summary>
        /// No sensor was found.
        /// </summary>
        public const int SensorNotFound = 106;

        /// <summary>
        /// No power center was found.
        /// </summary>
        public const int PcNotFound = 107;

        /// <summary>
        /// The power center/sensor is disconnected or not ready.
        /// </summary>
        public const int DeviceNotReady = 108;

        /// <summary>
        /// An operation did not done due to a null parameter.
        /// </summary>
        public const int DataIsNull = 109;

        /// <summary>
        /// The requested operation failed, because of a disconnected power center or sensor.
        /// </summary>
        public const int Disconnected = 110;

        /// <summary>
        /// The length of a response is too short.
        /// </summary>
        public const int ResponseTooShort = 111;

        /// <summary>
        /// Invalid requested modbus function code
        /// </summary>
        public const int InvalidFunctionCode = 112;

        /// <summary>
        /// The power center does not support writing.
        /// </summary>
        public const int PcWritingNotSupported = 113;

        /// <summary>
        /// An invalid parameter was set.
        /// </summary>
        public const int IllegalArgument = 114;

        /// <summary>
        /// A write operation failed.
        /// </summary>
        public const int WriteFailed = 115;

        /// <summary>
        /// A read operation failed.
        /// </summary>
        public const int ReadFailed = 116;

        /// <summary>
        /// The operation is not available on Android.
        /// </summary>
        public const int AndroidUnsupported = 117;

        /// <summary>
        /// Bluetooth LE scanning failed. Possible causes: unclear
        /// </summary>
        public const int BluetoothLeScanningFailed = 118;

        /// <summary>
        /// There is already a connection to a sensor/powercenter.
        /// </summary>
        public const int AlreadyConnected = 119;

        /// <summary>
        /// No communication channel available.
        /// </summary>
        public const int NoCommunicationAvailable = 120;

        /// <summary>
        /// Reported when the Bluetooth LE dongle is missing.
        /// </summary>
        public const int BluetoothLeDongleNotConnected = 121;

        /// <summary>
        /// Reported when switching the dongle mode fails.
        /// </summary>
        public const int DongleModeSwitchFailed = 123;

        /// <summary>
        /// The sensor is locked.
        /// </summary>
        public const int SensorLocked = 130;

        /// <summary>
        /// Callbacks may not be null.
        /// </summary>
        public const int NullScanCallbacks = 133;

        /// <summary>
        /// Android only: Starting the scan failed.
        /// </summary>
        public const int StartAdvertiserScanFailed = 134;

        /// <summary>
        /// The message is invalid.
        /// </summary>
        public const int InvalidJson = 135;

        /// <summary>
        /// Registering for sensor connection events failed.
        /// </summary>
        public const int RegisterForSensorConnectionEventsFailed = 136;

        /// <summary>
        /// Unregistering from sensor connection events failed.
        /// </summary>
        public const int UnregisterFromSensorConnectionEventsFailed = 137;

        /// <summary>
        /// No sensor connection changed callback set.
        /// </summary>
        public const int NoSensorConnectionStateChangedCallback = 138;

        /// <summary>
        /// The resource is busy.
        /// </summary>
        public const int ResourceBusy = 139;

        /// <summary>
        /// Stopping mobile scanning failed.
        /// </summary>
        public const int StopMobileScanningFailed = 140;

        /// <summary>
        /// No mobile connection state changed callback set.
        /// </summary>
        public const int NoMobileConnectionStateChangedCallback = 141;

        /// <summary>
        /// The message identifier is too long.
        /// </summary>
        public const int MessageTooLong = 142;

        /// <summary>
        /// Update function is not available on this communication channel
        /// </summary>
        public const int UpdateNotAvailableOnThisCommunicationChannel = 143;

        /// <summary>
        /// Unknown operator level
        /// </summary>
        public const int UnknownOperatorLevel = 144;

        /// <summary>
        /// If the requested sensor is connected via wired device
        /// </summary>
        public const int WiredChannelNotAvailable = 145;

        /// <summary>
        /// If the requested sensor is connected via Bluetooth LE
        /// </summary>
        public const int BluetoothLeChannelNotAvailable = 146;

        /// <summary>
        /// If the requested sensor is connected via zigbee device
        /// </summary>
        public const int ZigbeeChannelNotAvailable = 147;

        /// <summary>
        /// If Connection called but a sensor is already connected via 'Wired' device
        /// </summary>
        public const int AWiredSensorIsConnected = 148;

        /// <summary>
        /// If Connection called but a sensor is already connected via 'Zigbee' device
        /// </summary>
        public const int AZigbeeSensorIsConnected = 149;

        /// <summary>
        /// If Connection called but a sensor is already connected via 'Bluetooth LE' device
        /// </summary>
        public const int ABluetoothLeBleSensorIsConnected = 150;

        /// <summary>
        /// Reported when the device named in the constant is not found.
        /// </summary>
        public const int NoArcWi = 151;

        /// <summary>
        /// Reported when no wireless converter is found.
        /// </summary>
        public const int NoWirelessConverter = 152;

        /// <summary>
        /// Not Implemented
        /// </summary>
        public const int NotImplemented = 153;

        /// <summary>
        /// No scan mode
        /// </summary>
        public const int NoScanMode = 154;

        /// <summary>
        /// Invalid scan mode
        /// </summary>
        public const int InvalidScanMode = 155;

        /// <summary>
        /// The scan mode cannot change while the channel is busy.
        /// </summary>
        public const int ScanModeChangeNotPossibleChannelBusy = 156;

        /// <summary>
        /// No Records are available
        /// </summary>
        public const int RecordReadoutNotAvailableOnThisCommunicationChannel = 157;


        /// <summary>
        /// No Sensors found
        /// </summary>
        public const int NoSensorsFoundByScan = 1158;

        /// <summary>
        /// Peripheral changes not supported
        /// </summary>
        public const int PeripheralModeChangeNotSupported = 1159;

        /// <summary>
        /// Service needs to be started
        /// </summary>
        public const int ServiceNotRunning = 1160;

        /// <summary>
        /// Sensor Bluetooth connection failed with low signal. Date baseline with low signal when scan.
        /// </summary>
        public const int SensorConnectFailedLowBleSignal = 2031;

        /// <summary>
        /// Names of the communication layer's callers; each takes the value of the code above
        /// that means the same, or a code of its own.
        /// </summary>
        public const int C_OK = Ok;
        public const int C_ERRC_OK = Ok;
        public const int C_ERRC_SENSORSCANNING = AlreadyScanning;
        public const int C_ERRC_INVALIDPARA = IllegalArgument;
        public const int C_ERRC_NOSENSORCHANNELAVAIL = NoCommunicationAvailable;
        public const int C_ERRC_COMMANDNOTSUPPORTED = UpdateNotAvailableOnThisCommunicationChannel;
        public const int C_ERRC_CANNOTSTART = StartAdvertiserScanFailed;
        public const int C_ERRC_REQUESTTIMEOUT = ec_noResponseFromSensorReceived;
        public const int C_ERRC_FWUPDATE_FAILED = 1161;
    }
}
