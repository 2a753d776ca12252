/*
 * Collects the advertisement and scan packets of one Bluetooth sensor into the inherited sensor
 * fields (identity, measuring point, sensor type, status, measurements) and tracks whether enough
 * packets have arrived to call the scan data complete. SetAdvScanData sorts each packet into one
 * of three formats: BLE 5.0 extended, where one packet holds everything; BLE 5.0 legacy, with four
 * blocks chosen by the low nibble of byte 0; and BLE 4.0 legacy, with one register per packet
 * chosen by bytes 1–2. SetScanData feeds the same register path without counting packets as
 * received. Each path sets received flags that ScanDataComplete reads. When a decoded identity,
 * bitmask, measuring point, sensor type or channel set changes, ResetScanDataReception clears the
 * flags and _firstDiscovery is raised again, so every block must be seen anew.
 */
using System;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;

namespace Arc.Communication.Uwp.Ble
{
    public class UwpSensorScanData : SensorScanData
    {
        /// <summary>
        /// Starts true, so the first completion check needs every block of a format.
        /// ResetScanDataReception sets it to false. Handlers that detect a changed sensor set it
        /// back to true right after the reset, which again demands a full set of blocks.
        /// </summary>
        private bool _firstDiscovery = true;

        #region constructor

        /// <summary>
        /// The communication type is fixed to Bluetooth here. The numeric RF address is kept only
        /// as the byte array produced by Helper.ULongToByteArray.
        /// </summary>
        public UwpSensorScanData(ulong rfAddress)
        {
            // init members

            CommunicationType = CommunicationType.Bluetooth;
            RfAddress = Helper.ULongToByteArray(rfAddress);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Checks if all data available to verify the connection (e.g. PMC1 for sensors with analog channel, PMC6 for sensors with digital
        /// channel, TB5USB for 5 channel adapter)
        /// </summary>
        /// <returns></returns>
        public bool ScanDataComplete()
        {
            // Formats are checked in priority order: extended, then BLE 5.0 legacy, then BLE 4.0
            // legacy. A single valid extended packet carries all fields, so it completes the data
            // at once.
            if (_hasBle50ExtendedAdvData)
            {
                return true;
            }

            if (_hasBle50LegacyAdvData)
            {
                // On first discovery all four legacy blocks are required. After a plain reset any
                // one fresh block is enough. For example, after ResetScanDataReception, a lone
                // block 3 returns true, provided _hasBle50LegacyAdvData is set again.
                return _firstDiscovery
                    ? _ble50LegacyBlock1Received && _ble50LegacyBlock2Received && _ble50LegacyBlock3Received && _ble50LegacyBlock4Received
                    : _ble50LegacyBlock1Received || _ble50LegacyBlock2Received || _ble50LegacyBlock3Received || _ble50LegacyBlock4Received;
            }

            if (_hasBle40LegacyAdvData)
            {
                // Uses the same all-or-any rule as the BLE 5.0 legacy branch, over the four BLE
                // 4.0 registers.
                return _firstDiscovery
                    ? _measuringPointReceived && _pmc1DescriptionReceived && _pmc1Received && _pmc6Received
                    : _measuringPointReceived || _pmc1DescriptionReceived || _pmc1Received || _pmc6Received;
            }

            // Reached when no format flag is set, for example directly after
            // ResetScanDataReception and before any new valid advertisement.
            return false;
        }

        /// <summary>
        /// Resets reception indicators for scan data.
        /// </summary>
        public void ResetScanDataReception()
        {
            // Clearing the three format flags as well means the next ScanDataComplete call depends
            // only on packets that arrive after this call.
            _firstDiscovery = false;
            _measuringPointReceived = false;
            _pmc1DescriptionReceived = false;
            _pmc1Received = false;
            _pmc6Received = false;
            _ble50LegacyBlock1Received = false;
            _ble50LegacyBlock2Received = false;
            _ble50LegacyBlock3Received = false;
            _ble50LegacyBlock4Received = false;
            _hasBle50ExtendedAdvData = false;
            _hasBle50LegacyAdvData = false;
            _hasBle40LegacyAdvData = false;
        }

        /// <summary>
        /// Sets the scan data from raw byte[].
        /// </summary>
        /// <param name="data">The raw data.</param>
        public void SetScanData(byte[] data)
        {
            // Passes false as isAdvertisement. Register values are still stored, but that
            // register's received flag is set to false, so this data never counts toward
            // completion.
            SetLegacyScanData(data, false);
        }

        /// <summary>
        /// Sets the scan data from advertisement raw byte[].
        /// </summary>
        /// <param name="data">The data.</param>
        public void SetAdvScanData(byte[] data)
        {
            // Runs before format validation, so any packet of at least 3 bytes with a nonzero high
            // nibble in byte 0 sets the flag, even if no format accepts it.
            CheckFunctionCodeForArcWi3G(data);

            // The extended test comes first because its byte 0 value 1 has a low nibble outside
            // 2–5. For example, byte 0 = 0x12 gives low nibble 2, which routes to legacy block 1.
            // A 40-byte packet with byte 0 = 1 matches no format and is ignored.
            if (IsValidBle50ExtendedSensorAdvertiserData(data))
            {
                SetBle50ExtendedAdvScanData(data);
            }
            else if (IsValidBle50LegacySensorAdvertiserData(data))
            {
                SetBle50LegacyAdvScanData(data);
            }
            else if (IsValidBle40LegacySensorAdvertiserData(data))
            {
                SetBle40LegacyAdvScanData(data);
            }
        }

        private void CheckFunctionCodeForArcWi3G(byte[] data)
        {
            if (data.Length < 3)
            {
                return;
            }

            var functionCode = data[0];
            // Only the high nibble carries the flag (the low one is the function code); once set,
            // it is never cleared again for this instance.
            if ((functionCode & 0xF0) != 0)
            {
                _isArcWi3G = true;
            }
        }
        #endregion

        #region private BLE 5.0

        private void SetBle50ExtendedAdvScanData(byte[] data)
        {
            // The timestamp is stamped before parsing, so even a packet that later fails or has no
            // known sensor type updates LastAdvertisingDataReceivedTimestamp.
            _lastAdvertisingDataReceivedTimestamp = Environment.TickCount;

            try
            {
                // Reads the identity from bytes 1–12. If it differs from the stored one, this
                // resets all flags before the extended flag is set below.
                ExtractUSID(data);
                SensorType = UniqueSensorIdLookupTable.GetSensorType(RawReferenceNumber, RawExtensionNumber);
                // An unknown reference and extension pair leaves the remaining fields and
                // _hasBle50ExtendedAdvData untouched.
                if (SensorType == null)
                {
                    return;
                }

                // Fixed layout, safe within the 86-byte minimum: measuring point at 14–29, status
                // at 30–33, four warning values at 34–49, four error values at 50–65, and the
                // channel bitmask at 66–69.
                MeasuringPoint = Helper.GetSensorEncoding().GetString(data, 14, 16).Trim();
                PmcStatus = ExtractUInt(data, 30);
                ReadAct(data, 34u, WarningAct);
                ReadAct(data, 50u, ErrorAct);

                _availablePMCsBitMask = ExtractUInt(data, 66);
                // Keeps bits 0–5, one per channel 1–6. For example, 0x4D & 63 = 13 = 0b001101,
                // which means channels 1, 3 and 4.
                _availablePMCsBitMask &= 63u;

                // Channels 1–6 are read as 8-byte slots starting at byte 70, packed in the order
                // of the set bits.
                ExtractMeasurements(data, 70, 0, 6);

                _hasBle50ExtendedAdvData = true;
            }
            catch (Exception)
            {
                // Any out-of-range copy or conversion failure marks the extended data as absent.
                // The fields written before the failure keep their new values.
                _hasBle50ExtendedAdvData = false;
            }
        }
        #endregion BLE 5.0

        #region private BLE 5.0 Legacy

        private void SetBle50LegacyAdvScanData(byte[] data)
        {
            // Once extended data has been decoded, legacy packets are ignored until
            // ResetScanDataReception clears the flag.
            if (_hasBle50ExtendedAdvData)
            {
                return;
            }

            // Set before the block handler runs. If the handler detects a change and resets, this
            // flag is cleared again and stays false until the next legacy packet arrives.
            _hasBle50LegacyAdvData = true;
            _lastAdvertisingDataReceivedTimestamp = Environment.TickCount;

            // Only the low nibble selects the block; the high nibble carries the flag that
            // CheckFunctionCodeForArcWi3G reads.
            var functionCode = data[0] & 15;

            try
            {
                switch (functionCode)
                {
                    // Function codes 2–5 map to blocks 1–4. IsValidBle50LegacyFunctionCode has
                    // already limited the code to this range.
                    case 2: HandleBle50LegacyBlock1(data); break;
                    case 3: HandleBle50LegacyBlock2(data); break;
                    case 4: HandleBle50LegacyBlock3(data); break;
                    case 5: HandleBle50LegacyBlock4(data); break;
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void HandleBle50LegacyBlock1(byte[] data)
        {
            // Every legacy block needs at least 20 bytes. Shorter packets are dropped without
            // touching any flag.
            if (!IsValidBlockLength(data, 20))
            {
                return;
            }

            try
            {
                ExtractUSID(data);
                // Unlike the extended path, a null sensor type does not stop the block. The
                // bitmask is still read and the block still counts as received.
                SensorType = UniqueSensorIdLookupTable.GetSensorType(RawReferenceNumber, RawExtensionNumber);

                // The previous mask is compared only when it is nonzero. The first block 1 after
                // construction therefore never triggers a reset through this check, although
                // ExtractUSID may already have reset.
                var lastAvailablePMCsBitMask = _availablePMCsBitMask;
                _availablePMCsBitMask = ExtractUInt(data, 13);
                _availablePMCsBitMask &= 63u;
                if (lastAvailablePMCsBitMask != 0 && lastAvailablePMCsBitMask != _availablePMCsBitMask)
                {
                    ResetScanDataReception();
                    _firstDiscovery = true;
                }

                _ble50LegacyBlock1Received = true;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void HandleBle50LegacyBlock2(byte[] data)
        {
            if (!IsValidBlockLength(data, 20))
            {
                return;
            }

            try
            {
                var oldMeasuringPoint = MeasuringPoint ?? string.Empty;
                // The measuring point is read from bytes 1–16 and trimmed. An empty or null stored
                // value is treated as "not known yet" and never triggers a reset.
                MeasuringPoint = Helper.GetSensorEncoding().GetString(data, 1, 16).Trim();
                if (!string.IsNullOrEmpty(oldMeasuringPoint) && !string.Equals(oldMeasuringPoint, MeasuringPoint))
                {
                    ResetScanDataReception();
                    _firstDiscovery = true;
                }

                _ble50LegacyBlock2Received = true;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void HandleBle50LegacyBlock3(byte[] data)
        {
            // Blocks 3 and 4 map their slots to channels through the bitmask, so they are skipped
            // until a block 1 has supplied a nonzero mask.
            if (!IsValidBlockLength(data, 20) || !IsPmcBitmaskReady())
            {
                return;
            }

            try
            {
                PmcStatus = ExtractUInt(data, 1);
                // Takes the first three available channels in 5-byte slots from byte 5. With a
                // 20-byte packet, the slots at 5, 10 and 15 fit, and a fourth would need bytes
                // 20–24, so the loop stops.
                ExtractLegacyMeasurementsByIndex(data, 5, 0, 3);
                _ble50LegacyBlock3Received = true;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void HandleBle50LegacyBlock4(byte[] data)
        {
            if (!IsValidBlockLength(data, 20) || !IsPmcBitmaskReady())
            {
                return;
            }

            try
            {
                // Skips the first three available channels and continues with the rest. The limit
                // of 6 rarely applies, because a 20-byte packet still fits only three slots.
                ExtractLegacyMeasurementsByIndex(data, 5, 3, 6);
                _ble50LegacyBlock4Received = true;
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static bool IsValidBlockLength(byte[] data, int minLength)
        {
            return data.Length >= minLength;
        }

        private bool IsPmcBitmaskReady()
        {
            // Zero means either that no block 1 has been decoded yet or that the sensor reports no
            // channels. Both cases block the measurement blocks.
            return _availablePMCsBitMask != 0;
        }
        #endregion BLE 5.0 Legacy

        #region private BLE 4.0 Legacy

        private void SetBle40LegacyAdvScanData(byte[] data)
        {
            if (_hasBle50ExtendedAdvData)
            {
                return;
            }

            _hasBle40LegacyAdvData = true;
            _lastAdvertisingDataReceivedTimestamp = Environment.TickCount;
            // Advertisement data goes through the same register decoder as SetScanData, but with
            // isAdvertisement true, so the matching received flags are set.
            SetLegacyScanData(data, true);
        }

        private void SetLegacyScanData(byte[] data, bool isAdvertisement)
        {
            // Needs byte 0 plus the two register bytes. Shorter or null input is ignored.
            if (data == null || data.Length < 3)
            {
                return;
            }

            // firstregister = LowRegisterHigh + HighRegisterLow
            var startRegister = Helper.ByteArrayToUShort(data, 1);

            // Any register value other than the four constants is ignored and leaves all fields
            // unchanged.
            switch (startRegister)
            {
                case QuasavelSensorsModbusMeasuringPointRegister:
                    HandleMeasuringPointRegister(data, isAdvertisement);
                    break;

                case QuasavelSensorsModbusPmc1DescriptionRegister:
                    HandlePmc1DescriptionRegister(data, isAdvertisement);
                    break;

                case QuasavelSensorsModbusPmc1Register:
                    HandlePmcRegister(data, 1u, isAdvertisement);
                    break;

                case QuasavelSensorsModbusPmc6Register:
                    HandlePmcRegister(data, 6u, isAdvertisement);
                    break;
            }
        }

        private void HandleMeasuringPointRegister(byte[] data, bool isAdvertisement)
        {
            var measuringPoint = Helper.ByteArrayFromModbusRegisterToEncodedString(data, 3, 16);
            // The first value, or a repeat of the same value, is accepted and marks the register
            // as received. A different value replaces the old one and forces a full rediscovery.
            // In that case the received flag stays false, because the reset cleared it.
            if (string.IsNullOrEmpty(MeasuringPoint) || string.Equals(MeasuringPoint, measuringPoint))
            {
                MeasuringPoint = measuringPoint;
                _measuringPointReceived = isAdvertisement;
            }
            else
            {
                MeasuringPoint = measuringPoint;
                ResetScanDataReception();
                _firstDiscovery = true;
            }
        }

        private void HandlePmc1DescriptionRegister(byte[] data, bool isAdvertisement)
        {
            var sensorType = Helper.ByteArrayFromModbusRegisterToEncodedString(data, 3, 16);
            // Applies the same accept-or-reset rule as the measuring point. In the BLE 4.0 path,
            // this register is where SensorType comes from.
            if (string.IsNullOrEmpty(SensorType) || string.Equals(SensorType, sensorType))
            {
                SensorType = sensorType;
                _pmc1DescriptionReceived = isAdvertisement;
            }
            else
            {
                SensorType = sensorType;
                ResetScanDataReception();
                _firstDiscovery = true;
            }
        }

        private void HandlePmcRegister(byte[] data, uint channel, bool isAdvertisement)
        {
            // PMC values are dropped until a sensor type is known, so a PMC packet arriving before
            // the description register is not recorded.
            if (SensorType == null)
            {
                return;
            }

            // Register layout: unit at byte 3, value at 4–7, status at 8–11, min at 12–15, max at
            // 16–19. The multi-byte fields are read through the pairwise swap.
            var unit = Helper.ExtendUnitByte(data[3]);
            var value = ExtractSwappedFloat(data, 4);
            PmcStatus = ExtractSwappedUInt(data, 8);
            var min = ExtractSwappedFloat(data, 12);
            var max = ExtractSwappedFloat(data, 16);

            UpdateMeasurementChannel(channel, value, unit, min, max);

            if (channel == 1u)
            {
                _pmc1Received = isAdvertisement;
            }
            else if (channel == 6u)
            {
                _pmc6Received = isAdvertisement;
            }
        }

        private void UpdateMeasurementChannel(uint channel, float value, uint unit, float min, float max)
        {
            // An empty list and a channel with no entry are handled alike: a new measurement is
            // appended. An existing channel is updated in place, so this method adds at most one
            // entry per channel.
            if (Measurements.Count == 0)
            {
                Measurements.Add(new Measurement(channel, value, unit, min, max));
                return;
            }

            var measurement = Measurements.Find(m => m.Channel == channel);
            if (measurement == null)
            {
                Measurements.Add(new Measurement(channel, value, unit, min, max));
            }
            else
            {
                measurement.Value = value;
                measurement.Unit = unit;
                measurement.Min = min;
                measurement.Max = max;
            }
        }

        #endregion private BLE 4.0 Legacy

        #region private shared methods
        private static Measurement ReadPmcData(byte[] data, int offset, int dataIndex, uint channel)
        {
            // Each extended slot is 8 bytes: a 4-byte float value followed by a 4-byte unit. For
            // example, offset 70 with index 2 gives the value at 86 and the unit at 90. Min and
            // max are not transmitted and are set to 0.
            var valueOffset = offset + dataIndex * 8;
            var value = ExtractFloat(data, valueOffset);
            var unitOffset = offset + dataIndex * 8 + 4;
            var unit = ExtractUInt(data, unitOffset);
            return new Measurement(channel, value, unit, 0, 0);
        }

        private static Measurement ReadLegacyPmcData(byte[] data, int offset, int dataIndex, uint channel)
        {
            // Each legacy slot is 5 bytes: one unit byte, expanded by Helper.ExtendUnitByte,
            // followed by a 4-byte float. For example, offset 5 with index 1 gives the unit at 10
            // and the value at 11–14.
            var legacyDataOffset = offset + dataIndex * 5;
            var unit = Helper.ExtendUnitByte(data[legacyDataOffset]);
            var value = ExtractFloat(data, legacyDataOffset + 1);
            return new Measurement(channel, value, unit, 0, 0);
        }

        #endregion private shared methods

        #region private static methods
        private static void ReadAct(byte[] data, uint startOffset, System.Collections.Generic.ICollection<uint> list)
        {
            // Replaces the collection contents with four consecutive 4-byte values. For example,
            // start 34 reads offsets 34, 38, 42 and 46.
            list.Clear();
            var offset = (int)startOffset;

            for (var i = 0; i < 4; i++)
            {
                list.Add(ExtractUInt(data, offset));
                offset += 4;
            }
        }

        #endregion private static methods

        #region BLE 5.0

        /// <summary>
        /// Checks if the managed user object contains valid (any version) sensor advertiser data.
        /// </summary>
        /// <param name="advData">Raw advertisement data from the adapter in managed format.</param>
        /// <returns>True if the raw advertisement data is valid sensor advertiser data, false if not.</returns>
        public static bool IsValidSensorAdvertiserData(byte[] advData)
        {
            return IsValidBle50ExtendedSensorAdvertiserData(advData)
                   || IsValidBle50LegacySensorAdvertiserData(advData)
                   || IsValidBle40LegacySensorAdvertiserData(advData);
        }

        /// <summary>
        /// Checks if the managed user object contains valid BLE5.0_Extended sensor advertiser data.
        /// </summary>
        /// <param name="advData">Raw advertisement data from the adapter in managed format.</param>
        /// <returns>True if the raw advertisement data is valid BLE5.0_Extended sensor advertiser data, false if not.</returns>
        public static bool IsValidBle50ExtendedSensorAdvertiserData(byte[] advData)
        {
            // Byte 0 must be exactly 1, so a set high nibble, as checked by
            // CheckFunctionCodeForArcWi3G, never passes this test.
            return advData.Length >= 86 && advData[0] == 1;
        }

        /// <summary>
        /// Checks if the managed user object contains valid BLE5.0_Legacy sensor advertiser data.
        /// </summary>
        /// <param name="advData">Raw advertisement data from the adapter in managed format.</param>
        /// <returns>True if the raw advertisement data is valid BLE5.0_Legacy sensor advertiser data, false if not.</returns>
        public static bool IsValidBle50LegacySensorAdvertiserData(byte[] advData)
        {
            if (advData.Length < 3)
            {
                return false;
            }

            // The high nibble is masked off, so codes such as 0x12 and 0x02 are both treated as
            // block 1.
            var functionCode = advData[0] & 15;
            return IsValidBle50LegacyFunctionCode(functionCode);
        }

        /// <summary>
        /// Checks if the managed user object contains valid BLE4.0_Legacy sensor advertiser data.
        /// </summary>
        /// <param name="advData">Raw advertisement data from the adapter in managed format.</param>
        /// <returns>True if the raw advertisement data is valid BLE4.0_Legacy sensor advertiser data, false if not.</returns>
        public static bool IsValidBle40LegacySensorAdvertiserData(byte[] advData)
        {
            // BLE 4.0 packets are 3 to 20 bytes long and need byte 0 equal to zero. A set high
            // nibble or any function code therefore rules this format out.
            if (advData.Length < 3 || advData.Length > 20)
            {
                return false;
            }

            if (advData[0] != 0)
            {
                return false;
            }

            var registerAddress = Helper.ByteArrayToUShort(advData, 1);
            switch (registerAddress)
            {
                case QuasavelSensorsModbusMeasuringPointRegister:
                case QuasavelSensorsModbusPmc1DescriptionRegister:
                    // The two text registers accept 19 or 20 bytes. The two PMC registers need
                    // exactly 20 bytes, because HandlePmcRegister reads up to byte 19.
                    return advData.Length == 19 ||
                           advData.Length == 20;

                case QuasavelSensorsModbusPmc1Register:
                case QuasavelSensorsModbusPmc6Register:
                    return advData.Length == 20;

                default: return false; // register address not supported
            }
        }

        private static bool IsValidBle50LegacyFunctionCode(int functionCode)
        {
            return functionCode is 2
                                 or 3
                                 or 4
                                 or 5;
        }
        private static byte[] ExtractBytes(byte[] source, int offset, int length)
        {
            var result = new byte[length];
            // Buffer.BlockCopy throws ArgumentException when the range runs past the source. The
            // packet handlers catch this and drop the packet.
            Buffer.BlockCopy(source, offset, result, 0, length);
            return result;
        }

        private static float ExtractFloat(byte[] source, int offset)
        {
            return Helper.ByteArrayToFloat(ExtractBytes(source, offset, 4), 0);
        }

        private static uint ExtractUInt(byte[] source, int offset)
        {
            return Helper.ByteArrayToUInt(ExtractBytes(source, offset, 4), 0);
        }

        private static float ExtractSwappedFloat(byte[] source, int offset)
        {
            // The swapped variants pass the 4 bytes through Helper.ExchangeByteArrayPairwise
            // before conversion. Only the BLE 4.0 register path uses them.
            return Helper.ByteArrayToFloat(Helper.ExchangeByteArrayPairwise(ExtractBytes(source, offset, 4), 0, 4), 0);
        }

        private static uint ExtractSwappedUInt(byte[] source, int offset)
        {
            return Helper.ByteArrayToUInt(Helper.ExchangeByteArrayPairwise(ExtractBytes(source, offset, 4), 0, 4), 0);
        }

        private void ExtractUSID(byte[] data)
        {
            // A null previous value becomes an empty string. A freshly converted number string is
            // never empty, so the first identity seen always counts as a change and triggers a
            // reset.
            var oldRawReferenceNumber = RawReferenceNumber ?? string.Empty;
            var oldRawExtensionNumber = RawExtensionNumber ?? string.Empty;
            var oldRawSerialNumber = RawSerialNumber ?? string.Empty;

            var referenceNumberArray = new byte[8];
            // The reference number is 5 bytes (data 1–5), placed at index 3 of an 8-byte buffer on
            // little-endian hosts and at index 0 otherwise, before Helper.ByteArrayToULong
            // converts it.
            Buffer.BlockCopy(data, 1, referenceNumberArray, BitConverter.IsLittleEndian ? 3 : 0, 5);
            var referenceNumber = Helper.ByteArrayToULong(referenceNumberArray, 0);
            RawReferenceNumber = referenceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var extensionNumberArray = new byte[4];
            // The extension number is 3 bytes (data 6–8), placed at index 1 or 0 of a 4-byte
            // buffer in the same way.
            Buffer.BlockCopy(data, 6, extensionNumberArray, BitConverter.IsLittleEndian ? 1 : 0, 3);
            var extensionNumber = Helper.ByteArrayToUInt(extensionNumberArray, 0);
            RawExtensionNumber = extensionNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

            var serialNumberArray = new byte[4];
            // The serial number is the 4 bytes at data 9–12, copied as they are.
            Buffer.BlockCopy(data, 9, serialNumberArray, 0, 4);
            var serialNumber = Helper.ByteArrayToUInt(serialNumberArray, 0);
            RawSerialNumber = serialNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // A change in any of the three parts restarts discovery, because the packet may come
            // from a different device or a reconfigured one.
            if (!oldRawReferenceNumber.Equals(RawReferenceNumber, StringComparison.OrdinalIgnoreCase)
                 || !oldRawExtensionNumber.Equals(RawExtensionNumber, StringComparison.OrdinalIgnoreCase)
                 || !oldRawSerialNumber.Equals(RawSerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                ResetScanDataReception();
                _firstDiscovery = true;
            }
        }

        private void ExtractMeasurements(byte[] data, int offset, int channelStart, int channelEnd)
        {
            // The list is rebuilt from this packet alone, so channels absent from the bitmask
            // disappear.
            Measurements.Clear();
            var dataCount = 0;
            for (var index = channelStart; index < channelEnd; index++)
            {
                // Masked-out channels consume no slot. dataCount advances only for channels that
                // are read, which keeps the slots packed.
                if (((_availablePMCsBitMask >> index) & 1u) == 0)
                {
                    continue;
                }

                // Stops once fewer than 8 bytes remain for the next slot. For example, with 86
                // bytes and offset 70, slots start at 70 and 78, then 78 < 86 ends the loop after
                // two channels.
                if (data.Length - 8 < offset + dataCount * 8)
                {
                    break;
                }

                var channel = (uint)(index + 1);
                var measurement = ReadPmcData(data, offset, dataCount, channel);
                UpdateMeasurementChannel(channel, measurement.Value, measurement.Unit, measurement.Min, measurement.Max);
                dataCount++;
            }
        }

        private void ExtractLegacyMeasurementsByIndex(byte[] data, int offset, int measurementStartIndex, int maxMeasurements)
        {
            CleanupMeasurements();

            var measurementCount = 0;
            var activeIndex = 0;
            // activeIndex counts available channels, which maps the slots of block 4 onto the
            // fourth and later available channels. For example, with mask 0b111011, block 4 covers
            // channels 5 and 6.
            for (var index = 0; index < 6; index++)
            {
                if (((_availablePMCsBitMask >> index) & 1u) == 0)
                {
                    continue;
                }

                if (activeIndex < measurementStartIndex)
                {
                    activeIndex++;
                    continue;
                }

                // The same room check as the extended path, but with 5-byte slots.
                if (measurementCount >= maxMeasurements || data.Length - 5 < offset + measurementCount * 5)
                {
                    break;
                }

                var channel = (uint)(index + 1);
                var measurement = ReadLegacyPmcData(data, offset, measurementCount, channel);
                UpdateMeasurementChannel(channel, measurement.Value, measurement.Unit, measurement.Min, measurement.Max);
                measurementCount++;
                activeIndex++;
            }
        }

        private void CleanupMeasurements()
        {
            // Remove measurements of channels that are not available
            for (uint channel = 1; channel <= 6; channel++)
            {
                // Only channels that the current bitmask no longer lists are candidates for
                // removal.
                if (((_availablePMCsBitMask >> (int)(channel - 1)) & 1u) != 0)
                {
                    continue;
                }

                var measurement = Measurements.Find(m => m.Channel == channel);
                // Nothing is reset when Remove reports that no entry was removed. Dropping an
                // existing entry for a channel that vanished restarts discovery.
                if (!Measurements.Remove(measurement))
                {
                    continue;
                }

                ResetScanDataReception();
                _firstDiscovery = true;
            }
        }

        public bool HasExtendedAdvData => _hasBle50ExtendedAdvData;

        /// <summary>
        /// The value comes from Environment.TickCount, which counts milliseconds since system start
        /// as an int and wraps. Comparisons should use differences, not absolute values.
        /// </summary>
        public long LastAdvertisingDataReceivedTimestamp => _lastAdvertisingDataReceivedTimestamp;

        public bool IsArcWi3G => _isArcWi3G;
        #endregion BLE 5.0

        #region private members

        /// <summary>
        /// Bits 0–5 stand for channels 1–6. It is written by block 1 and the extended path, and
        /// read by the measurement readers and CleanupMeasurements.
        /// </summary>
        private uint _availablePMCsBitMask;
        private long _lastAdvertisingDataReceivedTimestamp;
        private bool _isArcWi3G;
        private bool _hasBle50ExtendedAdvData;
        private bool _hasBle50LegacyAdvData;
        private bool _hasBle40LegacyAdvData;
        private bool _measuringPointReceived;
        private bool _pmc1DescriptionReceived;
        private bool _pmc1Received;
        private bool _pmc6Received;
        private bool _ble50LegacyBlock1Received;
        private bool _ble50LegacyBlock2Received;
        private bool _ble50LegacyBlock3Received;
        private bool _ble50LegacyBlock4Received;

        /// <summary>
        /// These are compared with the 16-bit value decoded from bytes 1–2 of register packets.
        /// They select both the handler and the length rule in
        /// IsValidBle40LegacySensorAdvertiserData.
        /// </summary>
        protected const int QuasavelSensorsModbusMeasuringPointRegister = 1599;
        protected const int QuasavelSensorsModbusPmc1DescriptionRegister = 2079;
        protected const int QuasavelSensorsModbusPmc1Register = 2089;
        protected const int QuasavelSensorsModbusPmc6Register = 2409;

        #endregion private members

    }
}
