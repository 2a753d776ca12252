// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// the simulated COM ports and the devices behind them. They are read from the JSON file that
// the environment variable ARCCOMLIB_DEVICES names; without it there are no ports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ArcComLibDotNet
{
    internal class SimulatedWorld
    {
        public const string DevicesFileVariable = "ARCCOMLIB_DEVICES";

        public List<SimulatedPort> ComPorts { get; set; } = new List<SimulatedPort>();

        public static SimulatedWorld Load()
        {
            var path = Environment.GetEnvironmentVariable(DevicesFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new SimulatedWorld();
            }

            return JsonConvert.DeserializeObject<SimulatedWorld>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// A COM port and the converter or dongle plugged into it ("rs485", "zigbee" or "bluetooth").
    /// </summary>
    internal class SimulatedPort
    {
        public uint ComPortNumber { get; set; }
        public string FriendlyName { get; set; }
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public bool Available { get; set; } = true;
        public string Device { get; set; }
        public string PartNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; }
        public string AdapterFirmwareVersion { get; set; }
        public Dictionary<uint, string> ProductionData { get; set; } = new Dictionary<uint, string>();
        public List<SimulatedSensor> Sensors { get; set; } = new List<SimulatedSensor>();
        public SimulatedPhone Phone { get; set; }
    }

    internal class SimulatedSensor
    {
        private const uint MeasuringPointRegister = 0x640;

        public string MeasuringPoint { get; set; }
        public uint ModbusAddress { get; set; }
        public string SensorType { get; set; }
        public uint PmcStatus { get; set; }
        public byte[] RfAddress { get; set; } = new byte[0];
        public string RawReferenceNumber { get; set; } = string.Empty;
        public string RawSerialNumber { get; set; } = string.Empty;
        public List<Measurement> Measurements { get; set; } = new List<Measurement>();
        public string BaudRate { get; set; } = "e19200";
        public string Parity { get; set; } = "eNone";
        public string StopBits { get; set; } = "e2";

        /// <summary>Register address (hex) to content (hex).</summary>
        public Dictionary<string, string> Registers { get; set; } = new Dictionary<string, string>();
        public string Records { get; set; }
        public string FirmwareVersion { get; set; }
        public string AdapterFirmwareVersion { get; set; }
        public int ArcWiGeneration { get; set; }
        public Dictionary<uint, string> ProductionData { get; set; } = new Dictionary<uint, string>();

        public bool Matches(SensorProperties properties)
        {
            return properties.rfAddress != null && properties.rfAddress.Length > 0
                ? properties.rfAddress.SequenceEqual(RfAddress)
                : properties.modbusAddress == ModbusAddress;
        }

        public bool Answers(ComPortSettings settings, bool wired)
        {
            return !wired || (settings.baudRate.ToString() == BaudRate && settings.parity.ToString() == Parity
                                                                      && settings.stopBits.ToString() == StopBits);
        }

        public SensorProperties ToProperties()
        {
            return new SensorProperties
            {
                measuringPoint = MeasuringPoint,
                modbusAddress = ModbusAddress,
                sensorType = SensorType,
                pmcStatus = PmcStatus,
                rfAddress = RfAddress,
                rawReferenceNumber = RawReferenceNumber,
                rawSerialNumber = RawSerialNumber,
                measurements = Measurements.ToList()
            };
        }

        /// <summary>
        /// The measuring-point register 0x640 holds the sensor's one name, in bytes swapped per word.
        /// </summary>
        public bool TryReadRegister(uint address, out byte[] content)
        {
            var key = RegisterKey(address);
            content = address == MeasuringPointRegister ? SwapWordBytes(Encoding.ASCII.GetBytes(MeasuringPoint.PadRight(16)))
                : key == null ? null : Hex.ToBytes(Registers[key]);
            return content != null;
        }

        public void WriteRegister(uint address, byte[] content)
        {
            if (address == MeasuringPointRegister)
            {
                MeasuringPoint = Encoding.ASCII.GetString(SwapWordBytes(content)).Trim();
                return;
            }

            Registers[RegisterKey(address) ?? address.ToString("X4")] = Hex.FromBytes(content);
        }

        private static byte[] SwapWordBytes(byte[] data) => data.Select((b, i) => data[i ^ 1]).ToArray();

        private string RegisterKey(uint address) => Registers.Keys.FirstOrDefault(k => Convert.ToUInt32(k, 16) == address);
    }

    /// <summary>
    /// A phone that connects when the dongle advertises its device name, sends the messages it
    /// was given and sends back every frame it receives.
    /// </summary>
    internal class SimulatedPhone
    {
        public string DeviceName { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
    }

    internal static class Hex
    {
        public static byte[] ToBytes(string hex)
        {
            hex = (hex ?? string.Empty).Replace(" ", string.Empty);
            return Enumerable.Range(0, hex.Length / 2)
                .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
        }

        public static string FromBytes(byte[] data) => string.Concat(data.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// A firmware file as the simulated devices take it: Intel hex, data records before the end
    /// record, and after it the appendix record 0x0110 with the version in ASCII.
    /// </summary>
    internal class FirmwareImage
    {
        public int DataRecords { get; private set; }
        public string Version { get; private set; }

        public static int Load(string path, out FirmwareImage image)
        {
            image = null;
            if (!File.Exists(path))
            {
                return (int)ReturnValues.ErrFileOpenFailed;
            }

            var result = new FirmwareImage();
            var afterEnd = false;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.StartsWith(":") && l.Length >= 11))
            {
                var type = line.Substring(7, 2);
                if (type == "01" && !afterEnd)
                {
                    afterEnd = true;
                }
                else if (!afterEnd && type == "00")
                {
                    result.DataRecords++;
                }
                else if (afterEnd && line.Substring(3, 4) == "0110")
                {
                    var length = Convert.ToInt32(line.Substring(1, 2), 16);
                    result.Version = Encoding.ASCII.GetString(Hex.ToBytes(line.Substring(9, length * 2))).Trim();
                }
            }

            if (result.DataRecords == 0 || string.IsNullOrEmpty(result.Version))
            {
                return (int)ReturnValues.ErrFileWrongFw;
            }

            image = result;
            return 0;
        }

        /// <summary>
        /// Writes the data records one after another, reporting progress up to 100.
        /// </summary>
        public void Flash(AbstractCommunication.ProgressCallback progressCallback)
        {
            for (var record = 1; record <= DataRecords; record++)
            {
                progressCallback?.Invoke(100f * record / DataRecords);
            }
        }
    }
}
