/*
 * Polls communication channels for sensors on a self-rearming timer and passes state changes and
 * filtered results to one registered scan delegate. Start tells each scanning handler to start and
 * arms the timer to fire at once. Each tick updates channel connection state, scans all provider
 * channels in parallel, filters the merged list and reports to the delegate. Only then does it
 * schedule the next tick one interval later. Timer state is guarded by ScanTimerLock and every
 * delegate call by ExternalsSyncObject, which must be set before any method that locks it; a tick
 * holds ScanTimerLock while it takes ExternalsSyncObject.
 */
using Arc.Common.Interfaces;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Arc.Communication.Common
{
    public class DevicesScanner : IDevicesScanner
    {
        #region classes, methods

        /// <summary>
        /// Per-channel scan operation, returning a result code and the sensors that channel found.
        /// </summary>
        private delegate Tuple<int, List<SensorScanData>> ScanMethod(ICommunicationChannel channel);

        #endregion //classes, methods

        #region constants, enums

        /// <summary>
        /// Delay in milliseconds from the end of one tick to the start of the next.
        /// </summary>
        private const int ScanTimerInterval = 3000;

        #endregion //constants, enums

        #region scan timer fields

        /// <summary>
        /// Held per scanner, so each instance arms and stops its own timer.
        /// </summary>
        private readonly object ScanTimerLock = new object();
        /// <summary>
        /// True between StartScanTimer and StopScanTimer; a tick that finds it false returns
        /// without rearming the timer.
        /// </summary>
        private bool _scanTimerActivated;

        #endregion //scan timer fields

        #region fields

        private readonly ILoggingAdapter _logger;
        private readonly Timer _scanTimer;
        private readonly SensorScanFilter _sensorScanFilter;
        private ISensorScanDelegate _scanDelegate;
        private ISupportedChannelsProvider _supportedChannelsProvider;
        /// <summary>
        /// Whether the previous tick's scan succeeded; it is reset to null on each start so that
        /// the first tick reports its state unconditionally.
        /// </summary>
        private bool? _wasScanning;
        /// <summary>
        /// While true, ticks return at once and do not rearm the timer, so polling stays paused
        /// until ResumeScanning rearms it.
        /// </summary>
        private bool _scanningSuspended;

        #endregion //fields

        #region properties
        /// <summary>
        /// Reports whether the timer is armed, which is independent of whether a delegate is
        /// registered.
        /// </summary>
        public bool IsScanning => OnIsScanning();

        /// <summary>
        /// True while a delegate is registered, whether or not the timer runs.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                lock (ExternalsSyncObject)
                {
                    return _scanDelegate != null;
                }
            }
        }

        public ISupportedChannelsProvider SupportedChannelsProvider
        {
            protected get { return _supportedChannelsProvider; }
            // Only the first assignment takes effect and later ones are ignored. Every channel of
            // the provider must implement ICommunicationChannelNotifications, because it is cast
            // to subscribe to its notifications.
            set
            {
                if (_supportedChannelsProvider != null)
                    return;

                _supportedChannelsProvider = value;

                foreach (var channel in value.Channels)
                {
                    ((ICommunicationChannelNotifications) channel).Notify +=
                        NativeDeviceScanner_Notify;
                }
            }
        }

        /// <summary>
        ///     Object used to synchronize all callbacks to the registered scan delegate.
        /// </summary>
        public object ExternalsSyncObject { get; set; }

        #endregion //properties

        #region construction, destruction

        /// <summary>
        /// The timer is created disarmed; every later Change call replaces the 3000 ms period with
        /// a one-shot schedule.
        /// </summary>
        public DevicesScanner(ILoggingFactory loggingFactory)
        {
            _logger = loggingFactory.GetLoggingAdapter(GetType());
            _sensorScanFilter = SensorScanFilter.GetInstance(loggingFactory);

            _scanTimer = new Timer(ScanTimerCallback, null, Timeout.Infinite, ScanTimerInterval);
        }

        #endregion //construction, destruction

        #region methods

        public void AdvertiserScanStarted()
        {
            lock (ExternalsSyncObject)
                _scanDelegate?.AdvertiserScanStarted();
        }

        public void AdvertiserScanStopped()
        {
            lock (ExternalsSyncObject)
                _scanDelegate?.AdvertiserScanStopped();
        }

        /// <summary>
        /// The timed span includes waiting for ExternalsSyncObject as well as the delegate's own
        /// handling.
        /// </summary>
        public void NewDeviceScanResultAvailable(List<SensorScanData> scannedSensors,
                                                 DeviceScanResult deviceScanResult)
        {
            Stopwatch stopwatch = null;

            if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                stopwatch = Stopwatch.StartNew();

            lock (ExternalsSyncObject)
                _scanDelegate?.NewDeviceScanResultAvailable(scannedSensors, deviceScanResult);

            if (_logger.IsDevicesScanPerformanceLoggingEnabled())
            {
                stopwatch?.Stop();
                _logger.Debug("Execution time = " + stopwatch?.Elapsed.TotalMilliseconds + " (ms)");
            }
        }

        /// <summary>
        /// Because this waits for ScanTimerLock, a running tick finishes first; the next tick then
        /// returns without rearming.
        /// </summary>
        public void SuspendScanning()
        {
            lock (ScanTimerLock)
            {
                _scanningSuspended = true;
            }
        }

        /// <summary>
        /// Rearms the timer for one interval only if scanning was started, which restarts the
        /// polling chain that a suspended tick left unarmed.
        /// </summary>
        public void ResumeScanning()
        {
            lock (ScanTimerLock)
            {
                _scanningSuspended = false;

                if (_scanTimerActivated)
                {
                    _scanTimer.Change(ScanTimerInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs a tick synchronously on the caller's thread. It waits for any running tick, does
        /// nothing when the scanner is not started or is suspended, and reschedules the timer one
        /// interval after it ends.
        /// </summary>
        public void ForceScanning()
        {
            ScanTimerCallback(null);
        }

        protected virtual bool OnIsScanning()
        {
            lock (ScanTimerLock)
            {
                return _scanTimerActivated;
            }
        }

        /// <summary>
        /// Handlers are started before the timer is armed, and a second Start leaves an already
        /// armed timer alone. No registered delegate is required; results are dropped while none is
        /// set.
        /// </summary>
        public void Start()
        {
            foreach (var scanningHandler in SupportedChannelsProvider.ScanningHandlers)
            {
                scanningHandler.StartScanning();
            }

            StartScanTimer();
        }

        /// <summary>
        /// When no delegate is registered, this returns false and leaves the handlers and timer
        /// running. Otherwise the delegate is cleared first, so no further callbacks reach it.
        /// </summary>
        public bool Stop()
        {
            if (!RemoveDelegate())
            {
                return false;
            }

            foreach (var scanningHandler in SupportedChannelsProvider.ScanningHandlers)
            {
                scanningHandler.StopScanning();
            }

            StopScanTimer();

            return true;
        }

        public void UpdateChannelsConnectionState()
        {
            Stopwatch stopwatch = null;

            try
            {
                if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                    stopwatch = Stopwatch.StartNew();

                OnUpdateChannelsConnectionState();
            }
            finally
            {
                if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                {
                    stopwatch?.Stop();
                    _logger.Debug("Execution time = " + stopwatch?.Elapsed.TotalMilliseconds + " (ms)");
                }
            }
        }

        /// <summary>
        /// Runs FullScanSensors with the given mode on each selected channel in parallel and blocks
        /// until all finish. The results are merged as in the private ScanDevices, but they are not
        /// filtered and not sent to the delegate.
        /// </summary>
        public Tuple<int, List<SensorScanData>> FullScanDevices(IList<ICommunicationChannel> selectedChannels,
                                                                SensorScanMode scanMode)
        {
            if (selectedChannels == null)
            {
                throw new ArgumentNullException(nameof(selectedChannels));
            }

            if (scanMode == null)
            {
                throw new ArgumentNullException(nameof(scanMode));
            }

            return ScanDevices(selectedChannels, channel => channel.FullScanSensors(scanMode));
        }

        /// <summary>
        /// Replaces any delegate registered before.
        /// </summary>
        public void RegisterDelegate(ISensorScanDelegate sensorScanDelegate)
        {
            lock (ExternalsSyncObject)
            {
                _scanDelegate = sensorScanDelegate;
            }
        }

        /// <summary>
        /// Scans every channel of the provider with ScanSensors; this is the scan each tick
        /// performs.
        /// </summary>
        protected Tuple<int, List<SensorScanData>> ScanDevices()
        {
            Stopwatch stopwatch = null;

            try
            {
                if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                    stopwatch = Stopwatch.StartNew();

                return ScanDevices(_supportedChannelsProvider.Channels, channel => channel.ScanSensors());
            }
            finally
            {
                if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                {
                    stopwatch?.Stop();
                    _logger.Debug("Execution time = " + stopwatch?.Elapsed.TotalMilliseconds + " (ms)");
                }
            }
        }

        protected virtual void OnUpdateChannelsConnectionState()
        {
            foreach (var scanningHandler in SupportedChannelsProvider.ScanningHandlers)
            {
                scanningHandler.UpdateChannelsConnectionState();
            }
        }

        /// <summary>
        /// One polling step, serialized by ScanTimerLock so that timer ticks and ForceScanning
        /// never run a scan at the same time.
        /// </summary>
        private void ScanTimerCallback(object state)
        {
            Stopwatch stopwatch = null;

            try
            {
                lock (ScanTimerLock)
                {
                    // Returning here also skips the rearm in the inner finally, which is how Stop
                    // and SuspendScanning end the polling chain.
                    if (!_scanTimerActivated || _scanningSuspended)
                    {
                        return;
                    }

                    try
                    {
                        if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                            stopwatch = Stopwatch.StartNew();

                        UpdateChannelsConnectionState();

                        var scanResult = ScanDevices();
                        var deviceReturnCode = scanResult.Item1;
                        var scanDevices = scanResult.Item2;

                        var filteredScanDevices =
                            _sensorScanFilter.Filter(SupportedChannelsProvider.Channels, scanDevices);

                        // The first tick after a start always reports started or stopped; later
                        // ticks report only a change. Codes Ok, Ok, then an error give one started
                        // and then one stopped notification.
                        if (_wasScanning == null)
                        {
                            if (deviceReturnCode == ErrorCodes.Ok)
                            {
                                AdvertiserScanStarted();
                            }
                            else
                            {
                                AdvertiserScanStopped();
                            }
                        }
                        else if (deviceReturnCode == ErrorCodes.Ok && !_wasScanning.Value)
                        {
                            AdvertiserScanStarted();
                        }
                        else if (deviceReturnCode != ErrorCodes.Ok && _wasScanning.Value)
                        {
                            AdvertiserScanStopped();
                        }

                        // Results reach the delegate only on success; a failed scan produces at
                        // most a stopped notification.
                        if (deviceReturnCode == ErrorCodes.Ok)
                        {
                            NewDeviceScanResultAvailable(filteredScanDevices, DeviceScanResult.Successful);
                        }

                        _wasScanning = deviceReturnCode == ErrorCodes.Ok;
                    }
                    finally
                    {
                        // Rearming in finally keeps polling going after an exception, and
                        // scheduling from the end of the tick makes a slow scan delay the next
                        // tick instead of stacking ticks.
                        _scanTimer.Change(ScanTimerInterval, Timeout.Infinite);
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Exceptions other than out-of-memory are logged instead of leaving the timer
                // callback, and the timer has already been rearmed.
                _logger.Error(exception, "Exception on Scanning timer!");
            }
            finally
            {
                if (_logger.IsDevicesScanPerformanceLoggingEnabled())
                {
                    stopwatch?.Stop();
                    _logger.Debug("Execution time = " + stopwatch?.Elapsed.TotalMilliseconds + " (ms)");
                }
            }
        }

        #region private methods

        private void StartScanTimer()
        {
            lock (ScanTimerLock)
            {
                if (!_scanTimerActivated)
                {
                    _wasScanning = null;
                    _scanTimer.Change(0, Timeout.Infinite);
                    _scanTimerActivated = true;
                }
            }
        }

        private void StopScanTimer()
        {
            lock (ScanTimerLock)
            {
                if (_scanTimerActivated)
                {
                    _scanTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _scanTimerActivated = false;
                }
            }
        }

        private void NativeDeviceScanner_Notify(object sender, NotificationEventArgs e)
        {
            if (e != null
                && e.NotificationType == NotificationType.AdvancedDongleAvailable)
            {
                // An advanced dongle found by any channel is reported to the delegate.
                lock (ExternalsSyncObject)
                    _scanDelegate?.AdvancedDongle();
            }
        }

        /// <summary>
        /// Runs scanMethod on every channel as separate tasks and merges the results into one code
        /// and one sensor list.
        /// </summary>
        private Tuple<int, List<SensorScanData>> ScanDevices(IList<ICommunicationChannel> selectedChannels,
                                                                                    ScanMethod scanMethod)
        {
            if (selectedChannels == null)
            {
                throw new ArgumentNullException(nameof(selectedChannels));
            }

            if (scanMethod == null)
            {
                throw new ArgumentNullException(nameof(scanMethod));
            }

            Task<Tuple<int, List<SensorScanData>>> scanTask;

            if (selectedChannels.Count > 0)
            {
                #region Wireless

                var scanSensorTasks = new Task<Tuple<int, List<SensorScanData>>>[selectedChannels.Count];

                for (var i = 0; i < selectedChannels.Count; i++)
                {
                    var channel = selectedChannels[i];

                    // channel is declared inside the loop, so each lambda captures its own channel
                    // rather than the last one.
                    scanSensorTasks[i] = Task.Run(() => scanMethod.Invoke(channel));
                }

                scanTask = Task.Factory.ContinueWhenAll(scanSensorTasks, finishedTasks =>
                {
                    var scanSensorResults = new List<SensorScanData>();
                    // Any channel returning Ok makes the whole result Ok, and only Ok channels
                    // contribute sensors; if none succeed, the last failing code is kept. Codes
                    // 12, 0, 11 give Ok with the second channel's sensors, while 12, 11 give 11.
                    var returnCode = ErrorCodes.NoCommunicationAvailable;

                    foreach (var task in finishedTasks)
                    {
                        var scanResult = task.Result;

                        if (scanResult.Item1 == ErrorCodes.Ok)
                        {
                            returnCode = ErrorCodes.Ok;
                            scanSensorResults.AddRange(scanResult.Item2);
                        }
                        else if (returnCode != ErrorCodes.Ok)
                        {
                            returnCode = scanResult.Item1;
                        }
                    }

                    return new Tuple<int, List<SensorScanData>>(returnCode, scanSensorResults);
                });
                #endregion //Wireless
            }
            else
            {
                #region Mobile

                // With no channels, a task that returns NoCommunicationAvailable and an empty list
                // runs on the current thread, so both branches end in the same Wait.
                scanTask = new Task<Tuple<int, List<SensorScanData>>>(
                    () => new Tuple<int, List<SensorScanData>>(ErrorCodes.NoCommunicationAvailable,
                                                               new List<SensorScanData>())
                );

                scanTask.RunSynchronously();
                #endregion //Mobile
            }

            // Blocks the caller until every channel scan is done; an exception from any channel
            // scan comes out of Wait as an AggregateException.
            scanTask.Wait();

            return scanTask.Result;
        }

        /// <summary>
        /// Returns whether a delegate was set and clears it under the same lock, so only the first
        /// of several Stop calls goes on to stop handlers and the timer.
        /// </summary>
        private bool RemoveDelegate()
        {
            lock (ExternalsSyncObject)
            {
                if (_scanDelegate == null)
                {
                    return false;
                }

                _scanDelegate = null;

                return true;
            }
        }

        #endregion //private methods


        #endregion //methods
    }
}
