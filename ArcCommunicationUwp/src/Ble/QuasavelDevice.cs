/*
 * Base class for one BLE sensor identified by its 64-bit radio address, holding the WinRT device
 * and GATT session objects that connecting creates. ConnectInternal resolves the device from
 * RfAddress, then either hooks connection-status events or opens a GATT session that keeps the
 * link up, and finally hands over to the overridable GetServicesCharacteristics, whose result
 * becomes the connection result. The connect timeout is picked by whether fast fail is on and
 * whether the subclass's scan data shows advertising within the last five seconds.
 */
#region

using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Arc.Communication.Common;
using Arc.Communication.Common.Interfaces;
using Arc.Common.Interfaces;

#endregion

namespace Arc.Communication.Uwp.Ble
{
    public abstract partial class QuasavelDevice : IQuasavelDevice
    {
        #region BluetoothAdapterProperties

        #region FieldsAndProperties

        /// <summary>
        /// The rf address.
        /// </summary>
        public ulong RfAddress { get; set; } // BT address

        protected readonly ILoggingAdapter Logger;

        protected GattSession CurrentGattSession;

        protected BluetoothLEDevice BluetoothLeDevice;

        /// <summary>
        /// Compared against the exception HResult in ConnectInternal; a match is reported as
        /// BT_NOT_AVAILABLE instead of propagating.
        /// </summary>
        private const Int32 EDeviceNotAvailable = unchecked((Int32)0x800710df);

        /// <summary>
        /// CancelConnectionTimeout cancels, disposes and nulls this, so a second call does nothing.
        /// </summary>
        private System.Threading.CancellationTokenSource _connectionTimeoutCts;

        private bool _fastConnectTimeoutEnabled;

        /// <summary>
        /// Timeouts in milliseconds chosen by GetConnectionTimeout; the five-second limit decides
        /// whether the last advertisement still counts as recent.
        /// </summary>
        private const long INITIAL_CONNECTION_TIMEOUT_MS = 18000;
        private const long FAST_FAIL_TIMEOUT_MS = 12000;
        private const long ADV_DATA_DECLARED_OUTDATED_AFTER_MS = 5000;

        // By default it is assumed that the sensor was advertising a while ago. If we know that it advertised recently,
        // we use shorter timeout to fail fast.
        private bool _deviceRecentlyAdvertised = true;

        #endregion FieldsAndProperties

        #endregion BluetoothAdapterProperties


        #region GeneralAdapterCalls

        #region BluetoothDiscovery

        public EventHandler<NotificationEventArgs> Notify { get; set; }

        protected QuasavelDevice(UInt64 rfAddress, ILoggingFactory loggingFactory)
        {
            RfAddress = rfAddress;
            // GetType gives the concrete subclass, so log entries are tagged with the derived type
            // rather than this base.
            Logger = loggingFactory.GetLoggingAdapter(GetType());
        }

        #endregion BluetoothDiscovery

        #region Connection

        /// <summary>
        /// Returns boolean determining if the sensor is connected
        /// </summary>
        /// <returns></returns>
        public virtual bool IsConnected()
        {
            // The null check makes a device that was never resolved report as not connected.
            return BluetoothLeDevice != null &&
                   BluetoothLeDevice?.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }

        //
        // NOTE:
        //     -100 dBm WEAK Not good at all Unusable
        //     -85 dBm NORMAL Minimum signal strength for Internet connectivity Enough Enough
        //     -70 dBm GOOD Low signal strength Very good Good
        //     -55 dBm EXCELLENT High signal strength
        //     Meaning that -85 dBm is a threshold.
        //
        //     As sensor has lower range, threshold will be set to -75dBm
        //
        private static int GetWeakSensorSignalThreshold(bool isArcWi3G)
        {
            if (isArcWi3G)
            {
                return -75;
            }

            return -85;
        }

        /// <summary>
        /// Connect to BluetoothLE device
        /// </summary>
        /// <param name="withNotification">Set to true for connection in normal mode. Set to false for silent connection without connection status notifications</param>
        /// <returns>0 if operation was successful</returns>
        private async Task<int> ConnectInternal(bool withNotification)
        {
            try
            {
                Logger.Debug(String.Format("Attempting to connect to device: {0}", RfAddress));
                // Yields null rather than throwing when no device matches the address, handled
                // below as INVALID_STATE; only the device-unavailable HResult is caught, other
                // exceptions reach the caller.
                BluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(RfAddress);

                if (BluetoothLeDevice == null)
                {
                    Logger.Error("Cannot connect device with address = " + RfAddress);
                    return (int)Error.INVALID_STATE;
                }
                if (withNotification)
                {
                    // Normal connections subscribe here so later status changes reach
                    // OnConnectionStatusChanged; silent ones skip this and get a GATT session
                    // instead.
                    BluetoothLeDevice.ConnectionStatusChanged += BluetoothLeDevice_ConnectionStatusChanged;
                }

                Logger.Information("Connected Device RfAddress = " + Convert.ToBase64String(Helper.ULongToByteArray(RfAddress)) +
                    ", BluetoothAddress = " + BluetoothLeDevice.BluetoothAddress.ToString("X"));
            }
            catch (Exception ex) when (ex.HResult == EDeviceNotAvailable)
            {
                Logger.Error(ex, "Bluetooth is not enabled!");
                return (int)Error.BT_NOT_AVAILABLE;
            }

            if (!withNotification)
            {
                // Silent mode opens a GATT session with MaintainConnection true, keeping the link
                // up without status notifications.
                await UpdateCurrentSession(true);
            }

            // The base GetServicesCharacteristics returns NOT_SUPPORTED, so a subclass must
            // override it for a connect to report success.
            return await GetServicesCharacteristics();
        }

        private long GetConnectionTimeout()
        {
            // Refreshes the recent-advertising flag first, so the choice below uses current scan
            // data.
            CheckDeviceRecentlyAdvertised();

            // Example: TickCount 20000 with the last advertisement at 16000 gives 4000 < 5000,
            // recent, so 18000 ms; at 10000 it gives 10000, stale, so 12000 ms when fast mode is
            // on.
            if (_fastConnectTimeoutEnabled && !_deviceRecentlyAdvertised)
            {
                return FAST_FAIL_TIMEOUT_MS;
            }

            return INITIAL_CONNECTION_TIMEOUT_MS;
        }

        private void CancelConnectionTimeout()
        {
            if (_connectionTimeoutCts != null)
            {
                _connectionTimeoutCts.Cancel();
                _connectionTimeoutCts.Dispose();
                _connectionTimeoutCts = null;
            }
        }

        /// <summary>
        /// End the connection with the sensor
        /// </summary>
        public virtual int Disconnect()
        {
            // Teardown is delegated to CleanupOnTimeout; NO_ERROR is returned without checking its
            // outcome.
            CleanupOnTimeout();
            Logger.Information("Bluetooth connection closed!");
            return (int)Error.NO_ERROR;
        }

        public void SetEnableFastConnectTimeout(bool enabled)
        {
            // Read by GetConnectionTimeout, so it affects timeouts chosen after this call.
            _fastConnectTimeoutEnabled = enabled;
        }
        #endregion Connection

        #endregion GeneralAdapterCalls

        /// <summary>
        /// Hook for subclasses, called from the status-changed handler after logging; the base does
        /// nothing.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(BluetoothLEDevice sender)
        {
        }

        protected virtual async Task<int> GetServicesCharacteristics()
        {
            return await Task.Run(() => (int)Error.NOT_SUPPORTED);
        }

        public abstract UwpSensorScanData GetScanData();

        private void CheckDeviceRecentlyAdvertised()
        {
            _deviceRecentlyAdvertised = (Environment.TickCount - GetScanData().LastAdvertisingDataReceivedTimestamp) <
                                        ADV_DATA_DECLARED_OUTDATED_AFTER_MS;
        }

        private async Task UpdateCurrentSession(bool maintainConnection)
        {
            // Without a resolved device id no session is opened and CurrentGattSession keeps its
            // previous value.
            if (BluetoothLeDevice?.BluetoothDeviceId != null)
            {
                CurrentGattSession = await GattSession.FromDeviceIdAsync(BluetoothLeDevice.BluetoothDeviceId);

                if (CurrentGattSession != null)
                {
                    CurrentGattSession.MaintainConnection = maintainConnection;
                    CurrentGattSession.SessionStatusChanged += SessionStatusChanged;
                }
                else
                {
                    Logger.Information("Gatt Session is null, BluetoothLeDeviceId = " + BluetoothLeDevice?.DeviceId);
                }
            }
        }

        private void SessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
        {
            Logger.Information("BLE Session connection status changed for device with id = " + sender?.DeviceId.Id +
                               ", New status = " + args?.Status);
        }

        private void BluetoothLeDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            Logger.Debug("Sensor BluetoothAddress = " + sender.BluetoothAddress.ToString("X") +
                         ", RfAddress = " + Convert.ToBase64String(Helper.ULongToByteArray(sender.BluetoothAddress)) +
                         ", DeviceId = " + sender.DeviceId);

            // Forwards to the virtual hook so derived sensors can react to connect or disconnect.
            OnConnectionStatusChanged(sender);
        }
    }
}
