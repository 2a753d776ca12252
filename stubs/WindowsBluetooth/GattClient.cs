// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): the GATT client side
// of Windows.Devices.Bluetooth.GenericAttributeProfile, talking to a simulated sensor.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public enum GattSessionStatus
    {
        Closed,
        Active
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        /// <summary>
        /// Always Success in this stub, while Windows reports failures such as Unreachable here.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        /// <summary>
        /// Fixed at Success as well, unlike Windows, which reports the outcome of the lookup.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>
    /// The sensor service: TX (written) and RX (read and notified), plain and, for an encrypted
    /// sensor, encrypted.
    /// </summary>
    public class GattDeviceService
    {
        private readonly SimulatedSensor _sensor;

        internal GattDeviceService(SimulatedSensor sensor)
        {
            _sensor = sensor;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            var characteristics = new List<GattCharacteristic>();
            for (int pair = 0; pair < (_sensor.Encrypted ? 2 : 1); pair++)
            {
                var rx = new GattCharacteristic(_sensor, SimulatedSensor.CharacteristicUuids[pair * 2 + 1],
                                                GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, pair == 1, null);
                characteristics.Add(new GattCharacteristic(_sensor, SimulatedSensor.CharacteristicUuids[pair * 2],
                                                           GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse, pair == 1, rx));
                characteristics.Add(rx);
            }
            return Task.FromResult(new GattCharacteristicsResult(characteristics));
        }
    }

    public class GattCharacteristic
    {
        private readonly SimulatedSensor _sensor;
        private readonly bool _encrypted;
        private readonly GattCharacteristic _replies;
        private byte[] _value;
        private bool _notifying;

        internal GattCharacteristic(SimulatedSensor sensor, Guid uuid, GattCharacteristicProperties properties, bool encrypted, GattCharacteristic replies)
        {
            _sensor = sensor;
            Uuid = uuid;
            CharacteristicProperties = properties;
            _encrypted = encrypted;
            _replies = replies;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Hands the frame to the sensor; its reply becomes the RX value and is notified.
        /// </summary>
        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!_sensor.Connected)
            {
                return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Unreachable));
            }
            if (_encrypted && !_sensor.Paired)
            {
                return Task.FromResult(new GattWriteResult(GattCommunicationStatus.AccessDenied));
            }

            // The write option is ignored, so both options reach the sensor alike, whereas in
            // Windows WriteWithoutResponse gets no acknowledgement from the device.
            var reply = _sensor.Answer(value.ToBytes());
            if (reply != null)
            {
                _replies._value = reply;
                if (_replies._notifying)
                {
                    _replies.ValueChanged?.Invoke(_replies, new GattValueChangedEventArgs(reply.AsBuffer()));
                }
            }
            return Task.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        /// <summary>
        /// The cache mode is ignored; Windows reads from the device for Uncached, while here the
        /// last reply stored by a TX write is returned.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(_value == null
                ? new GattReadResult(GattCommunicationStatus.ProtocolError, null)
                : new GattReadResult(GattCommunicationStatus.Success, _value.AsBuffer()));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            _notifying = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }

    public class GattSessionStatusChangedEventArgs
    {
        internal GattSessionStatusChangedEventArgs(GattSessionStatus status)
        {
            Status = status;
        }

        public GattSessionStatus Status { get; }
    }

    public class GattSession : IDisposable
    {
        internal GattSession(BluetoothDeviceId deviceId)
        {
            DeviceId = deviceId;
        }

        public BluetoothDeviceId DeviceId { get; }
        /// <summary>
        /// Setting it has no effect in this stub; in Windows it asks the system to keep the link to
        /// the device open while the session lives.
        /// </summary>
        public bool MaintainConnection { get; set; }
        public GattSessionStatus SessionStatus { get; private set; } = GattSessionStatus.Active;

        public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs> SessionStatusChanged;

        public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        {
            return Task.FromResult(new GattSession(deviceId));
        }

        public void Dispose()
        {
            SessionStatus = GattSessionStatus.Closed;
            SessionStatusChanged?.Invoke(this, new GattSessionStatusChangedEventArgs(SessionStatus));
        }
    }
}
