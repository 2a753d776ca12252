/*
 * Adapts a native Zigbee communication object to the COM-port channel base class. It supplies that
 * object to the base, reports the Zigbee type and forces the default manual scan mode whatever
 * mode is requested. Connection liveness rests on the time of the last successful sensor exchange,
 * and a dummy register is read only when that time is older than ConnectTimerInterval.
 * Connection-indication refreshes reach the native layer at most once per 2000 ms while a sensor
 * is connected. Production-data reads, ArcWi generation detection and firmware validation and
 * update each go to the native object, all but the production-data reads through ArcComLibCall.
 */
using System;
using System.Collections.Generic;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Exceptions;
using Arc.Communication.Common.Interfaces;
using Arc.Common;
using Arc.Common.Interfaces;

namespace Arc.Communication.NativeWrapper
{
    public class ZigbeeCommChannel : ComPortBasedCommunicationChannel, IDeviceFirmwareUpdater, IWirelessAdapterFirmwareUpdater, IZigbeeCommunicationChannel
    {
        /// <summary>
        /// Native object behind every call in this class; the protected constructor lets a caller
        /// pass in its own instance.
        /// </summary>
        private readonly ArcComLibDotNet.ZigbeeCommunication _communication;
        private readonly TimeSpan _zigbeeConnectionIndicationRefreshInterval = TimeSpan.FromMilliseconds(2000);
        /// <summary>
        /// Starting at MinValue lets the first refresh after construction go through at once.
        /// </summary>
        private DateTime _lastZigbeeConnectionIndicationRefresh = DateTime.MinValue;
        /// <summary>
        /// MinValue means no successful exchange yet, which IsStillConnected treats as still
        /// connected.
        /// </summary>
        private DateTime _lastSuccessfulReadOrWrite = DateTime.MinValue;

        public ZigbeeCommChannel(ISchedulerManager schedulerManager, ILoggingFactory loggingFactory) : this(
            new ArcComLibDotNet.ZigbeeCommunication(), schedulerManager, loggingFactory)
        {
        }

        protected ZigbeeCommChannel(ArcComLibDotNet.ZigbeeCommunication communication,
            ISchedulerManager schedulerManager, ILoggingFactory loggingFactory) : base(schedulerManager)
        {
            Logger = loggingFactory.GetLoggingAdapter(GetType());
            _communication = communication;
        }

        protected override ArcComLibDotNet.AbstractCommunication GetCommunication()
        {
            return _communication;
        }

        public override CommunicationType GetCommunicationType()
        {
            return CommunicationType.Zigbee;
        }

        /// <summary>
        /// The requested mode is ignored, so every scan this channel runs uses the default manual
        /// mode.
        /// </summary>
        protected override SensorScanMode FilterScanMode(SensorScanMode scanMode)
        {
            return SensorScanMode.GetDefaultManualScanMode();
        }

        public override Tuple<int, System.Collections.Generic.List<SensorScanData>> ScanSensors()
        {
            return FullScanSensors(GetScanMode(), true, null);
        }

        protected override bool IsStillConnected(SensorScanData sensor)
        {
            // Computed once, before the check, so the lambda below compares this snapshot and not
            // a later time.
            var lastSuccessfulReadOrWriteDiff = (DateTime.UtcNow - _lastSuccessfulReadOrWrite).TotalMilliseconds;

            // With ConnectTimerInterval 1000 and a last success 300 ms ago, the lambda yields true
            // and the method returns true without touching the sensor.
            if (SchedulerManager.GetScheduler(SchedulerType.Periodic).CheckCondition(() =>
                    _lastSuccessfulReadOrWrite == DateTime.MinValue || lastSuccessfulReadOrWriteDiff < ConnectTimerInterval))
            {
                return true;
            }

            // A zero result counts as success and restarts the liveness window, so the next checks
            // within the interval can skip the dummy read.
            if (ReadDummyRegister(sensor) == 0)
            {
                _lastSuccessfulReadOrWrite = DateTime.UtcNow;
                return true;
            }

            return false;
        }

        protected override void ResponseReceivedFromSensor(SensorScanData sensor)
        {
            base.ResponseReceivedFromSensor(sensor);
            // Any response from the sensor proves the link, so it restarts the same window that
            // IsStillConnected checks.
            _lastSuccessfulReadOrWrite = DateTime.UtcNow;
        }

        protected override void RefreshConnectionIndication()
        {
            base.RefreshConnectionIndication();
            var sensor = ConnectedSensor;
            if (sensor == null)
            {
                return;
            }

            // Both the throttle check and the stored timestamp use this one local-time value.
            var now = DateTime.Now;
            // If the last refresh was at 10:00:00.5 and now is 10:00:01.9, 10:00:02.5 is still
            // later, so the refresh is skipped.
            if (_lastZigbeeConnectionIndicationRefresh +
                _zigbeeConnectionIndicationRefreshInterval > now)
            {
                return;
            }

            var scanMode = GetScanMode();
            var arcComLibCallConfig = ArcComLibCallConfig.ConnectionRequired(scanMode, sensor);
            var sensorProperties = ConvertSensorScanDataToProperties(sensor);

            // The timestamp moves only when the native call returns zero, so a failed refresh is
            // retried on the next call instead of waiting 2000 ms.
            if (ArcComLibCall(arcComLibCallConfig, (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    // Keeps the COM port open after the refresh.
                    leaveComPortOpen = true;
                    return _communication.RefreshConnectionIndication(sensorProperties);
                }, out _) == 0)
            {
                _lastZigbeeConnectionIndicationRefresh = now;
            }
        }

        protected override bool ResetOperatorLevelOnDisconnected()
        {
            return true;
        }

        protected override int ReadArcWiProductionData(ArcComLibDotNet.SensorProperties sensorProperties, uint dataFieldNr,
            out byte[] pBuffer)
        {
            return _communication.ReadArcWiAdapterProductionData(
                sensorProperties, dataFieldNr, out pBuffer);
        }

        protected override int ReadWirelessConverterProductionData(uint dataFieldNr, out byte[] pBuffer)
        {
            return _communication.ReadWirelessConverterProductionData(
                dataFieldNr,
                out pBuffer);
        }

        public int GetArcWiGeneration(SensorScanData sensor, out EArcWiType arcWiGeneration)
        {
            var scanMode = GetScanMode();
            var arcComLibCallConfig =
                ArcComLibCallConfig.NoConnection(scanMode,
                    BaudrateControl.NONE, BaudrateControl.NONE);
            var sensorProperties = ConvertSensorScanDataToProperties(sensor);

            // A lambda cannot assign an out parameter, so the native call fills this local by ref
            // and the method copies it out afterwards.
            var localArcWiGeneration = ArcComLibDotNet.AbstractCommunication.EArcWiType.eArcNone;
            int retVal = ArcComLibCall(arcComLibCallConfig,
                (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    leaveComPortOpen = true;
                    // The lambda connects and disconnects itself because the config below is a
                    // no-connection one.
                    int connect = _communication.ConnectToSensor(sensorProperties);
                    // On success, the return value of DisconnectFromSensor becomes the result; on
                    // a failed generation read the sensor is still disconnected, but that read's
                    // error code is returned.
                    if (connect == 0)
                    {
                        connect = _communication.GetArcWiGeneration(sensorProperties, ref localArcWiGeneration);
                        if (connect == 0)
                        {
                            connect = _communication.DisconnectFromSensor(sensorProperties);
                        }
                        else
                        {
                            _communication.DisconnectFromSensor(sensorProperties);
                        }
                    }

                    return connect;
                }, out _);
            // Converts the native enum to the public EArcWiType, even when the call failed and the
            // local still holds eArcNone.
            arcWiGeneration = (EArcWiType)localArcWiGeneration;
            return retVal;
        }

        /// <summary>
        /// The scanMode argument is not used; the config takes the channel's own GetScanMode().
        /// </summary>
        public int ValidateWirelessAdapterFwFile(SensorScanMode scanMode, SensorScanData sensor,
            string path)
        {
            var arcComLibCallConfig =
                ArcComLibCallConfig.NoConnection(GetScanMode(), BaudrateControl.NONE);
            var sensorProperties = ConvertSensorScanDataToProperties(sensor);
            return ArcComLibCall(arcComLibCallConfig,
                (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    // Asks ArcComLibCall not to leave the COM port open after validation.
                    leaveComPortOpen = false;
                    return
                        _communication.ValidateWirelessAdapterFwFile(sensorProperties, path);
                }, out _
            );
        }

        /// <summary>
        /// As with validation, scanMode is ignored, and the caller's progress callback reaches the
        /// native update only through GetInternalCallback.
        /// </summary>
        public int UpdateWirelessAdapterFw(SensorScanMode scanMode, SensorScanData sensor,
            string path, ProgressCallback progressCallback)
        {
            var arcComLibCallConfig =
                ArcComLibCallConfig.NoConnection(GetScanMode(), BaudrateControl.NONE);
            var sensorProperties = ConvertSensorScanDataToProperties(sensor);
            return ArcComLibCall(arcComLibCallConfig,
                (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    leaveComPortOpen = false;
                    return
                        _communication.UpdateWirelessAdapter(sensorProperties, path,
                            GetInternalCallback(progressCallback));
                }, out _
            );
        }

        /// <summary>
        /// Device firmware here means the wireless converter's firmware, so no sensor properties
        /// are needed.
        /// </summary>
        public int ValidateDeviceFwFile(string path)
        {
            var arcComLibCallConfig =
                ArcComLibCallConfig.NoConnection(GetScanMode(), BaudrateControl.NONE);
            return ArcComLibCall(arcComLibCallConfig,
                (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    leaveComPortOpen = false;
                    return
                        _communication.ValidateWirelessConverterFwFile(path);
                }, out _
            );
        }

        /// <summary>
        /// Updates the wireless converter's firmware from the file and reports progress through the
        /// wrapped callback.
        /// </summary>
        public int UpdateDeviceFwFromFile(string path, ProgressCallback progressCallback)
        {
            var arcComLibCallConfig =
                ArcComLibCallConfig.NoConnection(GetScanMode(), BaudrateControl.NONE);
            return ArcComLibCall(arcComLibCallConfig,
                (out bool leaveComPortOpen, out object oResult) =>
                {
                    oResult = null;
                    leaveComPortOpen = false;
                    return
                        _communication.UpdateWirelessConverter(path, GetInternalCallback(progressCallback));
                }, out _
            );
        }
    }
}
