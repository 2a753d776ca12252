/*
 * Drives a BLE dongle over a COM port in two roles: scanning and talking to sensors, and
 * advertising as a peripheral for a mobile device. Each dongle operation is wrapped in a delegate
 * and run through the inherited ArcComLibCall, with a config that names the scan mode and the
 * error code returned when communication is missing; the delegate's leaveComPortOpen output says
 * whether the port should stay open. StartMobileScan switches the dongle to mobile mode, reopens
 * the port, starts advertising and starts the mobile connection scheduler, whose Run handler polls
 * the dongle's RF status and raises connection-state changes. Mobile reads and writes stamp a
 * shared tick so that polling is deferred while traffic is recent, and StopMobileScan switches
 * back to sensor mode and stops the scheduler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Arc.Common;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using ArcComLibDotNet;

namespace Arc.Communication.NativeWrapper
{
  public class BleCommChannel : ComPortBasedCommunicationChannel, ISensorFirmwareUpdater, IDeviceFirmwareUpdater,
                                IBluetoothCommunicationChannel
  {
    #region Private types
    /// <summary>
    /// Codes for the dongle's RF status call: the same values are sent as the request byte and
    /// decoded from the response byte in GetSetRfStatusOfDongle.
    /// </summary>
    private enum RfStatus
    {
      RfStatusGet                 = 0,
      RfStatusSetOnSensorCommunication   = 16,
      RfStatusSetOff                     = 32,
      RfStatusSetReset                   = 48,
      RfStatusSetOnMobileCommunication   = 64
    }
    #endregion

    #region Private fields
    private readonly BluetoothCommunication _communication;
    /// <summary>
    /// Tick count of the last mobile read or write, masked to a non-negative int;
    /// MobileConnectionScheduler_Run subtracts it from the current tick to decide whether to defer
    /// its poll.
    /// </summary>
    private int    _lastMobileTransferReadWrite;
    private readonly ISchedulerManager _schedulerManager;
    /// <summary>
    /// Part numbers starting with this prefix make CheckAdvancedDongleState raise
    /// NotifyNewAdvancedDongle.
    /// </summary>
    private readonly string _advancedDonglePartNumberPrefix = "242333";

    /// <summary>
    /// Milliseconds passed to the scheduler's Sleep when a poll first sees a mobile connection,
    /// before that change is announced.
    /// </summary>
    private readonly int MobileConnectedDelayInterval = 2000;
    /// <summary>
    /// Last mobile connection state announced; it starts at Disconnected, so the first poll that
    /// sees a mobile link reports Connected, and StopMobileScan sets it back to Disconnected.
    /// </summary>
    private ConnectionState _lastMobileConnectionState = ConnectionState.DisconnectedSuccessfully;
    #endregion

    #region Construction and Destruction
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="schedulerManager">The <see cref="ISchedulerManager"/>.</param>
    /// <param name="loggingFactory">Logging factory.</param>
    public BleCommChannel(ISchedulerManager schedulerManager, ILoggingFactory loggingFactory)
      : this(new BluetoothCommunication(), schedulerManager, loggingFactory)
    {
    }

    /// <summary>
    /// The scheduler's Run event is hooked here, so MobileConnectionScheduler_Run fires for every
    /// tick once StartMobileScan starts that scheduler; Logger is assigned first because the other
    /// members log through it.
    /// </summary>
    protected BleCommChannel(BluetoothCommunication communication, ISchedulerManager schedulerManager, ILoggingFactory loggingFactory)
      : base(schedulerManager)
    {
      Logger = loggingFactory.GetLoggingAdapter(GetType());
      _communication = communication;
      _schedulerManager = schedulerManager;
      _schedulerManager.GetScheduler(SchedulerType.MobileConnectionScheduler)
        .Run += MobileConnectionScheduler_Run;
    }
    #endregion

    #region ICommunicationChannel members
    public override CommunicationType GetCommunicationType()
    {
      return CommunicationType.Bluetooth;
    }

    /// <summary>
    /// Runs a full sensor scan in the current scan mode; when scan-performance logging is on, the
    /// elapsed milliseconds are logged in the finally block, even if the scan throws.
    /// </summary>
    public override Tuple<int, List<SensorScanData>> ScanSensors()
    {
      Stopwatch watch = null;

      try
      {
        if (Logger.IsDevicesScanPerformanceLoggingEnabled())
        {
          watch = Stopwatch.StartNew();
        }
        // Handed to FullScanSensors; it only checks the dongle's part number and may raise the
        // advanced-dongle notification.
        CommunicationBecameAvailable commAvailableCallback = delegate
        {
          CheckAdvancedDongleState();
        };
        return FullScanSensors(GetScanMode(), true, commAvailableCallback);
      }
      finally
      {
        if (Logger.IsDevicesScanPerformanceLoggingEnabled())
        {
          // watch is still null if logging was switched on only while the scan ran, hence the
          // null-conditional accesses.
          watch?.Stop();
          Logger.Debug("Execution time  = " + watch?.Elapsed.TotalMilliseconds + " (ms)");
        }
      }
    }

    /// <summary>
    /// Starts scanning for mobile device for the duration of ~ 5 seconds.
    /// </summary>
    /// <param name="deviceName">Desired device name to be advertised for the mobile device.</param>
    /// <returns>Zero in case of success, otherwise error code.</returns>
    public override int StartMobileScan(string deviceName)
    {
      Logger.Debug("Start mobile scan enter. Device name = " + deviceName);
      var configWithDongle =
        ArcComLibCallConfig.NoConnection(GetScanMode(), (int)ErrorCode.mCOM_CommunicationNotAvailable);

      // Three steps run in order, each only while comResult is still success: switch the dongle to
      // mobile mode, close and reopen the port and update CommunicationAvailable, then start
      // advertising under deviceName and start the scheduler. A device-level failure is reported
      // as mCOM_CommunicationDeviceError and a failed reopen as mCOM_CommunicationNotAvailable.
      return ArcComLibCall(configWithDongle, delegate(out bool leaveComPortOpen, out object result)
                             {
                               Logger.Debug("SwitchDongleMode called...");
                               result = null;
                               int comResult = _communication.SwitchDongleMode(BluetoothCommunication.DongleMode.Mobile);
                               // leaveComPortOpen is an out parameter, so it is assigned before
                               // any later exit; its final value is set from the overall result
                               // further down.
                               leaveComPortOpen = true;

                               if (comResult != ComLibWrapperErrorCode.mCOM_Success)
                               {
                                 Logger.Error("SwitchDongleMode error. Code = " + comResult);
                                 comResult = (int)ErrorCode.mCOM_CommunicationDeviceError;
                               }

                               // Reached only after a successful mode switch, because a failed
                               // switch has already been replaced by a non-success code.
                               if (comResult == ComLibWrapperErrorCode.mCOM_Success)
                               {
                                 Logger.Debug("Reopen port ...");
                                 CloseCommunication();
                                 CommunicationAvailable = OpenCommunication(_communication);

                                 if (!CommunicationAvailable)
                                 {
                                   comResult = (int)ErrorCode.mCOM_CommunicationNotAvailable;
                                   Logger.Error("Communication not available. Code = " + comResult);
                                 }
                               }

                               if (comResult == ComLibWrapperErrorCode.mCOM_Success)
                               {
                                 Logger.Debug("StartStopAdvertising called...");
                                 comResult = _communication.StartStopAdvertising(
                                   BluetoothCommunication.AdvertisingStatus.AdvertisingStart,
                                   deviceName);

                                 if (comResult == ComLibWrapperErrorCode.mCOM_Success)
                                 {
                                   // RF status polling begins only after advertising succeeded, at
                                   // the inherited ConnectTimerInterval.
                                   _schedulerManager.Start(SchedulerType.MobileConnectionScheduler, ConnectTimerInterval);
                                   Logger.Debug("Mobile Connect timer started");
                                 }
                                 else
                                 {
                                   Logger.Error("StartStopAdvertising error. Code = " + comResult);
                                   comResult = (int)ErrorCode.mCOM_CommunicationDeviceError;
                                 }
                               }

                               // The port is requested to stay open only on full success; a
                               // failure at any step reports false.
                               leaveComPortOpen = (comResult == ComLibWrapperErrorCode.mCOM_Success);
                               Logger.Debug(@"StartMobileScan exited with code = " + comResult);
                               return comResult;
                             }, out _);
    }

    /// <summary>
    /// Runs the blocking ReadFromMaster on a thread-pool task and returns the result code together
    /// with the bytes read.
    /// </summary>
    public override async Task<Tuple<int, byte[]>> ReadFromMobileAsync()
    {
      return await Task.Run(() =>
                {
                  // Stamping the time before the read lets MobileConnectionScheduler_Run defer its
                  // RF status poll while mobile traffic is recent; masking with Int32.MaxValue
                  // keeps the value non-negative after TickCount wraps.
                  _lastMobileTransferReadWrite = Environment.TickCount & Int32.MaxValue;

                  byte[] readData = null;
                  var configWithDongle = ArcComLibCallConfig.NoConnection(GetScanMode(),
                    (int)ErrorCode.mCOM_CommunicationNotAvailable);

                  int result = ArcComLibCall(configWithDongle, delegate(out bool leaveComPortOpen, out object res)
                                                               {
                                                                 leaveComPortOpen = true;
                                                                 res = null;

                                                                 return _communication.ReadFromMaster(ref readData);
                                                               }, 
                                             out _);

                  // On failure the data part is null, whatever ReadFromMaster may have placed in
                  // readData.
                  if (result != ComLibWrapperErrorCode.mCOM_Success)
                  {
                    return new Tuple<int, byte[]>(result, null);
                  }

                  return new Tuple<int, byte[]>(ComLibWrapperErrorCode.mCOM_Success, readData);
                });
    }

    /// <summary>
    /// Sends at most 20 bytes to the connected mobile, copied into a zero-filled 20-byte buffer: 5
    /// bytes of data go out as those 5 bytes followed by 15 zeros. Longer data returns
    /// mCOM_CommunicationDataLenError without any dongle call, and a null array throws when its
    /// Length is read.
    /// </summary>
    public override async Task<int> WriteToMobileAsync(byte[] data, bool expectedCallback)
    {
      return await Task.Run(() =>
                {
                  // read timeout has to be restarted 
                  _lastMobileTransferReadWrite = Environment.TickCount & Int32.MaxValue;

                  int result = (int)ErrorCode.mCOM_Success;

                  // Exactly 20 bytes is accepted; 21 is the first rejected length.
                  if (data.Length > 20)
                  {
                    result = (int)ErrorCode.mCOM_CommunicationDataLenError;
                  }

                  byte[] extendedData = null;

                  if (result == ComLibWrapperErrorCode.mCOM_Success)
                  {
                    extendedData = new byte[20];

                    for (int i = 0; i < data.Length; i++)
                    {
                      extendedData[i] = data[i];
                    }

                    // The 20 ms pause comes before each accepted write and is skipped when the
                    // length check fails.
                    Thread.Sleep(20);
                  }

                  var configWithDongle = ArcComLibCallConfig.NoConnection(GetScanMode(),
                    (int)ErrorCode.mCOM_CommunicationNotAvailable);

                  ArcComLibFunc commFunc = delegate(out bool leaveComPortOpen, out object res)
                                           {
                                             leaveComPortOpen = true;
                                             res = null;
                                             return _communication.WriteToMaster(extendedData);
                                           };

                  // commFunc is built in all cases but runs only after a valid length check, so
                  // extendedData is never null when WriteToMaster receives it.
                  if (result == ComLibWrapperErrorCode.mCOM_Success)
                  {
                    result = ArcComLibCall(configWithDongle, commFunc, out _);
                  }

                  return result;
                });
    }

    /// <summary>
    /// Stops scanning for mobile device.
    /// </summary>
    /// <returns><see cref="ComLibWrapperErrorCode"/> in case of success, otherwise <see cref="ErrorCode"/>.</returns>
    public override int StopMobileScan()
    {
      // Missing communication is reported here as mCOM_CommunicationRemoveDeviceError, not the
      // not-available code used when starting.
      var configWithDongle = ArcComLibCallConfig.NoConnection(GetScanMode(),
        (int)ErrorCode.mCOM_CommunicationRemoveDeviceError);

      return ArcComLibCall(configWithDongle, delegate(out bool leaveComPortOpen, out object result)
                                             {
                                               leaveComPortOpen = true;
                                               result = null;
                                               int comResult =
                                                 _communication.SwitchDongleMode(BluetoothCommunication.DongleMode.Sensor);

                                               if (comResult != ComLibWrapperErrorCode.mCOM_Success)
                                               {
                                                 comResult = (int)ErrorCode.mCOM_CommunicationDeviceError;
                                               }
                                               else
                                               {
                                                 // Only a successful switch back to sensor mode
                                                 // releases the port and stops RF status polling; if
                                                 // the last announced state was Connected, a
                                                 // Disconnected notification is raised and stored, so
                                                 // the next StartMobileScan begins from Disconnected.
                                                 leaveComPortOpen = false;
                                                 _schedulerManager.Stop(SchedulerType.MobileConnectionScheduler);

                                                 if (_lastMobileConnectionState == ConnectionState.ConnectedSuccessfully)
                                                 {
                                                   _lastMobileConnectionState = ConnectionState.DisconnectedSuccessfully;
                                                   NotifyMobileConnectionStateChanged(_lastMobileConnectionState);
                                                 }
                                               }

                                               return comResult;
                                             }, out _);
    }

    /// <summary>
    /// Gets supported BLE features.
    /// </summary>
    /// <param name="features">Found bluetooth features. Valid only if result code is <see cref="ComLibWrapperErrorCode.mCOM_Success"/>.</param>
    /// <returns><see cref="ComLibWrapperErrorCode"/>.</returns>
    public int GetSupportedBluetoothFeatures(out List<BluetoothFeature> features)
    {
      // The list is created only inside the delegate, so features stays null if ArcComLibCall
      // returns without running it; when it runs, the list holds only BleCsd and the port is not
      // requested to stay open.
      List<BluetoothFeature> localFeatures = null;

      var configIgnoreConnection = ArcComLibCallConfig.IgnoreConnection(GetScanMode(),
                                                                        (int)ErrorCode.mCOM_CommunicationRemoveDeviceError);
      int result =
        ArcComLibCall(configIgnoreConnection,
                      delegate(out bool leaveComPortOpen, out object res)
                      {
                        leaveComPortOpen = false;
                        res = null;
                        localFeatures = new List<BluetoothFeature> { BluetoothFeature.BleCsd };
                        return ComLibWrapperErrorCode.mCOM_Success;
                      }, out _);

      features = localFeatures;
      return result;
    }

    /// <summary>
    /// Checks a wireless converter firmware file through the dongle without keeping the port open;
    /// the file-check process error is the config's error code when communication is missing.
    /// </summary>
    public int ValidateDeviceFwFile(string path)
    {
      var configWithDongle =
        ArcComLibCallConfig.NoConnection(GetScanMode(), (int)ErrorCode.mCOM_WirelessConverterFirmwareFileCheckProcessError);

      return ArcComLibCall(configWithDongle, delegate(out bool leaveComPortOpen, out object result)
                                             {
                                               leaveComPortOpen = false;
                                               result = null;
                                               return _communication.ValidateWirelessConverterFwFile(path);
                                             }, out _);
    }

    /// <summary>
    /// Flashes the wireless converter from the file, forwarding progress through the callback
    /// wrapped by GetInternalCallback; the port is not requested to stay open afterwards.
    /// </summary>
    public int UpdateDeviceFwFromFile(string path, ProgressCallback progressCallback)
    {
      ArcComLibFunc commFunc = delegate(out bool leaveComPortOpen, out object result)
                               {
                                 leaveComPortOpen = false;
                                 result = null;

                                  return _communication.UpdateWirelessConverter(path, GetInternalCallback(progressCallback));
                                };

      var configWithDongle =
        ArcComLibCallConfig.NoConnection(GetScanMode(), (int)ErrorCode.mCOM_WirelessConverterFirmwareFileCheckProcessError);

      return ArcComLibCall(configWithDongle, commFunc, out _);
    }

    /// <summary>
    /// opLevel is converted to its string form first, and a failed conversion returns its code
    /// without touching the dongle; the sensor's scan data is converted to the properties the
    /// validation call needs.
    /// </summary>
    public int ValidateSensorFwFile(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel, uint opLevelPwd)
    {
      var sensorProperties = ConvertSensorScanDataToProperties(sensor);
      int result = OperatorLevelUtils.ConvertOpLevel(opLevel, out string opLevelString);

      if (result != ComLibWrapperErrorCode.mCOM_Success)
      {
        return result;
      }

      var configWithDongle =
        ArcComLibCallConfig.NoConnection(GetScanMode(), (int)ErrorCode.mCOM_WirelessConverterFirmwareFileCheckProcessError);

      return ArcComLibCall(configWithDongle, delegate(out bool leaveComPortOpen, out object res)
                                             {
                                               leaveComPortOpen = false;
                                               res = null;

                                               return _communication.ValidateSensorFwFile(sensorProperties, path, opLevelString,
                                                                                          opLevelPwd);
                                             }, out _);
    }

    /// <summary>
    /// The delegate writes UpdateSensor's code into the captured result and packs it, with the
    /// device description and product information the update reports back, into the returned
    /// object. If the delegate did not run, updateResult is null and a result holding only
    /// ArcComLibCall's code is built instead.
    /// </summary>
    public SensorFirmwareUpdateResult UpdateSensorFw(SensorScanMode scanMode, SensorScanData sensor, string path, uint opLevel,
                                                     uint opLevelPwd, ProgressCallback progressCallback)
    {
      var sensorProperties = ConvertSensorScanDataToProperties(sensor);
      int result = OperatorLevelUtils.ConvertOpLevel(opLevel, out string opLevelString);

      if (result != ComLibWrapperErrorCode.mCOM_Success)
      {
        return new SensorFirmwareUpdateResult(result);
      }

      ArcComLibFunc commFunc = delegate(out bool leaveComPortOpen, out object res)
                               {
                                 leaveComPortOpen = false;
                                 // Both strings start empty and are filled by UpdateSensor through
                                 // ref parameters.
                                 string newDeviceDescription = string.Empty;
                                 string newProductInformation = string.Empty;

                                 result = _communication.UpdateSensor(sensorProperties, path, opLevelString, opLevelPwd,
                                   ref newDeviceDescription, ref newProductInformation, GetInternalCallback(progressCallback));

                                 res = new SensorFirmwareUpdateResult(result,
                                                                      newDeviceDescription,
                                                                      newProductInformation);
                                 return result;
                               };

      ArcComLibCallConfig configWithDongle = ArcComLibCallConfig.NoConnection(GetScanMode(),
                                                                              (int)ErrorCode.mCOM_WirelessConverterFirmwareFileCheckProcessError);
      result = ArcComLibCall(configWithDongle, commFunc, out object updateResult);

      return (SensorFirmwareUpdateResult)(updateResult ?? new SensorFirmwareUpdateResult(result));
    }

    protected override AbstractCommunication GetCommunication()
    {
      return _communication;
    }

    /// <summary>
    /// Whatever mode is requested, the default manual scan mode is used.
    /// </summary>
    protected override SensorScanMode FilterScanMode(SensorScanMode scanMode)
    {
      return SensorScanMode.GetDefaultManualScanMode();
    }

    protected override bool ResetOperatorLevelOnDisconnected()
    {
      return false;
    }

    /// <summary>
    /// Connected, NotBonded, AppwakeMode and CsdProcedure count as still connected; any other
    /// status, or a failed status query, yields false.
    /// </summary>
    protected override bool IsStillConnected(SensorScanData sensor)
    {
      int result = GetConnectStatus(sensor, out BluetoothCommunication.BleConnectStatus status);

      if (result != ComLibWrapperErrorCode.mCOM_Success)
      {
        return false;
      }

      bool connected = false;

      switch (status)
      {
        case BluetoothCommunication.BleConnectStatus.Connected:
        case BluetoothCommunication.BleConnectStatus.NotBonded:
        case BluetoothCommunication.BleConnectStatus.AppwakeMode:
        case BluetoothCommunication.BleConnectStatus.CsdProcedure:
          connected = true;
          break;
      }

      return connected;
    }

    protected override int ReadArcWiProductionData(SensorProperties sensorProperties, uint dataFieldNr, out byte[] pBuffer)
    {
      return _communication.ReadArcWiAdapterProductionData(sensorProperties, dataFieldNr, out pBuffer);
    }

    protected override int ReadWirelessConverterProductionData(uint dataFieldNr, out byte[] pBuffer)
    {
      return _communication.ReadWirelessConverterProductionData(dataFieldNr, out pBuffer);
    }
    #endregion

    #region Private methods
    /// <summary>
    /// localStatus defaults to Disconnected, so a call that fails or never runs the delegate
    /// reports Disconnected; this delegate, unlike most here, asks to keep the port open.
    /// </summary>
    private int GetConnectStatus(SensorScanData sensor, out BluetoothCommunication.BleConnectStatus status)
    {
      var sensorProperties = ConvertSensorScanDataToProperties(sensor);

      BluetoothCommunication.BleConnectStatus localStatus = BluetoothCommunication.BleConnectStatus.Disconnected;
      var configIgnoreConnection =
        ArcComLibCallConfig.IgnoreConnection(GetScanMode(), (int)ErrorCode.mCOM_CommunicationRemoveDeviceError);
     
      int result =
        ArcComLibCall(configIgnoreConnection, delegate(out bool leaveComPortOpen, out object res)
                                              {
                                                leaveComPortOpen = true;
                                                res = null;
                                                return _communication.GetConnectStatus(sensorProperties, ref localStatus);
                                              }, out _);

      status = localStatus;
      return result;
    }
    /// <summary>
    /// Each tick either defers while mobile traffic is recent, or polls the dongle's RF status,
    /// announces a changed mobile connection state and reschedules itself.
    /// </summary>
    private void MobileConnectionScheduler_Run(object sender, EventArgs e)
    {
      var now = Environment.TickCount & Int32.MaxValue;
      // Subtraction binds tighter than &, so this is (now - last) & Int32.MaxValue, which stays
      // correct across the 31-bit wrap: last = 2147483000 and now = 500 give a raw -2147482500,
      // masked to 1148 ms.
      var duration = now - _lastMobileTransferReadWrite & Int32.MaxValue;

      // When the scheduler's CheckCondition accepts the predicate that the last transfer is
      // younger than ConnectTimerInterval, the poll is skipped and the tick rescheduled.
      if (_schedulerManager
            .GetScheduler(SchedulerType.MobileConnectionScheduler)
            .CheckCondition(delegate
                            {
                              return duration < ConnectTimerInterval;
                            }))
      {
        _schedulerManager.GetScheduler(SchedulerType.MobileConnectionScheduler)
          .Reschedule(ConnectTimerInterval);
        return;
      }

      // Seeded with the last announced state, so a failed status read leaves it unchanged and
      // announces nothing.
      ConnectionState currentConnectionState = _lastMobileConnectionState;
      var configWithDongle = ArcComLibCallConfig.NoConnection(
        GetScanMode(), (int)ErrorCode.mCOM_CommunicationRemoveDeviceError);

      int result = ArcComLibCall(configWithDongle,
                                 delegate(out bool leaveComPortOpen, out object notused)
                                 {
                                   leaveComPortOpen = true;
                                   notused = null;
                                   RfStatus status;
                                   int comResult = GetSetRfStatusOfDongle(RfStatus.RfStatusGet, out status);
                                   // Only RfStatusSetOnMobileCommunication maps to Connected;
                                   // every other decoded status maps to Disconnected.
                                   if (comResult == ComLibWrapperErrorCode.mCOM_Success)
                                   {
                                     // A link counts as Connected only when the dongle reports
                                     // RfStatusSetOnMobileCommunication. Every other reported
                                     // value maps to Disconnected.
                                     currentConnectionState = (status == RfStatus.RfStatusSetOnMobileCommunication)
                                                                ? ConnectionState.ConnectedSuccessfully
                                                                : ConnectionState.DisconnectedSuccessfully;
                                   }

                                   return comResult;
                                 }, out _);

      // On a change to Connected the scheduler's Sleep is called with MobileConnectedDelayInterval
      // before the notification; the stored state is updated only after
      // NotifyMobileConnectionStateChanged returns.
      if (result == ComLibWrapperErrorCode.mCOM_Success &&
          _lastMobileConnectionState != currentConnectionState)
      {
        if (currentConnectionState == ConnectionState.ConnectedSuccessfully)
        {
          _schedulerManager.GetScheduler(SchedulerType.MobileConnectionScheduler)
            .Sleep(MobileConnectedDelayInterval);
        }

        NotifyMobileConnectionStateChanged(currentConnectionState);
        _lastMobileConnectionState = currentConnectionState;
      }

      // Every tick that was not deferred ends here, whether the status read succeeded or not.
      _schedulerManager.GetScheduler(SchedulerType.MobileConnectionScheduler).Reschedule(ConnectTimerInterval);
    }

    /// <summary>
    /// Sends the status as its byte value and maps the response byte back to RfStatus: 64 gives
    /// RfStatusSetOnMobileCommunication, while a byte such as 7 matches no member and turns a
    /// successful call into mCOM_CommunicationResponseError. response is RfStatusGet whenever the
    /// call or the decoding fails.
    /// </summary>
    private int GetSetRfStatusOfDongle(RfStatus status, out RfStatus response)
    {
      byte localResp = 0;
      int comResult = _communication.GetSetRfStatusOfDongle((byte)status, ref localResp);
      if (comResult == ComLibWrapperErrorCode.mCOM_Success)
      {
        switch (localResp)
        {
          case (byte)RfStatus.RfStatusGet:
            response = RfStatus.RfStatusGet;
            break;
          case (byte)RfStatus.RfStatusSetOnSensorCommunication:
            response = RfStatus.RfStatusSetOnSensorCommunication;
            break;
          case (byte)RfStatus.RfStatusSetOff:
            response = RfStatus.RfStatusSetOff;
            break;
          case (byte)RfStatus.RfStatusSetReset:
            response = RfStatus.RfStatusSetReset;
            break;
          case (byte)RfStatus.RfStatusSetOnMobileCommunication:
            response = RfStatus.RfStatusSetOnMobileCommunication;
            break;
          default:
            response = RfStatus.RfStatusGet;
            comResult = (int)ErrorCode.mCOM_CommunicationResponseError;
            break;
        }
      }
      else
      {
        response = RfStatus.RfStatusGet;
      }

      return comResult;
    }

    /// <summary>
    /// Raises NotifyNewAdvancedDongle only when the part number is read successfully and starts
    /// with the prefix; a failed read raises nothing.
    /// </summary>
    private void CheckAdvancedDongleState()
    {
      string partNumber = "";
      if (_communication.GetPartNumber(ref partNumber) == ComLibWrapperErrorCode.mCOM_Success &&
          partNumber.StartsWith(_advancedDonglePartNumberPrefix))
      {
        NotifyNewAdvancedDongle();
      }
    }
    #endregion
  }
}
