/*
 * Event data carrying only the new mobile connection state. The constructor sets the matching
 * NotificationType.
 */
using Arc.Communication.Common.Enums;

namespace Arc.Communication.Common.Interfaces
{
    public class MobileConnectionStateChangedEventArgs : NotificationEventArgs
    {
        public MobileConnectionStateChangedEventArgs(ConnectionState state)
        {
            NotificationType = NotificationType.MobileConnectionStateChanged;
            ConnectionState = state;
        }

        public ConnectionState ConnectionState { get; }
    }
}
