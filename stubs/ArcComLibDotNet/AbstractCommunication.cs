// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// a port is opened on the simulated devices that ARCCOMLIB_DEVICES describes, and each call is
// answered from them and from what earlier calls wrote.
using System.Collections.Generic;
using System.Linq;

namespace ArcComLibDotNet
{
    public abstract class AbstractCommunication
    {
        public delegate void ProgressCallback(float progress);

        public enum EArcWiType
        {
            eArcNone = 0,
            ArcWiPivot4BC = 10
        }

        private readonly SimulatedWorld _world = SimulatedWorld.Load();
        private ComPortSettings _settings;
        internal SimulatedPort Port;
        internal SimulatedSensor Connected;

        /// <summary>
        /// "rs485", "zigbee" or "bluetooth"; null takes every port.
        /// </summary>
        internal abstract string DeviceKind { get; }

        public List<ArcComPortProperties> GetComPortList(bool onlyAvailable)
        {
            return _world.ComPorts
                .Where(p => (DeviceKind == null || p.Device == DeviceKind) && (!onlyAvailable || p.Available))
                .Select(p => new ArcComPortProperties
                {
                    friendlyName = p.FriendlyName,
                    manufacturerName = p.ManufacturerName,
                    productName = p.ProductName,
                    comPortNumber = p.ComPortNumber
                }).ToList();
        }

        public int OpenComPort(int comPort, int readTimeout, int writeTimeout, ComPortSettings settings)
        {
            var port = _world.ComPorts.FirstOrDefault(p => p.ComPortNumber == comPort);
            if (port == null || !port.Available || (DeviceKind != null && port.Device != DeviceKind))
            {
                return (int)ReturnValues.ErrOpenComPortFailed;
            }

            Port = port;
            _settings = settings;
            return 0;
        }

        public int CloseComPort()
        {
            Port = null;
            Connected = null;
            return 0;
        }

        public int GetSensorList(List<SensorProperties> sensors)
        {
            if (Port == null)
            {
                return (int)ReturnValues.ErrComPortNotOpen;
            }

            sensors.AddRange(AnsweringSensors().Select(s => s.ToProperties()));
            return 0;
        }

        public int ConnectToSensor(SensorProperties sensor)
        {
            var found = Find(sensor, out var result);
            Connected = found ?? Connected;
            return result;
        }

        public int DisconnectFromSensor(SensorProperties sensor)
        {
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            Connected = null;
            return 0;
        }

        public int ReadFromSensor(SensorProperties sensor, uint address, uint length, out byte[] content)
        {
            content = null;
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            if (!Connected.TryReadRegister(address, out var register))
            {
                return (int)ReturnValues.ErrReadFailed;
            }

            content = new byte[length];
            System.Array.Copy(register, content, System.Math.Min(length, register.Length));
            return 0;
        }

        public int WriteToSensor(SensorProperties sensor, uint address, byte[] content)
        {
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            Connected.WriteRegister(address, content);
            return 0;
        }

        public int ValidateSensorFwFile(SensorProperties sensor, string path, string opLevel, uint opLevelPwd)
        {
            return ValidateSensorFirmware(sensor, path, out _, out _);
        }

        /// <summary>
        /// The first version is the one before the update, the second the one after it.
        /// </summary>
        public int UpdateSensor(SensorProperties sensor, string path, string opLevel, uint opLevelPwd,
            ref string previousVersion, ref string newVersion, ProgressCallback progressCallback)
        {
            var result = ValidateSensorFirmware(sensor, path, out var target, out var image);
            if (result != 0)
            {
                return result;
            }

            previousVersion = target.FirmwareVersion;
            image.Flash(progressCallback);
            target.FirmwareVersion = image.Version;
            newVersion = target.FirmwareVersion;
            return 0;
        }

        /// <summary>
        /// The sensors behind the open port that answer this communication: a dongle's sensors
        /// only through that dongle's own kind, the converter's only through RS485.
        /// </summary>
        internal IEnumerable<SimulatedSensor> AnsweringSensors()
        {
            return Port == null || Port.Device != (DeviceKind ?? "rs485")
                ? Enumerable.Empty<SimulatedSensor>()
                : Port.Sensors.Where(s => s.Answers(_settings, Port.Device == "rs485"));
        }

        internal SimulatedSensor Find(SensorProperties sensor, out int result)
        {
            var found = AnsweringSensors().FirstOrDefault(s => s.Matches(sensor));
            result = Port == null ? (int)ReturnValues.ErrComPortNotOpen
                : found == null ? (int)ReturnValues.ErrUnknownSensor : 0;
            return found;
        }

        internal static int LoadNewFirmware(string path, string currentVersion, out FirmwareImage image)
        {
            var result = FirmwareImage.Load(path, out image);
            return result == 0 && image.Version == currentVersion ? (int)ReturnValues.ErrFwIdentical : result;
        }

        internal int UpdateFirmware(string path, System.Func<string> current, System.Action<string> store, ProgressCallback progressCallback)
        {
            FirmwareImage image = null;
            var result = Port == null ? (int)ReturnValues.ErrComPortNotOpen : LoadNewFirmware(path, current(), out image);
            if (result == 0)
            {
                image.Flash(progressCallback);
                store(image.Version);
            }

            return result;
        }

        private int ValidateSensorFirmware(SensorProperties sensor, string path, out SimulatedSensor target, out FirmwareImage image)
        {
            image = null;
            target = Find(sensor, out var result);
            return result != 0 ? result : LoadNewFirmware(path, target.FirmwareVersion, out image);
        }
    }
}
