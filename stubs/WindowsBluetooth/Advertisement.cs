// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): the advertisement
// watcher of Windows.Devices.Bluetooth.Advertisement. While started it receives, every 100 ms on
// another thread, the advertisements of each simulated sensor that is not connected.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEManufacturerData
    {
        internal BluetoothLEManufacturerData(byte[] data)
        {
            Data = data.AsBuffer();
        }

        public IBuffer Data { get; }
    }

    public class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource _stop;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            // Without an adapter this stub just does nothing, while Windows aborts the watcher and
            // raises its Stopped event.
            if (_stop != null || SimulatedRadio.Current.Adapter == null)
            {
                return;
            }

            var stop = _stop = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var sensor in SimulatedRadio.Current.Sensors.Where(s => !s.Connected).ToList())
                    {
                        foreach (var advertisement in sensor.Advertisements)
                        {
                            var args = new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = sensor.BluetoothAddress, RawSignalStrengthInDBm = sensor.Rssi };
                            args.Advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(SimulatedRadio.Hex(advertisement)));
                            Received?.Invoke(this, args);
                        }
                    }
                    await Task.Delay(100);
                }
            });
        }

        public void Stop()
        {
            _stop?.Cancel();
            _stop = null;
        }
    }
}
