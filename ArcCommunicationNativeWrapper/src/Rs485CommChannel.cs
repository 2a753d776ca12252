/*
 * Implements an RS-485 communication channel that finds Modbus sensors on a COM port and validates
 * or installs sensor and wireless-adapter firmware. Every bus operation is wrapped in a delegate
 * and run through ArcComLibCall, with a config that picks the scan mode and whether a connection
 * is needed. Scanning shares three fields across calls: a map of tracked addresses to failure
 * counts, a queue of addresses still to try, and a rolling address cursor. An automatic broadcast
 * scan runs only while the map and queue are both empty; a collision fills the queue, and later
 * calls poll addresses one by one. Firmware operations first turn an automatic scan mode into a
 * concrete one by probing each mode in turn.
 */
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Arc.Common;
using Arc.Common.Interfaces;
using ArcComLibDotNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Tuple = System.Tuple;
using Serilog;

namespace Arc.Communication.NativeWrapper
{
    public class Rs485CommChannel : ComPortBasedCommunicationChannel, IRs485CommChannel, IWirelessAdapterFirmwareUpdater, ISensorFirmwareUpdater
    {
        /// <summary>
        /// Native wrapper used by every delegate in this class; it is assigned once in the
        /// constructor.
        /// </summary>
        private readonly RS485Communication mCommunication;
        /// <summary>
        /// Inclusive Modbus address range 1..32, used to fill the manual queue, to wrap the cursor
        /// and to reject out-of-range sensors before any bus access.
        /// </summary>
        private const uint MinModbusAddress = 1;
        private const uint MaxModbusAddress = 32;
        /// <summary>
        /// At most this many addresses join the polled set on each manual scan call, so the bus is
        /// covered gradually rather than all 32 at once.
        /// </summary>
        private const uint NumberOfNewModbusAddresses = 2;

        /// <summary>
        /// Maps each tracked address to its consecutive failed reads. New entries start at
        /// MAX_WIRED_SENSOR_TRIES - 1 = 2, so one miss brings them to 3 and removes them. An
        /// address that answered is reset to 0 and survives two misses, being dropped on the third.
        /// </summary>
        private Dictionary<uint /*address*/, int /*num failed reads*/ > mAvailableRS485ModbusAddresses = new Dictionary<uint, int>(32);
        /// <summary>
        /// FIFO queue of addresses still to be tried; ManualScanSensors takes from index 0, and the
        /// Contains check when filling keeps it free of duplicates.
        /// </summary>
        private IList<uint /*address*/> mModbusAddressesForManualScan = new List<uint>(32);
        /// <summary>
        /// Stays DateTime.MinValue until the first successful exchange, and IsStillConnected counts
        /// that value as connected.
        /// </summary>
        private DateTime mLastSuccessfulReadOrWrite;
        private readonly int MAX_WIRED_SENSOR_TRIES = 3;

        /// <summary>
        /// Rolling cursor for the manual scan; WrapAroundModbusAddress keeps it within 1..32.
        /// </summary>
        private uint mCurrentModbusAddress = 1;
        private readonly CommunicationType mCommType;

        public Rs485CommChannel(CommunicationType commType, ISchedulerManager schedulerManager, ILoggingFactory loggingFactory) : this(new RS485Communication(), commType, schedulerManager, loggingFactory) { }
        /// <summary>
        /// Chains to the main constructor first, then stores the flag, so the flag is set only
        /// after the logger and communication object exist.
        /// </summary>
        public Rs485CommChannel(CommunicationType commType, ISchedulerManager schedulerManager, ILoggingFactory loggingFactory, bool checkAdvancedDongle) : this(new RS485Communication(), commType, schedulerManager, loggingFactory)
        {
            _checkAdvancedDongle = checkAdvancedDongle;
        }

        /// <summary>
        /// Lets a caller supply its own RS485Communication instance; the logger is requested for
        /// the runtime type, so a subclass logs under its own type.
        /// </summary>
        protected Rs485CommChannel(RS485Communication communication, CommunicationType commType, ISchedulerManager schedulerManager, ILoggingFactory loggingFactory) : base(schedulerManager)
        {
            Logger = loggingFactory.GetLoggingAdapter(GetType());
            mCommType = commType;
            mCommunication = communication;
        }

        protected override AbstractCommunication GetCommunication()
        {
            return mCommunication;
        }
        public override CommunicationType GetCommunicationType()
        {
            return mCommType;
        }

        /// <summary>
        /// Uses the automatic broadcast scan only when the mode is automatic and no address is
        /// tracked or queued. Once any address is tracked or queued, later calls stay manual until
        /// failures empty the map and the queue is drained.
        /// </summary>
        public override Tuple<int, List<SensorScanData>> ScanSensors()
        {
            Stopwatch sw = null;

            try
            {
                // The stopwatch is created only when performance logging is on; the
                // null-conditional calls in finally cope with sw being null.
                if (Logger.IsDevicesScanPerformanceLoggingEnabled())
                {
                    sw = Stopwatch.StartNew();
                }

                CheckAdvancedVersion();

                List<SensorScanData> sensors;
                
                int ret;
                var currentScanMode = GetScanMode();

                if (currentScanMode.Automatic && mAvailableRS485ModbusAddresses.Count == 0 && mModbusAddressesForManualScan.Count == 0)
                {
                    ret = AutomaticScanSensors(currentScanMode, out sensors);
                }
                else
                {
                    ret = ManualScanSensors(out sensors);
                }

                return new Tuple<int, List<SensorScanData>>(ret, sensors);
            }
            finally
            {
                if (Logger.IsDevicesScanPerformanceLoggingEnabled())
                {
                    sw?.Stop();
                    Logger.Debug("Execution time = " + sw?.Elapsed.TotalMilliseconds + " (ms)");
                }
            }
        }

        /// <summary>
        /// Makes one broadcast GetSensor. A collision, or a reply with address 0, means the sender
        /// can't be told apart, so all 32 addresses are queued for manual polling. Otherwise the
        /// sensor is returned and its failure count reset to 0. The delegate always returns OK, so
        /// a failed GetSensor shows only as an empty list.
        /// </summary>
        private int AutomaticScanSensors(SensorScanMode currentScanMode, out List<SensorScanData> sensors)
        {
            List<SensorScanData> sensorList = new List<SensorScanData>();
            bool collisionOccurred = false;

            ArcComLibFunc func = delegate(out bool leaveComPortOpen, out object result)
            {
                leaveComPortOpen = false;
                result = null;

                SensorProperties sensor = null;
                int res = mCommunication.GetSensor(ref sensor, ref collisionOccurred);
                if (res == (int)EArcComLibReturnCode.ArcComLibRetOk)
                {
                    if (collisionOccurred || sensor.modbusAddress == 0)
                    {
                        AddAllPossibleModBusAddressesToManualScanList();
                    }
                    else
                    {
                        sensorList.Add(ConvertSensorPropertiesToScanData(GetCommunicationType(), sensor));
                        // Resetting an existing entry to 0 gives an address that was already
                        // tracked the full three tries again.
                        if (mAvailableRS485ModbusAddresses.ContainsKey(sensor.modbusAddress))
                        {
                            mAvailableRS485ModbusAddresses[sensor.modbusAddress] = 0;
                        }
                        else
                        {
                            mAvailableRS485ModbusAddresses.Add(sensor.modbusAddress, 0);
                        }
                    }
                }

                // The port stays open only when the call worked and either a sensor answered or a
                // collision queued addresses for the next, manual, scan.
                leaveComPortOpen = res == (int)EArcComLibReturnCode.ArcComLibRetOk && (collisionOccurred || sensorList.Count > 0);

                return (int)EArcComLibReturnCode.ArcComLibRetOk;
            };

            int ret = ArcComLibCall(ArcComLibCallConfig.SensorScanConfig(GetScanMode()), func, out _, null);
            sensors = sensorList;

            if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk && sensorList.Count == 0 && !collisionOccurred)
            {
                // no sensors found, automatic scan mode, try again with next scan mode
                ret = SetScanMode(GetNextScanMode(currentScanMode));
            }

            return ret;
        }

        /// <summary>
        /// Steps cyclically through the valid scan modes. With three modes, index 2 becomes 3 and
        /// wraps to 0. A mode not in the list gives IndexOf -1, which becomes 0, the first mode.
        /// </summary>
        public static SensorScanMode GetNextScanMode(SensorScanMode scanMode)
        {
            List<SensorScanMode> allValidScanModes = SensorScanMode.GetAllValidScanModes(true);
            int currentIndex = allValidScanModes.IndexOf(scanMode);
            currentIndex++;
            if (currentIndex >= allValidScanModes.Count)
            {
                currentIndex = 0;
            }
            return allValidScanModes[currentIndex];
        }

        /// <summary>
        /// Adds 1..32 in order and skips those already queued, so repeated collisions don't grow
        /// the queue.
        /// </summary>
        private void AddAllPossibleModBusAddressesToManualScanList()
        {
            for (uint i = MinModbusAddress; i <= MaxModbusAddress; i++)
            {
                if (!mModbusAddressesForManualScan.Contains(i))
                {
                    mModbusAddressesForManualScan.Add(i);
                }
            }
        }

        /// <summary>
        /// Each call has three steps: take up to two queued addresses that aren't tracked yet, fill
        /// any remaining slots from the rolling cursor, then read every tracked address. Example
        /// with an empty queue and cursor 32: 32 is added, the cursor wraps to 1, 1 is added, and
        /// the cursor ends at 2.
        /// </summary>
        private int ManualScanSensors(out List<SensorScanData> sensors)
        {
            List<SensorScanData> sensorList = new List<SensorScanData>();

            ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
            {
                result = null;
                uint numberOfNewAddresses = 0;
                // A queued address that is already tracked is still removed from the queue, but it
                // doesn't use up one of the two slots.
                for (uint i = 0; i < NumberOfNewModbusAddresses && mModbusAddressesForManualScan.Count >= 1; i++)
                {
                    uint address = mModbusAddressesForManualScan[0];
                    mModbusAddressesForManualScan.RemoveAt(0);
                    if (!mAvailableRS485ModbusAddresses.ContainsKey(address))
                    {
                        mAvailableRS485ModbusAddresses.Add(address, MAX_WIRED_SENSOR_TRIES - 1);
                        numberOfNewAddresses++;
                    }
                }

                uint startingAddress = mCurrentModbusAddress;
                for (uint i = 0; i < NumberOfNewModbusAddresses - numberOfNewAddresses; i++)
                {
                    // An address already tracked still uses up a slot and moves the cursor, so the
                    // cursor always advances by the number of open slots.
                    if (!mAvailableRS485ModbusAddresses.ContainsKey(mCurrentModbusAddress))
                    {
                        mAvailableRS485ModbusAddresses.Add(mCurrentModbusAddress, MAX_WIRED_SENSOR_TRIES - 1);
                    }
                    mCurrentModbusAddress = WrapAroundModbusAddress(mCurrentModbusAddress + 1);
                }

                // Iterates over a copy of the keys because the loop changes counts and removes
                // entries, and changing a dictionary while enumerating its live Keys collection
                // can throw.
                foreach (uint address in new List<uint>(mAvailableRS485ModbusAddresses.Keys))
                {
                    SensorProperties sensor = null;
                    if (mCommunication.GetSensor((int)address, ref sensor) == (int)EArcComLibReturnCode.ArcComLibRetOk)
                    {
                        mAvailableRS485ModbusAddresses[address] = 0; //succeeded, set tries to 0
                        sensorList.Add(ConvertSensorPropertiesToScanData(GetCommunicationType(), sensor));
                    }
                    else
                    {
                        mAvailableRS485ModbusAddresses[address]++;
                        if (mAvailableRS485ModbusAddresses[address] >= MAX_WIRED_SENSOR_TRIES)
                        {
                            mAvailableRS485ModbusAddresses.Remove(address);
                        }
                    }
                }

                // startingAddress > mCurrentModbusAddress only when the cursor wrapped past 32
                // during this call, for example from 32 to 2. So the port is closed only when no
                // address is tracked and the cursor has just wrapped.
                leaveComPortOpen = mAvailableRS485ModbusAddresses.Count > 0 || !(startingAddress > mCurrentModbusAddress);

                return (int)EArcComLibReturnCode.ArcComLibRetOk;
            };

            int ret = ArcComLibCall(ArcComLibCallConfig.SensorScanConfig(GetScanMode()), func, out _, null);
            sensors = sensorList;

            return ret;
        }

        /// <summary>
        /// Maps an address into 1..32: 33 gives ((32 % 32) + 1) = 1, while 5 gives (4 % 32) + 1 =
        /// 5.
        /// </summary>
        uint WrapAroundModbusAddress(uint address)
        {
            return ((address - MinModbusAddress) % MaxModbusAddress) + MinModbusAddress;
        }

        /// <summary>
        /// For an automatic mode, the base full scan runs with the first mode in which a sensor
        /// answered. If none answered or the probe failed, the probe's code comes back with an
        /// empty list and the base is not called.
        /// </summary>
        protected override Tuple<int, List<SensorScanData>> FullScanSensors(SensorScanMode scanMode, bool leaveComPortOpen, CommunicationBecameAvailable communicationBecameAvailableCallback = null)
        {
            if (scanMode.Automatic)
            {
                int ret = FindScanModeWithSensors(out SensorScanMode findScanMode);
                if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk && findScanMode != null)
                {
                    return base.FullScanSensors(findScanMode, leaveComPortOpen, communicationBecameAvailableCallback);
                }

                return new Tuple<int, List<SensorScanData>>(ret, new List<SensorScanData>());
            }

            return base.FullScanSensors(scanMode, leaveComPortOpen, communicationBecameAvailableCallback);
        }
        
        /// <summary>
        /// Starts from a clone of the automatic mode and tries one broadcast GetSensor per mode,
        /// moving on with GetNextScanMode. It stops when a sensor answers, a call fails, or the
        /// cycle returns to the start mode. A failure gives a null mode with the error code. If
        /// every mode stays silent, it returns OK with a null mode, which callers turn into an
        /// out-of-range error.
        /// </summary>
        private int FindScanModeWithSensors(out SensorScanMode scanMode)
        {
            SensorScanMode originalScanMode = SensorScanMode.GetAutomaticScanMode();
            SensorScanMode tempScanMode = originalScanMode.Clone();

            int ret = 0;
            bool atLeastOneSensorDiscovered = false;

            do
            {
                ArcComLibFunc func = (out bool requestToLeaveComPortOpen, out object result) =>
                {
                    result = null;
                    requestToLeaveComPortOpen = false;
                    SensorProperties sensor = null;
                    bool collisionOccurred = false;

                    // Any OK reply counts as a discovery, even one that reported a collision,
                    // because only the presence of a sensor matters here.
                    if (mCommunication.GetSensor(ref sensor, ref collisionOccurred) == (int)EArcComLibReturnCode.ArcComLibRetOk)
                    {
                        atLeastOneSensorDiscovered = true;
                    }

                    return (int)EArcComLibReturnCode.ArcComLibRetOk;
                };

                ret = ArcComLibCall(ArcComLibCallConfig.SensorScanConfig(tempScanMode), func, out _, null);
                // The mode advances only on a miss, so after a hit tempScanMode still holds the
                // mode that answered.
                if (!atLeastOneSensorDiscovered)
                {
                    tempScanMode = GetNextScanMode(tempScanMode);
                }
            }
            while (ret == (int)EArcComLibReturnCode.ArcComLibRetOk && !atLeastOneSensorDiscovered && !originalScanMode.Equals(tempScanMode));

            if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk && atLeastOneSensorDiscovered)
            {
                scanMode = tempScanMode;
                // Cleared so that callers use the result as a fixed mode and don't probe again.
                scanMode.Automatic = false;
            }
            else
            {
                scanMode = null;
            }

            return ret;
        }

        /// <summary>
        /// Skips the bus read when no exchange has happened yet, or when the last success was less
        /// than ConnectTimerInterval ms ago; the backup scheduler evaluates that condition.
        /// Otherwise a dummy register read decides, and a successful read refreshes the timestamp.
        /// </summary>
        protected override bool IsStillConnected(SensorScanData sensor)
        {
            // The age is measured once, before the condition runs, so the check uses this moment
            // and not the moment the scheduler runs it.
            var lastSuccessfulReadOrWriteDiff = (DateTime.UtcNow - mLastSuccessfulReadOrWrite).TotalMilliseconds;
            if (SchedulerManager.GetScheduler(SchedulerType.BackupSchedulerType).CheckCondition(() =>
            {
                return mLastSuccessfulReadOrWrite == DateTime.MinValue || lastSuccessfulReadOrWriteDiff < ConnectTimerInterval;
            }))
            {
                return true;
            }

            if (ReadDummyRegister(sensor) == (int)EArcComLibReturnCode.ArcComLibRetOk)
            {
                mLastSuccessfulReadOrWrite = DateTime.UtcNow;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any response from a sensor also refreshes the timestamp, so normal traffic postpones the
        /// dummy read in IsStillConnected.
        /// </summary>
        protected override void ResponseReceivedFromSensor(SensorScanData sensor)
        {
            base.ResponseReceivedFromSensor(sensor);
            mLastSuccessfulReadOrWrite = DateTime.UtcNow;
        }

        protected override bool ResetOperatorLevelOnDisconnected()
        {
            return true;
        }

        /// <summary>
        /// Runs the synchronous library call on the thread pool. recordData is captured by the
        /// delegate and is still null if the readout did not fill it.
        /// </summary>
        public override async Task<Tuple<int, byte[]>> ReadRecordData(SensorScanData sensor)
        {
            return await Task.Run(() =>
            {
                SensorProperties sensorProperties = ConvertSensorScanDataToProperties(sensor);
                byte[] recordData = null;

                ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
                {
                    result = null;
                    leaveComPortOpen = true;
                    return mCommunication.RecordReadout(sensorProperties, ref recordData);
                };

                int ret = ArcComLibCall(ArcComLibCallConfig.ConnectionRequired(GetScanMode(), sensor), func, out _, null);
                return new Tuple<int, byte[]>(ret, recordData);
            });
        }

        /// <summary>
        /// Checks the operator level first, so a bad level returns before any bus access. An
        /// automatic mode is resolved by probing, and OK with no mode found becomes an out-of-range
        /// error. Any other mode is cloned, so the caller's object is not shared with the call.
        /// </summary>
        public int ValidateSensorFwFile(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd)
        {
            SensorProperties sensorProperties = ConvertSensorScanDataToProperties(sensor);

            // convert opLevel to opLevelString (ASCII). The parameter opLevel we receive is uint and 0x00..0xff
            string opLevelString;
            int rc = OperatorLevelUtils.ConvertOpLevel(opLevel, out opLevelString);
            if (rc != 0)
            {
                return rc;
            }

            SensorScanMode originalScanMode;

            if (scanMode.Automatic)
            {
                rc = FindScanModeWithSensors(out originalScanMode);

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk && originalScanMode == null)
                {
                    rc = (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
                }
            }
            else
            {
                originalScanMode = scanMode.Clone();
            }

            if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
            {
                ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
                {
                    result = null;
                    leaveComPortOpen = false;
                    return mCommunication.ValidateSensorFwFile(sensorProperties, path, opLevelString, opLevelPwd);
                };

                // Validation runs in the resolved mode without connecting to the sensor.
                rc = ArcComLibCall(ArcComLibCallConfig.NoConnection(originalScanMode, (int)EArcComLibReturnCode.ArcComLibRetCommFail), func, out _, null);
            }

            return rc;
        }

        /// <summary>
        /// Resolves the operator level and scan mode the same way as ValidateSensorFwFile. The
        /// delegate then wraps the update code and both firmware versions into the result object,
        /// and the caller's progress callback is passed on through GetInternalCallback.
        /// </summary>
        public SensorFirmwareUpdateResult UpdateSensorFw(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd, ProgressCallback progressCallback)
        {
            SensorProperties sensorProperties = ConvertSensorScanDataToProperties(sensor);

            // convert opLevel to opLevelString (ASCII). The parameter opLevel we receive is uint and 0x00..0xff
            string opLevelString;
            int rc = OperatorLevelUtils.ConvertOpLevel(opLevel, out opLevelString);
            if (rc != 0)
            {
                return new SensorFirmwareUpdateResult(rc);
            }


            SensorScanMode originalScanMode;

            if (scanMode.Automatic)
            {
                rc = FindScanModeWithSensors(out originalScanMode);

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk && originalScanMode == null)
                {
                    rc = (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
                }
            }
            else
            {
                originalScanMode = scanMode.Clone();
            }

            if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
            {
                ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
                {
                    leaveComPortOpen = false;
                    string activeFwVersion = string.Empty;
                    string backupFwVersion = string.Empty;

                    int res = mCommunication.UpdateSensor(sensorProperties, path, opLevelString,
                        opLevelPwd, ref activeFwVersion, ref backupFwVersion, GetInternalCallback(progressCallback));

                    result = new SensorFirmwareUpdateResult(res, activeFwVersion, backupFwVersion);

                    return res;
                };

                rc = ArcComLibCall(ArcComLibCallConfig.NoConnection(originalScanMode, (int)EArcComLibReturnCode.ArcComLibRetCommFail), func, out object updateResult, null);

                // When ArcComLibCall hands back no result object, only its return code is
                // reported.
                if (updateResult == null)
                {
                    return new SensorFirmwareUpdateResult(rc);
                }

                return (SensorFirmwareUpdateResult)updateResult;
            }

            return new SensorFirmwareUpdateResult(rc);
        }

        /// <summary>
        /// Rejects addresses outside 1..32 before any bus access. The delegate always returns OK
        /// and records only whether the addressed GetSensor answered, so a silent sensor is
        /// reported as out-of-range, not as a comm failure.
        /// </summary>
        private int VerifySensorExistenceWithScanMode(SensorScanMode scanMode, SensorScanData sensor)
        {
            if (sensor.ModbusAddress < MinModbusAddress || sensor.ModbusAddress > MaxModbusAddress)
            {
                return (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
            }

            SensorProperties sensorProperties = ConvertSensorScanDataToProperties(sensor);
            bool sensorFound = false;

            ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
            {
                result = null;
                leaveComPortOpen = false;
                sensorFound = mCommunication.GetSensor(ref sensorProperties) == (int)EArcComLibReturnCode.ArcComLibRetOk;

                return (int)EArcComLibReturnCode.ArcComLibRetOk;
            };

            int ret = ArcComLibCall(ArcComLibCallConfig.NoConnection(scanMode, (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange), func, out _, null);

            if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk && !sensorFound)
            {
                ret = (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
            }

            return ret;
        }

        /// <summary>
        /// In automatic mode the given sensor must also answer in the found mode before validation.
        /// An explicit mode skips that check, and the sensor argument is then not used. The adapter
        /// type is fixed.
        /// </summary>
        public int ValidateWirelessAdapterFwFile(SensorScanMode scanMode, SensorScanData sensor, string path)
        {
            int rc = 0;
            SensorScanMode originalScanMode;

            if (scanMode.Automatic)
            {
                rc = FindScanModeWithSensors(out originalScanMode);

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk && originalScanMode == null)
                {
                    rc = (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
                }

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
                {
                    rc = VerifySensorExistenceWithScanMode(originalScanMode, sensor);
                }
            }
            else
            {
                originalScanMode = scanMode.Clone();
            }

            if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
            {
                ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
                {
                    result = null;
                    leaveComPortOpen = false;
                    return mCommunication.ValidateWirelessAdapterFwFile(AbstractCommunication.EArcWiType.ArcWiPivot4BC, path);
                };

                rc = ArcComLibCall(ArcComLibCallConfig.NoConnection(originalScanMode, (int)EArcComLibReturnCode.ArcComLibRetCommFail), func, out _, null);
            }

            return rc;
        }

        /// <summary>
        /// Same scan-mode resolution and sensor check as ValidateWirelessAdapterFwFile, followed by
        /// the update with the caller's progress callback passed through GetInternalCallback.
        /// </summary>
        public int UpdateWirelessAdapterFw(SensorScanMode scanMode, SensorScanData sensor, string path, ProgressCallback progressCallback)
        {
            int rc = 0;
            SensorScanMode originalScanMode;

            if (scanMode.Automatic)
            {
                rc = FindScanModeWithSensors(out originalScanMode);

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk && originalScanMode == null)
                {
                    rc = (int)EArcComLibReturnCode.ArcComLibRetImtpDevicePropertyValueOutOfRange;
                }

                if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
                {
                    rc = VerifySensorExistenceWithScanMode(originalScanMode, sensor);
                }
            }
            else
            {
                originalScanMode = scanMode.Clone();
            }

            if (rc == (int)EArcComLibReturnCode.ArcComLibRetOk)
            {
                ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
                {
                    result = null;
                    leaveComPortOpen = false;
                    return mCommunication.UpdateWirelessAdapter(AbstractCommunication.EArcWiType.ArcWiPivot4BC, path, GetInternalCallback(progressCallback));
                };

                rc = ArcComLibCall(ArcComLibCallConfig.NoConnection(originalScanMode, (int)EArcComLibReturnCode.ArcComLibRetCommFail), func, out _, null);
            }

            return rc;
        }

        /// <summary>
        /// Returns true only if connecting, reading two values from a fixed register and
        /// disconnecting all succeed. The port is asked to stay open after the call.
        /// </summary>
        public bool HasArcWiPivotConnected(SensorScanData sensor)
        {
            ArcComLibCallConfig config = ArcComLibCallConfig.NoConnection(GetScanMode(), (int)EArcComLibReturnCode.ArcComLibRetCommFail, (int)EArcComLibReturnCode.ArcComLibRetImtpPiConnectionFailed);

            SensorProperties sensorProperties = ConvertSensorScanDataToProperties(sensor);

            ArcComLibFunc func = (out bool leaveComPortOpen, out object result) =>
            {
                result = null;
                leaveComPortOpen = true;

                int ret = mCommunication.ConnectToSensor(sensorProperties);

                if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk)
                {
                    ret = mCommunication.ReadFromSensor(sensorProperties, 46522, 2, out byte[] readData);

                    if (ret == (int)EArcComLibReturnCode.ArcComLibRetOk)
                    {
                        ret = mCommunication.DisconnectFromSensor(sensorProperties);
                    }
                    else
                    {
                        // The disconnect still runs after a failed read, but its code is ignored
                        // so that the read error is the one returned.
                        mCommunication.DisconnectFromSensor(sensorProperties);
                    }
                }

                return ret;
            };

            return ArcComLibCall(config, func, out _, null) == (int)EArcComLibReturnCode.ArcComLibRetOk;
        }
    }
}
