/*
 * Turns Bluetooth LE advertisements into a registry of sensors and drives one connection at a time
 * over them. The watcher callback filters manufacturer data, creates a sensor on its first valid
 * advertisement, and feeds it scan data and signal strength. ScanSensors later harvests the
 * completed scan data and clears it. Connecting, register access and firmware operations look a
 * sensor up by the RF address in the caller's scan data. Sensor notifications are re-raised as
 * this channel's Notify.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Fw;
using Arc.Communication.Common.Interfaces;
using Arc.Communication.Uwp.Fw;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace Arc.Communication.Uwp.Ble
{
    /// <summary>
    /// Bluetooth channel over the operating system's Bluetooth: advertisements are watched into the
    /// available sensors while scanning, one sensor at a time is connected, read and written
    /// through Sensor, and sensor firmware is validated and updated through SensorFwUpdater.
    /// </summary>
    public class UwpBleCommChannel : ICommunicationChannel, IScanningHandler, ISensorFirmwareUpdater, IBluetoothCommunicationChannel
    {
        /// <summary>
        /// The plain RX/TX characteristics and the encrypted ones, which need pairing.
        /// </summary>
        private static readonly List<BluetoothFeature> SupportedFeatures = new List<BluetoothFeature>
        {
            BluetoothFeature.Rx,
            BluetoothFeature.SensorRxEncryption,
            BluetoothFeature.RequestSensorAndDataRxEncryption
        };

        /// <summary>
        /// Guards the sensor registry and its scan data, because Watcher_Received runs on the
        /// watcher's thread while scans and lookups come from callers.
        /// </summary>
        private readonly object _syncObj = new object();
        /// <summary>
        /// Sensors learned from advertisements; this class adds entries in Watcher_Received and
        /// never removes any.
        /// </summary>
        private readonly AvailableSensors _availableSensors;
        private readonly BluetoothLEAdvertisementWatcher _watcher = new BluetoothLEAdvertisementWatcher();
        private readonly ILoggingFactory _loggingFactory;
        private readonly ILoggingAdapter _logger;
        /// <summary>
        /// The one sensor this channel treats as connected; it is set only after a successful
        /// Connect and cleared before disconnecting.
        /// </summary>
        private Sensor _connectedSensor;

        public UwpBleCommChannel(ILoggingFactory loggingFactory)
        {
            _loggingFactory = loggingFactory;
            _logger = loggingFactory.GetLoggingAdapter(GetType());
            _availableSensors = new AvailableSensors(loggingFactory);
            // Subscribed once here; StartScanning and StopScanning only start and stop the
            // watcher, so the handler stays attached across scans.
            _watcher.Received += Watcher_Received;
        }

        public event EventHandler<NotificationEventArgs> Notify;

        #region IScanningHandler

        public void StartScanning()
        {
            _watcher.Start();
        }

        public void StopScanning()
        {
            _watcher.Stop();
        }

        /// <summary>
        /// Nothing to refresh: the sensors report their connection state themselves.
        /// </summary>
        public void UpdateChannelsConnectionState()
        {
        }

        #endregion

        #region ICommunicationChannel

        public CommunicationType GetCommunicationType()
        {
            return CommunicationType.Bluetooth;
        }

        public bool IsCommunicationAvailable()
        {
            // Availability means an adapter is present, and the adapter is asked for anew on each
            // call.
            return BluetoothInstance.GetAdapter(_loggingFactory) != null;
        }

        public int IsCommunicationAvailable(out bool available)
        {
            available = IsCommunicationAvailable();
            // The code is Ok even when no adapter exists; the answer lies only in available.
            return ErrorCodes.Ok;
        }

        /// <summary>
        /// Bluetooth has no scan settings.
        /// </summary>
        public int SetScanMode(SensorScanMode scanMode)
        {
            return ErrorCodes.Ok;
        }

        /// <summary>
        /// Reports the sensors whose scan data is complete, while a sensor is connected only that
        /// one; reception then starts over, so a sensor is reported again with fresh data.
        /// </summary>
        public Tuple<int, List<SensorScanData>> ScanSensors()
        {
            var scannedSensors = new List<SensorScanData>();
            // Without an adapter an empty list comes back with NoCommunicationAvailable, so no
            // stale sensors are reported.
            if (!IsCommunicationAvailable())
            {
                return new Tuple<int, List<SensorScanData>>(ErrorCodes.NoCommunicationAvailable, scannedSensors);
            }

            lock (_syncObj)
            {
                foreach (var sensor in _availableSensors.GetOnlineSensors(_connectedSensor))
                {
                    var scanData = sensor.GetScanData();
                    // Incomplete data is not reported and is not reset, so it keeps accumulating
                    // from later advertisements until it is complete.
                    if (scanData != null && scanData.ScanDataComplete())
                    {
                        scannedSensors.Add(scanData);
                        scanData.ResetScanDataReception();
                    }
                }
            }

            return new Tuple<int, List<SensorScanData>>(ErrorCodes.Ok, scannedSensors);
        }

        public Tuple<int, List<SensorScanData>> FullScanSensors(SensorScanMode scanMode)
        {
            // The scan mode is ignored; a full scan is the same harvest as ScanSensors.
            return ScanSensors();
        }

        public void CloseCommunication()
        {
            // Closing only stops the watcher; a connected sensor stays connected and recorded.
            StopScanning();
        }

        public bool IsConnected()
        {
            // The sensor's own state is checked too, so a dropped link reads as not connected even
            // while _connectedSensor is still set.
            return _connectedSensor != null && _connectedSensor.IsConnected();
        }

        public bool IsConnected(SensorScanData sensor)
        {
            // A sensor missing from the registry counts as not connected rather than as an error.
            return GetSensor(sensor)?.IsConnected() ?? false;
        }

        public async Task<int> ConnectToSensor(SensorScanData sensor)
        {
            var device = GetSensor(sensor);
            if (device == null)
            {
                return ErrorCodes.SensorNotFound;
            }

            // Any connected sensor blocks a new connection, including a repeated Connect to the
            // same sensor.
            if (IsConnected())
            {
                return ErrorCodes.ABluetoothLeBleSensorIsConnected;
            }

            var result = await device.Connect();
            if (result == ErrorCodes.Ok)
            {
                // Only a successful connect is recorded; a failed attempt leaves _connectedSensor
                // as it was.
                _connectedSensor = device;
            }

            _logger.Debug("ConnectToSensor {0} result = {1}", sensor.MeasuringPoint, result);
            return result;
        }

        public Task<int> DisconnectFromSensor(SensorScanData sensor)
        {
            var device = GetSensor(sensor);
            // Only the recorded connected sensor can be disconnected here; an unknown or different
            // sensor gives DeviceNotReady.
            if (device == null || device != _connectedSensor)
            {
                return Task.FromResult(ErrorCodes.DeviceNotReady);
            }

            return DisconnectAllSensors();
        }

        public Task<int> DisconnectAllSensors()
        {
            var device = _connectedSensor;
            // Cleared before Disconnect runs, so the channel stops treating the sensor as
            // connected whatever Disconnect returns. With nothing connected, the result is Ok.
            _connectedSensor = null;
            return Task.FromResult(device?.Disconnect() ?? ErrorCodes.Ok);
        }

        public Task<Tuple<int, byte[]>> ReadRegister(SensorScanData sensor, uint regAddr, uint length)
        {
            var device = GetSensor(sensor);
            // The read goes to the sensor found by address, whether or not it is the connected
            // one.
            return device == null
                ? Task.FromResult(new Tuple<int, byte[]>(ErrorCodes.SensorNotFound, null))
                : device.ReadRegister(regAddr, length);
        }

        public Task<int> WriteRegister(SensorScanData sensor, uint regAddr, byte[] regContent)
        {
            var device = GetSensor(sensor);
            return device == null ? Task.FromResult(ErrorCodes.SensorNotFound) : device.WriteRegister(regAddr, regContent);
        }

        #endregion

        public int GetSupportedBluetoothFeatures(out List<BluetoothFeature> features)
        {
            // Hands out a copy, so a caller that changes its list leaves SupportedFeatures intact.
            features = new List<BluetoothFeature>(SupportedFeatures);
            return ErrorCodes.Ok;
        }

        #region ISensorFirmwareUpdater

        public int ValidateSensorFwFile(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd)
        {
            // Runs the shared operation in validate-only mode and returns just its result code.
            return ExecuteFwOperation(true, sensor, path, opLevel, opLevelPwd, null).Result;
        }

        /// <summary>
        /// Reports 100 % once the sensor runs the new firmware.
        /// </summary>
        public SensorFirmwareUpdateResult UpdateSensorFw(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel,
                                                         uint opLevelPwd, ProgressCallback progressCallback)
        {
            var result = ExecuteFwOperation(false, sensor, path, opLevel, opLevelPwd, progressCallback);
            if (result.Result == ErrorCodes.Ok)
            {
                progressCallback?.Invoke(100);
            }

            return result;
        }

        private SensorFirmwareUpdateResult ExecuteFwOperation(bool onlyValidate, SensorScanData sensor, string path, uint opLevel,
                                                              uint opLevelPwd, ProgressCallback progressCallback)
        {
            // An operator level that cannot be converted ends the operation with its code, before
            // any sensor lookup.
            var result = OperatorLevelUtils.ConvertOpLevel(opLevel, out var opLevelString);
            if (result != ErrorCodes.Ok)
            {
                return new SensorFirmwareUpdateResult(result);
            }

            var device = GetSensor(sensor);
            if (device == null)
            {
                return new SensorFirmwareUpdateResult(ErrorCodes.SensorNotFound);
            }

            // A fresh updater with its own file handler is built for each operation, bound to the
            // sensor just found.
            var updater = new SensorFwUpdater(device, new FileHandler(_loggingFactory), _loggingFactory);
            try
            {
                // Inside Task.Run the updater's awaits do not need the caller's synchronization
                // context, which Result blocks until the work ends. An exception arrives wrapped
                // in an AggregateException and is caught below.
                return Task.Run(() => updater.ExecuteFwOperation(onlyValidate, path, opLevelString, opLevelPwd, progressCallback)).Result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error on the sensor firmware " + (onlyValidate ? "validation" : "update"));
                // Any failure is logged and reported as C_ERRC_FWUPDATE_FAILED, in validate-only
                // mode as well.
                return new SensorFirmwareUpdateResult(ErrorCodes.C_ERRC_FWUPDATE_FAILED);
            }
        }

        #endregion

        private Sensor GetSensor(SensorScanData sensor)
        {
            lock (_syncObj)
            {
                // The key is the ulong read from RfAddress at offset 0; a sensor is found only if
                // this equals the BluetoothAddress it was added under in Watcher_Received.
                return _availableSensors.GetSensor(Helper.ByteArrayToULong(sensor.RfAddress, 0));
            }
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            foreach (var manufacturerData in args.Advertisement.ManufacturerData)
            {
                // The advertisement buffer is copied into a byte array, so the validity check and
                // the scan-data update work on plain bytes.
                var advData = new byte[manufacturerData.Data.Length];
                DataReader.FromBuffer(manufacturerData.Data).ReadBytes(advData);
                // One advertisement can carry several manufacturer entries; each is checked on its
                // own, and invalid ones are skipped.
                if (!UwpSensorScanDataFacade.IsValidSensorAdvertiserData(advData))
                {
                    continue;
                }

                // The lock is taken per valid entry, so adding a sensor and updating its data
                // cannot interleave with ScanSensors or GetSensor.
                lock (_syncObj)
                {
                    var sensor = _availableSensors.GetSensor(args.BluetoothAddress);
                    if (sensor == null)
                    {
                        sensor = _availableSensors.AddNewSensor(args.BluetoothAddress, SupportedFeatures);
                        // Subscribed only when the sensor is created, so each sensor's
                        // notifications reach Notify once.
                        sensor.Notify += Sensor_Notify;
                    }

                    sensor.ScanDataFacade.UpdateScanDataHandler(advData);
                    // Strength is replaced with every valid advertisement, so it reflects the most
                    // recent one received.
                    sensor.ScanDataFacade.UpdateStrength(args.RawSignalStrengthInDBm);
                }
            }
        }

        private void Sensor_Notify(object sender, NotificationEventArgs e)
        {
            // Re-raised with this channel as the sender instead of the sensor.
            Notify?.Invoke(this, e);
        }
    }
}
