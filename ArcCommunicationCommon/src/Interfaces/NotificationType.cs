/*
 * Names the notification kinds, numbered 0 to 2 in the order they are declared.
 */
namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;


#region NotifySystemEnum

public enum NotificationType
{
  AdvancedDongleAvailable = 0,
  SensorConnectionStateChanged,
  MobileConnectionStateChanged
}

#endregion NotifySystemEnum
