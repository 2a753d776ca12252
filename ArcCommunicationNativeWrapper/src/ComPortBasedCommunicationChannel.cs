using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using ArcComLibDotNet;

using Arc.Common;
using Arc.Common.Interfaces;
using Arc.Common.Licensing;

using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Measurement = Arc.Communication.Common.Data.Measurement;

namespace Arc.Communication.NativeWrapper
{
    public abstract class ComPortBasedCommunicationChannel : IComPortBasedCommunicationChannel, IBlePeripheralModeChannel
    {
        /// <summary>
        /// True while the native port is open. It is read and written under ArcComLibLock, except
        /// in the parameterless IsCommunicationAvailable.
        /// </summary>
        protected bool CommunicationAvailable;
        protected SensorScanData ConnectedSensor;
        protected const int ConnectTimerInterval = 6000;
        private const int ReadWriteTimeOut = 1200;

        private static readonly uint QuasavelSensorsWirelessConverterProductionDataOffset = 0x10040;
        private SensorScanMode _scanMode;
        protected ISchedulerManager SchedulerManager;
        /// <summary>
        /// Serializes every native library call and every access to the port and connection state.
        /// It is not reentrant across threads, so blocking waits must never be made while holding
        /// it.
        /// </summary>
        protected readonly object ArcComLibLock = new object();
        /// <summary>
        /// -1 means no port is chosen. SetComPort changes it only while the port is closed and no
        /// sensor is connected.
        /// </summary>
        protected int ComPort = -1;
        protected ILoggingAdapter Logger;
        protected bool _checkAdvancedDongle, _isAdvancedVersion;

        protected abstract AbstractCommunication GetCommunication();
        public abstract CommunicationType GetCommunicationType();
        public abstract Tuple<int, List<SensorScanData>> ScanSensors();
        protected abstract bool ResetOperatorLevelOnDisconnected();
        protected abstract bool IsStillConnected(SensorScanData sensor);

        protected ComPortBasedCommunicationChannel(ISchedulerManager schedulerManager)
        {
            SetScanMode(SensorScanMode.GetDefaultManualScanMode());
            SchedulerManager = schedulerManager;
            // The handler is attached once for the life of the instance and is never removed here.
            SchedulerManager.GetScheduler(SchedulerType.ConnectSensor).Run += SensorConnectionScheduler_Run;
        }



        #region ICommunicationChannel methods

        /// <summary>
        /// Get all available COM ports and return the result.
        /// </summary>
        /// <returns></returns>
        public IList<ComPortProperties> GetAvailComPorts() => GetComPorts(true);

        /// <summary>
        /// Get all available COM ports and return the result.
        /// </summary>
        /// <returns></returns>
        public IList<ComPortProperties> GetComPorts(bool onlyAvailable)
        {
            var comPropertyList = new List<ComPortProperties>();
            lock(ArcComLibLock)
            {
                var arcComPropertiesList = GetCommunication().GetComPortList(onlyAvailable);

                foreach (var arcComProps in arcComPropertiesList)
                {
                    var comPortProps = new ComPortProperties
                    {
                        FriendlyName = arcComProps.friendlyName,
                        ManufacturerName = arcComProps.manufacturerName,
                        ProductName = arcComProps.productName,
                        ComPortNumber = arcComProps.comPortNumber
                    };
                    comPropertyList.Add(comPortProps);
                }
            }

            return comPropertyList;
        }

        /// <summary>
        /// Get the COM port number that is used by the communication channel.
        /// </summary>
        /// <returns></returns>
        public int GetComPort() => ComPort;

        /// <summary>
        /// Determine if the current (still connected) com port should be changed to another.
        /// </summary>
        /// <returns></returns>
        public bool ShouldChangeComPort()
        {
            // A connected sensor keeps the port, so it is never reported as needing a change.
            if (IsConnected())
                return false;

            lock (ArcComLibLock)
            {
                return !CommunicationAvailable;
            }
        }

        /// <summary>
        /// Set the COM port number that is used to configure and communicate with the sensors.
        /// If communication is already active there nothing will change the given coom port will be ignored,
        /// but the communication will stay active and can be further used.
        /// </summary>
        /// <param name="newComPort">new used COM port</param>
        public void SetComPort(int newComPort)
        {
            // Do nothing if nothing changes
            if (ComPort == newComPort)
                return;

            lock (ArcComLibLock)
            {
                // Do nothing during communication
                if (CommunicationAvailable || IsConnected())
                    return;

                ComPort = newComPort;
            }
        }

        public SensorScanMode GetScanMode() => _scanMode.Clone();
        protected virtual SensorScanMode FilterScanMode(SensorScanMode scanMode)
        {
            return scanMode;
        }

        // Attention scanMode can be changed to differ from the provided parameter by FilterScanMode() !
        public int SetScanMode(SensorScanMode scanMode)
        {
            // The filtered mode is what gets validated and stored, so GetScanMode may return
            // values that differ from the argument.
            scanMode = FilterScanMode(scanMode);
            if(!scanMode.IsValid())
            {
                return (int)ReturnValues.ErrBadScanMode;
            }

            // Do nothing if nothing changes
            if (_scanMode is not null && _scanMode.Equals(scanMode))
                return 0;

            lock (ArcComLibLock)
            {
                // Do nothing during communication
                if (CommunicationAvailable || IsConnected())
                    return (int)ReturnValues.ErrBadState;

                // A clone is stored, so later changes to the caller's object do not reach
                // _scanMode. GetScanMode also hands out clones.
                _scanMode = scanMode.Clone();
            }

            return 0;
        }

        /// <summary>
        /// Open the communication and use the current settings.
        /// Not Locking! Should be used from locking context
        /// </summary>
        /// <param name="communication">The communication to be opened</param>
        /// <returns></returns>
        protected bool OpenCommunication(AbstractCommunication communication) => OpenCommunication(communication, _scanMode);

        /// <summary>
        /// Open the communication and use the given settings.
        /// Not Locking! Should be used from locking context
        /// </summary>
        /// <param name="communication">To be used communication interface</param>
        /// <param name="scanMode">To be used com port settings</param>
        /// <returns></returns>
        protected bool OpenCommunication(AbstractCommunication communication, SensorScanMode scanMode)
        {
            var comPortSettings = new ComPortSettings();
            comPortSettings.baudRate = scanMode.BaudRate;
            comPortSettings.parity = scanMode.Parity;
            comPortSettings.stopBits = scanMode.StopBits;

            // No port has been chosen yet (-1), so opening is not attempted.
            if (this.ComPort < 0)
                return false;

            // The port is opened with ReadWriteTimeOut for reads and writes. Any nonzero return
            // counts as failure.
            if (communication.OpenComPort(this.ComPort, ReadWriteTimeOut, ReadWriteTimeOut, comPortSettings) != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Close the communication.
        /// </summary>
        public void CloseCommunication()
        {
            lock (ArcComLibLock)
            {
                // Don't close if it's already closed
                if (!CommunicationAvailable)
                    return;

                GetCommunication().CloseComPort();
                CommunicationAvailable = false;
            }
        }

        /// <summary>
        /// Scan sensors by using the desired scan mode.
        /// This scan mode will be ignored after successfully performed scan, if there are any modifications.
        /// </summary>
        /// <param name="scanMode">The desired scanning mode</param>
        /// <returns>scanned sensors</returns>
        public Tuple<int, List<SensorScanData>> FullScanSensors(SensorScanMode scanMode) => FullScanSensors(scanMode, false);

        /// <summary>
        /// Scan sensors by using the desired scan mode.
        /// </summary>
        /// <param name="leaveComPortOpen">Indicates if the com port should be kept open after the scan procedure</param>
        /// <returns>scanned sensors</returns>
        protected virtual Tuple<int, List<SensorScanData>> FullScanSensors(SensorScanMode scanMode,
            bool leaveComPortOpen,
            CommunicationBecameAvailable communicationBecameAvailableCallback = null)
        {
            var sensorList = new List<SensorScanData>();

            int ArcComLibFunc(out bool requestToLeaveComPortOpen, out object result)
            {
                result = null;
                var broadcastData = GetSensorBroadcastData(GetCommunication(), GetCommunicationType());
                int ret = broadcastData.Item1;
                if (ret == 0)
                {
                    sensorList.AddRange(broadcastData.Item2);
                }

                // An illegal-function or unknown-sensor reply counts as a successful scan, so the
                // scan returns Ok with whatever sensors the list holds, possibly none.
                if (ret == (int)ReturnValues.ErrIllegalFunction || ret == (int)ReturnValues.ErrUnknownSensor)
                {
                    ret = (int)ReturnValues.Ok;
                }

                // The port is kept open only after a successful scan, and the rest of
                // ArcComLibCall keeps it open only if the scan mode equals the stored one.
                requestToLeaveComPortOpen = ret == 0 && leaveComPortOpen;

                return ret;
            };

            // SensorScanConfig refuses to scan while a sensor is connected, but returns Ok (its
            // errConnected) with an empty list.
            var config = ArcComLibCallConfig.SensorScanConfig(scanMode);
            var ret = ArcComLibCall(config, ArcComLibFunc, out object _, communicationBecameAvailableCallback);

            return new Tuple<int, List<SensorScanData>>(ret, sensorList);
        }

        /// <summary>
        /// Util method to create return values by using the created communication depend on the previous communication type
        /// </summary>
        /// <param name="communication">To be used communication</param>
        /// <param name="commType">To be used communication type</param>
        /// <returns>A list of sensors that have sent data</returns>
        protected Tuple<int, List<SensorScanData>> GetSensorBroadcastData(AbstractCommunication communication, CommunicationType commType)
        {
            var sensorList = new List<SensorScanData>();
            var sensorBroadcastList = new List<SensorProperties>();
            var errorCode = communication.GetSensorList(sensorBroadcastList);
            if (errorCode == (int)ReturnValues.Ok)
            {
                foreach (var sensorBroadcastProperties in sensorBroadcastList)
                {
                    var sensorBroadcastData = ConvertSensorPropertiesToScanData(commType, sensorBroadcastProperties);
                    sensorList.Add(sensorBroadcastData);
                }
            }
            return new Tuple<int, List<SensorScanData>>(errorCode, sensorList);
        }

        protected SensorScanData ConvertSensorPropertiesToScanData(CommunicationType commType, SensorProperties sensorProperties)
        {
            var sensorBroadcastData = new SensorScanData
            {
                CommunicationType = commType,
                RfAddress = sensorProperties.rfAddress,
                ModbusAddress = sensorProperties.modbusAddress,
                RawReferenceNumber = sensorProperties.rawReferenceNumber,
                RawSerialNumber = sensorProperties.rawSerialNumber,
                MeasuringPoint = sensorProperties.measuringPoint,
                PmcStatus = sensorProperties.pmcStatus,
                SensorType = sensorProperties.sensorType,
            };

            sensorProperties.measurements.ForEach(m => sensorBroadcastData.Measurements.Add(new Measurement(m.channel, m.value, m.unit, m.min, m.max)));
            sensorProperties.warningAct.ForEach(w => { sensorBroadcastData.WarningAct.Add(w); });
            sensorProperties.errorAct.ForEach(e => { sensorBroadcastData.ErrorAct.Add(e); });

            return sensorBroadcastData;
        }

        protected ArcComLibDotNet.SensorProperties ConvertSensorScanDataToProperties(SensorScanData sensorBroadcastData)
        {
            var measurementList = sensorBroadcastData.Measurements.Select(m => new ArcComLibDotNet.Measurement
            {
                channel = m.Channel,
                value = m.Value,
                unit = m.Unit,
                min = m.Min,
                max = m.Max
            }).ToList();

            return new ArcComLibDotNet.SensorProperties
            {
                measuringPoint = sensorBroadcastData.MeasuringPoint,
                modbusAddress = sensorBroadcastData.ModbusAddress,
                sensorType = sensorBroadcastData.SensorType,
                pmcStatus = sensorBroadcastData.PmcStatus,
                rfAddress = sensorBroadcastData.RfAddress,
                rawReferenceNumber = !string.IsNullOrEmpty(sensorBroadcastData.RawReferenceNumber) ? sensorBroadcastData.RawReferenceNumber : "",
                rawSerialNumber = !string.IsNullOrEmpty(sensorBroadcastData.RawSerialNumber) ? sensorBroadcastData.RawSerialNumber : "",
                measurements = measurementList,
                warningAct = sensorBroadcastData.WarningAct.ToList(),
                errorAct = sensorBroadcastData.ErrorAct.ToList()
            };
        }

        /// <summary>
        /// Open a connection to the given sensor, mark sensor as connected
        /// </summary>
        /// <param name="sensor">The sensor to connect</param>
        /// <returns>Success of this task</returns>
        public async Task<int> ConnectToSensor(SensorScanData sensor)
        {
            // Returns Ok, ErrConnected when any sensor is already connected (not only this one),
            // ErrComChannelNotAvailable when the port cannot be opened, or the native error code.
            return await Task.Run(() =>
            {
                var arcComLibSensorProperties = ConvertSensorScanDataToProperties(sensor);

                ConnectionState state;
                int ret;
                lock (ArcComLibLock)
                {
                    // If there is already a sensor connected
                    if (ConnectedSensor is not null)
                    {
                        Logger?.Warning("Error {ErrorCode}: The system is already connected to that sensor", (int)ReturnValues.ErrConnected);
                        return (int)ReturnValues.ErrConnected;
                    }

                    // The port may still be open from a scan that asked to keep it, so it is
                    // reopened only when closed.
                    if (!CommunicationAvailable)
                    {
                        CommunicationAvailable = OpenCommunication(GetCommunication());
                    }

                    // If no communication channel is available give up
                    if (!CommunicationAvailable)
                    {
                        return (int)ReturnValues.ErrComChannelNotAvailable;
                    }

                    ret = GetCommunication().ConnectToSensor(arcComLibSensorProperties);

                    // On success the port stays open for the whole connection; ArcComLibCall never
                    // closes it while IsConnected() is true.
                    if (ret == (int)ReturnValues.Ok)
                    {
                        // in this case do not CloseComPort()
                        ConnectedSensor = sensor;
                    }
                }

                // The scheduler start and the notification run outside the lock so that event
                // handlers can call back into the channel without deadlock.
                if (ret == (int)ReturnValues.Ok)
                {
                    state = ConnectionState.ConnectedSuccessfully;
                    SchedulerManager.Start(SchedulerType.ConnectSensor, ConnectTimerInterval);
                }
                else
                {
                    state = ConnectionState.ConnectFailed;
                    Logger?.Warning($"Error {ret} while connecting to sensor", ret);
                }

                NotifySensorConnectionStateChanged(sensor, state);

                return ret;
            });
        }

        /// <summary>
        /// Close the connection to the given sensor, mark the sensor as not connected.
        /// </summary>
        /// <param name="sensor">the sensor to disconnect</param>
        /// <returns></returns>
        public async Task<int> DisconnectFromSensor(SensorScanData sensor)
        {
            return await Task.Run(() =>
            {
                var arcComLibSensorProperties = ConvertSensorScanDataToProperties(sensor);

                var ret = 0;
                lock (ArcComLibLock)
                {
                    // If there is no sensor connected or the wrong sensor is connected
                    if (ConnectedSensor == null || !ConnectedSensor.Equals(sensor))
                    {
                        return (int)ReturnValues.ErrNotConnected;
                    }

                    // The sensor is connected on ConnectToSensor state -> just set to disconnected
                    if (!CommunicationAvailable)
                    {
                        ConnectedSensor = null;
                        UpdateConnectionState(sensor);
                        return (int)ReturnValues.ErrComChannelNotAvailable;
                    }

                    // Set operator level to U (min), if it was set to C (max) by connect to SHS400 or GMS sensor
                    if (ResetOperatorLevelOnDisconnected())
                    {
                        ret = SetOperatorLevelU(arcComLibSensorProperties);
                        if (ret != (int)ReturnValues.Ok)
                        {
                            Logger.Warning($"Error {ret} while setting operator level to U on senor ${sensor.MeasuringPoint}", ret);
                        }
                    }

                    ret = GetCommunication().DisconnectFromSensor(arcComLibSensorProperties);
                    if (ret != (int)ReturnValues.Ok)
                    {
                        Logger.Warning($"Error {ret} while disconnect on senor ${sensor.MeasuringPoint}", ret);
                    }
                    // ConnectedSensor is cleared even when the native disconnect fails, so the
                    // channel can accept a new ConnectToSensor afterwards.
                    ConnectedSensor = null;
                }

                UpdateConnectionState(sensor);

                return ret;
            });
        }

        private void UpdateConnectionState(SensorScanData sensor)
        {
            SchedulerManager.Stop(SchedulerType.ConnectSensor);
            NotifySensorConnectionStateChanged(sensor, ConnectionState.DisconnectedSuccessfully);
        }

        /// <summary>
        /// Close the connection to all connected sensors, mark the sensor as not connected.
        /// </summary>
        /// <returns></returns>
        public async Task<int> DisconnectAllSensors()
        {
            // The sensor is read without the lock. If it is disconnected before
            // DisconnectFromSensor runs, that call returns ErrNotConnected.
            var sensor = ConnectedSensor;

            // Every sensor already disconnected
            if (sensor == null)
                return (int)ReturnValues.Ok;

            return await DisconnectFromSensor(sensor);
        }

        /// <summary>
        /// Set operator level to U (min), if it was set to C (max) after connection
        /// </summary>
        /// <param name="sensorProperties">connected sensor</param>
        /// <returns></returns>
        private int SetOperatorLevelU(SensorProperties sensorProperties)
        {
            // The register write has no Ok check here; the caller only logs a failure.
            uint regAddr = 0x10C0;
            // U (min) operator level
            var regContent = new byte[] { 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            return GetCommunication().WriteToSensor(sensorProperties, regAddr, regContent);
        }

        protected virtual void ResponseReceivedFromSensor(SensorScanData sensor)
        {
        }

        /// <summary>
        /// Watchdog tick, every ConnectTimerInterval (6000 ms). A lost sensor is disconnected
        /// synchronously, and the tick is rescheduled in either case. Once ConnectedSensor is null
        /// the tick returns without rescheduling, which ends the cycle.
        /// </summary>
        private void SensorConnectionScheduler_Run(object sender, EventArgs e)
        {
            var sensor = ConnectedSensor;

            if (sensor is null)
                return;

            // It's connected and receiving
            if (IsStillConnected(sensor))
            {
                RefreshConnectionIndication();
            }
            else
            {
                // try to disconnect
                DisconnectFromSensor(sensor).Wait();
            }

            SchedulerManager.GetScheduler(SchedulerType.ConnectSensor).Reschedule(ConnectTimerInterval);
        }

        protected virtual void RefreshConnectionIndication()
        {
        }

        /// <summary>
        /// Maps an even address above the offset to a field number from 1 to 22, and returns 0 when
        /// there is no such field. Example: 0x10040 + 2*5 = 0x1004A gives field 5; 0x10040 itself
        /// gives 0, and odd addresses give 0.
        /// </summary>
        private static uint GetWirelessConverterProductionDataFieldNumber(uint regAddr)
        {
            if (regAddr < QuasavelSensorsWirelessConverterProductionDataOffset || regAddr % 2 != 0)
            {
                return 0;
            }
            uint wcProdDataFieldNumber = (regAddr - QuasavelSensorsWirelessConverterProductionDataOffset) / 2;
            if (wcProdDataFieldNumber < 1 || wcProdDataFieldNumber > 22)
            {
                return 0;
            }
            return wcProdDataFieldNumber;
        }

        private static bool IsWirelessConverterProductionDataRegister(uint regAddr) => GetWirelessConverterProductionDataFieldNumber(regAddr) != 0;

        /// <summary>
        /// Read channel register max 26byte with uint regAddr
        /// </summary>
        /// <param name="sensor">the sensor where the channel with the register is located</param>
        /// <param name="regAddr">the register address of the channel what need to be read</param>
        /// <param name="length">how many registers shall be read</param>
        /// <returns></returns>
        public async Task<Tuple<int, byte[]>> ReadRegister(SensorScanData sensor, uint regAddr, uint length)
        {
            return await Task.Run(() =>
            {
                byte[] regContent = null;
                var arcComLibSensorProperties = ConvertSensorScanDataToProperties(sensor);

                int ArcComLibFunc(out bool leaveComPortOpen, out object result)
                {
                    leaveComPortOpen = true;
                    result = null;
                    int ret;
                    if (ArcWiAdapterUtils.IsArcWiProductionDataRegister(regAddr))
                    {
                        uint arcWiProdDataFieldNumber = ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(regAddr, false);
                        ret = ReadArcWiProductionData(arcComLibSensorProperties, arcWiProdDataFieldNumber, out regContent);
                    }
                    else if (IsWirelessConverterProductionDataRegister(regAddr))
                    {
                        uint wcProdDataFieldNumber = GetWirelessConverterProductionDataFieldNumber(regAddr);
                        ret = ReadWirelessConverterProductionData(wcProdDataFieldNumber, out regContent);
                    }
                    else
                    {
                        // The native read takes only 16-bit addresses. Higher addresses that are
                        // not production-data registers fail here without any I/O.
                        if (regAddr <= ushort.MaxValue)
                        {
                            ret = GetCommunication().ReadFromSensor(arcComLibSensorProperties, regAddr, length, out regContent);
                        }
                        else
                        {
                            ret = (int)ReturnValues.ErrReadFailed;
                        }
                    }

                    // The disconnect is started without waiting because it takes ArcComLibLock,
                    // which this call already holds.
                    if (ret == (int)ReturnValues.ErrOutdatedFirmware)
                    {
                        // ReadFromSensor might fail here because after being updated the Sensor must be restarted
                        _ = Task.Run(async () =>
                        {
                            return await DisconnectFromSensor(sensor);
                        });
                    }

                    return ret;
                };

                // ConnectionRequired returns ErrSensorBusy unless this exact sensor is the
                // connected one.
                var config = ArcComLibCallConfig.ConnectionRequired(_scanMode, sensor);
                var ret = ArcComLibCall(config, ArcComLibFunc, out object _);

                return new Tuple<int, byte[]>(ret, regContent);
            });
        }

        protected virtual int ReadArcWiProductionData(SensorProperties sensorProperties, uint dataFieldNr, out byte[] pBuffer)
        {
            pBuffer = null;
            return (int)ReturnValues.ErrNoArcWiSensor;
        }

        protected virtual int ReadWirelessConverterProductionData( uint dataFieldNr, out byte[] pBuffer)
        {
            pBuffer = null;
            return (int)ReturnValues.ErrNoWirelessConverter;
        }

        /// <summary>
        /// Some background reads and writes are failing after a certain waiting time, connection is open
        /// window in a wired connection for about 1 minute. Then we need to wake up the sensor, reading from
        /// dummy register 2048 (0x800) seems to suitable. We want to repeat 3 times if sensor does not react.
        /// Repetitions were defined by manufacture.
        /// </summary>
        /// <param name="sensor">sensor</param>
        /// <returns></returns>
        protected int ReadDummyRegister(SensorScanData sensor)
        {
            // Up to 3 reads are made, and the loop stops at the first Ok. The last error code is
            // returned if all attempts fail.
            uint repeat = 3;
            int ret;
            do
            {
                repeat--;
                // .Result blocks the caller, so this must not be called while holding
                // ArcComLibLock; ReadRegister would wait for that lock on another thread.
                ret = ReadRegister(sensor, 0x800, 0x02).Result.Item1;
            }
            while (repeat > 0 && ret != (int)ReturnValues.Ok);

            return ret;
        }

        /// <summary>
        /// Write channel register max 26byte with uint regAddr and data byte[] regContent
        /// </summary>
        /// <param name="sensor">the sensor where the channel with the register is located</param>
        /// <param name="regAddr">the register address of the channel what need to be write</param>
        /// <param name="regContent"></param>
        /// <returns></returns>
        public async Task<int> WriteRegister(SensorScanData sensor, uint regAddr, byte[] regContent)
        {
            var sensorProperties = ConvertSensorScanDataToProperties(sensor);

            int ArcComLibFunc(out bool leaveComPortOpen, out object result)
            {
                leaveComPortOpen = true;
                result = null;
                int ret;
                if (regAddr <= ushort.MaxValue)
                {
                    ret = GetCommunication().WriteToSensor(sensorProperties, regAddr, regContent);
                }
                else
                {
                    ret =
                        (int)ReturnValues.ErrWriteFailed;
                }

                return ret;
            };

            var config = ArcComLibCallConfig.ConnectionRequired(_scanMode, sensor);

            int ret = await Task.Run(() => ArcComLibCall(config, ArcComLibFunc, out object _));

            // now we need to update the Sensor measuring point
            var connectedSensor = ConnectedSensor;
            if (regAddr == 0x640 && ret == (int)ReturnValues.Ok && connectedSensor is not null)
            {
                var array = Helper.ExchangeByteArrayOneByOne(regContent, 0, regContent.Length);
                var name = Encoding.Default.GetString(array).Trim();
                connectedSensor.MeasuringPoint = name;
            }

            return ret;
        }

        public virtual async Task<Tuple<int, byte[]>> ReadRecordData(SensorScanData sensor)
        {
            byte[] recordData = null;
            return await Task.Run(() =>
            {
                return new Tuple<int, byte[]>((int)ReturnValues.ErrUnknownSensorType, recordData);
            });
        }

        /// <summary>
        /// Intern helper method
        /// </summary>
        /// <returns>True if there is currently any sensor connected, else false</returns>
        public bool IsConnected()
        {
            lock (ArcComLibLock)
            {
                return ConnectedSensor is not null;
            }
        }

        /// <summary>
        /// Check if the given sensor is the currently connected one.
        /// The compare will be done with the sensor's data type, first it will try to compare the reference and serial number
        /// (whether both are available) and then the measuring point and the sensor type.
        /// </summary>
        /// <param name="sensor">the sensor to check</param>
        /// <returns>True if the given sensor is the currently connected one</returns>
        public bool IsConnected(SensorScanData sensor)
        {
            lock (ArcComLibLock)
            {
                if (ConnectedSensor is null)
                    return false;

                // compare reference and serial number if possible
                if (!string.IsNullOrEmpty(sensor.RawReferenceNumber) && !string.IsNullOrEmpty(ConnectedSensor.RawReferenceNumber) &&
                    !string.IsNullOrEmpty(sensor.RawSerialNumber) && !string.IsNullOrEmpty(ConnectedSensor.RawSerialNumber))
                {
                    return string.Equals(ConnectedSensor.RawReferenceNumber, sensor.RawReferenceNumber) && string.Equals(ConnectedSensor.RawSerialNumber, sensor.RawSerialNumber);
                }

                // otherwise compare measuring point and sensor type
                return string.Equals(ConnectedSensor.MeasuringPoint, sensor.MeasuringPoint) && string.Equals(ConnectedSensor.SensorType, sensor.SensorType);
            }
        }

        /// <summary>
        /// Receive mobile packet, only TcGateway5
        /// </summary>
        public virtual int StartMobileScan(string deviceName) => (int)ReturnValues.ErrMobileNotSupported;

        public virtual async Task<Tuple<int, byte[]>> ReadFromMobileAsync()
        {
            return await Task.FromResult(new Tuple<int, byte[]>((int)ReturnValues.ErrReadFailed, null));
        }

        public virtual async Task<int> WriteToMobileAsync(byte[] data, bool expectedCallback)
        {
            return await Task.FromResult((int)ReturnValues.ErrWriteFailed);
        }

        public virtual int StopMobileScan() => (int)ReturnValues.ErrMobileNotSupported;
        #endregion ICommunicationChannel methods

        protected void NotifyNewAdvancedDongle()
            => Notify?.Invoke(this, new NotificationEventArgs { NotificationType = NotificationType.AdvancedDongleAvailable });

        protected void NotifySensorConnectionStateChanged(SensorScanData sensor, ConnectionState state)
        {
            ConnectionStateChangedEventArgs eventArgs = new(sensor, state);
            Notify?.Invoke(this, eventArgs);
        }


        protected void NotifyMobileConnectionStateChanged(ConnectionState state)
        {
            var args = new MobileConnectionStateChangedEventArgs(state);
            Notify?.Invoke(this, args);
        }

        protected AbstractCommunication.ProgressCallback GetInternalCallback(Arc.Communication.Common.ProgressCallback progressCallback)
        {
            return new AbstractCommunication.ProgressCallback(progress =>
            {
                progressCallback?.Invoke(progress);
            });
        }

        #region Communication and licensing routines
        /// <summary>
        /// Start the communication and call an external method after, then make some housekeeping.
        /// </summary>
        /// <param name="config">Determines the scaffolding that will be used on the external arcComLibFunc call</param>
        /// <param name="arcComLibFunc">The external method</param>
        /// <param name="result">result of the external method</param>
        /// <returns></returns>
        protected int ArcComLibCall(ArcComLibCallConfig config, ArcComLibFunc arcComLibFunc, out object result, CommunicationBecameAvailable communicationBecameAvailable = null)
        {
            int ret = (int)ReturnValues.Ok;
            result = null;

            // work always with a copy if it should be modified in FilterScanMode
            var scanMode = FilterScanMode(config.ScanMode).Clone();

            lock (ArcComLibLock)
            {
                // do not allow if connectivity is needed
                if (config.NoSensorConnected && IsConnected())
                    return config.ErrConnected;

                if (config.SensorConnectionRequired)
                {
                    if (ConnectedSensor is null || !ConnectedSensor.Equals(config.Sensor))
                    {
                        Logger?.Warning("Error {Errorcode}: Read / write operation can't be executed, because the sensor is currently performing another operation or is not connected", (int)ReturnValues.ErrSensorBusy);
                        if (ConnectedSensor is null) {
                            Logger?.Information("Additional Info: ConnectedSensor is NULL. config.Sensor is {configSensorMP}.", config.Sensor?.MeasuringPoint);
                        }
                        else {
                            Logger?.Information("Additional Info: ConnectedSensor is {ConnectedSensor}. config.Sensor is {configSensorMP}.", ConnectedSensor.MeasuringPoint, config.Sensor?.MeasuringPoint);
                        }
                        return (int)ReturnValues.ErrSensorBusy;
                    }
                }

                // If the communication is available but with different settings close before cont.
                bool forceCloseBefore = false;
                bool prevCommunicationAvailable = CommunicationAvailable;
                if (ret == 0)
                {
                    // ret is always 0 at this point because every earlier failure returns
                    // directly. The check only keeps later steps from running after a failure.
                    forceCloseBefore = !_scanMode.Equals(scanMode);
                }
                if (forceCloseBefore && CommunicationAvailable)
                {
                    GetCommunication().CloseComPort();
                    CommunicationAvailable = false;
                }

                // Open communication
                if (ret == 0 && !CommunicationAvailable)
                {
                    CommunicationAvailable = OpenCommunication(GetCommunication(), scanMode);
                }

                // If no communication channel is available give up
                if (ret == 0 && !CommunicationAvailable)
                {
                    ret = config.ErrCommChannelNotAvailable;
                }

                bool leaveComPortOpen = false;
                if (ret == 0)
                {
                    // The callback runs only when this call opened a port that was closed before,
                    // and always before arcComLibFunc uses it.
                    if (!prevCommunicationAvailable && communicationBecameAvailable is not null)
                    { 
                        communicationBecameAvailable();                    
                    }
                    ret = arcComLibFunc(out leaveComPortOpen, out result);
                }

                // Close communication if it was opened during this call
                if (!(!CommunicationAvailable                                                                // try to close already closed com port
                        || (!forceCloseBefore && prevCommunicationAvailable && !config.IgnorePreviousComAvailability)   // Initially it wasn't CommunicationAvailable or if the config states to not ignore it
                        || (leaveComPortOpen && _scanMode.Equals(scanMode)) // Request to leave it open by the external method
                        || IsConnected()                                    // if connected
                    ))
                {
                    GetCommunication().CloseComPort();
                    CommunicationAvailable = false;
                }

                // reopen if it was closed during this call
                if (prevCommunicationAvailable &&
                    !config.IgnorePreviousComAvailability &&
                    !CommunicationAvailable)
                {
                    CommunicationAvailable = OpenCommunication(GetCommunication());
                }
            }

            // Update sensor for connections
            if (ret == (int)ReturnValues.Ok &&
                config.SensorConnectionRequired)
            {
                ResponseReceivedFromSensor(config.Sensor);
            }

            // An unknown-function code from the native library is reported to callers as not
            // supported.
            if (ret == (int)ReturnValues.ErrUnknownfunction)
            {
                ret = (int)ReturnValues.ErrNotSupported;
            }

            return ret;
        }

        /// <summary>
        /// Helper method to query of communication availability
        /// </summary>
        /// <param name="available">out parameter if it is available</param>
        /// <returns></returns>
        public int IsCommunicationAvailable(out bool available)
        {
            available = false;
            bool localAvailable = false;
            int ArcComLibFunc(out bool leaveComPortOpen, out object result)
            {
                leaveComPortOpen = true;
                result = null;
                // IgnoreConnection opens the port if needed before this runs, so this captures
                // whether opening succeeded. Reaching this point means it is true.
                localAvailable = CommunicationAvailable;
                // CommunicationAvailable is already set with ArcComLibCallConfig.IgnoreConnection
                return (int)ReturnValues.Ok;
            };

            var config = ArcComLibCallConfig.IgnoreConnection(_scanMode);

            var ret = ArcComLibCall(config, ArcComLibFunc, out object _);

            if (ret == (int)ReturnValues.Ok)
            {
                available = localAvailable;
            }
            else if (ret == (int)ReturnValues.ErrComChannelNotAvailable)
            {
                ret = (int)ReturnValues.Ok;
            }

            return ret;
        }

        /// <summary>
        /// Helper method to query of communication availability
        /// </summary>
        /// <returns>true if communication available</returns>
        public bool IsCommunicationAvailable()
        {
            return CommunicationAvailable;
        }

        /// <summary>
        /// CheckAdvancedVersion
        /// </summary>
        protected void CheckAdvancedVersion()
        {
            // The license is queried only until an advanced version is seen once, so the
            // LicenseChanged notification fires at most once per instance.
            if (_checkAdvancedDongle && !_isAdvancedVersion)
            {
                _isAdvancedVersion = LicensingManager.IsAdvancedVersion();
                if (_isAdvancedVersion)
                    NotifyNewAdvancedDongle();
            }
        }
        #endregion

        public event EventHandler<NotificationEventArgs> Notify;


        protected delegate int ArcComLibFunc(out bool leaveComPortOpen, out object result);

        protected delegate void CommunicationBecameAvailable();

        /// <summary>
        /// Sets the rules ArcComLibCall applies: whether a connected sensor blocks or is required,
        /// which error codes to return, and whether the port state from before the call must be
        /// restored.
        /// </summary>
        protected struct ArcComLibCallConfig
        {
            public readonly SensorScanMode ScanMode;
            public readonly bool NoSensorConnected;
            public readonly int ErrConnected;
            public readonly bool SensorConnectionRequired;
            public readonly SensorScanData Sensor;

            // Can be set none standard for some arcComLibFuncs
            public readonly int ErrCommChannelNotAvailable;

            // In some function we have to call the function on came com port settings, or only when the communation is not available at all
            public readonly bool IgnorePreviousComAvailability;

            private ArcComLibCallConfig(SensorScanMode scanMode,
                                        bool noSensorConnected, int errConnected,
                                        bool sensorConnectionRequired, SensorScanData sensor,
                                        int errCommChannelNotAvailable, bool ignorePreviousComAvailability)
            {
                ScanMode = scanMode;
                NoSensorConnected = noSensorConnected;
                ErrConnected = errConnected;
                SensorConnectionRequired = sensorConnectionRequired;
                Sensor = sensor;
                ErrCommChannelNotAvailable = errCommChannelNotAvailable;
                IgnorePreviousComAvailability = ignorePreviousComAvailability;
            }

            /// <summary>
            /// Scans refuse while a sensor is connected but report Ok (through ErrConnected), and
            /// skip restoring the previous port state because the port may be reopened with the
            /// scan settings.
            /// </summary>
            public static ArcComLibCallConfig SensorScanConfig(SensorScanMode scanMode) => SensorScanConfig(scanMode, (int)ReturnValues.ErrComChannelNotAvailable);

            private static ArcComLibCallConfig SensorScanConfig(SensorScanMode scanMode, int errCommChannelNotAvailable) =>
                new(scanMode,
                    noSensorConnected: true,
                    errConnected: (int)ReturnValues.Ok,
                    sensorConnectionRequired: false,
                    sensor: null,
                    errCommChannelNotAvailable: errCommChannelNotAvailable,
                    ignorePreviousComAvailability: true);

            private static ArcComLibCallConfig NoConnection(SensorScanMode scanMode) => NoConnection(scanMode, (int)ReturnValues.ErrComChannelNotAvailable);

            /// <summary>
            /// These calls need no sensor connected and return ErrSensorBusy when one is.
            /// </summary>
            public static ArcComLibCallConfig NoConnection(SensorScanMode scanMode, int errCommChannelNotAvailable) =>
                NoConnection(scanMode, errCommChannelNotAvailable, (int)ReturnValues.ErrSensorBusy);

            public static ArcComLibCallConfig NoConnection(SensorScanMode scanMode, int errCommChannelNotAvailable, int errConnected) =>
                new(scanMode,
                    noSensorConnected: true,
                    errConnected: errConnected,
                    sensorConnectionRequired: false,
                    sensor: null,
                    errCommChannelNotAvailable: errCommChannelNotAvailable,
                    ignorePreviousComAvailability: false);

            public static ArcComLibCallConfig ConnectionRequired(SensorScanMode scanMode, SensorScanData sensor) => ConnectionRequired(scanMode, sensor, (int)ReturnValues.ErrComChannelNotAvailable);

            private static ArcComLibCallConfig ConnectionRequired(SensorScanMode scanMode, SensorScanData sensor, int errCommChannelNotAvailable) =>
                new(scanMode,
                    noSensorConnected: false,
                    errConnected: (int)ReturnValues.Ok,
                    sensorConnectionRequired: true,
                    sensor: sensor,
                    errCommChannelNotAvailable: errCommChannelNotAvailable,
                    ignorePreviousComAvailability: false);

            /// <summary>
            /// Neither requires nor forbids a sensor connection; it only opens the port, runs the
            /// function and restores the previous state.
            /// </summary>
            public static ArcComLibCallConfig IgnoreConnection(SensorScanMode scanMode, int errCommChannelNotAvailable = (int)ReturnValues.ErrComChannelNotAvailable) =>
                new(scanMode,
                    noSensorConnected: false,
                    errConnected: (int)ReturnValues.Ok,
                    sensorConnectionRequired: false,
                    sensor: null,
                    errCommChannelNotAvailable: errCommChannelNotAvailable,
                    ignorePreviousComAvailability: false);
        }
    }
}
