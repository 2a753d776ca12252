using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Arc.Communication.Common;
using Arc.Communication.Uwp;
using Windows.Devices.Bluetooth.Simulation;

namespace ArcCommunication.Tests.Uwp
{
    /// <summary>
    /// Builds what the Bluetooth stand-in's sensors send and what firmware files hold, in the
    /// formats the part parses.
    /// </summary>
    internal static class UwpDevices
    {
        public const string Legacy40 = "C4:7F:51:00:00:40";

        public static FacadeRecorder Facade(params SimulatedSensor[] sensors)
        {
            SimulatedRadio.Current = new SimulatedRadio
            {
                Sensors = sensors.ToList(),
                Phone = new SimulatedPhone { Messages = { Hex(Encoding.ASCII.GetBytes("HELLO")) } }
            };
            return new FacadeRecorder(loggingFactory => new UwpSupportedChannelsProvider(loggingFactory));
        }

        /// <summary>
        /// A BLE 4.0 sensor advertising its measuring point, type and channels 1 and 6, with the
        /// versions and firmware bank that a firmware update reads.
        /// </summary>
        public static SimulatedSensor Sensor40(string measuringPoint, string address = Legacy40)
        {
            return new SimulatedSensor
            {
                Address = address,
                Advertisements = Advertisements40(measuringPoint).Select(Hex).ToList(),
                TextRegisters = { { 1600, measuringPoint.PadRight(16) }, { 0x0408, "ODOUH.03.0110".PadRight(16) }, { 0x0418, "BL.02.00".PadRight(16) } },
                Registers = { { 0x2120, "0000000000010000" } },
                ProductionData = { { 5, Hex(Encoding.ASCII.GetBytes("ARCW1234")) } }
            };
        }

        /// <summary>
        /// BLE 4.0 advertisements: measuring point, PMC1 description, PMC1 and PMC6 registers.
        /// </summary>
        public static byte[][] Advertisements40(string measuringPoint)
        {
            return new[]
            {
                Bytes(0x00, 0x06, 0x3F, Register(measuringPoint)),
                Bytes(0x00, 0x08, 0x1F, Register("pH")),
                Bytes(0x00, 0x08, 0x29, 1, Swapped(7.02f), Swapped(0u), Swapped(0f), Swapped(14f)),
                Bytes(0x00, 0x09, 0x69, 5, Swapped(25.3f), Swapped(0u), Swapped(-5f), Swapped(130f))
            };
        }

        /// <summary>
        /// A BLE 5.0 extended advertisement with channels 1 and 2.
        /// </summary>
        public static byte[] Extended50(string measuringPoint)
        {
            return Bytes(0x01, 0x00, 0x00, 0x03, 0xB7, 0x68, 0x00, 0x00, 0x02, 0x00, 0x00, 0x30, 0x3A, 0x00,
                         Encoding.ASCII.GetBytes(measuringPoint.PadRight(16)), new byte[36], 0x00, 0x00, 0x00, 0x03,
                         BigEndian(9.25f), 0x00, 0x00, 0x00, 0x04, BigEndian(19f), 0x00, 0x00, 0x00, 0x40);
        }

        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);

        public static byte[] Bytes(params object[] parts)
        {
            return parts.SelectMany(p => p is byte[] bytes ? bytes : new[] { Convert.ToByte(p) }).ToArray();
        }

        /// <summary>
        /// Text as sensor registers hold it: 16 characters, the two bytes of each register swapped.
        /// </summary>
        public static byte[] Register(string text)
        {
            return Helper.ExchangeByteArrayOneByOne(Encoding.ASCII.GetBytes(text.PadRight(16)), 0, 16);
        }

        public static byte[] BigEndian(float value) => Enumerable.Reverse(BitConverter.GetBytes(value)).ToArray();

        public static byte[] Swapped(float value) => Helper.ExchangeByteArrayPairwise(BigEndian(value), 0, 4);

        public static byte[] Swapped(uint value) => Helper.ExchangeByteArrayPairwise(Helper.UIntToByteArray(value), 0, 4);

        /// <summary>
        /// A Bluetooth firmware hex file: one bank whose image starts with the new version, then
        /// after the end record the date, version, lowest and highest version and boot loader.
        /// </summary>
        public static string FirmwareFile(string name, string version, string min, string max, string bootLoader = "BL.02.00")
        {
            var image = Encoding.ASCII.GetBytes(version.PadRight(16)).Concat(Enumerable.Range(0, 128).Select(i => (byte)i)).ToArray();
            var lines = new List<string> { ":020000040000FA" };
            lines.AddRange(Enumerable.Range(0, image.Length / 16).Select(i => Record(i * 16, image.Skip(i * 16).Take(16).ToArray())));
            lines.Add(":00000001FF");
            var strings = new[] { "2026-12-14", version, min, max, "", "", "", "", bootLoader };
            lines.AddRange(strings.Select((text, i) => Record(i * 16, Encoding.ASCII.GetBytes(text.PadRight(16)))));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            return path;
        }

        private static string Record(int address, byte[] data) => $":10{address:X4}00{Hex(data)}00";
    }
}
