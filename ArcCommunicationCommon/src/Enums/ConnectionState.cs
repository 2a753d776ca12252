namespace Arc.Communication.Common.Enums;

/// <summary>
/// Denotes the possible connection states for remote sensors
/// </summary>
public enum ConnectionState
{
  ConnectedSuccessfully = 0,
  ConnectFailed = 1,
  DisconnectedSuccessfully = 2,
  DisconnectFailed = 3,
  /// <summary>
  /// Jumps to 10 after 3; keep the explicit values because callers may compare codes.
  /// </summary>
  ConnectFailedLowBleSignal = 10,
  MobileScanStarted,
  MobileScanStartedError
}


/// <summary>
/// Result passed along with each batch of scanned sensors.
/// </summary>
public enum DeviceScanResult
{
  Successful = 0,
  FailedToScan = 1,
  FailedNotConnected = 2,
  FailedPeerToPeerConnectionExisting = 3
}
