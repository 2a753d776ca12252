// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): the GATT server side
// of Windows.Devices.Bluetooth.GenericAttributeProfile (the local adapter in the peripheral role),
// with the simulated phone as its client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattProtectionLevel
    {
        /// <summary>
        /// The only level here; Windows also has levels that require authentication or encryption.
        /// </summary>
        Plain
    }

    public enum GattServiceProviderAdvertisementStatus
    {
        Created,
        Stopped,
        Started
    }

    public class GattServiceProviderResult
    {
        internal GattServiceProviderResult(BluetoothError error, GattServiceProvider serviceProvider)
        {
            Error = error;
            ServiceProvider = serviceProvider;
        }

        public BluetoothError Error { get; }
        public GattServiceProvider ServiceProvider { get; }
    }

    public class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        internal GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus status)
        {
            Status = status;
        }

        public GattServiceProviderAdvertisementStatus Status { get; }
    }

    public class GattServiceProviderAdvertisingParameters
    {
        public bool IsConnectable { get; set; }
        public bool IsDiscoverable { get; set; }
        public IBuffer ServiceData { get; set; }
    }

    public class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public string UserDescription { get; set; }
    }

    public class GattLocalCharacteristicResult
    {
        internal GattLocalCharacteristicResult(GattLocalCharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public BluetoothError Error => BluetoothError.Success;
        public GattLocalCharacteristic Characteristic { get; }
    }

    public class GattClientNotificationResult
    {
        /// <summary>
        /// Always Success in this stub, unlike Windows, which reports per client whether the
        /// notification went out.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
    }

    public class GattSubscribedClient
    {
        internal GattSubscribedClient(GattSession session, SimulatedPhone phone)
        {
            Session = session;
            Phone = phone;
        }

        public GattSession Session { get; }
        internal SimulatedPhone Phone { get; }
    }

    public class GattWriteRequest
    {
        internal GattWriteRequest(byte[] value)
        {
            Value = value.AsBuffer();
        }

        public IBuffer Value { get; }
        /// <summary>
        /// Fixed here; in Windows it tells which of the two options the client used.
        /// </summary>
        public GattWriteOption Option => GattWriteOption.WriteWithResponse;

        /// <summary>
        /// Does nothing in this stub; in Windows it sends the write response to the client.
        /// </summary>
        public void Respond()
        {
        }
    }

    public class GattWriteRequestedEventArgs
    {
        private readonly GattWriteRequest _request;

        internal GattWriteRequestedEventArgs(GattWriteRequest request)
        {
            _request = request;
        }

        public Deferral GetDeferral()
        {
            return new Deferral();
        }

        public Task<GattWriteRequest> GetRequestAsync()
        {
            return Task.FromResult(_request);
        }
    }

    public class GattServiceProvider
    {
        private GattServiceProvider()
        {
            Service = new GattLocalService();
        }

        public GattLocalService Service { get; }

        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs> AdvertisementStatusChanged;

        /// <summary>
        /// The service UUID is ignored here, while Windows creates the service under it.
        /// </summary>
        public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        {
            return Task.FromResult(SimulatedRadio.Current.Adapter == null
                ? new GattServiceProviderResult(BluetoothError.RadioNotAvailable, null)
                : new GattServiceProviderResult(BluetoothError.Success, new GattServiceProvider()));
        }

        /// <summary>
        /// The radio reports the started advertisement on another thread, as does the phone that
        /// a connectable advertisement brings shortly after.
        /// </summary>
        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            Task.Run(() => AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus.Started)));
            var phone = SimulatedRadio.Current.Phone;
            if (phone != null && parameters.IsConnectable)
            {
                Task.Delay(200).ContinueWith(_ => phone.Connect(Service));
            }
        }

        public void StopAdvertising()
        {
            SimulatedRadio.Current.Phone?.Disconnect();
            AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus.Stopped));
        }
    }

    public class GattLocalService
    {
        private readonly List<GattLocalCharacteristic> _characteristics = new List<GattLocalCharacteristic>();

        public IReadOnlyList<GattLocalCharacteristic> Characteristics => _characteristics;

        /// <summary>
        /// Only the properties are kept: the UUID, protection level and user description are
        /// ignored, whereas Windows exposes them on the created characteristic.
        /// </summary>
        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
        {
            var characteristic = new GattLocalCharacteristic(parameters.CharacteristicProperties);
            _characteristics.Add(characteristic);
            return Task.FromResult(new GattLocalCharacteristicResult(characteristic));
        }
    }

    public class GattLocalCharacteristic
    {
        private readonly List<GattSubscribedClient> _subscribedClients = new List<GattSubscribedClient>();

        internal GattLocalCharacteristic(GattCharacteristicProperties properties)
        {
            CharacteristicProperties = properties;
        }

        public GattCharacteristicProperties CharacteristicProperties { get; }
        public IReadOnlyList<GattSubscribedClient> SubscribedClients => _subscribedClients.ToList();

        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs> WriteRequested;
        public event TypedEventHandler<GattLocalCharacteristic, object> SubscribedClientsChanged;

        public Task<IReadOnlyList<GattClientNotificationResult>> NotifyValueAsync(IBuffer value)
        {
            IReadOnlyList<GattClientNotificationResult> results = SubscribedClients.Select(client =>
            {
                client.Phone.Receive(value.ToBytes());
                return new GattClientNotificationResult();
            }).ToList();
            return Task.FromResult(results);
        }

        internal void Subscribe(GattSubscribedClient client)
        {
            _subscribedClients.Add(client);
            SubscribedClientsChanged?.Invoke(this, null);
        }

        internal void Unsubscribe(GattSubscribedClient client)
        {
            if (_subscribedClients.Remove(client))
            {
                SubscribedClientsChanged?.Invoke(this, null);
            }
        }

        internal void Write(byte[] value)
        {
            WriteRequested?.Invoke(this, new GattWriteRequestedEventArgs(new GattWriteRequest(value)));
        }
    }
}
