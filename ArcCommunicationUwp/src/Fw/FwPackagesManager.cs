/*
 * Sends firmware packages to a sensor and turns the sensor's replies into error codes. Each
 * package is 72 bytes, which SendPackage writes as four 20-byte frames through ISensor.SendData.
 * Only the last frame waits for a reply. TrySendPackage repeats SendPackage on retryable errors
 * only. SendValidationPackage builds a 72-byte package carrying a CRC of the given data and sends
 * it through the same retry loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Uwp.Ble;
using Arc.Communication.Uwp.Utils;

namespace Arc.Communication.Uwp.Fw
{
    public class FwPackagesManager
    {
        private readonly ILoggingAdapter _logger;
        private readonly ISensor _sensor;
        /// <summary>
        /// These are the frame command bytes, one for each 18-byte slice of a package. There are
        /// four of them, which fixes the package size at 72 bytes, and the last one marks the frame
        /// whose reply is read.
        /// </summary>
        private readonly List<byte> _fwCommands;

        public FwPackagesManager(ILoggingFactory loggingFactory, ISensor sensor)
        {
            _sensor = sensor;
            _logger = loggingFactory.GetLoggingAdapter(GetType());
            _fwCommands = new List<byte> { 0x40, 0x41, 0x42, 0x43 };
        }

        /// <summary>
        /// Returns 0 on success, the last retryable error after maxTries attempts, or
        /// eError_updateFwUpdateCanceled when the sensor or link fails in any other way.
        /// </summary>
        public async Task<int> TrySendPackage(byte[] dataToSend, int packageNumber, int maxTries = 8)
        {
            var responseOk = false;
            // Attempts are counted from 1, so maxTries = 8 allows at most eight sends. Because
            // this is a do-while, one send happens even when maxTries is zero or less.
            var sendTries = 1;
            int error;
            do
            {
                error = await SendPackage(dataToSend, packageNumber);

                switch (error)
                {
                    case 0:
                        _logger.Debug("TrySendPackage success = " + packageNumber + " Tries = " + sendTries);
                        responseOk = true;
                        break;
                    // Package transfer error - continue
                    case ErrorCodes.eError_updateFwWrongResponse:
                    case ErrorCodes.eError_updateFwNoResponse:
                    case ErrorCodes.WriteFailed:
                        _logger.Warning("SendPackage = " + packageNumber + "Error = " + error + " Tries = " + sendTries);
                        sendTries++;
                        break;
                    // Any other code stops the retries and becomes eError_updateFwUpdateCanceled.
                    // This includes a sensor cancel status (0x18) and any link error other than
                    // WriteFailed. Setting sendTries past maxTries ends the loop.
                    default:
                        error = ErrorCodes.eError_updateFwUpdateCanceled;
                        sendTries = maxTries+1;
                        _logger.Error("SendPackage canceled = " + packageNumber + "Error = " + error + " Tries = " + sendTries);
                        break;
                }
            } while (!responseOk && sendTries <= maxTries);

            return error;
        }

        /// <summary>
        /// Frame i carries command byte _fwCommands[i], then the package number truncated to one
        /// byte, then bytes i*18 to i*18+17 of dataToSend. So dataToSend needs at least 72 bytes or
        /// BlockCopy throws. Example: package 300 goes out with number byte 44 (300 mod 256).
        /// </summary>
        private async Task<int> SendPackage(byte[] dataToSend, int packageNumber)
        {
            var error = 0;
            Tuple<int, byte[]> response = null;
            for (var packagesIndex = 0; packagesIndex < _fwCommands.Count; packagesIndex++)
            {
                var packageBuffer = new byte[20];
                packageBuffer[0] = _fwCommands[packagesIndex];
                packageBuffer[1] = (byte)packageNumber;
                System.Buffer.BlockCopy(dataToSend, packagesIndex * 18, packageBuffer, 2, 18);

                // The first three frames are sent without waiting for an answer, so only the
                // fourth frame's response reaches the checks below.
                var ignoreResponse = packagesIndex < _fwCommands.Count - 1;
                response = await _sensor.SendData(packageBuffer, ErrorCodes.WriteFailed, ignoreResponse);
                error = response.Item1;
                if (_logger.IsFwUpdateEnhancedLoggingEnabled())
                {
                    _logger.Debug("Package to send. Package Index = " + packagesIndex);
                    LogUtils.LogByteArray(_logger, "FW package = ", packageBuffer.ToList());
                }

                // A failed write skips the remaining frames and returns that error without reading
                // any response.
                if (error != 0)
                {
                    _logger.Error("FW package was not send! Error = " + error);
                    break;
                }
            }

            if (error == 0)
            {
                var data = response?.Item2;

                if (data != null && data.Length > 2)
                {
                    if (_logger.IsFwUpdateEnhancedLoggingEnabled())
                    {
                        _logger.Debug("Current Package send = " + packageNumber);
                        LogUtils.LogByteArray(_logger, "Response Sensor FW package = ", response.Item2.ToList());
                    }

                    // A reply needs at least three bytes. Byte 1 is compared with the low byte of
                    // packageNumber, and on a match byte 2 is the status. Status 6 means accepted
                    // and 0x18 maps to cancel. 0x15 and any other value map to the retryable
                    // wrong-response code.
                    if (data[1] == (byte)packageNumber)
                    {
                        switch (data[2])
                        {
                            //SUCCESS
                            case 6:
                                error = 0x00;
                                break;
                            //ERROR_UPDATE_CRC WRONG CRC
                            case 0x15:
                                error = ErrorCodes.eError_updateFwWrongResponse;
                                break;
                            case 0x18:
                                error = ErrorCodes.eError_updateFwUpdateCanceled;
                                break;
                            default:
                                error = ErrorCodes.eError_updateFwWrongResponse; // Wrong package 
                                break;
                        }
                    }
                }
                else
                {
                    // A missing or short reply counts as the retryable eError_updateFwNoResponse.
                    error = ErrorCodes.eError_updateFwNoResponse;
                }
            }

            return error;
        }

        /// <summary>
        /// The package is 34 pairs of 0xC0, 0xDE (68 bytes) followed by the four-byte CRC of data.
        /// That gives exactly the 72 bytes SendPackage splits into four frames. The CRC covers
        /// data, but data itself is not sent.
        /// </summary>
        public async Task<int> SendValidationPackage(byte[] data, int packageNumber)
        {
            const int validationByte1 = 0xC0;
            const int validationByte2 = 0xDE;
            const int validationByteRepeatCount = 34;
            var packageData = new List<byte>();

            for (var i = 0; i < validationByteRepeatCount; i++)
            {
                packageData.Add(validationByte1);
                packageData.Add(validationByte2);
            }

            var crc = new CrcCalculation().Crc32Ethernet(data, data.Length);

            // The CRC goes most significant byte first, so a CRC of 0x12345678 ends the package
            // with 0x12, 0x34, 0x56, 0x78.
            packageData.Add((byte)((crc >> 24) & 0xFF));
            packageData.Add((byte)((crc >> 16) & 0xFF));
            packageData.Add((byte)((crc >> 8) & 0xFF));
            packageData.Add((byte)(crc & 0xFF));

            return await TrySendPackage(packageData.ToArray(), packageNumber, maxTries: 8);
        }
    }
}
