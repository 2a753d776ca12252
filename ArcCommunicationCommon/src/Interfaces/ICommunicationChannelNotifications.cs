/*
 * Exposes one Notify event that carries NotificationEventArgs.
 */
namespace Arc.Communication.Common.Interfaces;

using System;


public interface ICommunicationChannelNotifications
{
  event EventHandler<NotificationEventArgs> Notify;
}
