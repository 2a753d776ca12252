/*
 * Talks to a sensor over Bluetooth LE GATT using a register request/reply protocol: requests are
 * written to a TX characteristic and replies come back on an RX characteristic.
 * GetServicesCharacteristics must run first. It finds the single sensor service, unpairing once
 * when lookups keep failing, and picks encrypted or plain TX/RX characteristics from the feature
 * list given through SetBleSupportedEncryption. It then pairs when encrypted ones are chosen and
 * turns on notifications where both characteristics allow it. ReadRegister, WriteRegister and the
 * production-data read each build a command, pass it to SendData and check the echoed function
 * code and address. With notifications, SendData queues a wait entry under _syncObj that the RX
 * handler completes in FIFO order; without them it sleeps and reads RX directly.
 */
namespace Arc.Communication.Uwp.Ble
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading;
    using System.Threading.Tasks;
    using Arc.Common.Interfaces;
    using Arc.Communication.Common;
    using Arc.Communication.Common.Enums;
    using Arc.Communication.Common.Interfaces;
    using Windows.Devices.Bluetooth;
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Devices.Enumeration;
    using Windows.Foundation;

    /// <inheritdoc />
    public class Sensor : QuasavelDevice, ISensor
    {
        /// <summary>
        /// Built from the RF address in the constructor. Every reply that passes
        /// IsValidSensorAdvertiserData in GetDataFromCharacteristic is written into its scan data.
        /// Its IsArcWi3G result decides which characteristics may be used and how register replies
        /// are handled.
        /// </summary>
        public readonly UwpSensorScanDataFacade ScanDataFacade;

        /// <summary>
        /// The service UUID passed to GetGattServicesForUuidAsync; exactly one matching service is
        /// required.
        /// </summary>
        private static readonly Guid SensorServiceUuid = Guid.Parse("AD18F000-4703-C3A0-824E-165A8A27EC01");
        /// <summary>
        /// Plain TX and RX characteristics, used only when the feature list holds
        /// BluetoothFeature.Rx and no encrypted counterpart was chosen.
        /// </summary>
        private static readonly Guid SensorTxCharacteristicUuid = Guid.Parse("AD18F101-4703-C3A0-824E-165A8A27EC01");
        private static readonly Guid SensorRxCharacteristicUuid = Guid.Parse("AD18F102-4703-C3A0-824E-165A8A27EC01");
        /// <summary>
        /// Encrypted variants; when either one is picked, GetServicesCharacteristics triggers
        /// pairing.
        /// </summary>
        private static readonly Guid SensorTxCharacteristicEncryptionUuid = Guid.Parse("AD18F103-4703-C3A0-824E-165A8A27EC01");
        private static readonly Guid SensorRxCharacteristicEncryptionUuid = Guid.Parse("AD18F104-4703-C3A0-824E-165A8A27EC01");

        /// <summary>
        /// First byte of every request and reply. A reply that starts with a read or write
        /// exception code instead of the request's code marks a rejected request, and its byte 4
        /// carries the exception code.
        /// </summary>
        private static readonly byte QuasavelSensorsFunctionCodeRead = 0x00;
        private static readonly byte QuasavelSensorsFunctionCodeWrite = 0x10;
        private static readonly byte QuasavelSensorsFunctionCodeReadException = 0x20;
        private static readonly byte QuasavelSensorsFunctionCodeWriteException = 0x30;
        /// <summary>
        /// Production-data requests and replies start with this byte, followed by the command code
        /// below.
        /// </summary>
        private static readonly byte QuasavelSensorsFunctionCodeReadProductionData = 0x50;

        private static readonly byte QuasavelSensorsCommandCodeProductionData = 0x6A;

        /// <summary>
        /// Exception code at reply byte 4 that ReadRegister and WriteRegister report as
        /// ErrorCodes.SensorLocked.
        /// </summary>
        private static readonly byte QuasavelSensorsModbusExceptionCodeSensorLocked = 0x06;

        /// <summary>
        /// Milliseconds the calling thread sleeps between the TX write and the RX read when
        /// notifications are off.
        /// </summary>
        private static readonly int QuasavelSensorsModbusDefaultWaitAfterWritingBeforeReading = 60;
        /// <summary>
        /// Milliseconds SendData waits for the RX notification before returning the failure code.
        /// </summary>
        private static readonly ushort QuasavelSensorsNotificationTimeout = 500;
        /// <summary>
        /// Pending requests in send order. Each RX notification completes the oldest entry, so
        /// replies are paired with requests by order alone.
        /// </summary>
        private readonly Queue<ReceivedData> _queue = new Queue<ReceivedData>();
        /// <summary>
        /// Guards _queue and the connection check; the RX handler holds it while completing an
        /// entry.
        /// </summary>
        private readonly object _syncObj = new object();
        /// <summary>
        /// Set through SetBleSupportedEncryption. AssignCharacteristics reads it with no null
        /// check, so a null list throws there, and GetServicesCharacteristics maps that to
        /// SensorNotFound.
        /// </summary>
        private List<BluetoothFeature> _bleSupportedEncryptions;
        private GattCharacteristic _rxCharacteristic;
        private GattDeviceService _sensorService;
        /// <summary>
        /// Computed by GetServicesCharacteristics from the characteristic properties and cleared
        /// when enabling notifications fails. It selects both the write option and the reply path
        /// in SendData.
        /// </summary>
        private bool _supportsNotifications;
        private GattCharacteristic _txCharacteristic;
        /// <summary>
        /// Write-only override of the detected notification mode; the next
        /// GetServicesCharacteristics recomputes it.
        /// </summary>
        public bool SupportNotifications
        {
            set => _supportsNotifications = value;
        }

        public int WaitingTimeAfterRestart => 15;

        public Sensor(ulong rfAddress, ILoggingFactory loggingFactory)
            : base(rfAddress, loggingFactory)
        {
            ScanDataFacade = new UwpSensorScanDataFacade(rfAddress);
        }

        public override UwpSensorScanData GetScanData()
        {
            return ScanDataFacade.GetSensorScanData();
        }

        /// <summary>
        /// The list itself is stored, not a copy, and it is read each time AssignCharacteristics
        /// runs.
        /// </summary>
        public void SetBleSupportedEncryption(List<BluetoothFeature> bleSupportedEncryptions)
        {
            _bleSupportedEncryptions = bleSupportedEncryptions;
        }

        /// <summary>
        /// True only when the base reports a connection and the service and both characteristics
        /// are assigned. Once AssignCharacteristics finds no TX or RX, this stays false.
        /// </summary>
        public override bool IsConnected()
        {
            lock (_syncObj)
            {
                return base.IsConnected() && _sensorService != null && _txCharacteristic != null && _rxCharacteristic != null;
            }
        }

        /// <summary>
        /// Addresses are one-based here and zero-based on the wire: the request carries regAddress
        /// minus 1, and the reply address has 1 added before comparison. For example, register 100
        /// goes out as 99 and the reply must echo 99.
        /// </summary>
        public async Task<Tuple<int, byte[]>> ReadRegister(uint regAddress, uint length)
        {
            try
            {
                // Read before the connection check. It selects the production-data field number
                // and whether ExtendRegister widens the payload.
                var isArcWi3G = ScanDataFacade.IsArcWi3G();
                if (!IsConnected())
                {
                    return new Tuple<int, byte[]>(ErrorCodes.DeviceNotReady, null);
                }

                // Production-data registers bypass the register protocol and use their own
                // three-byte command.
                if (ArcWiAdapterUtils.IsArcWiProductionDataRegister(regAddress))
                {
                    var dataFieldNr = ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(regAddress, isArcWi3G);
                    return await ReadArcWiProductionData(dataFieldNr);
                }

                var writeBuffer = BuildModbusReadCommand(regAddress, length);
                var response = await SendData(writeBuffer, ErrorCodes.ReadFailed);
                var resultCode = response.Item1;
                var resultData = response.Item2;

                // A null payload means SendData failed or timed out, and its failure tuple is
                // passed on unchanged.
                if (resultData == null)
                {
                    return response;
                }

                // Fewer than three bytes cannot hold both the function code and the two address
                // bytes.
                if (response.Item2.Length < 3)
                {
                    Logger.Warning("Read register error: address: {0}, data length: {1}", regAddress, response.Item2.Length);
                    return new Tuple<int, byte[]>(ErrorCodes.ReadFailed, response.Item2);
                }

                if (resultCode != 0)
                {
                    return new Tuple<int, byte[]>(resultCode, response.Item2);
                }

                var receivedCommand = resultData[0];
                // Bytes 1–2 of the reply hold the zero-based address; adding 1 restores the
                // caller's numbering.
                var receivedRegAddress = (ushort)(Arc.Communication.Common.Helper.ByteArrayToUShort(resultData, 1) + 1);

                // A mismatch means the reply answers a different request, such as a late
                // notification that queue order paired with this one.
                if (regAddress != receivedRegAddress)
                {
                    Logger.Warning("Read register error: expected register address {0}, actual address: {1}", regAddress, receivedRegAddress);
                    return new Tuple<int, byte[]>(ErrorCodes.ReadFailed, response.Item2);
                }

                var errorCode = false;
                // Only replies of at least five bytes can carry an exception code at byte 4.
                // Shorter exception replies end up as InvalidFunctionCode.
                if (resultData.Length >= 5)
                {
                    if (receivedCommand == QuasavelSensorsFunctionCodeReadException || receivedCommand == QuasavelSensorsFunctionCodeWriteException)
                    {
                        errorCode = resultData[4] == QuasavelSensorsModbusExceptionCodeSensorLocked;
                    }
                }

                byte[] registerValueData = null;
                if (receivedCommand == QuasavelSensorsFunctionCodeRead)
                {
                    // The payload is everything after the three header bytes, so a 7-byte reply
                    // gives 4 value bytes.
                    registerValueData = new byte[resultData.Length - 3];
                    Buffer.BlockCopy(resultData, 3, registerValueData, 0, registerValueData.Length);
                    // 3G devices get the payload as received; other devices may get it widened by
                    // ExtendRegister for certain addresses.
                    registerValueData = isArcWi3G ? registerValueData : ExtendRegister(regAddress, registerValueData);
                    resultCode = 0;
                }
                else if (receivedCommand == QuasavelSensorsFunctionCodeReadException & errorCode)
                {
                    resultCode = ErrorCodes.SensorLocked;
                }
                else
                {
                    resultCode = ErrorCodes.InvalidFunctionCode;
                }

                return new Tuple<int, byte[]>(resultCode, registerValueData);
            }
            catch (Exception ex)
            {
                // The error is logged, the link is dropped through Disconnect, and the exception
                // still reaches the caller.
                Logger.Error(ex, "Error on reading registry: " + regAddress);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Unlike ReadRegister, this skips the address echo check. The field number is sent as one
        /// byte, so values above 255 wrap; for example, 257 is sent as 1.
        /// </summary>
        private async Task<Tuple<int, byte[]>> ReadArcWiProductionData(uint dataFieldNr)
        {
            try
            {
                if (!IsConnected())
                {
                    return new Tuple<int, byte[]>(ErrorCodes.DeviceNotReady, null);
                }

                var writeBuffer = BuildArcWiProductionDataReadCommand(dataFieldNr);
                var response = await SendData(writeBuffer, ErrorCodes.ReadFailed);
                var resultData = response.Item2;
                var resultCode = response.Item1;

                // Under three bytes there is no full header. The original response tuple is
                // returned rather than a new one.
                if (resultData == null || resultData.Length < 3)
                {
                    resultCode = ErrorCodes.ReadFailed;
                }

                if (resultCode != 0)
                {
                    return response;
                }

                // Reply layout: byte 0 is the function code, byte 1 the command code, byte 2 the
                // field number, and the rest is payload.
                var receivedCommand = resultData[0];
                var receivedCommandCode = resultData[1];
                byte[] registerValueData = null;

                if (receivedCommand == QuasavelSensorsFunctionCodeReadProductionData && receivedCommandCode == QuasavelSensorsCommandCodeProductionData)
                {
                    var receivedDataFieldNr = resultData[2];
                    registerValueData = new byte[resultData.Length - 3];
                    Buffer.BlockCopy(resultData, 3, registerValueData, 0, registerValueData.Length);

                    // For fields 1–12 and 14–17 the payload must have an even length and is passed
                    // through Helper.ExchangeByteArrayOneByOne; an odd length discards it. The
                    // field number checked is the one in the reply, not the one requested.
                    if (receivedDataFieldNr >= 1 && receivedDataFieldNr <= 12 || receivedDataFieldNr >= 14 && receivedDataFieldNr <= 17)
                    {
                        if (registerValueData.Length % 2 == 0)
                        {
                            registerValueData = Arc.Communication.Common.Helper.ExchangeByteArrayOneByOne(registerValueData, 0, registerValueData.Length);
                        }
                        else
                        {
                            registerValueData = null;
                        }
                    }

                    // A discarded payload yields ResponseTooShort. Fields outside the listed
                    // ranges, such as 13, return their payload untouched with code 0, even when it
                    // is empty.
                    resultCode = registerValueData == null ? ErrorCodes.ResponseTooShort : 0;
                }
                else
                {
                    resultCode = ErrorCodes.InvalidFunctionCode;
                }

                return new Tuple<int, byte[]>(resultCode, registerValueData);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error on reading ReadArcWiProductionData");
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Uses the same one-based address translation as ReadRegister. With ignoreResult, a
        /// successful TX write alone returns 0 and no reply is awaited.
        /// </summary>
        public async Task<int> WriteRegister(uint regAddress, byte[] data, bool ignoreResult = false)
        {
            try
            {
                if (!IsConnected())
                {
                    return ErrorCodes.DeviceNotReady;
                }

                var writeBuffer = BuildModbusWriteCommand(regAddress, data);
                // ignoreResult is passed on so that SendData neither queues a wait entry nor reads
                // RX.
                var response = await SendData(writeBuffer, ErrorCodes.WriteFailed, ignoreResult);

                if (response.Item1 != 0)
                {
                    return response.Item1;
                }

                if (ignoreResult)
                {
                    return 0;
                }

                var resultData = response.Item2;

                // A failed SendData has already returned its own code above; a missing or short
                // reply here reports WriteFailed.
                if (resultData == null)
                {
                    return ErrorCodes.WriteFailed;
                }

                if (resultData.Length < 3)
                {
                    return ErrorCodes.WriteFailed;
                }

                var receivedCommand = resultData[0];
                // Reply bytes 1–2 carry the zero-based address echo, as in ReadRegister.
                var receivedRegAddress = (ushort)(Arc.Communication.Common.Helper.ByteArrayToUShort(resultData, 1) + 1);

                if (regAddress != receivedRegAddress)
                {
                    return ErrorCodes.WriteFailed;
                }

                var errorCode = false;
                if (resultData.Length >= 5)
                {
                    if (receivedCommand == QuasavelSensorsFunctionCodeReadException || receivedCommand == QuasavelSensorsFunctionCodeWriteException)
                    {
                        errorCode = resultData[4] == QuasavelSensorsModbusExceptionCodeSensorLocked;
                    }
                }

                int resultCode;
                if (receivedCommand == QuasavelSensorsFunctionCodeWrite)
                {
                    resultCode = 0;
                }
                else if (receivedCommand == QuasavelSensorsFunctionCodeWriteException & errorCode)
                {
                    resultCode = ErrorCodes.SensorLocked;
                }
                else
                {
                    resultCode = ErrorCodes.InvalidFunctionCode;
                }

                return resultCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error on write registry address: " + regAddress);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Returns (0, reply bytes) on success and (failureErrorCode, null) otherwise;
        /// ignoreResponse gives (0, null) once the write succeeds. The caller's thread is blocked
        /// either by Thread.Sleep on the read path or by WaitOne on the notification path.
        /// </summary>
        public async Task<Tuple<int, byte[]>> SendData(byte[] command, int failureErrorCode, bool ignoreResponse = false)
        {
            ReceivedData receivedData = null;

            try
            {
                // A missing TX characteristic means GetServicesCharacteristics has not completed
                // successfully.
                if (_txCharacteristic == null)
                {
                    return new Tuple<int, byte[]>(failureErrorCode, null);
                }

                // The entry is queued before the write so that a notification arriving before the
                // write call completes still finds it.
                lock (_syncObj)
                {
                    // Only a notification completes a queued entry, so without notifications none
                    // is queued.
                    if (!ignoreResponse && _supportsNotifications)
                    {
                        receivedData = new ReceivedData { SyncEvent = new ManualResetEvent(false), ErrorCodes = failureErrorCode };
                        _queue.Enqueue(receivedData);
                    }
                }

                // With notifications, the write goes out without response, the property
                // GetServicesCharacteristics required for this mode; otherwise a confirmed write
                // is used.
                var write = await _txCharacteristic.WriteValueWithResultAsync(command.AsBuffer(), _supportsNotifications ? GattWriteOption.WriteWithoutResponse : GattWriteOption.WriteWithResponse);
                if (write.Status != GattCommunicationStatus.Success)
                {
                    // A failed write drops its queued entry so the next notification is not paired
                    // with it; a null entry removes nothing.
                    RemoveFromQueue(receivedData);
                    return new Tuple<int, byte[]>(failureErrorCode, null);
                }

                if (ignoreResponse)
                {
                    return new Tuple<int, byte[]>(0, null);
                }

                if (!_supportsNotifications)
                {
                    // Gives the sensor time to place its reply in RX before the uncached read.
                    Thread.Sleep(QuasavelSensorsModbusDefaultWaitAfterWritingBeforeReading);

                    if (_rxCharacteristic == null)
                    {
                        return new Tuple<int, byte[]>(failureErrorCode, null);
                    }

                    var read = await _rxCharacteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                    if (read.Status != GattCommunicationStatus.Success)
                    {
                        return new Tuple<int, byte[]>(failureErrorCode, null);
                    }

                    return GetDataFromCharacteristic(failureErrorCode, read.Value);
                }

                // RxCharacteristic_ValueChanged stores Data before setting the event, so Data is
                // ready once WaitOne returns true.
                if (receivedData.SyncEvent.WaitOne(QuasavelSensorsNotificationTimeout))
                {
                    return receivedData.Data;
                }

                // After a timeout the entry is removed. A notification arriving later then
                // completes the next queued request, or is dropped when the queue is empty.
                RemoveFromQueue(receivedData);

                return new Tuple<int, byte[]>(failureErrorCode, null);
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                RemoveFromQueue(receivedData);
                Logger.Error(ex, "Error on SendData!");
                return new Tuple<int, byte[]>(failureErrorCode, null);
            }
        }

        /// <summary>
        /// Drops this request's entry, if a notification has not taken it yet; the entries of
        /// other requests keep their order.
        /// </summary>
        private void RemoveFromQueue(ReceivedData receivedData)
        {
            lock (_syncObj)
            {
                // Queue has no Remove, so the loop runs exactly Count times, dequeuing each entry
                // and re-enqueuing it unless it is the target. For example, removing B from A, B,
                // C leaves A, C.
                var count = _queue.Count;
                for (var i = 0; i < count; i++)
                {
                    var entry = _queue.Dequeue();
                    if (entry != receivedData)
                    {
                        _queue.Enqueue(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Steps run in order: find the service, then the characteristics, then pair for encrypted
        /// ones, then set the notification mode and subscribe. A failing step returns
        /// SensorNotFound, and any exception is logged and mapped to it too.
        /// </summary>
        protected override async Task<int> GetServicesCharacteristics()
        {
            try
            {
                lock (_syncObj)
                {
                    if (BluetoothLeDevice == null)
                    {
                        Logger.Error("GetServicesCharacteristics :: Bluetooth device not available anymore!");
                        return ErrorCodes.SensorNotFound;
                    }

                    // Entries left from an earlier connection are discarded so new notifications
                    // cannot complete them; their waiters end by timeout.
                    _queue.Clear();
                }

                // Try to get GATT service with retry logic and pairing fallback
                var serviceResult = await GetGattServiceWithRetryAndUnpair();
                if (serviceResult != 0)
                {
                    return serviceResult;
                }

                if (_sensorService == null)
                {
                    Logger.Error("GetServicesCharacteristics ::  Sensor Gatt Service is null!");
                    return ErrorCodes.SensorNotFound;
                }

                var characteristicResult = await _sensorService.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);

                if (characteristicResult.Status != GattCommunicationStatus.Success || characteristicResult.Characteristics.Count == 0)
                {
                    Logger.Error("GetServicesCharacteristics :: GetCharacteristics error!");
                    Logger.Debug($"GetCharacteristicsAsync ::  Status = {characteristicResult.Status}");
                    Logger.Debug($"GetCharacteristicsAsync ::  Characteristics Count  = {characteristicResult.Characteristics?.Count}");
                    return ErrorCodes.SensorNotFound;
                }

                AssignCharacteristics(characteristicResult.Characteristics);

                // AssignCharacteristics nulls both slots first, so a null here means this service
                // offered no match permitted by the feature list.
                if (_rxCharacteristic == null || _txCharacteristic == null)
                {
                    Logger.Error("GetServicesCharacteristics :: Expected characteristics not found!");
                    if (_rxCharacteristic == null)
                    {
                        Logger.Debug("GetCharacteristicsAsync ::  RXCharacteristic is null!");
                    }

                    if (_txCharacteristic == null)
                    {
                        Logger.Debug("GetCharacteristicsAsync ::  TXCharacteristic is null!");
                    }

                    return ErrorCodes.SensorNotFound;
                }

                // If we using secure characteristics, trigger bonding after service discovery
                if (_txCharacteristic.Uuid == SensorTxCharacteristicEncryptionUuid ||
                    _rxCharacteristic.Uuid == SensorRxCharacteristicEncryptionUuid)
                {
                    Logger.Information("Using secure characteristics - triggering bonding...");
                    // A failed bonding is only logged; setup continues to the notification step.
                    var bondingResult = await TriggerBondingAfterServiceDiscovery();
                    if (!bondingResult)
                    {
                        Logger.Error("Failed to trigger bonding - secure characteristics may not work");
                    }
                }

                // Enable notifications only if RX can notify and TX can be written without response
                _supportsNotifications = _rxCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) &&
                                         _txCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);

                // EnableNotifications always returns 0, so reaching this point counts as a
                // completed setup.
                return await EnableNotifications();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot connect to sensor!");
                return ErrorCodes.SensorNotFound;
            }
        }

        /// <summary>
        /// Runs up to three lookups; a success with exactly one service ends the loop early. After
        /// the second failure, pairing recovery runs; if it succeeds, retryCount drops back to 1
        /// and recovery is not repeated. Trace: tries 0 and 1 fail, recovery succeeds, two more
        /// tries fail, giving four lookups in all. If recovery fails, it is tried again after the
        /// next failure.
        /// </summary>
        private async Task<int> GetGattServiceWithRetryAndUnpair()
        {
            const int retriesBeforeRecovery = 2;
            const int maxRetries = 3;

            var retryCount = 0;
            var recoveryAttempted = false;
            GattDeviceServicesResult serviceResult = null;

            while (retryCount < maxRetries)
            {
                Logger.Information($"Try to get GattServices. Retry count = {retryCount}");
                Logger.Information($"Current GattSession Status: {CurrentGattSession?.SessionStatus}");

                try
                {
                    // Use uncached mode to force fresh service discovery
                    serviceResult = await BluetoothLeDevice.GetGattServicesForUuidAsync(SensorServiceUuid, BluetoothCacheMode.Uncached);

                    Logger.Information($"Current GattSession Status: {CurrentGattSession?.SessionStatus}");
                }
                catch
                {
                    Logger.Warning($"GetServicesCharacteristics ::  Cannot retrieve Gatt services on try {retryCount}");
                }

                if (serviceResult != null && serviceResult.Status == GattCommunicationStatus.Success && serviceResult.Services != null)
                {
                    Logger.Information("GattServices successfully retrieved!");
                    Logger.Debug($"GetGattServicesForUuidAsync ::  Status = {serviceResult.Status}");
                    Logger.Debug($"GetGattServicesForUuidAsync ::  Services Count  = {serviceResult.Services?.Count}");

                    // A successful lookup with zero or several matching services counts as a
                    // failed try.
                    if (serviceResult.Services.Count == 1)
                    {
                        _sensorService = serviceResult.Services[0];
                        return 0;
                    }
                }

                retryCount++;

                // After the first failed tries, try unpair-and-retry once
                if (retryCount >= retriesBeforeRecovery && !recoveryAttempted)
                {
                    Logger.Warning("Device shows as connected but GATT services unavailable - likely stale pairing. Attempting automatic recovery...");
                    var recoverySuccess = await AttemptStalePairingRecovery();
                    if (recoverySuccess)
                    {
                        Logger.Information("Stale pairing recovery completed. Retrying GATT service discovery...");
                        retryCount = 1;
                        recoveryAttempted = true;
                    }
                    else
                    {
                        Logger.Error("Stale pairing recovery failed");
                    }
                }
            }

            Logger.Error("GetServicesCharacteristics ::  The GattServices are not available! Connection to the sensor not possible.");
            return ErrorCodes.SensorNotFound;
        }

        /// <summary>
        /// Returns true when the device is not paired, was unpaired, or reported any status other
        /// than Failed. Returns false when device information is missing, unpairing fails or an
        /// exception occurs.
        /// </summary>
        private async Task<bool> AttemptStalePairingRecovery()
        {
            try
            {
                Logger.Information("Attempting stale pairing recovery...");

                var deviceInfo = await GetDeviceInformationSafely();
                if (deviceInfo == null)
                {
                    Logger.Warning("Could not get device information for stale pairing recovery");
                    return false;
                }

                // Only attempt unpair if the device is actually paired - this clears stale bonding
                if (deviceInfo.Pairing.IsPaired)
                {
                    Logger.Information($"Unpairing device to clear stale bonding: {deviceInfo.Name}");
                    var unpairResult = await deviceInfo.Pairing.UnpairAsync();

                    switch (unpairResult.Status)
                    {
                        case DeviceUnpairingResultStatus.Unpaired:
                            Logger.Information("Device unpaired successfully");
                            break;
                        case DeviceUnpairingResultStatus.AlreadyUnpaired:
                            Logger.Information("Device was already unpaired");
                            break;
                        case DeviceUnpairingResultStatus.Failed:
                            Logger.Error("Failed to unpair device");
                            return false;
                        default:
                            Logger.Warning($"Unexpected unpair result during recovery: {unpairResult.Status}");
                            break;
                    }

                    // Give Windows time to clean up the pairing state
                    Logger.Information("Waiting for Windows to clean up pairing state...");
                    // One-second pause before the caller retries service discovery.
                    await Task.Delay(1000);
                    return true;
                }
                else
                {
                    Logger.Information("Device is not paired - stale pairing recovery not needed");
                    return true; // Nothing to recover if not paired
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during stale pairing recovery");
                return false;
            }
        }

        /// <summary>
        /// Encrypted characteristics are allowed for non-3G devices whose list has
        /// SensorRxEncryption, and for 3G devices whose list has RequestSensorAndDataRxEncryption.
        /// Plain ones need BluetoothFeature.Rx.
        /// </summary>
        private void AssignCharacteristics(IReadOnlyList<GattCharacteristic> characteristics)
        {
            var isArcWi3G = ScanDataFacade.IsArcWi3G();
            var supportEncryptedRxTx = !isArcWi3G && _bleSupportedEncryptions.Contains(BluetoothFeature.SensorRxEncryption) ||
                                       isArcWi3G && _bleSupportedEncryptions.Contains(BluetoothFeature.RequestSensorAndDataRxEncryption);

            // The characteristics of an earlier connection, and the handler on its RX, are dropped.
            if (_rxCharacteristic != null)
            {
                _rxCharacteristic.ValueChanged -= RxCharacteristic_ValueChanged;
            }

            _txCharacteristic = null;
            _rxCharacteristic = null;

            // Encrypted matches overwrite the slot unconditionally, while plain ones fill only an
            // empty slot, so encrypted characteristics win whatever the list order. For example, a
            // plain TX listed first is replaced by an encrypted TX found later.
            foreach (var characteristic in characteristics)
            {
                Logger.Debug($"GetServicesCharacteristics :: Found Characteristic = {characteristic.Uuid}");

                if (characteristic.Uuid == SensorTxCharacteristicEncryptionUuid && supportEncryptedRxTx)
                {
                    _txCharacteristic = characteristic;
                }

                if (characteristic.Uuid == SensorRxCharacteristicEncryptionUuid && supportEncryptedRxTx)
                {
                    _rxCharacteristic = characteristic;
                }

                // Without BluetoothFeature.Rx and without encryption support, both slots stay null
                // and GetServicesCharacteristics fails.
                if (characteristic.Uuid == SensorTxCharacteristicUuid &&
                    _bleSupportedEncryptions.Contains(BluetoothFeature.Rx) &&
                    _txCharacteristic == null)
                {
                    _txCharacteristic = characteristic;
                }

                if (characteristic.Uuid == SensorRxCharacteristicUuid &&
                    _bleSupportedEncryptions.Contains(BluetoothFeature.Rx) &&
                    _rxCharacteristic == null)
                {
                    _rxCharacteristic = characteristic;
                }
            }
        }

        /// <summary>
        /// Returns 0 in every case. A failed CCCD write switches _supportsNotifications off, so
        /// SendData falls back to a confirmed write followed by a direct RX read.
        /// </summary>
        private async Task<int> EnableNotifications()
        {
            if (!_supportsNotifications)
            {
                return 0;
            }

            var notificationStatus = await _rxCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (notificationStatus == GattCommunicationStatus.Success)
            {
                // The handler is attached only after the sensor has accepted the notify
                // configuration.
                _rxCharacteristic.ValueChanged += RxCharacteristic_ValueChanged;
            }
            else
            {
                _supportsNotifications = false;
            }

            return 0;
        }

        /// <summary>
        /// Only Disconnected and Connected are mapped, each sending the current scan data; any
        /// other status throws ArgumentOutOfRangeException.
        /// </summary>
        protected override void OnConnectionStatusChanged(BluetoothLEDevice sender)
        {
            switch (sender.ConnectionStatus)
            {
                case BluetoothConnectionStatus.Disconnected:
                    Notify?.Invoke(this, new ConnectionStateChangedEventArgs(ScanDataFacade.GetSensorScanData(), ConnectionState.DisconnectedSuccessfully));
                    break;

                case BluetoothConnectionStatus.Connected:
                    Notify?.Invoke(this, new ConnectionStateChangedEventArgs(ScanDataFacade.GetSensorScanData(), ConnectionState.ConnectedSuccessfully));
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds five bytes: the function code, the address minus 1 and the length. Per the layout
        /// below, register 1 with length 2 gives 00 00 00 00 02. Register 0 wraps to address 0xFFFF
        /// through the ushort cast.
        /// </summary>
        private static byte[] BuildModbusReadCommand(uint registerAddress, uint registerLength)
        {
            var command = QuasavelSensorsFunctionCodeRead;
            var registerAddressData = Arc.Communication.Common.Helper.UShortToByteArray((ushort)(registerAddress - 1));
            var registerLengthData = Arc.Communication.Common.Helper.UShortToByteArray((ushort)registerLength);

            // byte 0: command
            // byte 1: register address high byte
            // byte 2: register address low byte
            // byte 3: register length high byte
            // byte 4: register length low byte
            var buffer = new byte[1 + registerAddressData.Length + registerLengthData.Length];
            buffer[0] = command;
            Buffer.BlockCopy(registerAddressData, 0, buffer, 1, registerAddressData.Length);
            Buffer.BlockCopy(registerLengthData, 0, buffer, 1 + registerAddressData.Length, registerLengthData.Length);
            return buffer;
        }

        /// <summary>
        /// Builds three bytes; for example, field 5 gives 50 6A 05.
        /// </summary>
        private static byte[] BuildArcWiProductionDataReadCommand(uint dataFieldNr)
        {
            var command = QuasavelSensorsFunctionCodeReadProductionData;
            var commandCode = QuasavelSensorsCommandCodeProductionData;
            var productionDataFieldNr = (byte)dataFieldNr;

            // byte 0: command
            // byte 1: command code
            // byte 2: production data field number
            var buffer = new[] { command, commandCode, productionDataFieldNr };
            return buffer;
        }

        /// <summary>
        /// Data is appended raw after the three header bytes, with no length field. For example,
        /// register 10 with 12 34 gives 10 00 09 12 34 per the layout below.
        /// </summary>
        private static byte[] BuildModbusWriteCommand(uint registerAddress, byte[] data)
        {
            var command = QuasavelSensorsFunctionCodeWrite;
            var registerAddressData = Arc.Communication.Common.Helper.UShortToByteArray((ushort)(registerAddress - 1));

            // byte 0: command
            // byte 1: register address high byte
            // byte 2: register address low byte
            var buffer = new byte[1 + registerAddressData.Length + data.Length];
            buffer[0] = command;
            Buffer.BlockCopy(registerAddressData, 0, buffer, 1, registerAddressData.Length);
            Buffer.BlockCopy(data, 0, buffer, 1 + registerAddressData.Length, data.Length);
            return buffer;
        }

        /// <summary>
        /// Only the listed addresses are changed; any other address returns the same array. The
        /// first payload byte n is replaced by four bytes with a single bit set, so the result is
        /// three bytes longer. Trace: n=0 gives 00 01 00 00, n=8 gives 01 00 00 00, n=16 gives 00
        /// 00 00 01, and n above 31 gives four zero bytes.
        /// </summary>
        private static byte[] ExtendRegister(uint regAddr, byte[] data)
        {
            var isRange = false;
            switch (regAddr)
            {
                case 2090: isRange = true; break;
                case 2154: isRange = true; break;
                case 2218: isRange = true; break;
                case 2282: isRange = true; break;
                case 2346: isRange = true; break;
                case 2410: isRange = true; break;
                case 2472: isRange = true; break;
                case 2504: isRange = true; break;
                case 2536: isRange = true; break;
                case 2568: isRange = true; break;
                case 2600: isRange = true; break;
                case 2632: isRange = true; break;
                case 2664: isRange = true; break;
                case 2696: isRange = true; break;
                case 2728: isRange = true; break;
                case 2760: isRange = true; break;
                case 2792: isRange = true; break;
                case 2824: isRange = true; break;
                case 2856: isRange = true; break;
                case 2888: isRange = true; break;
                case 2920: isRange = true; break;
                case 2952: isRange = true; break;
                case 2984: isRange = true; break;
                case 3016: isRange = true; break;
                case 3048: isRange = true; break;
            }

            if (isRange == false)
            {
                return data;
            }

            byte[] res;
            var num = data[0];
            switch (num)
            {
                case 0: res = new byte[] { 0x00, 0x01, 0x00, 0x00 }; break;
                case 1: res = new byte[] { 0x00, 0x02, 0x00, 0x00 }; break;
                case 2: res = new byte[] { 0x00, 0x04, 0x00, 0x00 }; break;
                case 3: res = new byte[] { 0x00, 0x08, 0x00, 0x00 }; break;
                case 4: res = new byte[] { 0x00, 0x10, 0x00, 0x00 }; break;
                case 5: res = new byte[] { 0x00, 0x20, 0x00, 0x00 }; break;
                case 6: res = new byte[] { 0x00, 0x40, 0x00, 0x00 }; break;
                case 7: res = new byte[] { 0x00, 0x80, 0x00, 0x00 }; break;
                case 8: res = new byte[] { 0x01, 0x00, 0x00, 0x00 }; break;
                case 9: res = new byte[] { 0x02, 0x00, 0x00, 0x00 }; break;
                case 10: res = new byte[] { 0x04, 0x00, 0x00, 0x00 }; break;
                case 11: res = new byte[] { 0x08, 0x00, 0x00, 0x00 }; break;
                case 12: res = new byte[] { 0x10, 0x00, 0x00, 0x00 }; break;
                case 13: res = new byte[] { 0x20, 0x00, 0x00, 0x00 }; break;
                case 14: res = new byte[] { 0x40, 0x00, 0x00, 0x00 }; break;
                case 15: res = new byte[] { 0x80, 0x00, 0x00, 0x00 }; break;
                case 16: res = new byte[] { 0x00, 0x00, 0x00, 0x01 }; break;
                case 17: res = new byte[] { 0x00, 0x00, 0x00, 0x02 }; break;
                case 18: res = new byte[] { 0x00, 0x00, 0x00, 0x04 }; break;
                case 19: res = new byte[] { 0x00, 0x00, 0x00, 0x08 }; break;
                case 20: res = new byte[] { 0x00, 0x00, 0x00, 0x10 }; break;
                case 21: res = new byte[] { 0x00, 0x00, 0x00, 0x20 }; break;
                case 22: res = new byte[] { 0x00, 0x00, 0x00, 0x40 }; break;
                case 23: res = new byte[] { 0x00, 0x00, 0x00, 0x80 }; break;
                case 24: res = new byte[] { 0x00, 0x00, 0x01, 0x00 }; break;
                case 25: res = new byte[] { 0x00, 0x00, 0x02, 0x00 }; break;
                case 26: res = new byte[] { 0x00, 0x00, 0x04, 0x00 }; break;
                case 27: res = new byte[] { 0x00, 0x00, 0x08, 0x00 }; break;
                case 28: res = new byte[] { 0x00, 0x00, 0x10, 0x00 }; break;
                case 29: res = new byte[] { 0x00, 0x00, 0x20, 0x00 }; break;
                case 30: res = new byte[] { 0x00, 0x00, 0x40, 0x00 }; break;
                case 31: res = new byte[] { 0x00, 0x00, 0x80, 0x00 }; break;
                default: res = new byte[4]; break;
            }

            // For example, {5, AA, BB} becomes {00, 20, 00, 00, AA, BB}: four value bytes followed
            // by the rest of data.
            var temp = new byte[data.Length + 3];
            Buffer.BlockCopy(res, 0, temp, 0, 4);
            Buffer.BlockCopy(data, 1, temp, 4, data.Length - 1);
            return temp;
        }

        /// <summary>
        /// Runs on the notification callback under _syncObj, and a notification with no pending
        /// entry is dropped. The finally block sets the event even if parsing throws, so the
        /// waiting SendData wakes at once; Data is then left unset.
        /// </summary>
        private void RxCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            lock (_syncObj)
            {
                if (_queue.Count == 0)
                {
                    return;
                }

                ReceivedData receivedData = null;

                try
                {
                    receivedData = _queue.Dequeue();
                    receivedData.Data = GetDataFromCharacteristic(receivedData.ErrorCodes, args.CharacteristicValue);
                }
                finally
                {
                    receivedData?.SyncEvent.Set();
                }
            }
        }

        /// <summary>
        /// Copies the whole buffer, and fewer than three bytes give the failure tuple. A reply that
        /// also passes the advertiser-data check updates the scan data as a side effect.
        /// </summary>
        private Tuple<int, byte[]> GetDataFromCharacteristic(int failureErrorCode, Windows.Storage.Streams.IBuffer readBuffer)
        {
            var reader = Windows.Storage.Streams.DataReader.FromBuffer(readBuffer);
            var data = new byte[readBuffer.Length];
            reader.ReadBytes(data);
            if (data.Length < 3)
            {
                Logger.Warning("GetDataFromCharacteristic no data received : " + failureErrorCode);
                return new Tuple<int, byte[]>(failureErrorCode, null);
            }

            if (UwpSensorScanDataFacade.IsValidSensorAdvertiserData(data))
            {
                ScanDataFacade.GetSensorScanData().SetScanData(data);
            }

            return new Tuple<int, byte[]>(0, data);
        }

        /// <summary>
        /// Needs RX assigned. Returns true when the device is already paired, otherwise the result
        /// of AttemptDevicePairing; missing device information or an exception gives false.
        /// </summary>
        private async Task<bool> TriggerBondingAfterServiceDiscovery()
        {
            try
            {
                if (_rxCharacteristic == null)
                {
                    Logger.Error("Cannot trigger bonding - RX characteristic not available");
                    return false;
                }

                // Check if device is already paired first
                Logger.Information("Checking if device is already paired...");

                var deviceInfo = await GetDeviceInformationSafely();
                if (deviceInfo == null)
                {
                    Logger.Error("Could not find device for pairing");
                    return false;
                }

                if (deviceInfo.Pairing.IsPaired)
                {
                    Logger.Information("Device is already paired");
                    return true;
                }

                Logger.Information("Device not paired - attempting explicit pairing...");

                return await AttemptDevicePairing(deviceInfo);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during pairing trigger");
                return false;
            }
        }

        /// <summary>
        /// Offers the confirm-only, display-PIN and provide-PIN ceremonies, and OnPairingRequested
        /// answers whichever is requested. Paired and AlreadyPaired count as success.
        /// </summary>
        private async Task<bool> AttemptDevicePairing(DeviceInformation deviceInfo)
        {
            var customPairing = deviceInfo.Pairing.Custom;
            // The handler is attached before PairAsync so the request raised during that call is
            // answered.
            customPairing.PairingRequested += OnPairingRequested;

            var pairingResult = await customPairing.PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.DisplayPin | DevicePairingKinds.ProvidePin);
            switch (pairingResult.Status)
            {
                case DevicePairingResultStatus.Paired:
                    Logger.Information("Device paired successfully");
                    return true;
                case DevicePairingResultStatus.AlreadyPaired:
                    Logger.Information("Device was already paired");
                    return true;
                case DevicePairingResultStatus.Failed:
                    Logger.Error($"Pairing failed: {pairingResult.Status}");
                    return false;
                default:
                    Logger.Warning($"Unexpected pairing result: {pairingResult.Status}");
                    return pairingResult.Status == DevicePairingResultStatus.Paired ||
                           pairingResult.Status == DevicePairingResultStatus.AlreadyPaired;
            }
        }

        /// <summary>
        /// Accepts every pairing kind, including unknown ones, and supplies a fixed PIN from the
        /// code for ProvidePin. If handling throws, Accept is called again from the catch block.
        /// </summary>
        private void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            Logger.Information($"Pairing requested. PairingKind: {args.PairingKind}");

            try
            {
                // Handle different pairing kinds appropriately
                switch (args.PairingKind)
                {
                    case DevicePairingKinds.ConfirmOnly:
                        Logger.Information("Auto-confirming pairing request");
                        args.Accept();
                        break;

                    case DevicePairingKinds.DisplayPin:
                        Logger.Information("Display PIN requested");
                        args.Accept(); // For devices that display PINs
                        break;

                    case DevicePairingKinds.ProvidePin:
                        Logger.Information("Providing default PIN");
                        args.Accept("000000");
                        break;

                    case DevicePairingKinds.ConfirmPinMatch:
                        Logger.Information("Confirm PIN match requested");
                        args.Accept();
                        break;

                    default:
                        Logger.Warning($"Unknown pairing kind: {args.PairingKind}");
                        args.Accept();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling pairing request");
                // Still try to accept to avoid hanging
                args.Accept();
            }
        }

        /// <summary>
        /// Looks up DeviceInformation by the LE device id. Any exception is logged as a warning and
        /// yields null, which both callers treat as failure.
        /// </summary>
        private async Task<DeviceInformation> GetDeviceInformationSafely()
        {
            try
            {
                return await DeviceInformation.CreateFromIdAsync(BluetoothLeDevice.DeviceId);
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not get device information: " + ex.Message);
                return null;
            }
        }
    }
}
