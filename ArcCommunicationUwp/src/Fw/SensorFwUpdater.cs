/*
 * Validates a firmware file against one sensor and, unless told to only validate, writes it to the
 * sensor over the ISensor link, with the file read through IFileHandler. ExecuteFwOperation
 * connects and reads the firmware and boot loader version registers. It then sets the operator
 * level, fills _dataMap with one byte list per bank from the file, and runs
 * FwUpdaterVersionValidator. After a successful update it reconnects and reads the new version.
 * UpdateFw writes the update code register and hands each bank to SendSensorFirmware, which cuts
 * it into 72-byte blocks for FwPackagesManager; its progress ends at 99 after a 20-second reboot
 * wait. _dataMap and _isVisiFermMa are set by ExecuteFwOperation and read by UpdateFw, so UpdateFw
 * depends on that earlier step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Fw;
using Arc.Communication.Uwp.Ble;
using Arc.Communication.Uwp.Fw.Validation;
using Arc.Communication.Uwp.Utils;
using Arc.Communication.Common.Data;

namespace Arc.Communication.Uwp.Fw
{
    /// <summary>
    /// Runs firmware validation and update for one sensor: connect, check type and versions, set
    /// operator level, load and validate the file, send it, then reconnect and read back the new
    /// version.
    /// </summary>
    public class SensorFwUpdater
    {
        /// <summary>
        /// Each version read asks for 8 registers at these addresses and decodes 16 bytes from
        /// offset 0 into a string.
        /// </summary>
        public const int QuasavelSensorsModbusFwVersion = 0x0408;
        public const int QuasavelSensorsModbusFwBootloaderVersion = 0x0418;
        /// <summary>
        /// Written with 8 bytes: the operator code, then the password, each a 4-byte value with its
        /// 16-bit halves byte-swapped.
        /// </summary>
        public const int QuasavelSensorsModbusSetOperatorCode = 0x10C0;

        /// <summary>
        /// Only the values are checked: a firmware version string must start with one of these
        /// prefixes to be updated.
        /// </summary>
        private readonly Dictionary<SupportedSensorTypes, string> _supportedSensorsTypes = new Dictionary<SupportedSensorTypes, string>();
        /// <summary>
        /// Maps an operator level letter to the code written to the operator register;
        /// SendOperatorLevel uses the "U" entry for any letter not listed here.
        /// </summary>
        private readonly Dictionary<string, uint> _operatorCodes = new Dictionary<string, uint>();
        private readonly ISensor _sensor;
        private readonly ILoggingAdapter _logger;
        private readonly ILoggingFactory _loggingFactory;
        /// <summary>
        /// Holds one byte list per bank, keyed by special function number. It is rebuilt on each
        /// ExecuteFwOperation, filled from the file, and enumerated by UpdateFw.
        /// </summary>
        private Dictionary<uint, List<byte>> _dataMap;
        /// <summary>
        /// Set from the firmware version string in ExecuteFwOperation; chooses the multi-bank path
        /// in UpdateFw.
        /// </summary>
        private bool _isVisiFermMa;
        private readonly IFileHandler _fileHandler;

        public SensorFwUpdater(ISensor sensor, IFileHandler fileHandler, ILoggingFactory loggingFactory)
        {
            _loggingFactory = loggingFactory;
            _logger = _loggingFactory.GetLoggingAdapter(GetType());
            _supportedSensorsTypes.Add(SupportedSensorTypes.VisiPro, "ODOUH");
            _supportedSensorsTypes.Add(SupportedSensorTypes.VisiTrace, "LDOUH");
            _operatorCodes.Add("S", 0x30);
            _operatorCodes.Add("D", 0xC0);
            _operatorCodes.Add("H", 0x300);
            _operatorCodes.Add("U", 0x03);

            _sensor = sensor;
            _fileHandler = fileHandler;
        }

        /// <summary>
        /// Failures before the update stage return a fresh result that carries only the error code.
        /// PreviousFirmwareVersion reaches the caller only on results returned from the update
        /// stage onward, or on a successful validation-only run.
        /// </summary>
        public async Task<SensorFirmwareUpdateResult> ExecuteFwOperation(bool onlyValidate, string filePath, string operatorLevel,
            uint operatorPassword, ProgressCallback progressCallback)
        {
            // The method opens and closes its own connection, so a sensor that is already
            // connected is refused with DeviceNotReady.
            if (_sensor.IsConnected())
            {
                _logger.Error("Sensor already connected operation cannot be executed!");
                return new SensorFirmwareUpdateResult(ErrorCodes.DeviceNotReady);
            }

            var error = await _sensor.Connect(false);

            if (error != 0)
            {
                _logger.Error("Cannot connect to sensor! Stop FW operation.");
                return new SensorFirmwareUpdateResult(error);
            }

            // Starts with the connect result, which is 0 here, so a validation-only run that
            // passes returns this object with Result 0.
            var operationResult = new SensorFirmwareUpdateResult(error);
            try
            {
                _logger.Information("Read sensor FW version");
                var fwVersionResponse =
                    await _sensor.ReadRegister(QuasavelSensorsModbusFwVersion, 8);
                // A failed read returns at once; the finally block below still disconnects.
                if (fwVersionResponse.Item1 != 0)
                {
                    _logger.Error("Error reading FW Version : " + fwVersionResponse.Item1);
                    return new SensorFirmwareUpdateResult(fwVersionResponse.Item1);
                }

                // This string feeds the type prefix check, the bank choice and the validator.
                var fwVersion =
                    Helper.ByteArrayFromModbusRegisterToEncodedString(fwVersionResponse.Item2, 0, 16);
                operationResult.PreviousFirmwareVersion = fwVersion;
                _logger.Information("Current Sensor FW Version = " + fwVersion);

                // Only firmware strings starting with a supported type prefix may be updated;
                // others return eError_deviceNotAllowed.
                if (!_supportedSensorsTypes.Values.Any(sensorType => fwVersion.StartsWith(sensorType)))
                {
                    _logger.Information("FW update not allowed for connected device!");
                    return new SensorFirmwareUpdateResult(ErrorCodes.eError_deviceNotAllowed);
                }

                _logger.Information("Read BootLoader Version");
                var bootLoaderVersionResponse =
                    await _sensor.ReadRegister(QuasavelSensorsModbusFwBootloaderVersion, 8);
                if (bootLoaderVersionResponse.Item1 != 0)
                {
                    _logger.Error("BootLoader Version cannot be read!");
                    return new SensorFirmwareUpdateResult(bootLoaderVersionResponse.Item1);
                }

                // Used only by the validator below.
                var bootLoaderVersion =
                    Helper.ByteArrayFromModbusRegisterToEncodedString(
                        bootLoaderVersionResponse.Item2, 0, 16);

                _logger.Information("BootLoader Version = " + bootLoaderVersion);

                _logger.Debug("Change operator level to = " + operatorLevel);

                // The operator level must be set before the update code, which needs the raised
                // level.
                var operatorChangedError = await SendOperatorLevel(operatorLevel, operatorPassword);
                if (operatorChangedError != 0)
                {
                    _logger.Error("Operator level cannot be changed. Error =" + operatorChangedError);
                    return new SensorFirmwareUpdateResult(operatorChangedError);
                }

                _logger.Debug("Operator level successfully changed to =" + operatorLevel);

                _isVisiFermMa = false;

                // A version shorter than 6 characters takes the single-bank path.
                if (fwVersion.Length >= 6)
                {
                    // The sixth character of the firmware version marks a VisiFermMa, which has
                    // three banks to fill.
                    _isVisiFermMa = (fwVersion.Substring(5, 1) == "1");
                }

                // Built anew each call, so banks from an earlier run never carry over.
                _dataMap = new Dictionary<uint, List<byte>>();
                if (_isVisiFermMa)
                {
                    _logger.Information("Sensor type is VisiFermMa");

                    // Keys 1 to 3 are the special function numbers of the banks; each list is
                    // filled from the file below.
                    const int visiFermMaBankCount = 3;
                    for (uint specialFunction = 1; specialFunction <= visiFermMaBankCount; specialFunction++)
                    {
                        _dataMap.Add(specialFunction, new List<byte>());
                    }
                }
                else
                {
                    _logger.Information("Sensor type is VisiPro/VisiTrace");

                    // The bank ID read from the sensor becomes the only key, and so selects which
                    // part of the file is read.
                    var sensorBank = await GetBtSensorBank();

                    // When the bank ID cannot be read, the read error is returned.
                    if (sensorBank.Item1 == 0)
                    {
                        _dataMap.Add(sensorBank.Item2, new List<byte>());
                    }
                    else
                    {
                        return new SensorFirmwareUpdateResult(sensorBank.Item1);
                    }
                }

                _logger.Information("Start validate FW file: " + filePath);

                // The opened file stays in _fileHandler, and the validator is given the same
                // handler.
                if (!_fileHandler.OpenFile(filePath))
                {
                    _logger.Error("FW file cannot be opened!");
                    return new SensorFirmwareUpdateResult(ErrorCodes.eError_fileOpenFailed);
                }
                
                if (_isVisiFermMa)
                {
                    foreach (var mapEntry in _dataMap)
                    {
                        var specialFunction = (int)mapEntry.Key;
                        // Keys from 128 up are read from the file as key minus 128, e.g. 129 reads
                        // bank 1.
                        var readFnCode = specialFunction >= 128 ? specialFunction - 128 : specialFunction;

                        if (!_fileHandler.FileReadHexBt((uint) readFnCode, mapEntry.Value))
                        {
                            _logger.Error("FW data cannot be read from the given file");
                            return new SensorFirmwareUpdateResult(ErrorCodes.eError_fileReadFailed);
                        }
                    }
                }
                else
                {
                    // Reads the single entry that was created from the sensor's bank ID.
                    if (!_fileHandler.FileReadHexBt(_dataMap.Keys.First(), _dataMap.Values.First()))
                    {
                        _logger.Error("FW data cannot be read from the given file");
                        return new SensorFirmwareUpdateResult(ErrorCodes.eError_fileReadFailed);
                    }
                }

                // The validator gets only the file name, not the full path, plus both version
                // strings read from the sensor.
                var validator = new FwUpdaterVersionValidator(new FileInfo(filePath).Name, _fileHandler,
                    bootLoaderVersion, fwVersion, _loggingFactory);
                validator.RegisterDefaultRules();

                // Any nonzero rule result is returned as it stands. By then nothing has been
                // written to the sensor except the operator level.
                var ret = validator.Validate();

                if (ret != 0)
                {
                    return new SensorFirmwareUpdateResult(ret);
                }

                _logger.Information("FW validation successfully!");

                if (!onlyValidate)
                {
                    // On failure the result keeps PreviousFirmwareVersion, and the finally block
                    // disconnects.
                    ret = await UpdateFw(operatorLevel, operatorPassword, progressCallback);

                    if (ret != 0)
                    {
                        operationResult.Result = ret;
                        return operationResult;
                    }
                    // The sensor restarts after the update, so it is disconnected and then
                    // reconnected to read the new version.
                    _sensor.Disconnect();

                    //waiting for the sensor after update/restart
                    error = await _sensor.Connect(false);
                    if (error != 0)
                    {
                        _logger.Warning("Cannot reconnect sensor after fw update " + error);
                        operationResult.Result = error;
                        return operationResult;
                    }

                    // Reads the same register as before, now from the restarted firmware.
                    var updateFwVersionResponse = await _sensor.ReadRegister(QuasavelSensorsModbusFwVersion, 8);
                    if (updateFwVersionResponse.Item1 != 0)
                    {
                        _logger.Error("Error reading FW Version after update : " + updateFwVersionResponse.Item1);
                        operationResult.Result = updateFwVersionResponse.Item1;
                        return operationResult;
                    }
                    operationResult.NewFirmwareVersion =
                        Helper.ByteArrayFromModbusRegisterToEncodedString(updateFwVersionResponse.Item2, 0, 16);
                    operationResult.Result = 0;
                }
            }
            finally
            {
                // Every exit, including errors, leaves the sensor disconnected.
                _sensor.Disconnect();
            }

            return operationResult;
        }

        /// <summary>
        /// Returns 0 or the first error. The multi-bank path writes an update code per bank and
        /// reconnects after the first. The single-bank path writes one code, then the image and a
        /// validation package. Only on success does either path add the fixed reboot wait.
        /// </summary>
        private async Task<int> UpdateFw(string operatorLevel, uint operatorPassword, ProgressCallback progressCallback)
        {
            _logger.Information("Start FW update ...");
            var error = 0;

            if (_isVisiFermMa)
            {
                _logger.Information("Sensor to update = VisiFermMa");

                // Set only once the reconnect after the first code has succeeded, so
                // FwUpdateFinish is sent only to a sensor that came back.
                var fwUpdateStarted = false; // Flag if FW update request has been sent

                // Calculate number of payload bytes to send
                var totalPayloadSize = 0;
                // Total bytes over all banks weight the progress; e.g. three 300-byte banks give
                // 900.
                foreach (var mapElement in _dataMap)
                {
                    totalPayloadSize += mapElement.Value.Count;
                }
                var finishedPayloadSize = 0;

                // Counts banks; only the first bank runs the reboot and reconnect sequence.
                var executionCount = 0;
                foreach (var mapElement in _dataMap)
                {
                    executionCount++;

                    _logger.Debug("Start FW update step " + executionCount);

                    // The first update code sets the sensor rebooting; its result is ignored
                    // because the link is expected to drop. A later one must succeed.
                    error = await SendFwUpdateCode(mapElement.Key, executionCount == 1);

                    // After the first code the link is closed whatever the write returned. The
                    // Disconnect result then decides whether to wait and reconnect.
                    if (executionCount == 1)
                    {
                        error = _sensor.Disconnect();
                    }

                    if ((error == 0) && (executionCount == 1))
                    {
                        //waiting for the sensor after update/restart
                        _logger.Debug("Start reconnect sensor!");

                        await Task.Run(() =>
                        {
                            var secondsToWait = _sensor.WaitingTimeAfterRestart;
                            _logger.Debug("Wait " + secondsToWait + " seconds for sensor to reboot!");
                            const int steps = 10;
                            // The reboot wait is split into 10 steps; e.g. 20 s gives 2000 ms per
                            // step, with progress 0 to 9.
                            var msToWait = secondsToWait * 1000 / steps;
                            var connectExecuted = false;
                            for (var i = 0; i < steps; i++)
                            {
                                progressCallback?.Invoke(i);
                                Thread.Sleep(msToWait);

                                if (!connectExecuted)
                                {
                                    _sensor.Connect(false);
                                    connectExecuted = true;
                                }
                            }
                        });

                        // Checked only after the whole wait, so the sensor has all steps to come
                        // back.
                        if (!_sensor.IsConnected())
                        {
                            _logger.Error("Sensor not connected stop FW operation!");
                            // Sensor connection cannot be restored!
                            error = ErrorCodes.DeviceNotReady;
                        }
                        else
                        {
                            _logger.Debug("Continue update after sensor reboot!");
                            fwUpdateStarted = true;

                            // Restore operator level as possibly lost with reboot
                            error = await SendOperatorLevel(operatorLevel, operatorPassword);

                            // Resend FW update code
                            if (error == 0)
                            {
                                _logger.Debug("Send again Fw Update code");
                                error = await SendFwUpdateCode(mapElement.Key, false);
                            }
                        }
                    }
                    
                    // A failed disconnect, reconnect, operator level or update code ends the bank
                    // loop. FwUpdateFinish below is then sent only if the reconnect had succeeded.
                    if (error != 0) break;

                    _logger.Information("Start sending fw data");
                    // This bank's size is combined with finishedPayloadSize to place its progress
                    // inside the overall range.
                    var partialPayloadSize = mapElement.Value.Count;

                    _logger.Debug("Start send FW file to sensor. Send data for function  " +
                                    Enum.GetName(typeof(SpecialFunction), mapElement.Key));

                    if (_logger.IsFwUpdateEnhancedLoggingEnabled())
                    {
                        _logger.Debug("******************************Byte array  to send start*****************************");
                        LogUtils.LogByteArray(_logger, "Value = ", mapElement.Value);
                        _logger.Debug("******************************Byte array to send end*****************************");
                    }

                    try
                    {
                        // Banks are sent without a validation package. SendSensorFirmware reports
                        // from 0 to under 90, which this callback rescales.
                        error = await SendSensorFirmware(mapElement.Value.ToArray(), false, progress =>
                        {
                            if ((progressCallback == null) || (totalPayloadSize == 0))
                            {
                                return;
                            }

                            // Clamped to 0..90 because SendSensorFirmware reports block progress
                            // on that scale.
                            if (progress < 0)
                            {
                                progress = 0;
                            }
                            else if (progress > 90)
                            {
                                progress = 90;
                            }

                            var progressFraction = progress / 90.0f;
                            // Progress over all banks maps to 10..90%; e.g. halfway through a
                            // 300-byte bank after 300 of 900 bytes gives (300+150)/900 = 0.5, so
                            // 50%.
                            var fraction = (finishedPayloadSize + (progressFraction * partialPayloadSize)) / totalPayloadSize;
                            var calculatedProgress = 10.0f + fraction * 80.0f;
                            progressCallback(calculatedProgress);
                        });

                        if (error != 0)
                        {
                            _logger.Error("Error on sending fw data for function = " +
                                            Enum.GetName(typeof(SpecialFunction), mapElement.Key));
                            break;
                        }
                    }
                    finally
                    {
                        // Notifications are turned back on even when sending fails or throws.
                        _sensor.SupportNotifications = true;
                    }

                    // Added only after a bank succeeds, so the next bank's progress starts where
                    // this one ended.
                    finishedPayloadSize += mapElement.Value.Count;

                    _logger.Debug("End send FW file to sensor for function " +
                                    Enum.GetName(typeof(SpecialFunction), mapElement.Key));
                }

                if (fwUpdateStarted)
                {
                    // Finish Fw update procedure
                    _logger.Debug("Send update finish ...");
                    // FwUpdateFinish ends the update even after an error, but an earlier error is
                    // kept over this result.
                    var fwResetErr = await SendFwUpdateCode((uint)SpecialFunction.FwUpdateFinish, false);
                    if (error == 0)
                    {
                        error = fwResetErr;
                    }
                }
            }
            else
            {
                // The single-bank update code carries NoSpecialFn, and no reboot comes between it
                // and the data.
                error = await SendFwUpdateCode();

                if (error == 0)
                {
                    Action<int> progressReport = progress => { progressCallback?.Invoke(progress); };
                    // The whole image goes as one bank, followed by the validation package, and
                    // its progress passes through unchanged from 0 to under 90.
                    error = await SendSensorFirmware(_dataMap.Values.First().ToArray(), true, progressReport);
                }
            }

            //waiting for the sensor after update/restart
            if (error == 0)
            {
                // Skipped on any error, so a failed update returns without the wait.
                _logger.Debug("Wait for sensor to reboot!");
                for (var i = 0; i < 10; i++)
                {
                    // The last 10% of progress covers a fixed 20 s wait while the sensor restarts.
                    var progress = (90 + i);
                    progressCallback?.Invoke(progress);
                    await Task.Delay(2000);
                }
            }

            return error;
        }

        /// <summary>
        /// Returns (error, bank ID); on a read error the ID is 0 and is not used by the caller.
        /// </summary>
        private async Task<Tuple<int, uint>> GetBtSensorBank()
        {
            // The same register is the write target in SendFwUpdateCode. Here 4 registers are
            // read, and the bank ID comes from the 4 bytes starting at offset 4.
            const int modbusRegisterMeasDataId = 0x2120;
            var sensorIdResponse = await _sensor.ReadRegister(modbusRegisterMeasDataId, 4);
            if (sensorIdResponse.Item1 != 0)
            {
                return new Tuple<int, uint>(sensorIdResponse.Item1, 0);
            }

            // The register words are swapped pairwise before the 4 bytes are read as the bank ID.
            var id = Helper.ByteArrayToUInt(Helper.ExchangeByteArrayPairwise(sensorIdResponse.Item2, 4, 4), 4);
            return new Tuple<int, uint>(sensorIdResponse.Item1, id);
        }

        private async Task<int> SendFwUpdateCode()
        {
            // Used by the single-bank path, with no special function.
            return await SendFwUpdateCode((uint)SpecialFunction.NoSpecialFn);
        }

        /// <summary>
        /// Writes 8 bytes to register 0x2120: the fixed start value, then the special function.
        /// ignoreResult goes to WriteRegister and is true only for the first multi-bank code, after
        /// which the sensor reboots.
        /// </summary>
        private async Task<int> SendFwUpdateCode(uint specialFn, bool ignoreResult = false)
        {
            _logger.Debug("SendFwUpdate special function code = " + specialFn);

            const int registerTarget = 0x2120;
            const uint fwUpdateStart = 0x00597CDD;
            // Each 16-bit word is byte-swapped to match the Modbus register order the sensor
            // expects.
            var startPart = Helper.ExchangeByteArrayPairwise(Helper.UIntToByteArray(fwUpdateStart), 0, 4);

            // writing special fn code, function to be executed
            var registerSpecialFunctionData = Helper.ExchangeByteArrayPairwise(Helper.UIntToByteArray(specialFn), 0, 4);

            var data = new byte[startPart.Length + registerSpecialFunctionData.Length];
            System.Buffer.BlockCopy(startPart, 0, data, 0, startPart.Length);
            System.Buffer.BlockCopy(registerSpecialFunctionData, 0, data, startPart.Length, registerSpecialFunctionData.Length);

            var ret = await _sensor.WriteRegister(registerTarget, data, ignoreResult);

            // Logged after the write, so the data appears in the log even when the write fails.
            LogUtils.LogByteArray(_logger, "SendFwUpdateCode. Function = " + specialFn, data.ToList());
            _logger.Debug("SendFwUpdate exited with error code  = " + ret);
            return ret;
        }

        /// <summary>
        /// Returns 0 or eError_updateFwSetOperatorFailed. The password is written as given, with no
        /// check here.
        /// </summary>
        private async Task<int> SendOperatorLevel(string operatorLevel, uint password)
        {
            var error = 0;
            _logger.Debug("SendOperatorLevel operator level = " + operatorLevel);

            if (!_operatorCodes.TryGetValue(operatorLevel, out var userStatusCode))
            {
                // An unknown operator level falls back to the "U" code.
                userStatusCode = _operatorCodes["U"];
            }

            // e.g. level "S" writes code 0x30 as 4 bytes with swapped halves, then the 4 password
            // bytes, 8 bytes in all.
            var levelByteArray = Helper.ExchangeByteArrayPairwise(Helper.UIntToByteArray(userStatusCode), 0, 4);
            var passwordByteArray = Helper.ExchangeByteArrayPairwise(Helper.UIntToByteArray(password), 0, 4);
            var data = new byte[levelByteArray.Length + passwordByteArray.Length];

            System.Buffer.BlockCopy(levelByteArray, 0, data, 0, levelByteArray.Length);
            System.Buffer.BlockCopy(passwordByteArray, 0, data, levelByteArray.Length, passwordByteArray.Length);
            var operatorLevelResponse = await _sensor.WriteRegister(QuasavelSensorsModbusSetOperatorCode, data, false);
            if (operatorLevelResponse != 0)
            {
                // Any write failure is reported as eError_updateFwSetOperatorFailed, not the
                // sensor's own code.
                error = ErrorCodes.eError_updateFwSetOperatorFailed;
            }

            _logger.Debug("SendOperatorLevel exited with error code = " + error);
            return error;
        }

        /// <summary>
        /// Returns 0, eError_fileDataMissing, or the first failing block's error from
        /// TrySendPackage.
        /// </summary>
        private async Task<int> SendSensorFirmware(byte[] data, bool sendValidationPackage, Action<int> progressCallback)
        {
            var error = 0x00;
            const int blockSize = 72;
            var dataLength = data.Length;
            // e.g. 720 bytes give 10 blocks.
            var blockTotal = dataLength / blockSize;

            // The image must be a whole number of 72-byte blocks, or eError_fileDataMissing is
            // returned before anything is sent.
            if (dataLength % blockSize != 0)
            {
                return ErrorCodes.eError_fileDataMissing;
            }

            if (_logger.IsFwUpdateEnhancedLoggingEnabled())
            {
                _logger.Debug("Total block number to send  = " + blockTotal);
            }

            // One manager serves every block of this image and the validation package.
            var fwPackageManager = new FwPackagesManager(_loggingFactory, _sensor);

            var packetNumber = 0;
            var blockNumber = 0;
            while (blockNumber < blockTotal)
            {
                // Package numbers wrap modulo 256, so block 257 is sent as package 1.
                packetNumber = blockNumber - (256 * (blockNumber / 256));
                var packageData = new byte[blockSize];

                Buffer.BlockCopy(data, blockNumber * blockSize, packageData, 0, blockSize);

                if (_logger.IsFwUpdateEnhancedLoggingEnabled())
                {
                    _logger.Debug("Send block number = " + blockNumber);
                    LogUtils.LogByteArray(_logger, "72 byte Package data = ", packageData.ToList());
                    _logger.Debug("Package number = " + packetNumber);
                }

                // Reported before each block: block 5 of 10 gives 45. The last block stays under
                // 90, which leaves 90 and up for the reboot wait.
                progressCallback?.Invoke((90 * blockNumber) / blockTotal);
                // Each block gets up to 8 tries.
                error = await fwPackageManager.TrySendPackage(packageData, packetNumber, 8);

                // A block that still fails after its retries, or a cancel, stops the loop and its
                // error is returned.
                if (error != 0)
                {
                    _logger.Error("Firmware update was canceled! Error = " + error);
                    break;
                }

                blockNumber++;
            }

            if ((error == 0x00) & (sendValidationPackage))
            {
                _logger.Debug("Send FW validation data !");
                // The validation package takes the next number, skipping 0 when it wraps after
                // 255.
                packetNumber = packetNumber < 255 ? packetNumber + 1 : 1;
                // e.g. after 10 blocks numbered 0 to 9, the validation package is number 10.
                error = await fwPackageManager.SendValidationPackage(data, packetNumber);
            }

            return error;
        }
    }
}
