using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Arc.Common.Interfaces;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.Common
{
    // ReSharper disable BaseObjectEqualsIsObjectEquals
    // ReSharper disable CommentTypo
    // ReSharper disable StringLiteralTypo
    // ReSharper disable UnusedMember.Global

    /// <summary>
    ///     THis is the core interface for all clients and simplifies the communication channel interface port.js.
    /// </summary>
    /// <remarks>
    ///     The implementation shall know the communication channels used and use them as follows:
    ///     - It has to wrapper the functionality from SensLib.
    ///         - Except: Sensor and PORTlogging functionalities.
    /// </remarks>
    /// <seealso cref="ICommunicationFacade" />
    public class CommunicationFacade : ICommunicationFacade
    {
        #region Fields

        private readonly ILoggingAdapter _logger;

        // this is our only class providing 'external' access for the WPF application
        // let us use one sync object to protect access to this class, as the external consumers are allowed to access our class via multiple threads
        private readonly object _syncObject = new object();

        /// <summary>
        ///     The multiple sensor scanner
        /// </summary>
        protected IDevicesScanner DevicesScanner;

        /// <summary>
        ///     The supported channels provider
        /// </summary>
        protected ISupportedChannelsProvider SupportedChannelsProvider;

        /// <summary>
        ///     Sensor connection state callback instance registered by the client
        /// </summary>
        private ISensorConnectionDelegate _connectDelegate;

        /// <summary>
        ///    The mobile delegate
        /// </summary>
        private IMobileConnectionDelegate _mobileDelegate;


        #endregion Fields

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="CommunicationFacade" /> class.
        /// </summary>
        /// <param name="supportedChannelsProvider">Provides all supported communication channels</param>
        /// <param name="devicesScanner">The devices scanner used to search for all supported devices</param>
        /// <param name="loggingFactory">The factory to get specific logging instances for using the logging component</param>
        /// <exception cref="ArgumentNullException">supportedChannelsProvider</exception>
        public CommunicationFacade(
            ISupportedChannelsProvider supportedChannelsProvider,
            IDevicesScanner devicesScanner,
            ILoggingFactory loggingFactory)
        {
            if (devicesScanner == null)
            {
                throw new ArgumentNullException("devicesScanner");
            }

            if (loggingFactory == null)
            {
                throw new ArgumentNullException("loggingFactory");
            }

            // The logger is created before the channel provider is checked, so a null
            // supportedChannelsProvider still throws only after logging is set up; the three null
            // checks together guarantee every field used later is non-null.
            _logger = loggingFactory.GetLoggingAdapter(GetType());

            SupportedChannelsProvider = supportedChannelsProvider
                                        ?? throw new ArgumentNullException("supportedChannelsProvider");

            // pass the sync object from our class to all member classes which might be used in different threads
            devicesScanner.ExternalsSyncObject = _syncObject;
            devicesScanner.SupportedChannelsProvider = SupportedChannelsProvider;

            DevicesScanner = devicesScanner;

            // Every channel reports sensor and mobile connection changes through this one handler;
            // Exit removes these same subscriptions, so channels added to the provider after
            // construction are never hooked up.
            foreach (var communicationChannel in SupportedChannelsProvider.Channels)
            {
                communicationChannel.Notify += CommunicationHandler_Notify;
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        ///     Updating a ZigBee sensor connection state called within the scanning thread context
        /// </summary>
        /// <param name="sensor">The sensor</param>
        /// <param name="connectionState">The new connection state.</param>
        public void SensorConnectionStateChanged(SensorScanData sensor, ConnectionState connectionState)
        {
            // Callbacks arrive on scanner or channel threads, so the client delegate is read and
            // invoked under the shared lock; a delegate that blocks here also blocks registration,
            // scanning start and mobile scan stop.
            lock (_syncObject)
            {
                _logger.Debug(
                    string.Format(
                        "SensorConnectionStateChanged Sensor = {0}. Connection State = {1}",
                        sensor.MeasuringPoint,
                        connectionState));
                // With no client registered the state change is only logged, never queued, so a
                // client registering later does not see earlier transitions.
                _connectDelegate?.SensorConnectionStateChanged(sensor, connectionState);
                _logger.Debug(
                    string.Format(
                        "SensorConnectionStateChanged. Sensor RfAddress = {0}, ConnectionState = {1}",
                        Convert.ToBase64String(sensor.RfAddress),
                        connectionState));
            }
        }

        /// <summary>
        ///     Updating mobile connection state called within the scanning thread context
        /// </summary>
        /// <param name="newState">The new state.</param>
        public void MobileConnectionStateChanged(ConnectionState newState)
        {
            lock (_syncObject)
            {
                // Same locking rule as the sensor callback: the mobile delegate may be cleared by
                // StopMobileScan at any time, so it is read and invoked only inside the lock.
                _mobileDelegate?.MobileConnectionStateChanged(newState);
                _logger.Debug("MobileConnectionStateChanged. ConnectionState = {newState}", newState);
            }
        }

        /// <summary>
        ///     Tries to start scanning for sensors and finishes either directly if the scanning could be started or if new data is
        ///     available
        /// </summary>
        /// <param name="scanMode">
        ///     Defines all relevant sensor scan settings
        /// </param>
        /// <param name="sensorScanDelegate">The client instance to be informed about new sensors (obsolet)</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_OK">
        ///                     The scan mode was set to the sapi. Scanning is started in internal
        ///                     thread.
        ///                 </see>
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_SENSORSCANNING">System is already scanning</see>
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int StartAdvertiserScan(
            SensorScanMode scanMode,
            ISensorScanDelegate sensorScanDelegate)
        {
            _logger.Debug("StartAdvertiserScan enter");

            // Advertiser scanning and mobile scanning are mutually exclusive: the mobile scan is
            // stopped first, and StartMobileScan in turn stops this scan.
            StopMobileScan();

            lock (_syncObject)
            {
                // The running check and the registration happen under one lock so two callers
                // cannot both pass it, but Start itself runs outside the lock, so a second caller
                // arriving before Start sets IsStarted can still pass the check.
                if (DevicesScanner.IsStarted)
                {
                    _logger.Warning("Error {ErrorCode}: System is already scanning", ErrorCodes.C_ERRC_SENSORSCANNING);
                    return ErrorCodes.C_ERRC_SENSORSCANNING;
                }

                if (scanMode == null)
                {
                    return ErrorCodes.C_ERRC_INVALIDPARA;
                }

                // Channels are configured in provider order and the loop stops at the first
                // failure, so channels before the failing one keep the new scan mode while later
                // ones keep the old one, and no delegate is registered.
                foreach (var commChannel in SupportedChannelsProvider.Channels)
                {
                    var result = commChannel.SetScanMode(scanMode);

                    if (result != ErrorCodes.C_ERRC_OK)
                    {
                        return result;
                    }
                }

                // The delegate may be null here; it is handed to the scanner as given.
                DevicesScanner.RegisterDelegate(sensorScanDelegate);
            }

            // Start is called outside the lock, presumably so the scanning thread can take the
            // shared sync object without waiting on this call.
            DevicesScanner.Start();

            _logger.Debug("StartAdvertiserScan exit");

            return ErrorCodes.C_ERRC_OK;
        }

        /// <summary>
        ///     Tries to stop scanning for sensors
        /// </summary>
        public void StopAdvertiserScan()
        {
            // Stop reports whether the scanning thread actually stopped; channels are closed only
            // then, so a scan that was not running, or failed to stop, leaves every channel open.
            var stoppedScanningThread = DevicesScanner.Stop();

            if (stoppedScanningThread)
            {
                // was the scanning thread stopped i.e. memory cleaned up, then try to close all communications we dont need anymore
                TryToCloseAllCommunications();
            }
        }

        /// <summary>
        ///     Should be called on application closure or disabling all communication channels eg if an update for an A-Pult
        ///     sensor has to be done.
        /// </summary>
        /// <remarks>
        ///     Under remaining conditions the application needs to create a new instance of SensorLogic as the sapi has to be
        ///     deinitialized!
        /// </remarks>
        public async Task Exit()
        {
            _logger.Debug("SensorLogic Exit method  enter");

            foreach (var communicationChannel in SupportedChannelsProvider.Channels)
            {
                communicationChannel.Notify -= CommunicationHandler_Notify;
            }

            // The BLE peripheral channel may be outside Channels and subscribed only by
            // StartMobileScan; removing a handler that was never added is a no-op, so this
            // unsubscribe is safe to repeat.
            var commChannel = SupportedChannelsProvider.GetBlePeripheralModeChannel();

            if (commChannel != null)
            {
                commChannel.Notify -= CommunicationHandler_Notify;
            }

            // Sensors are disconnected before scanning stops and before channels close, because
            // TryToCloseCommunication skips channels that still report a connection.
            var result = await DisconnectAllSensors();

            // DisconnectAllSensors ORs the result codes, so a failure here can be a combination of
            // several channel codes rather than one named code.
            if (result != ErrorCodes.C_OK)
            {
                _logger.Warning("Disconnecting all connected sensor was not successful", result);
            }

            StopAdvertiserScan();
            StopMobileScan();

            TryToCloseAllCommunications();

            _logger.Debug("SensorLogic Exit method  exit", result);
        }

        /// <summary>
        ///     Get all (unused) available COM-ports in descending order.
        /// </summary>
        /// <returns>
        ///     -An integer which contains an error code, list of comports or an empty list.
        /// </returns>
        public int GetAvailComPorts(out List<AvailComPort> comPorts)
        {
            return GetComPorts(out comPorts, true);
        }

        /// <summary>
        ///     Get even used COM ports
        /// </summary>
        /// <param name="comPorts"></param>
        /// <returns></returns>
        public int GetComPorts(out List<AvailComPort> comPorts, bool onlyAvailable)
        {
            // COM ports are listed only through the Wired1 channel; if it is missing or not
            // COM-port based the out list is null, not empty.
            var commChannel = GetCommChannel(CommunicationType.Wired1) as IComPortBasedCommunicationChannel;

            if (commChannel == null)
            {
                comPorts = null;
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var ports = commChannel.GetComPorts(onlyAvailable);

            comPorts = new List<AvailComPort>();

            foreach (var port in ports)
            {
                var friendlyName = port.FriendlyName;

                // Example: an empty friendly name with product "USB Serial" on port 5 becomes "USB
                // Serial (COM5)".
                if (string.IsNullOrEmpty(friendlyName))
                {
                    friendlyName = port.ProductName + " (COM" + port.ComPortNumber + ")";
                }

                // When two or more ports share both manufacturer and product name, the "(COMn)"
                // suffix is removed from the friendly name, so several entries may share one
                // display name and only Port tells them apart. This is an O(n²) scan over the port
                // list.
                if (ports.Count(x => string.Compare(x.ManufacturerName, port.ManufacturerName, StringComparison.Ordinal) == 0
                                  && string.Compare(x.ProductName, port.ProductName, StringComparison.Ordinal) == 0) > 1)
                {
                    // Only the exact "(COMn)" text is removed, so a provider-supplied friendly
                    // name in another format is left unchanged.
                    friendlyName = friendlyName.Replace($"(COM{port.ComPortNumber})", string.Empty).Trim();
                }

                var availPort = new AvailComPort
                                {
                                    ManufacturerName = port.ManufacturerName,
                                    ProductName = port.ProductName,
                                    FriendlyName = friendlyName,
                                    Port = (int)port.ComPortNumber
                                };

                comPorts.Add(availPort);
            }

            return ErrorCodes.C_ERRC_OK;
        }

        /// <summary>
        ///     Sets the supported com ports.
        /// </summary>
        /// <param name="comPorts">The com ports.</param>
        public int SetSupportedComPorts(List<SupportedComPort> comPorts)
        {
            // The same list instance is assigned to every COM-port scanning handler, so later
            // changes to it by the caller are seen by all of them; null is passed on unchanged and
            // the method always reports OK.
            foreach (var scanningHandler in SupportedChannelsProvider.ScanningHandlers.OfType<IComPortBasedScanningHandler>().ToList())
            {
                scanningHandler.SupportedComPorts = comPorts;
            }

            return ErrorCodes.C_ERRC_OK;
        }

        /// <summary>
        ///     Register a callback instance to be informed about changes to the connection state of ZigBee and BluetoothSmart
        ///     sensor.
        /// </summary>
        /// <param name="clientInstance">Client instance to be informed</param>
        /// <returns>
        ///     <see cref="bool" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description><c>true</c> if registered</description>
        ///         </item>
        ///         <item>
        ///             <description><c>false</c> if not registered to avoid overwriting the instance.</description>
        ///         </item>
        ///     </list>
        /// </returns>
        public bool RegisterForSensorConnectionEvents(ISensorConnectionDelegate clientInstance)
        {
            lock (_syncObject)
            {
                // Registration never overwrites: a second client gets false until the first one
                // unregisters, so only one connection listener exists at a time.
                if (_connectDelegate != null)
                {
                    // Unregistration required bevor set clientInstance
                    return false;
                }

                _connectDelegate = clientInstance;
            }

            return true;
        }

        /// <summary>
        ///     Unregisters callback instance registered by the client that was informed about changes to the connection state of
        ///     ZigBee and BluetoothSmart sensor.
        /// </summary>
        /// <returns>
        ///     <see cref="bool" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description><c>true</c> if unregistered.</description>
        ///         </item>
        ///         <item>
        ///             <description><c>false</c> if not registered.</description>
        ///         </item>
        ///     </list>
        /// </returns>
        public bool UnregisterFromSensorConnectionEvents()
        {
            lock (_syncObject)
            {
                if (_connectDelegate == null)
                {
                    // already unregistered
                    return false;
                }

                _connectDelegate = null;
            }

            return true;
        }

        /// <summary>
        ///     Connected to specified sensor.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public async Task<int> ConnectToSensor(SensorScanData sensor)
        {
            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();
            // GetCommChannel dereferences the sensor, so a null sensor throws
            // NullReferenceException rather than returning an error code.
            var commChannel = GetCommChannel(sensor);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            return await commChannel.ConnectToSensor(sensor);
        }

        /// <summary>
        ///     Disconnect from sensor.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public async Task<int> DisconnectFromSensor(SensorScanData sensor)
        {
            var commChannel = GetCommChannel(sensor);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var result = await commChannel.DisconnectFromSensor(sensor);

            // After a disconnect the channel is closed only if scanning is idle and no other
            // sensor on it is still connected.
            TryToCloseCommunication(commChannel);

            return result;
        }

        /// <summary>
        ///     Disconnect all sensors.
        /// </summary>
        /// <returns>
        ///     <see cref="int" />
        /// </returns>
        public async Task<int> DisconnectAllSensors()
        {
            var result = ErrorCodes.C_OK;

            foreach (var communicationChannel in SupportedChannelsProvider.Channels)
            {
                // Codes are combined with bitwise OR, so the result is C_OK only if every channel
                // returns zero; otherwise it is a merged bit pattern, not one error code. Channels
                // are disconnected one after another, not in parallel.
                result |= await communicationChannel.DisconnectAllSensors();
            }

            return result;
        }

        /// <summary>
        ///     Read a specific register.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <param name="regAddr">The register address.</param>
        /// <returns>
        ///     <see cref="Tuple{Int32, Byte[]}" />
        /// </returns>
        /// <exception cref="Tuple{Int32, Byte[]}">
        ///     The result and data if available to the sensor. If the result was different from
        ///     <see cref="ErrorCodes.C_OK" />, then the data will be null.
        /// </exception>
        public async Task<Tuple<int, byte[]>> ReadRegister(SensorScanData sensor, uint regAddr, uint length)
        {
            Stopwatch executionTimeStopwatch = null;

            // The stopwatch exists only when debug logging was on at the start; if the level
            // changes during the await, the null-conditional calls keep this from throwing.
            if (_logger.IsDebugEnabled())
            {
                // StartNew already starts the watch; the extra Start call has no effect on a
                // running stopwatch.
                executionTimeStopwatch = Stopwatch.StartNew();
                executionTimeStopwatch.Start();
                _logger.Debug("Start read register address: " + regAddr);
            }

            var commChannel = GetCommChannel(sensor);

            if (commChannel == null)
            {
                // Returning early on a missing channel skips the timing log, so only completed
                // reads are timed.
                return new Tuple<int, byte[]>(ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL, null);
            }

            var result = await commChannel.ReadRegister(sensor, regAddr, length);

            if (_logger.IsDebugEnabled())
            {
                executionTimeStopwatch?.Stop();
                _logger.Debug("Execution time (ms) :  " + executionTimeStopwatch?.Elapsed.TotalMilliseconds);
            }

            return result;
        }

        /// <summary>
        ///     Write register.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <param name="regAddress">Address to write to.</param>
        /// <param name="regContent">the data to write to the register</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public async Task<int> WriteRegister(SensorScanData sensor, uint regAddress, byte[] regContent)
        {
            Stopwatch executionTimeStopwatch = null;

            if (_logger.IsDebugEnabled())
            {
                executionTimeStopwatch = Stopwatch.StartNew();
                executionTimeStopwatch.Start();
                _logger.Debug("Start write value to register address:" + regAddress);
            }

            var commChannel = GetCommChannel(sensor);

            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var result = await commChannel.WriteRegister(sensor, regAddress, regContent);

            if (_logger.IsDebugEnabled())
            {
                executionTimeStopwatch?.Stop();
                _logger.Debug("Execution time (ms):  " + executionTimeStopwatch?.Elapsed.TotalMilliseconds);
            }

            return result;
        }

        /// <summary>
        ///     Read the recorded data.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        /// <returns>Tuple with result and data if valid result.</returns>
        /// <exception cref="Tuple{Int32, Byte[]}">
        ///     The result and data if available to the sensor. If the result was different from
        ///     <see cref="ErrorCodes.C_OK" />, then the data will be null.
        /// </exception>
        public async Task<Tuple<int, byte[]>> ReadRecordData(SensorScanData sensor)
        {
            // Recorded data is readable only over COM-port based channels; any other channel type
            // reports no channel available.
            var commChannel = GetCommChannel(sensor) as IComPortBasedCommunicationChannel;

            if (commChannel == null)
            {
                return new Tuple<int, byte[]>(ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL, null);
            }

            var result = await commChannel.ReadRecordData(sensor);

            return result;
        }

        /// <summary>
        ///     Starts the mobile scan.
        /// </summary>
        /// <param name="deviceName">Name of the device.</param>
        /// <param name="clientInstance">The client instance.</param>
        /// <returns></returns>
        public int StartMobileScan(string deviceName, IMobileConnectionDelegate clientInstance)
        {
            // Starting a mobile scan always ends any advertiser scan first, which may also close
            // idle channels.
            StopAdvertiserScan();

            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            var commChannel = SupportedChannelsProvider.GetBlePeripheralModeChannel();

            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            lock (_syncObject)
            {
                // A non-null mobile delegate marks a mobile scan as active; it is cleared only by
                // a successful StopMobileScan, so if stopping fails the facade stays in the
                // scanning state.
                if (_mobileDelegate != null)
                {
                    _logger.Warning("Error {ErrorCode}: System is already scanning", ErrorCodes.C_ERRC_SENSORSCANNING);
                    return ErrorCodes.C_ERRC_SENSORSCANNING;
                }

                _mobileDelegate = clientInstance;
            }

            // The Bluetooth channel from the provider is already subscribed in the constructor;
            // subscribing it again would deliver each notification twice, so only a separate
            // peripheral-mode channel is hooked here.
            if (!commChannel.Equals(SupportedChannelsProvider.GetChannel(CommunicationType.Bluetooth)))
            {
                // ReSharper disable once PossibleNullReferenceException
                commChannel.Notify += CommunicationHandler_Notify;
            }

            int result;

            try
            {
                result = commChannel.StartMobileScan(deviceName);

                if (result != ErrorCodes.C_ERRC_OK)
                {
                    // On failure the delegate and extra subscription are rolled back through
                    // StopMobileScan; that rollback still depends on the channel accepting the
                    // stop.
                    StopMobileScan();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error on starting the mobile scan!");
                StopMobileScan();

                return ErrorCodes.C_ERRC_CANNOTSTART;
            }

            return result;
        }

        /// <summary>
        ///     Read from mobile.
        /// </summary>
        /// <param name="data">Data array to take data read from mobile.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int ReadFromMobile(out byte[] data)
        {
            var commChannel = SupportedChannelsProvider.GetBlePeripheralModeChannel();

            if (commChannel != null)
            {
                // The async channel call is blocked on synchronously; the caller must not be on a
                // thread whose synchronization context the channel's continuation needs, or the
                // call can deadlock.
                var (result, localData) = commChannel.ReadFromMobileAsync().GetAwaiter().GetResult();

                data = localData;

                return result;
            }

            data = null;

            return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
        }

        /// <summary>
        ///     Write to mobile.
        /// </summary>
        /// <param name="data">Data array containing data to write to Mobile.</param>
        /// <param name="expectedCallback">
        ///     If true, this functions waits for response of the write operation from the mobile device.
        /// </param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int WriteToMobile(byte[] data, bool expectedCallback)
        {
            var commChannel = SupportedChannelsProvider.GetBlePeripheralModeChannel();

            if (commChannel != null)
            {
                // Same synchronous wait as ReadFromMobile; with expectedCallback true the calling
                // thread is held until the mobile answers or the channel gives up.
                return commChannel.WriteToMobileAsync(data, expectedCallback).GetAwaiter().GetResult();
            }

            return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
        }

        /// <summary>
        ///     Stops the mobile scan.
        /// </summary>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int StopMobileScan()
        {
            var commChannel = SupportedChannelsProvider.GetBlePeripheralModeChannel();

            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var result = commChannel.StopMobileScan();

            // State is cleared only when the channel confirms the stop, so a failed stop leaves
            // the handler attached and the delegate set.
            if (result == ErrorCodes.C_ERRC_OK)
            {
                lock (_syncObject)
                {
                    if (!commChannel.Equals(SupportedChannelsProvider.GetChannel(CommunicationType.Bluetooth)))
                    {
                        commChannel.Notify -= CommunicationHandler_Notify;
                    }

                    _mobileDelegate = null;
                }
            }

            return result;
        }

        /// <summary>
        ///     Called to validate the firmware file and if the file is valid. Either verify or update functionality can be
        ///     executed by calling the appropriate functions.
        /// </summary>
        /// <param name="scanMode">The sensor scan mode.</param>
        /// <param name="sensor">The sensor.</param>
        /// <param name="path">The file path.</param>
        /// <param name="opLevel">The current operation level.</param>
        /// <param name="opLevelPwd">The current operation level pwd.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int ValidateSensorFwFile(
            SensorScanMode scanMode,
            SensorScanData sensor,
            string path,
            uint opLevel,
            uint opLevelPwd)
        {
            // The try starts before SuspendScanning, so ResumeScanning runs on every exit,
            // including the early returns and a failed suspend; suspend and resume must therefore
            // tolerate being unbalanced.
            try
            {
                // ensure that the device scanner is not using the same communication lines
                DevicesScanner.SuspendScanning();

                // update channel connection state in case the channel was enabled or disabled meanwhile
                DevicesScanner.UpdateChannelsConnectionState();

                var commChannel = GetCommChannel(sensor);
                if (commChannel == null)
                {
                    return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
                }

                var firmwareUpdater = commChannel as ISensorFirmwareUpdater;
                if (firmwareUpdater == null)
                {
                    return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
                }

                return firmwareUpdater.ValidateSensorFwFile(scanMode, sensor, path, opLevel, opLevelPwd);
            }
            finally
            {
                DevicesScanner.ResumeScanning();
            }
        }

        /// <summary>
        ///     Called to update the sensor with the specified file path.
        /// </summary>
        /// <param name="scanMode">The sensor scan mode.</param>
        /// <param name="sensor">The sensor.</param>
        /// <param name="path">The file path.</param>
        /// <param name="opLevel">The current operation level.</param>
        /// <param name="opLevelPwd">The current operation level pwd.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns>
        ///     <see cref="SensorFirmwareUpdateResult" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="SensorFirmwareUpdateResult.Result" />
        ///                 -> <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="SensorFirmwareUpdateResult.Result" />
        ///                 -> <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="SensorFirmwareUpdateResult.Result" />
        ///                 -> <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public SensorFirmwareUpdateResult UpdateSensor(
            SensorScanMode scanMode,
            SensorScanData sensor,
            string path,
            uint opLevel,
            uint opLevelPwd,
            ProgressCallback progressCallback)
        {
            // Same suspend and resume bracket as validation: the background scanner must not use
            // the port while firmware is being written.
            try
            {
                // ensure that the device scanner is not using the same communication lines
                DevicesScanner.SuspendScanning();

                // update channel connection state in case the channel was enabled or disabled meanwhile
                DevicesScanner.UpdateChannelsConnectionState();

                var commChannel = GetCommChannel(sensor);
                if (commChannel == null)
                {
                    return new SensorFirmwareUpdateResult(ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL);
                }

                var firmwareUpdater = commChannel as ISensorFirmwareUpdater;
                if (firmwareUpdater == null)
                {
                    return new SensorFirmwareUpdateResult(ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED);
                }

                return firmwareUpdater.UpdateSensorFw(scanMode, sensor, path, opLevel, opLevelPwd, progressCallback);
            }
            finally
            {
                DevicesScanner.ResumeScanning();
            }
        }

        /// <summary>
        ///     Called by the client to get all available sub devices that can be updated e.g. Zigbee and BLE dongles
        /// </summary>
        /// <param name="scanMode">Communication scan settings to be used to search for devices</param>
        /// <param name="adapters">Returns all found sub devices (Zigbee and BLE dongles)</param>
        /// <returns>C_OK if the scan was successful</returns>
        public int GetWirelessAdapters(SensorScanMode scanMode, out List<SensorScanData> adapters)
        {
            if (scanMode == null)
            {
                adapters = null;
                return ErrorCodes.C_ERRC_INVALIDPARA;
            }

            // The scans below work on a clone, so changes made to the scan mode during the full
            // scans do not reach the caller's instance.
            var scanModeClone = scanMode.Clone();

            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            adapters = new List<SensorScanData>();

            // ### Zigbee and BLE channel
            // Step 1: get all Zigbee sensors via search
            // Step 2: get all BLE sensors via search
            // step 3: check generation of Zigbee sensors -> collect all Zigbee and SZ1Gs separately
            var scanResults = GetAllZigbeeAndBleSensors(scanModeClone);
            var result = scanResults.Item1;

            if (result != ErrorCodes.C_ERRC_OK)
            {
                return result;
            }

            var szSensors = scanResults.Item2;
            var zigbeeSensors = new List<SensorScanData>();
            var zigbee2GSensors = new List<SensorScanData>();

            foreach (var szSensor in szSensors)
            {
                switch (szSensor.CommunicationType)
                {
                    case CommunicationType.Zigbee:
                        // A failed generation query only skips that sensor; the result is reset to
                        // C_OK below so one unreadable sensor does not fail the whole listing.
                        result = GetArcWiGeneration(szSensor, out var arcWiType);

                        if (result != ErrorCodes.C_ERRC_OK)
                        {
                            break;
                        }

                        switch (arcWiType)
                        {
                            // Note the list naming: first-generation Zigbee sensors and all BLE
                            // sensors go into zigbeeSensors, which is used only for matching wired
                            // sensors; only second-generation sensors are returned directly as
                            // adapters. Other generation values are dropped.
                            case EArcWiType.eArcWiType_SZ1G:
                                zigbeeSensors.Add(szSensor);
                                break;

                            case EArcWiType.eArcWiType_SZ2G:
                                zigbee2GSensors.Add(szSensor);
                                break;
                        }

                        break;

                    case CommunicationType.Bluetooth:
                        zigbeeSensors.Add(szSensor);
                        break;

                    default:
                        // The scan is limited to Bluetooth and Zigbee channels, so another type
                        // here means a channel reported a type other than the one it was selected
                        // by.
                        throw new NotSupportedException("We only search for Zigbee and BLE sensors, so this case shall never occur!");
                }

                result = ErrorCodes.C_OK;
            }

            adapters.AddRange(zigbee2GSensors);

            var wiredScanResults = GetAllWiredSensors(scanModeClone);
            result = wiredScanResults.Item1;

            if (result != ErrorCodes.C_ERRC_OK)
            {
                return result;
            }

            var wiredSensors = wiredScanResults.Item2;

            foreach (var wiredSensor in wiredSensors)
            {
                // A wired sensor is listed if its measuring point matches a first-generation
                // Zigbee or BLE sensor found wirelessly; otherwise it is listed only when an RS485
                // channel reports a pivot on it. A measuring point found on two wired channels is
                // added twice.
                if (zigbeeSensors.Find(x => x.MeasuringPoint == wiredSensor.MeasuringPoint) == null)
                {
                    if (HasArcWiPivotConnected(wiredSensor))
                    {
                        adapters.Add(wiredSensor);
                    }
                }
                else
                {
                    adapters.Add(wiredSensor);
                }
            }

            return result;
        }

        /// <summary>
        ///     Validates the wireless adapter firmware file.
        /// </summary>
        /// <param name="scanMode">The sensor scan mode.</param>
        /// <param name="sensor">The sensor.</param>
        /// <param name="path">The file path.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int ValidateWirelessAdapterFwFile(
            SensorScanMode scanMode,
            SensorScanData sensor,
            string path)
        {
            var commChannel = GetCommChannel(sensor);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            // Adapter updates go to the channel of the given sensor, unlike the dongle updates,
            // which always use the fixed Bluetooth or Zigbee channel.
            var firmwareUpdater = commChannel as IWirelessAdapterFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.ValidateWirelessAdapterFwFile(scanMode, sensor, path);
        }

        /// <summary>
        ///     Updates the wireless adapter.
        /// </summary>
        /// <param name="scanMode">The sensor scan mode.</param>
        /// <param name="sensor">The sensor.</param>
        /// <param name="path">The file path.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int UpdateWirelessAdapter(SensorScanMode scanMode, SensorScanData sensor,
            string path, ProgressCallback progressCallback)
        {
            var commChannel = GetCommChannel(sensor);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var firmwareUpdater = commChannel as IWirelessAdapterFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.UpdateWirelessAdapterFw(scanMode, sensor, path, progressCallback);
        }

        /// <summary>
        ///     Determines whether [is bluetooth connection active] [the specified connected].
        /// </summary>
        /// <param name="connected">if set to <c>true</c> [connected].</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int IsBluetoothConnectionActive(out bool connected)
        {
            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            ICommunicationChannel commChannel = GetCommChannel(CommunicationType.Bluetooth);
            if (commChannel == null)
            {
                connected = false;
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            return commChannel.IsCommunicationAvailable(out connected);
        }

        /// <summary>
        ///     Determines whether [is wireless connection active].
        /// </summary>
        /// <returns>
        ///     <see langword="true" /> if there is a wireless communication channel available; otherwise, <see langword="false" />.
        /// </returns>
        public bool IsWirelessConnectionActive()
        {
            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            ICommunicationChannel communicationChannel = GetCommChannel(CommunicationType.Bluetooth);

            // Bluetooth is checked first and Zigbee only if Bluetooth is unavailable; a missing
            // channel counts as unavailable instead of an error.
            if (communicationChannel != null)
            {
                if (communicationChannel.IsCommunicationAvailable())
                {
                    return true;
                }
            }

            communicationChannel = GetCommChannel(CommunicationType.Zigbee);

            if (communicationChannel != null)
            {
                if (communicationChannel.IsCommunicationAvailable())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Called to validate the firmware file and if the file is valid. Then the call continues with
        ///     <see cref="UpdateBluetoothDongle" />.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns></returns>
        public int ValidateBluetoothDeviceFwFile(string path)
        {
            var commChannel = GetCommChannel(CommunicationType.Bluetooth);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var firmwareUpdater = commChannel as IDeviceFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.ValidateDeviceFwFile(path);
        }

        /// <summary>
        ///     Updates the bluetooth dongle.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int UpdateBluetoothDongle(string path, ProgressCallback progressCallback)
        {
            var commChannel = GetCommChannel(CommunicationType.Bluetooth);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var firmwareUpdater = commChannel as IDeviceFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.UpdateDeviceFwFromFile(path, progressCallback);
        }

        /// <summary>
        ///     Determines whether [is zigbee communication available] [the specified con].
        /// </summary>
        /// <param name="connected">if set to <c>true</c> [con].</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int IsZigbeeCommunicationAvailable(out bool connected)
        {
            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            ICommunicationChannel commChannel = GetCommChannel(CommunicationType.Zigbee);
            if (commChannel == null)
            {
                connected = false;
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            return commChannel.IsCommunicationAvailable(out connected);
        }

        /// <summary>
        ///     Called to validate the firmware file and if the file is valid. Then the call continues with
        ///     <see cref="UpdateZigbeeDongle" />.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int ValidateZigbeeDongleFwFile(string path)
        {
            var commChannel = GetCommChannel(CommunicationType.Zigbee);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var firmwareUpdater = commChannel as IDeviceFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.ValidateDeviceFwFile(path);
        }

        /// <summary>
        ///     Updates the zigbee dongle.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="progressCallback">The progress callback.</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_FWUPDATE_FAILED" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int UpdateZigbeeDongle(string path, ProgressCallback progressCallback)
        {
            var commChannel = GetCommChannel(CommunicationType.Zigbee);
            if (commChannel == null)
            {
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            var firmwareUpdater = commChannel as IDeviceFirmwareUpdater;
            if (firmwareUpdater == null)
            {
                return ErrorCodes.C_ERRC_COMMANDNOTSUPPORTED;
            }

            return firmwareUpdater.UpdateDeviceFwFromFile(path, progressCallback);
        }

        /// <summary>
        ///     Gets the supported bluetooth features.
        /// </summary>
        /// <param name="features">Will be filled with supported Bluetooth features</param>
        /// <returns>
        ///     <see cref="int" />
        ///     <list type="bullet">
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL" />
        ///             </description>
        ///         </item>
        ///         <item>
        ///             <description>
        ///                 <see cref="ErrorCodes.C_ERRC_REQUESTTIMEOUT" />
        ///             </description>
        ///         </item>
        ///     </list>
        /// </returns>
        public int GetSupportedBluetoothFeatures(out List<BluetoothFeature> features)
        {
            // update channel connection state in case the channel was enabled or disabled meanwhile
            DevicesScanner.UpdateChannelsConnectionState();

            var commChannel = GetCommChannel(CommunicationType.Bluetooth) as IBluetoothCommunicationChannel;
            if (commChannel == null)
            {
                features = null;
                return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
            }

            return commChannel.GetSupportedBluetoothFeatures(out features);
        }

        #endregion Public Methods

        #region Private Methods

        private void CommunicationHandler_Notify(object sender, NotificationEventArgs e)
        {
            // A null event argument or a dongle notification is ignored; any unknown notification
            // type throws on the channel's raising thread.
            switch (e?.NotificationType)
            {
                case null:
                    break;
                case NotificationType.AdvancedDongleAvailable:
                    break;
                case NotificationType.SensorConnectionStateChanged:
                    // Direct casts: a channel that raises this notification type with a different
                    // argument class causes InvalidCastException.
                    var connectionStateEventArgs = (ConnectionStateChangedEventArgs)e;
                    SensorConnectionStateChanged(connectionStateEventArgs.Sensor, connectionStateEventArgs.ConnectionState);
                    break;
                case NotificationType.MobileConnectionStateChanged:
                    var mobileConnectionStateEventArgs = (MobileConnectionStateChangedEventArgs)e;
                    MobileConnectionStateChanged(mobileConnectionStateEventArgs.ConnectionState);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void TryToCloseCommunication(ICommunicationChannel commChannel)
        {
            // A channel is never closed while the scanner is scanning or while it still has a
            // connected sensor, so every close attempt here may silently do nothing.
            if (DevicesScanner.IsScanning)
            {
                return;
            }

            if (commChannel.IsConnected())
            {
                return;
            }

            commChannel.CloseCommunication();
        }

        private void TryToCloseAllCommunications()
        {
            foreach (var communicationChannel in SupportedChannelsProvider.Channels)
            {
                TryToCloseCommunication(communicationChannel);
            }
        }

        private ICommunicationChannel GetCommChannel(CommunicationType commType)
        {
            return SupportedChannelsProvider.GetChannel(commType);
        }

        private List<ICommunicationChannel> GetCommChannels(ISet<CommunicationType> commTypes)
        {
            // The capacity is only a hint; several channels may share a type, so the list can grow
            // beyond the set size, and channels are returned in provider order.
            var channels = new List<ICommunicationChannel>(commTypes.Count);
            foreach (var communicationChannel in SupportedChannelsProvider.Channels)
            {
                if (commTypes.Contains(communicationChannel.GetCommunicationType()))
                {
                    channels.Add(communicationChannel);
                }
            }

            return channels;
        }

        // get the communication channel of the sensor and pass the request to this channel
        private ICommunicationChannel GetCommChannel(SensorScanData sensor)
        {
            // Each communication type maps to one channel through the provider, so the sensor's
            // type alone picks the channel.
            return GetCommChannel(sensor.CommunicationType);
        }

        // not for general use: just use GetAllZigbeeAndBleSensors or GetAllWiredSensors!
        private Tuple<int, List<SensorScanData>> GetAllZigbeeAndBleSensors(SensorScanMode scanMode)
        {
            if (scanMode == null)
            {
                throw new ArgumentNullException("scanMode");
            }

            var commChannels = GetCommChannels(
                new HashSet<CommunicationType>
                {
                    CommunicationType.Bluetooth,
                    CommunicationType.Zigbee
                });

            return GetAllSensorsFromChannels(scanMode, commChannels);
        }

        // not for general use: just use GetAllZigbeeAndBleSensors or GetAllWiredSensors!
        private Tuple<int, List<SensorScanData>> GetAllWiredSensors(SensorScanMode scanMode)
        {
            if (scanMode == null)
            {
                throw new ArgumentNullException("scanMode");
            }

            var commChannels = GetCommChannels(
                new HashSet<CommunicationType>
                {
                    CommunicationType.Wired1,
                    CommunicationType.Wired2,
                    CommunicationType.Wired3,
                    CommunicationType.Wired4,
                    CommunicationType.Wired5,
                    CommunicationType.Wired6
                });

            return GetAllSensorsFromChannels(scanMode, commChannels);
        }

        private Tuple<int, List<SensorScanData>> GetAllSensorsFromChannels(
            SensorScanMode scanMode,
            IList<ICommunicationChannel> channels)
        {
            var sensors = new List<SensorScanData>();
            // A null sensor list from the scanner becomes an empty list, so callers can always
            // enumerate Item2; the result code is passed on unchanged, even with partial data.
            var findResults = DevicesScanner.FullScanDevices(channels, scanMode);
            var result = findResults.Item1;

            if (findResults.Item2 != null)
            {
                sensors.AddRange(findResults.Item2);
            }

            return new Tuple<int, List<SensorScanData>>(result, sensors);
        }

        // not for general use:
        // get arc wi generation of the sensor, even if its s2 security is not valid
        private int GetArcWiGeneration(SensorScanData sensor, out EArcWiType arcWiGeneration)
        {
            arcWiGeneration = EArcWiType.eArcWiType_unknown;
            var commChannel = GetCommChannel(sensor);

            // Only Zigbee channels know the generation; anything else reports no channel and
            // leaves the out value unknown.
            if (commChannel is IZigbeeCommunicationChannel zbChannel)
            {
                return zbChannel.GetArcWiGeneration(sensor, out arcWiGeneration);
            }

            return ErrorCodes.C_ERRC_NOSENSORCHANNELAVAIL;
        }

        // check whether the sensor has an arc wi pivot connected
        private bool HasArcWiPivotConnected(SensorScanData sensor)
        {
            var commChannel = GetCommChannel(sensor);

            // A non-RS485 channel always reports no pivot, so such wired sensors are only listed
            // when matched by measuring point.
            if (!(commChannel is IRs485CommChannel rs485CommChannel))
            {
                return false;
            }

            return rs485CommChannel.HasArcWiPivotConnected(sensor);
        }

        #endregion Private Methods
    }
}
