/*
 * Keeps the latest parsed advertisement for one device address. The parsed object is created on
 * the first advertisement that passes the validity check and is updated by each later valid one,
 * while invalid ones are ignored. Until then the getter returns null and both boolean checks
 * return false.
 */
using Arc.Communication.Common.Data;
using System;
using Windows.Devices.Bluetooth.Advertisement;

namespace Arc.Communication.Uwp.Ble
{
    public class UwpSensorScanDataFacade
    {
        #region Private Fields
        private UwpSensorScanData _sensorScanData;
        private readonly ulong _rfAddress;
        #endregion

        public UwpSensorScanDataFacade(ulong rfAddress)
        {
            _rfAddress = rfAddress;
        }

        #region Public methods
        public UwpSensorScanData GetSensorScanData()
        {
            return _sensorScanData;
        }

        public bool IsConnected(SensorScanData sensor)
        {
            if (_sensorScanData == null)
            {
                return false;
            }

            // With extended data present, all three raw number strings must match; otherwise
            // measuring point and sensor type are compared, and string.Equals treats two nulls as
            // equal.
            if (_sensorScanData.HasExtendedAdvData)
            {
                return string.Equals(_sensorScanData.RawReferenceNumber, sensor.RawReferenceNumber)
                    && string.Equals(_sensorScanData.RawSerialNumber, sensor.RawSerialNumber)
                    && string.Equals(_sensorScanData.RawExtensionNumber, sensor.RawExtensionNumber);
            }

            return string.Equals(_sensorScanData.MeasuringPoint, sensor.MeasuringPoint)
                && string.Equals(_sensorScanData.SensorType, sensor.SensorType);
        }
        #endregion

        public void UpdateScanDataHandler(byte[] advData)
        {
            if (UwpSensorScanData.IsValidSensorAdvertiserData(advData))
            {
                if (_sensorScanData == null)
                {
                    // The parsed object is created once, from the address given to the
                    // constructor, and later advertisements update it in place.
                    _sensorScanData = new UwpSensorScanData(_rfAddress);
                }

                _sensorScanData.SetAdvScanData(advData);
            }
        }

        public static bool IsValidSensorAdvertiserData(byte[] advData)
        {
            return UwpSensorScanData.IsValidSensorAdvertiserData(advData);
        }

        public bool IsArcWi3G()
        {
            return _sensorScanData != null && _sensorScanData.IsArcWi3G;
        }

        public void UpdateStrength(Int16 strength)
        {
            _sensorScanData.Strength = strength;
        }
    }
}
