/*
 * Fills the unique sensor lookup table with one mapping and builds the facade over the operating
 * system's Bluetooth channels. It then runs a 1.5 second scan and prints each distinct sensor with
 * its signal strength. Each distinct sensor is then connected, has its name at register 1600 read,
 * rewritten and read again, has register 0x1000A read, and is disconnected. Finally, firmware is
 * validated and flashed on the first sensor, and bytes are exchanged with a phone. The Program
 * instance is the delegate for all three event kinds, and it shares _found with the scan callback
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Arc.Common;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Arc.Communication.Uwp;

namespace UwpExample
{
    /// <summary>
    /// Runs the facade's jobs over the operating system's Bluetooth on the sensors and the phone
    /// that WINRT_BLUETOOTH_DEVICES describes; the sensor firmware file is the first argument.
    /// </summary>
    internal class Program : ISensorScanDelegate, ISensorConnectionDelegate, IMobileConnectionDelegate
    {
        private readonly List<SensorScanData> _found = new List<SensorScanData>();

        private static void Main(string[] args)
        {
            var firmware = args.Length > 0 ? args[0] : "examples/firmware/ODOUH_0120.hex";
            // The lookup table is filled before the facade is created and before any scan runs.
            UniqueSensorIdLookupTable.InitializeLookupTable(new List<UniqueSensorIdMap> { new UniqueSensorIdMap { SensorRef = "243560", SensorType = "DO Arc" } });
            var program = new Program();
            var loggingFactory = new LoggingFactory();
            var facade = new CommunicationFactory(loggingFactory).GetCommunicationHandler(new UwpSupportedChannelsProvider(loggingFactory));
            facade.RegisterForSensorConnectionEvents(program);
            facade.GetSupportedBluetoothFeatures(out var features);
            Console.WriteLine("bluetooth features: " + string.Join(", ", features));

            var scanMode = SensorScanMode.GetDefaultManualScanMode();
            Console.WriteLine("scan: " + facade.StartAdvertiserScan(scanMode, program));
            Thread.Sleep(1500);
            facade.StopAdvertiserScan();
            List<SensorScanData> sensors;
            lock (program._found)
            {
                // Keeps the first report per measuring point, in order of first appearance, as a
                // copy that later scan callbacks cannot change.
                sensors = program._found.GroupBy(s => s.MeasuringPoint).Select(g => g.First()).ToList();
            }
            foreach (var found in sensors)
            {
                Console.WriteLine($"sensor {found.MeasuringPoint} ({found.SensorType}, signal {found.Strength} dBm): " +
                                  string.Join(", ", found.Measurements.Select(m => $"channel {m.Channel} = {m.Value}")));
            }

            foreach (var sensor in sensors)
            {
                Console.WriteLine($"connect {sensor.MeasuringPoint}: " + facade.ConnectToSensor(sensor).Result);
                var name = facade.ReadRegister(sensor, 1600, 8).Result;
                Console.WriteLine("read 1600: " + NameText(name));
                // The new name is the measuring point plus -LAB, padded with spaces to 16 ASCII
                // characters: MP1 gives MP1-LAB followed by nine spaces. PadRight never shortens,
                // so a measuring point longer than 12 characters gives more than 16 bytes.
                // Encoding.ASCII turns any non-ASCII character into a question mark.
                var newName = Helper.ExchangeByteArrayOneByOne(Encoding.ASCII.GetBytes((sensor.MeasuringPoint + "-LAB").PadRight(16)), 0, 16);
                Console.WriteLine("write 1600: " + facade.WriteRegister(sensor, 1600, newName).Result);
                // Reading the same 8 at 1600 again shows whether the write took effect. NameText
                // prints only the code when no bytes came back.
                name = facade.ReadRegister(sensor, 1600, 8).Result;
                Console.WriteLine("read 1600: " + NameText(name));
                var production = facade.ReadRegister(sensor, 0x1000A, 4).Result;
                // A null Item2 is swapped for an empty array, so the field then prints as an empty
                // string.
                Console.WriteLine($"read ArcWi production data field 5: {production.Item1}, {Encoding.ASCII.GetString(production.Item2 ?? new byte[0])}");
                Console.WriteLine("disconnect: " + facade.DisconnectFromSensor(sensor).Result);
            }

            // sensors[0] throws ArgumentOutOfRangeException when the scan found nothing. The
            // update on the next line runs whatever this validation printed.
            Console.WriteLine("validate sensor firmware: " + facade.ValidateSensorFwFile(scanMode, sensors[0], firmware, 48, 0));
            var update = facade.UpdateSensor(scanMode, sensors[0], firmware, 48, 0, p => Console.WriteLine($"  progress {p}%"));
            Console.WriteLine($"update sensor firmware: {update.Result}, {update.PreviousFirmwareVersion} -> {update.NewFirmwareVersion}");

            Console.WriteLine("mobile scan: " + facade.StartMobileScan("ArcMobile", program));
            Thread.Sleep(1000);
            Console.WriteLine($"read from mobile: {facade.ReadFromMobile(out var data)}, {BitConverter.ToString(data ?? new byte[0])}");
            // The reads before and after this two-byte write show the incoming data both times,
            // and null data prints as empty.
            Console.WriteLine("write to mobile: " + facade.WriteToMobile(new byte[] { 0x30, 0x01 }, true));
            Console.WriteLine($"read from mobile: {facade.ReadFromMobile(out data)}, {BitConverter.ToString(data ?? new byte[0])}");
            Console.WriteLine("stop mobile scan: " + facade.StopMobileScan());

            facade.Exit().Wait();
            Console.WriteLine("exit");
        }

        /// <summary>
        /// The read code and, when the read gave data, the name it holds.
        /// </summary>
        private static string NameText(Tuple<int, byte[]> read)
            => read.Item2 == null ? read.Item1.ToString() : $"{read.Item1}, {Helper.ByteArrayFromModbusRegisterToEncodedString(read.Item2, 0, 16)}";

        public void AdvertiserScanStarted() => Console.WriteLine("scan started");

        public void AdvertiserScanStopped() => Console.WriteLine("scan stopped");

        public void NewDeviceScanResultAvailable(List<SensorScanData> scannedSensors, DeviceScanResult deviceScanResult)
        {
            // Appends every report, duplicates included, under the same lock that Main takes for
            // its snapshot. deviceScanResult is ignored.
            lock (_found)
            {
                _found.AddRange(scannedSensors);
            }
        }

        public void AdvancedDongle() => Console.WriteLine("advanced dongle");

        public void SensorConnectionStateChanged(SensorScanData sensor, ConnectionState connectionState)
            => Console.WriteLine($"sensor {sensor.MeasuringPoint}: {connectionState}");

        public void MobileConnectionStateChanged(ConnectionState newState) => Console.WriteLine("mobile: " + newState);
    }
}
