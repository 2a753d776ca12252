// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): device information and
// pairing of Windows.Devices.Enumeration for the simulated sensors. A sensor with a "pin" asks for
// it (ProvidePin), the others only for a confirmation.
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds : uint
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    /// <summary>
    /// Only four of the Windows statuses; Windows has many more failure reasons, and its numbers
    /// for AlreadyPaired and Failed differ from these.
    /// </summary>
    public enum DevicePairingResultStatus
    {
        Paired,
        NotReadyToPair,
        AlreadyPaired,
        Failed
    }

    /// <summary>
    /// Windows also has OperationAlreadyInProgress and AccessDenied, so its number for Failed
    /// differs from the one here.
    /// </summary>
    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired,
        Failed
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    public class DeviceInformation
    {
        private DeviceInformation(SimulatedSensor sensor)
        {
            Name = sensor.Name;
            Pairing = new DeviceInformationPairing(sensor);
        }

        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            var sensor = SimulatedRadio.Current.Sensors.FirstOrDefault(s => s.DeviceId == deviceId);
            if (sensor == null)
            {
                throw new ArgumentException("No device with the id " + deviceId);
            }
            return Task.FromResult(new DeviceInformation(sensor));
        }
    }

    public class DeviceInformationPairing
    {
        private readonly SimulatedSensor _sensor;

        internal DeviceInformationPairing(SimulatedSensor sensor)
        {
            _sensor = sensor;
            Custom = new DeviceInformationCustomPairing(sensor);
        }

        public bool IsPaired => _sensor.Paired;
        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            var status = _sensor.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            _sensor.Paired = false;
            return Task.FromResult(new DeviceUnpairingResult(status));
        }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind)
        {
            PairingKind = pairingKind;
        }

        public DevicePairingKinds PairingKind { get; }
        internal bool Accepted { get; private set; }
        internal string Pin { get; private set; }

        public void Accept()
        {
            Accepted = true;
        }

        public void Accept(string pin)
        {
            Accepted = true;
            Pin = pin;
        }
    }

    public class DeviceInformationCustomPairing
    {
        private readonly SimulatedSensor _sensor;

        internal DeviceInformationCustomPairing(SimulatedSensor sensor)
        {
            _sensor = sensor;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            if (_sensor.Paired)
            {
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired));
            }

            var kind = _sensor.Pin == null ? DevicePairingKinds.ConfirmOnly : DevicePairingKinds.ProvidePin;
            if (!pairingKindsSupported.HasFlag(kind))
            {
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.NotReadyToPair));
            }

            var request = new DevicePairingRequestedEventArgs(kind);
            PairingRequested?.Invoke(this, request);
            _sensor.Paired = request.Accepted && (_sensor.Pin == null || _sensor.Pin == request.Pin);
            return Task.FromResult(new DevicePairingResult(_sensor.Paired ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.Failed));
        }
    }
}
