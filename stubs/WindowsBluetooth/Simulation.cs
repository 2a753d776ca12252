// Stand-in for the Windows Runtime Bluetooth API (see README, "Stand-ins"): the radio and the
// devices in its reach. They are read from the JSON file that the environment variable
// WINRT_BLUETOOTH_DEVICES names (without it there is no adapter), or set by a test through
// SimulatedRadio.Current.
//   - A sensor advertises its "advertisements" (hex) as manufacturer data and answers the frames
//     written to its TX characteristic from a register map ("registers": hex bytes from a register
//     on, "textRegisters": text stored as the sensor stores it, two characters a register with
//     their bytes swapped) and "productionData" fields. Written registers read back. Firmware
//     packages (0x40..0x43, 72 bytes a package) are collected; a validation package whose CRC
//     matches the image ends the update, and the image's first 16 bytes, its version text, become
//     the firmware version (register 0x0408). With "encrypted" it also offers the encrypted
//     characteristics, which answer only once paired (with "pin", if it asks for one).
//   - The phone connects when the PC advertises a connectable GATT service: it subscribes to the
//     service's notifying characteristic, writes its "messages" to the writable one, and writes
//     back every notification it receives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth.Simulation
{
    public class SimulatedRadio
    {
        public const string DevicesFileVariable = "WINRT_BLUETOOTH_DEVICES";
        private static SimulatedRadio _current;

        public static SimulatedRadio Current
        {
            get { return _current ?? (_current = Load()); }
            set { _current = value; }
        }

        public SimulatedAdapter Adapter { get; set; } = new SimulatedAdapter();
        public List<SimulatedSensor> Sensors { get; set; } = new List<SimulatedSensor>();
        public SimulatedPhone Phone { get; set; }

        private static SimulatedRadio Load()
        {
            var path = Environment.GetEnvironmentVariable(DevicesFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new SimulatedRadio { Adapter = null };
            }

            return JsonConvert.DeserializeObject<SimulatedRadio>(File.ReadAllText(path));
        }

        internal static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", string.Empty);
            return Enumerable.Range(0, hex.Length / 2).Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
        }
    }

    public class SimulatedAdapter
    {
        public string DeviceId { get; set; } = "BluetoothAdapter";
        public bool PeripheralRoleSupported { get; set; } = true;
    }

    public class SimulatedSensor
    {
        internal static readonly Guid ServiceUuid = Guid.Parse("AD18F000-4703-C3A0-824E-165A8A27EC01");
        internal static readonly Guid[] CharacteristicUuids =
        {
            Guid.Parse("AD18F101-4703-C3A0-824E-165A8A27EC01"), Guid.Parse("AD18F102-4703-C3A0-824E-165A8A27EC01"),
            Guid.Parse("AD18F103-4703-C3A0-824E-165A8A27EC01"), Guid.Parse("AD18F104-4703-C3A0-824E-165A8A27EC01")
        };
        private const uint FirmwareVersionRegister = 0x0408;
        private const uint FirmwareUpdateRegister = 0x2120;

        private Dictionary<uint, byte[]> _words;
        private readonly List<byte> _image = new List<byte>();
        private readonly byte[] _package = new byte[72];

        public string Address { get; set; }
        public string Name { get; set; }
        public short Rssi { get; set; } = -60;
        public List<string> Advertisements { get; set; } = new List<string>();
        public Dictionary<uint, string> Registers { get; set; } = new Dictionary<uint, string>();
        public Dictionary<uint, string> TextRegisters { get; set; } = new Dictionary<uint, string>();
        public Dictionary<byte, string> ProductionData { get; set; } = new Dictionary<byte, string>();
        public bool Encrypted { get; set; }
        public bool Paired { get; set; }
        public string Pin { get; set; }

        [JsonIgnore]
        public bool Connected { get; internal set; }

        internal ulong BluetoothAddress => ulong.Parse(Address.Replace(":", string.Empty), NumberStyles.HexNumber);

        internal string DeviceId => "BluetoothLE#" + Address;

        private Dictionary<uint, byte[]> Words
        {
            get
            {
                if (_words == null)
                {
                    _words = new Dictionary<uint, byte[]>();
                    foreach (var register in Registers)
                    {
                        SetWords(register.Key, SimulatedRadio.Hex(register.Value));
                    }
                    foreach (var register in TextRegisters)
                    {
                        SetText(register.Key, Encoding.ASCII.GetBytes(register.Value));
                    }
                }
                return _words;
            }
        }

        /// <summary>
        /// The reply to a frame written to the TX characteristic, or null when none is due.
        /// Register frames carry the register address less one.
        /// </summary>
        internal byte[] Answer(byte[] frame)
        {
            var address = (uint)((frame[1] << 8) | frame[2]) + 1;
            switch (frame[0])
            {
                case 0x00:
                    var words = Enumerable.Range(0, (frame[3] << 8) | frame[4]).Select(i => Words.TryGetValue(address + (uint)i, out var word) ? word : null).ToList();
                    return words.Contains(null) ? IllegalAddress(frame) : frame.Take(3).Concat(words.SelectMany(w => w)).ToArray();
                case 0x10:
                    SetWords(address, frame.Skip(3).ToArray());
                    if (address == FirmwareUpdateRegister)
                    {
                        _image.Clear();
                    }
                    return frame.Take(3).ToArray();
                case 0x50:
                    return ProductionData.TryGetValue(frame[2], out var field) ? frame.Concat(SimulatedRadio.Hex(field)).ToArray() : IllegalAddress(frame);
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                    Array.Copy(frame, 2, _package, (frame[0] - 0x40) * 18, 18);
                    return frame[0] == 0x43 ? new byte[] { 0x43, frame[1], StorePackage() } : null;
            }
            return null;
        }

        private static byte[] IllegalAddress(byte[] frame)
        {
            return new byte[] { (byte)(frame[0] | 0x20), frame[1], frame[2], 0x00, 0x02 };
        }

        /// <summary>
        /// Adds a firmware package to the image, or checks the image against a validation package
        /// (0xC0 0xDE pairs and the image's CRC) and takes its version: 0x06 accepted, 0x15 refused.
        /// </summary>
        private byte StorePackage()
        {
            if (Enumerable.Range(0, 68).Any(i => _package[i] != (i % 2 == 0 ? 0xC0 : 0xDE)))
            {
                _image.AddRange(_package);
                return 0x06;
            }

            uint crc = 0xFFFFFFFF;
            foreach (var b in _image)
            {
                crc ^= (uint)b << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            if (crc != (uint)((_package[68] << 24) | (_package[69] << 16) | (_package[70] << 8) | _package[71]))
            {
                return 0x15;
            }

            SetText(FirmwareVersionRegister, _image.Take(16).ToArray());
            // The sensor restarts on the new firmware: the update register holds its bank again.
            SetWords(FirmwareUpdateRegister, SimulatedRadio.Hex(Registers[FirmwareUpdateRegister]));
            _image.Clear();
            return 0x06;
        }

        private void SetWords(uint register, byte[] bytes)
        {
            for (int i = 0; i + 1 < bytes.Length; i += 2)
            {
                Words[register + (uint)i / 2] = new[] { bytes[i], bytes[i + 1] };
            }
        }

        private void SetText(uint register, byte[] text)
        {
            var padded = text.Concat(Enumerable.Repeat((byte)' ', text.Length % 2)).ToArray();
            SetWords(register, padded.Select((b, i) => padded[i ^ 1]).ToArray());
        }
    }

    public class SimulatedPhone
    {
        private GattSession _session;
        private GattSubscribedClient _client;
        private GattLocalService _service;

        public string DeviceId { get; set; } = "Phone";
        public List<string> Messages { get; set; } = new List<string>();

        /// <summary>
        /// The notifications the phone received.
        /// </summary>
        [JsonIgnore]
        public List<byte[]> Received { get; } = new List<byte[]>();

        internal void Connect(GattLocalService service)
        {
            _service = service;
            _session = new GattSession(new BluetoothDeviceId(DeviceId));
            _client = new GattSubscribedClient(_session, this);
            Characteristic(GattCharacteristicProperties.Notify)?.Subscribe(_client);
            foreach (var message in Messages)
            {
                Characteristic(GattCharacteristicProperties.Write)?.Write(SimulatedRadio.Hex(message));
            }
        }

        internal void Disconnect()
        {
            _session?.Dispose();
            Characteristic(GattCharacteristicProperties.Notify)?.Unsubscribe(_client);
            _service = null;
        }

        internal void Receive(byte[] value)
        {
            lock (Received)
            {
                Received.Add(value);
            }
            Characteristic(GattCharacteristicProperties.Write)?.Write(value);
        }

        private GattLocalCharacteristic Characteristic(GattCharacteristicProperties property)
        {
            return _service?.Characteristics.FirstOrDefault(c => c.CharacteristicProperties.HasFlag(property));
        }
    }
}
