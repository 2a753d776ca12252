/*
 * Makes the PC act as a Bluetooth LE GATT peripheral that a mobile device connects to.
 * StartMobileScan builds a service with a write characteristic for incoming packets and a notify
 * characteristic for outgoing packets, then advertises the service. Incoming writes reach
 * TxCharacteristicWriteRequested, are padded to 20 bytes and queued in a TransferProvider, and
 * ReadFromMobileAsync waits for and takes them from that queue. WriteToMobileAsync pads data to 20
 * bytes and sends it as a notification, and it can wait on _dataReceived until a reply write is
 * stored. The subscription and advertisement handlers track one current GattSession and raise
 * Notify on connection-state changes, with shared state guarded by _syncObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;

using Arc.Communication.Uwp.PeripheralMode;
using Arc.Communication.Uwp.Utils;

namespace Arc.Communication.Uwp.Ble
{
    public partial class UwpBlePeripheralModeChannel : IBlePeripheralModeChannel, ICommunicationChannelNotifications
    {

        /// <summary>
        /// Fields
        /// </summary>
        private static readonly Guid TransferPcServiceUuid = Guid.Parse("0000AD19-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Service and characteristic UUIDs that the mobile client must use: TX receives the
        /// mobile's writes and RX sends notifications to it.
        /// </summary>
        private static readonly Guid TransferPcTxCharacteristicUuid = Guid.Parse("AD19FFF2-4703-C3A0-824E-165A8A27EC01");
        private static readonly Guid TransferPcRxCharacteristicUuid = Guid.Parse("AD19FFF1-4703-C3A0-824E-165A8A27EC01");

        /// <summary>
        /// Lock shared by the public methods and the Bluetooth event handlers, which run on other
        /// threads, guarding the session, the flags and the transfer queue.
        /// </summary>
        private readonly object _syncObj = new object();

        private GattServiceProviderAdvertisingParameters _advParams;
        private BluetoothAdapter _bluetoothAdapter;
        /// <summary>
        /// The single mobile session treated as connected; while it is null, WriteToMobileAsync
        /// returns 20 without sending.
        /// </summary>
        private GattSession _currentGattSession;
        /// <summary>
        /// Set from TransferProvider.NewCommandReceived on each outgoing write; while true,
        /// incoming writes are dropped, so nothing is stored and _dataReceived is not signalled.
        /// </summary>
        private bool _ignoreRead;
        /// <summary>
        /// Signalled when an incoming write has been stored. Each outgoing write replaces it with a
        /// fresh unsignalled event, so an older signal cannot end the new wait.
        /// </summary>
        private ManualResetEvent _dataReceived = new ManualResetEvent(false);
        private GattLocalCharacteristic _rxCharacteristic;

        private GattServiceProvider _serviceProvider;
        private GattLocalCharacteristic _txCharacteristic;
        private readonly ILoggingAdapter _logger;
        private readonly ILoggingFactory _loggingFactory;

        private readonly IMobileCommunicationTimeOuts _mobileCommunicationTimeOuts;
        /// <summary>
        /// Queue shared between the write handler, which adds packets, and ReadFromMobileAsync,
        /// which waits for them and removes them.
        /// </summary>
        private readonly TransferProvider _transferProvider;

        /// <summary>
        /// Contructors of class UwpBlePeripheralModeChannel. 
        /// </summary>
        /// <param name="mobileCommunicationTimeOuts"></param>
        /// <param name="loggingFactory"></param>
        public UwpBlePeripheralModeChannel(IMobileCommunicationTimeOuts mobileCommunicationTimeOuts, ILoggingFactory loggingFactory)
        {
            _loggingFactory = loggingFactory;
            _logger = loggingFactory.GetLoggingAdapter(GetType());
            _mobileCommunicationTimeOuts = mobileCommunicationTimeOuts;

            _transferProvider = new TransferProvider(_mobileCommunicationTimeOuts, _loggingFactory);
        }

        /// <summary>
        /// Public methods of interface IBlePeripheralModeChannel
        /// </summary>
        #region Public
        /// <summary>
        /// Method responsible for starting the mobile scan.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns>On success 0, otherwise the error number according to docu</returns>
        public int StartMobileScan(string deviceName)
        {
            // The whole start runs under the lock, including the blocking wait of up to 5000 ms,
            // so event handlers and other calls that need the lock wait until the start finishes.
            lock (_syncObj)
            {
                _logger.Debug("StartMobileScan Enter");

                // A non-null provider means an earlier start got at least as far as creating the
                // service, so a second start returns AlreadyScanning and leaves the adapter
                // untouched.
                if (_serviceProvider != null)
                {
                    return ErrorCodes.AlreadyScanning; // INIT_FAILED : satisfying minimal functionality or unable to do self-diagnostics
                }

                // With no adapter the result is NoCommunicationAvailable, and with an adapter that
                // cannot take the peripheral role it is PeripheralModeChangeNotSupported.
                _bluetoothAdapter = BluetoothInstance.GetAdapter(_loggingFactory);

                if (_bluetoothAdapter == null)
                {
                    return ErrorCodes.NoCommunicationAvailable; // BLUETOOTHINSTANCE_FAILED
                }
                if (!_bluetoothAdapter.IsPeripheralRoleSupported)
                {
                    return ErrorCodes.PeripheralModeChangeNotSupported; // REJECTED_NO_BT_ADAPTER
                }


                if (_serviceProvider != null)
                {
                    return ErrorCodes.AlreadyScanning; // INIT_FAILED : satisfying minimal functionality or unable to do self-diagnostics
                }

                Task<int> task;
                bool success;
                // The result starts as a failure, so an exception from the wait returns it
                // unchanged.
                int result = ErrorCodes.BluetoothLeScanningFailed; // UNABLE_TO_START

                try
                {
                    // The initialisation runs on the thread pool, so its continuations do not wait
                    // for the caller's synchronization context, which this wait blocks.
                    task = Task.Run(ServiceProviderInitAsync);
                    // Initialisation gets 5000 ms. A fault inside the task surfaces here, wrapped
                    // in an AggregateException, and yields BluetoothLeScanningFailed.
                    success = task.Wait(5000);
                }
                catch (Exception e)
                {
                    _logger.Error("Mobile scan cannot be started.", e);
                    return result; // UNABLE_TO_START
                }
                if (success)
                {
                    // The task finished within the timeout, so GetResult returns at once: 0 on
                    // success, or BluetoothLeScanningFailed when a creation step failed.
                    result = task.GetAwaiter().GetResult();
                }
                else
                {
                    // On timeout, the partially created provider and characteristics are torn down
                    // so that a later start is not refused with AlreadyScanning.
                    StopMobileScan();
                }
                _logger.Debug("StartMobileScan Exit", result);

                return result;
            }
        }

        /// <summary>
        /// Asynchronous method responsible for reading data from mobile device
        /// </summary>
        /// <returns></returns>
        public async Task<Tuple<int, byte[]>> ReadFromMobileAsync()
        {
            // Runs on the thread pool because WaitForNextData blocks. The tuple is (0, bytes) when
            // data is present, and (20, null) when the queue gives null or empty data or anything
            // throws.
            return await Task.Run(delegate
              {
                  try
                  {
                      // The wait happens outside the lock, so the write handler, which adds data
                      // under the same lock, is not blocked while this call waits.
                      _transferProvider.WaitForNextData();

                      lock (_syncObj)
                      {
                          var byteArray = _transferProvider.GetNextData();

                          if (byteArray == null || byteArray.Length == 0)
                          {
                              _logger.Warning("No data available.");
                              return Tuple.Create(20, (byte[])null); // NO_MESSAGES_AVAILABLE
                          }
                          else
                          {
                              if (_logger.IsMobileConnectionEnhancedLoggingEnabled())
                              {
                                  LogUtils.LogByteArray(_logger, "Read from mobile byte array = ", byteArray.ToList());
                              }

                              return Tuple.Create(0, byteArray);
                          }
                      }
                  }
                  catch (Exception e)
                  {
                      _logger.Error(e, "Exception on Read from mobile!");
                      return Tuple.Create(20, (byte[])null); // NO_MESSAGES_AVAILABLE
                  }
              });
        }

        /// <summary>
        /// Asynchronous method responsible for writing to mobile device.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="expectedCallback"></param>
        /// <returns></returns>
        public async Task<int> WriteToMobileAsync(byte[] data, bool expectedCallback)
        {
            // Null or empty data returns WriteFailed before any Bluetooth work is done.
            if (data == null || data.Length == 0)
            {
                _logger.Debug(MethodBase.GetCurrentMethod()?.Name + "No data provided.");
                return ErrorCodes.WriteFailed; // UNABLE_BIND_INTENT
            }

            try
            {
                // Outgoing packets are always exactly 20 bytes, and shorter data is zero-padded: 5
                // bytes of data give 15 trailing zeros. Data longer than 20 bytes throws inside
                // the copy loop, and the catch returns WriteFailed.
                var byteArray = new byte[20];

                for (int i = 0; i < data.Length; i++)
                {
                    byteArray[i] = data[i];
                }

                DataWriter writer;

                // The session check, the new event and the _ignoreRead update happen together
                // under the lock, so an incoming write cannot be judged against a half-updated
                // state.
                lock (_syncObj)
                {
                    if (_currentGattSession == null)
                    {
                        // BLE_DEVICE_NOT_CONNECTED : ble current gatt session is null
                        return 20;
                    }

                    writer = new DataWriter();
                    writer.WriteBytes(byteArray);

                    _dataReceived = new ManualResetEvent(false);
                    _logger.Debug("Immediate callback expected = " + expectedCallback);
                    // NewCommandReceived gets the unpadded data. When it returns false, incoming
                    // writes are ignored until the next WriteToMobileAsync recomputes the flag.
                    _ignoreRead = !(_transferProvider.NewCommandReceived(data, expectedCallback));
                }

                if (_logger.IsMobileConnectionEnhancedLoggingEnabled())
                {
                    LogUtils.LogByteArray(_logger, "Write to mobile byte array", byteArray.ToList());
                }


                // Sends the 20-byte buffer as a notification to the subscribed clients. A null
                // result list, or any client whose status is not Success, makes the method return
                // 20.
                IReadOnlyList<GattClientNotificationResult> writeResult = await _rxCharacteristic.NotifyValueAsync(writer.DetachBuffer());

                if (writeResult == null)
                {
                    // BLE_DEVICE_NOT_CONNECTED : ble current gatt session is null
                    return 20;
                }
                if (writeResult.Any(clientNotificationResult => clientNotificationResult.Status != GattCommunicationStatus.Success))
                {
                    //BLE_WRITING_FAILED
                    return 20;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error on write to mobile!");
                return ErrorCodes.WriteFailed; // UNABLE_BIND_INTENT
            }


            // WaitOne blocks, so the wait runs on the thread pool. Without expectedCallback the
            // result is 0 right after the notification. Otherwise the call returns 0 if the write
            // handler sets the event within TimeOutMobileConnectionWriteToMobileOperation, and 20
            // on timeout. The event is manual-reset, so a reply stored before the wait begins
            // still counts.
            return await Task.Run(delegate
              {
                  if (!expectedCallback) return 0;
                  if (!_dataReceived.WaitOne(_mobileCommunicationTimeOuts
                      .TimeOutMobileConnectionWriteToMobileOperation))
                  {
                      _logger.Warning("Time out. No answer received from mobile!");
                      return 20; // NO_MESSAGES_AVAILABLE
                  }
                  else
                  {
                      return 0;
                  }
              });



        }
        #endregion

        #region Public Events

        /// <summary>
        /// Raised from the event handlers while they hold _syncObj, so subscribers run inside that
        /// lock.
        /// </summary>
        public event EventHandler<NotificationEventArgs> Notify;
        #endregion

        /// <summary>
        /// Private methods
        /// </summary>
        #region Private
        private async Task<int> ServiceProviderInitAsync()
        {
            // The steps run in order: create the service, the TX write characteristic and the RX
            // notify characteristic, then start advertising. A failed step calls StopMobileScan
            // and returns BluetoothLeScanningFailed, and 0 comes only after advertising was
            // requested.
            var serviceProviderResult =
                await GattServiceProvider.CreateAsync(TransferPcServiceUuid);

            if (serviceProviderResult.Error != BluetoothError.Success)
            {
                _logger.Error("Transfer service creation failed");
                StopMobileScan();
                return ErrorCodes.BluetoothLeScanningFailed; // UNABLE_TO_START;
            }
            // The provider is stored before the characteristics exist, so from here on
            // StartMobileScan treats the channel as already started.
            _serviceProvider = serviceProviderResult.ServiceProvider;
            _logger.Debug("Transfer service Guid = " + TransferPcServiceUuid + " created");

            // TX accepts writes from the mobile at plain protection, so no encrypted or
            // authenticated link is demanded.
            var txParameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Write,
                WriteProtectionLevel = GattProtectionLevel.Plain,
                UserDescription = "TX Channel"
            };

            var txResult =
                await _serviceProvider.Service.CreateCharacteristicAsync(TransferPcTxCharacteristicUuid, txParameters);
            if (txResult.Error != BluetoothError.Success)
            {
                _logger.Error("Transfer TX characteristic creation failed", TransferPcTxCharacteristicUuid);
                StopMobileScan();
                return ErrorCodes.BluetoothLeScanningFailed; // UNABLE_TO_START;
            }

            _txCharacteristic = txResult.Characteristic;

            // The handler is attached before advertising starts, so no write from a client that
            // connects early is missed.
            _txCharacteristic.WriteRequested += TxCharacteristicWriteRequested;
            _logger.Debug("Transfer TX characteristic Guid = " + TransferPcTxCharacteristicUuid + " created");


            var rxParameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Notify,
                WriteProtectionLevel = GattProtectionLevel.Plain,
                UserDescription = "RX Channel"
            };

            var rxResult =
                await _serviceProvider.Service.CreateCharacteristicAsync(TransferPcRxCharacteristicUuid, rxParameters);

            if (rxResult.Error != BluetoothError.Success)
            {
                _logger.Error("Transfer RX characteristic creation failed", TransferPcRxCharacteristicUuid);

                StopMobileScan();
                return ErrorCodes.BluetoothLeScanningFailed; // UNABLE_TO_START;
            }

            _rxCharacteristic = rxResult.Characteristic;
            // Changes in RX subscriptions drive the tracking of the current session.
            _rxCharacteristic.SubscribedClientsChanged += _rxCharacteristic_SubscribedClientsChanged;

            _logger.Debug("Transfer RX characteristic Guid = " + TransferPcRxCharacteristicUuid + " created");

            var serviceData = new byte[]
            {
                0x01, // advertisement version
                0x00, // reserved for future use
                0x00, // flags: (bit 0: peripheral supports secure connections; bit 1: peripheral can accept unsecured access; bit 2: peripheral can accept very unsecure access)
                0x00, // reserved for future use
                0x00, // reserved for future use
                0x00, // reserved for future use
                0x00, // reserved for future use
                0x00, // reserved for future use
            };

            // The service is advertised as connectable and discoverable, with the eight
            // service-data bytes attached.
            _advParams = new GattServiceProviderAdvertisingParameters { IsConnectable = true, IsDiscoverable = true, ServiceData = serviceData.AsBuffer() };
            _serviceProvider.AdvertisementStatusChanged += ServiceProviderAdvertisementStatusChanged;
            // StartAdvertising returns without waiting for the outcome, which arrives through
            // AdvertisementStatusChanged, so the 0 returned below does not prove that advertising
            // is running.
            _serviceProvider.StartAdvertising(_advParams);

            _logger.Debug("ServiceProviderInitAsync Exit");
            _logger.Information("ScanService up and running");
            return 0;

        }
        #endregion

        /// <summary>
        /// Event handler
        /// </summary>
        #region EventHandler
        private void _rxCharacteristic_SubscribedClientsChanged(GattLocalCharacteristic sender, object args)
        {
            // At most one session is kept. Losing every subscriber clears it; without a session,
            // the first active subscriber is taken; with a session, only that same device's closed
            // session clears it.
            lock (_syncObj)
            {
                if (sender == null || sender.SubscribedClients == null) return;

                // Example: the connected phone unsubscribes, the count drops to 0 while a session
                // is set, so the session is cleared and MobileScanStarted is reported.
                if (sender.SubscribedClients.Count == 0 && _currentGattSession != null)
                {
                    _currentGattSession = null;
                    Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.MobileScanStarted));
                    return;
                }

                // No subscriber and no session: nothing changes.
                if (sender.SubscribedClients.Count == 0) return;

                if (_currentGattSession == null)
                {
                    foreach (var client in sender.SubscribedClients)
                    {
                        // The first subscriber, in SubscribedClients order, whose session is
                        // Active becomes current. If none is active, MobileScanStartedError is
                        // reported and no session is kept.
                        if (client.Session.SessionStatus != GattSessionStatus.Active) continue;
                        _currentGattSession = client.Session;
                        break;
                    }
                    if (_currentGattSession == null)
                    {
                        Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.MobileScanStartedError));
                        return;
                    }

                    Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.ConnectedSuccessfully));
                }
                else
                {
                    foreach (var client in sender.SubscribedClients)
                    {
                        // Clients are matched by an ordinal compare of device id, so other clients
                        // subscribing while a session is current do not replace it.
                        if (client.Session == null || string.CompareOrdinal(client.Session.DeviceId.Id, _currentGattSession.DeviceId.Id) != 0) continue;
                        // The matching client is still subscribed and its session is not Closed,
                        // so the current session is kept.
                        if (client.Session.SessionStatus != GattSessionStatus.Closed) break;
                        _currentGattSession = null;

                        Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.MobileScanStarted));
                        break;
                    }
                }
            }
            // Runs only after ConnectedSuccessfully or the existing-session branch, because the
            // earlier returns inside the lock skip it.
            _logger.Information("SubscribedClientsChanged for characteristic Guid = " + TransferPcRxCharacteristicUuid + "was send!");
        }

        /// <summary>
        /// Method named ServiceProviderAdvertisementStatusChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ServiceProviderAdvertisementStatusChanged(GattServiceProvider sender,
            GattServiceProviderAdvertisementStatusChangedEventArgs args)
        {
            _logger.Debug("Enter");

            _logger.Debug("New State = " + args.Status.ToString());
            lock (_syncObj)
            {
                // Any status other than Started drops a current session and reports
                // MobileScanStarted; this includes Stopped, Aborted and
                // StartedWithoutAllAdvertisementData. Without a session the change is only logged.
                if (args.Status != GattServiceProviderAdvertisementStatus.Started && _currentGattSession != null)
                {
                    _currentGattSession = null;
                    Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.MobileScanStarted));
                }
            }
            _logger.Debug("Exit");

        }

        /// <summary>
        /// Method TxCharacteristicWriteRequested
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private async void TxCharacteristicWriteRequested(GattLocalCharacteristic sender,
            GattWriteRequestedEventArgs args)
        {

            _logger.Debug("Start WriteRequested for characteristic Guid = " + TransferPcTxCharacteristicUuid + "was send!");
            lock (_syncObj)
            {
                // While _ignoreRead is set the write is dropped before any deferral or response,
                // and _dataReceived stays unsignalled.
                if (_ignoreRead) return;
            }

            var stored = false;
            try
            {
                // The deferral keeps the write request open across the await below and is
                // completed when the using block disposes it.
                using (Deferral deferral = args.GetDeferral())
                {
                    // GetRequestAsync can return null when the app has no access to the request,
                    // and that case only logs.
                    GattWriteRequest request = await args.GetRequestAsync();
                    lock (_syncObj)
                    {
                        if (request == null)
                        {
                            _logger.Debug("write request: no device access");
                            return;
                        }

                        // The whole written value is copied. Values shorter than 20 bytes are
                        // padded with zeros, so 12 bytes gain 8 zeros, and longer values are
                        // stored unchanged.
                        var reader = DataReader.FromBuffer(request.Value);
                        var data = new byte[request.Value.Length];
                        reader.ReadBytes(data);
                        var readBytes = new List<byte>(data);

                        if (readBytes.Count < 20)
                        {
                            int missing = 20 - readBytes.Count;
                            for (int i = 0; i < missing; i++)
                            {
                                readBytes.Add(0);
                            }
                        }

                        // The packet is stored under the same lock that ReadFromMobileAsync holds
                        // when it takes data out.
                        _transferProvider.AddNewData(readBytes);
                        stored = true;

                        if (_logger.IsMobileConnectionEnhancedLoggingEnabled())
                        {
                            LogUtils.LogByteArray(_logger, "Mobile send data = ", readBytes);
                        }

                        // Only a write with response needs Respond; a write without response gets
                        // no reply.
                        if (request.Option == GattWriteOption.WriteWithResponse)

                        {
                            request.Respond();
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure while reading the request tears down the service. A waiting writer
                // is not released and times out.
                _logger.Error(e, "Exception on characteristic write data. Mobile Scan has to be stopped.");
                StopMobileScan();
            }
            finally
            {
                // A waiting WriteToMobileAsync is released only once the reply data is stored.
                if (stored)
                {
                    _dataReceived.Set();
                }
            }


            _logger.Debug("End WriteRequested for characteristic Guid = " + TransferPcTxCharacteristicUuid + "was send!");

        }
        #endregion
    }

}
