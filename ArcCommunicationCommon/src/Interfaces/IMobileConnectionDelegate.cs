namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Enums;


/// <summary>
/// Interface for mobile connection state change callbacks.
/// </summary>
public interface IMobileConnectionDelegate
{
  /// <summary>
  /// Callback for new connection state.
  /// </summary>
  /// <param name="newState">New connection state.</param>
  void MobileConnectionStateChanged(ConnectionState newState);
}
