/*
 * Contract for a scanner that searches communication channels for devices. It is started and
 * stopped, reports whether it is started and scanning, and receives its channels provider and a
 * sync object through setters. Scan results go to the registered delegate.
 */
namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using System;
using System.Collections.Generic;


public interface IDevicesScanner
{
  bool IsScanning { get; }
  bool IsStarted { get; }
  ISupportedChannelsProvider SupportedChannelsProvider { set; }
  object ExternalsSyncObject { set; }


  void Start();

  bool Stop();

  void UpdateChannelsConnectionState();


  /// <summary>
  /// Scans only the given channels and returns an integer code with the sensors found.
  /// </summary>
  Tuple<int, List<SensorScanData>> FullScanDevices(IList<ICommunicationChannel> selectedChannels,
    SensorScanMode scanMode);


  void RegisterDelegate(ISensorScanDelegate sensorScanDelegate);


  /// <summary> Suspends scanning once. </summary>
  void SuspendScanning();


  /// <summary> Resumes scanning once. </summary>
  void ResumeScanning();


  void ForceScanning();
}
