/*
 * Base event data whose NotificationType tells handlers which subclass arrived.
 */
using System;

namespace Arc.Communication.Common.Interfaces
{
    public class NotificationEventArgs : EventArgs
    {
        public NotificationType NotificationType { get; set; }
    }
}
