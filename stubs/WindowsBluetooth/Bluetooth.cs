// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): the adapter and the
// LE devices of Windows.Devices.Bluetooth over the simulated radio (Simulation.cs).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public enum BluetoothCacheMode
    {
        Cached,
        Uncached
    }

    /// <summary>
    /// Holds only the first two members of the Windows enum, which also reports errors such as a
    /// disconnected device or missing support.
    /// </summary>
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable
    }

    public class BluetoothDeviceId
    {
        public BluetoothDeviceId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class BluetoothAdapter
    {
        public string DeviceId { get; private set; }
        public bool IsPeripheralRoleSupported { get; private set; }

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            var adapter = SimulatedRadio.Current.Adapter;
            return Task.FromResult(adapter == null
                ? null
                : new BluetoothAdapter { DeviceId = adapter.DeviceId, IsPeripheralRoleSupported = adapter.PeripheralRoleSupported });
        }
    }

    /// <summary>
    /// A sensor in reach; it connects when its GATT services are asked for and disconnects when
    /// disposed.
    /// </summary>
    public class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedSensor _sensor;

        private BluetoothLEDevice(SimulatedSensor sensor)
        {
            _sensor = sensor;
            BluetoothAddress = sensor.BluetoothAddress;
            DeviceId = sensor.DeviceId;
            BluetoothDeviceId = new BluetoothDeviceId(DeviceId);
        }

        public ulong BluetoothAddress { get; }
        public string DeviceId { get; }
        public BluetoothDeviceId BluetoothDeviceId { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// Null when no sensor has the address; throws the "device not available" HRESULT when the
        /// radio has no adapter.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var radio = SimulatedRadio.Current;
            if (radio.Adapter == null)
            {
                throw new COMException("The device is not ready for use.", unchecked((int)0x800710DF));
            }

            var sensor = radio.Sensors.FirstOrDefault(s => s.BluetoothAddress == bluetoothAddress);
            return Task.FromResult(sensor == null ? null : new BluetoothLEDevice(sensor));
        }

        /// <summary>
        /// The cache mode is ignored in this stub; in Windows, Uncached makes the system ask the
        /// device instead of returning cached services.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            _sensor.Connected = true;
            if (ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                ConnectionStatus = BluetoothConnectionStatus.Connected;
                ConnectionStatusChanged?.Invoke(this, null);
            }

            var services = serviceUuid == SimulatedSensor.ServiceUuid ? new[] { new GattDeviceService(_sensor) } : new GattDeviceService[0];
            return Task.FromResult(new GattDeviceServicesResult(services));
        }

        public void Dispose()
        {
            _sensor.Connected = false;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }
    }
}
