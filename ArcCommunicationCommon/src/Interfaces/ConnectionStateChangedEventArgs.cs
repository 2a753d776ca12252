/*
 * Event data for a scanned sensor whose connection state changed. The constructor fixes
 * NotificationType, so handlers can switch on it and then cast.
 */
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;

namespace Arc.Communication.Common.Interfaces
{
    public class ConnectionStateChangedEventArgs : NotificationEventArgs
    {
        public ConnectionStateChangedEventArgs(SensorScanData sensor, ConnectionState state)
        {
            NotificationType = NotificationType.SensorConnectionStateChanged;
            Sensor = sensor;
            ConnectionState = state;
        }

        public SensorScanData Sensor { get; }

        public ConnectionState ConnectionState { get; }
    }
}
