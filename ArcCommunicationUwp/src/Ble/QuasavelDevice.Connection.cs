#region

using System;
using System.Threading;
using System.Threading.Tasks;
using Arc.Communication.Common;

#endregion

namespace Arc.Communication.Uwp.Ble
{
    public abstract partial class QuasavelDevice
    {
        #region Connection

        /// <summary>
        /// Connect to BluetoothLE device within the connection timeout
        /// </summary>
        /// <param name="withNotification">Set to true for connection in normal mode. Set to false for silent connection without connection status notifications</param>
        /// <returns>0 if operation was successful; on timeout SensorConnectFailedLowBleSignal when the last scan had a weak signal, otherwise ec_noResponseFromSensorReceived</returns>
        public async Task<int> Connect(bool withNotification = true)
        {
            CancelConnectionTimeout();
            _connectionTimeoutCts = new CancellationTokenSource();

            var connectTask = ConnectInternal(withNotification);
            var timeoutTask = Task.Delay(TimeSpan.FromMilliseconds(GetConnectionTimeout()), _connectionTimeoutCts.Token);

            if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
            {
                Logger.Warning("Connection to device {0} timed out", RfAddress);
                var scanData = GetScanData();
                CleanupOnTimeout();
                return scanData != null && scanData.Strength < GetWeakSensorSignalThreshold(scanData.IsArcWi3G)
                    ? ErrorCodes.SensorConnectFailedLowBleSignal
                    : ErrorCodes.ec_noResponseFromSensorReceived;
            }

            CancelConnectionTimeout();
            return await connectTask;
        }

        /// <summary>
        /// Releases the GATT session and the device, so the next Connect starts afresh.
        /// </summary>
        private void CleanupOnTimeout()
        {
            CancelConnectionTimeout();

            if (CurrentGattSession != null)
            {
                CurrentGattSession.SessionStatusChanged -= SessionStatusChanged;
                CurrentGattSession.Dispose();
                CurrentGattSession = null;
            }

            if (BluetoothLeDevice != null)
            {
                BluetoothLeDevice.ConnectionStatusChanged -= BluetoothLeDevice_ConnectionStatusChanged;
                BluetoothLeDevice.Dispose();
                BluetoothLeDevice = null;
            }
        }

        #endregion Connection
    }
}
