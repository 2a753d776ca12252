/*
 * Drives one communication facade, built over the native channels, through a fixed console
 * sequence: it lists and registers COM ports, scans for sensors for 1.5 seconds and prints each
 * distinct sensor. It then connects to the first wired sensor to read, write and reread register
 * 0x1000 and read its records. After that it validates and flashes sensor, wireless adapter and
 * dongle firmware from the firmware folder, prints Bluetooth and Zigbee state, and exchanges bytes
 * with a phone. The one Program instance is the scan, sensor connection and mobile connection
 * delegate, and scan callbacks fill _found, which Main copies under the same lock once the scan
 * has stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Arc.Common;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Arc.Communication.NativeWrapper;

namespace NativeExample
{
    /// <summary>
    /// Runs the facade's jobs over the native channels on the devices that ARCCOMLIB_DEVICES
    /// describes; firmware files come from the folder given as first argument.
    /// </summary>
    internal class Program : ISensorScanDelegate, ISensorConnectionDelegate, IMobileConnectionDelegate
    {
        /// <summary>
        /// Holds every sensor the scan reports, duplicates included. NewDeviceScanResultAvailable
        /// appends to it and Main copies it, and both lock on the list itself, so the copy never
        /// sees a half-done AddRange.
        /// </summary>
        private readonly List<SensorScanData> _found = new List<SensorScanData>();

        private static void Main(string[] args)
        {
            // Without an argument the folder is the relative path examples/firmware, resolved
            // against the working directory. sensor.hex, adapter.hex and dongle.hex are all taken
            // from it.
            var firmware = args.Length > 0 ? args[0] : "examples/firmware";
            var program = new Program();
            var loggingFactory = new LoggingFactory();
            var facade = new CommunicationFactory(loggingFactory)
                .GetCommunicationHandler(new NativeSupportedChannelsProvider(loggingFactory));

            facade.GetComPorts(out var ports, false);
            ports.ForEach(p => Console.WriteLine($"COM port {p.Port}: {p.FriendlyName} ({p.ManufacturerName})"));
            facade.GetAvailComPorts(out var available);
            Console.WriteLine("available: " + string.Join(", ", available.Select(p => p.Port)));
            // Builds one SupportedComPort from the manufacturer and product names of each listed
            // port, so every port just listed is registered. Two ports with the same names give
            // two equal entries.
            facade.SetSupportedComPorts(ports.Select(p => new SupportedComPort { ManufacturerName = p.ManufacturerName, ProductName = p.ProductName }).ToList());
            facade.RegisterForSensorConnectionEvents(program);

            var scanMode = SensorScanMode.GetDefaultManualScanMode();
            Console.WriteLine("scan: " + facade.StartAdvertiserScan(scanMode, program));
            // The scan runs for a fixed 1.5 seconds, and only sensors reported before the lock
            // below is taken reach the snapshot.
            Thread.Sleep(1500);
            facade.StopAdvertiserScan();
            List<SensorScanData> sensors;
            lock (program._found)
            {
                // Keeps the first report per measuring point, in order of first appearance:
                // reports A, B, A give A, B. ToList makes a copy, so later callbacks cannot change
                // sensors.
                sensors = program._found.GroupBy(s => s.MeasuringPoint).Select(g => g.First()).ToList();
            }

            foreach (var sensor in sensors)
            {
                Console.WriteLine($"sensor {sensor.MeasuringPoint} ({sensor.SensorType}) over {sensor.CommunicationType}: " +
                                  string.Join(", ", sensor.Measurements.Select(m => $"channel {m.Channel} = {m.Value}")));
            }

            // Picks the first distinct sensor with a wired communication type. If there is none,
            // First throws InvalidOperationException and the run ends here.
            var wired = sensors.First(s => CommunicationTypeHelper.IsWiredCommunicationType(s.CommunicationType));
            Console.WriteLine("connect: " + facade.ConnectToSensor(wired).Result);
            // Item1 is the call's code and Item2 the 4 bytes read. The read at 60 repeats this
            // after the write, so the two printed values show whether the write took effect.
            var read = facade.ReadRegister(wired, 0x1000, 4).Result;
            Console.WriteLine($"read 0x1000: {read.Item1}, value {Helper.ByteArrayToFloat(read.Item2, 0)}");
            Console.WriteLine("write 0x1000: " + facade.WriteRegister(wired, 0x1000, Helper.UIntToByteArray(0x42480000)).Result);
            read = facade.ReadRegister(wired, 0x1000, 4).Result;
            Console.WriteLine($"read 0x1000: {read.Item1}, value {Helper.ByteArrayToFloat(read.Item2, 0)}");
            var records = facade.ReadRecordData(wired).Result;
            // A null record array is swapped for an empty one, which prints as an empty string,
            // because BitConverter.ToString throws on null.
            Console.WriteLine($"records: {records.Item1}, {BitConverter.ToString(records.Item2 ?? new byte[0])}");
            Console.WriteLine("disconnect: " + facade.DisconnectFromSensor(wired).Result);

            var sensorFirmware = Path.Combine(firmware, "sensor.hex");
            // The update on the next line runs whatever this validation printed. Both calls get
            // the same scan mode, sensor and the numbers 48 and 0.
            Console.WriteLine("validate sensor firmware: " + facade.ValidateSensorFwFile(scanMode, wired, sensorFirmware, 48, 0));
            var update = facade.UpdateSensor(scanMode, wired, sensorFirmware, 48, 0, p => Console.WriteLine($"  progress {p}%"));
            Console.WriteLine($"update sensor firmware: {update.Result}, {update.PreviousFirmwareVersion} -> {update.NewFirmwareVersion}");

            Console.WriteLine("wireless adapters: " + facade.GetWirelessAdapters(scanMode, out var adapters) + ", " +
                              string.Join(", ", adapters.Select(a => a.MeasuringPoint)));
            foreach (var adapter in adapters)
            {
                var adapterFirmware = Path.Combine(firmware, "adapter.hex");
                // An interpolated string evaluates its holes left to right, so each adapter is
                // validated against adapter.hex before it is updated. The update gets no progress
                // callback.
                Console.WriteLine($"adapter {adapter.MeasuringPoint}: validate {facade.ValidateWirelessAdapterFwFile(scanMode, adapter, adapterFirmware)}, " +
                                  $"update {facade.UpdateWirelessAdapter(scanMode, adapter, adapterFirmware, null)}");
            }

            facade.IsBluetoothConnectionActive(out var bluetooth);
            facade.IsZigbeeCommunicationAvailable(out var zigbee);
            Console.WriteLine($"bluetooth {bluetooth}, zigbee {zigbee}, wireless {facade.IsWirelessConnectionActive()}");
            var dongleFirmware = Path.Combine(firmware, "dongle.hex");
            // The same dongle.hex goes to both the Bluetooth and the Zigbee dongle, and by the
            // same left-to-right order each dongle is validated before it is updated.
            Console.WriteLine($"bluetooth dongle firmware: validate {facade.ValidateBluetoothDeviceFwFile(dongleFirmware)}, update {facade.UpdateBluetoothDongle(dongleFirmware, null)}");
            Console.WriteLine($"zigbee dongle firmware: validate {facade.ValidateZigbeeDongleFwFile(dongleFirmware)}, update {facade.UpdateZigbeeDongle(dongleFirmware, null)}");
            facade.GetSupportedBluetoothFeatures(out var features);
            Console.WriteLine("bluetooth features: " + string.Join(", ", features));

            Console.WriteLine("mobile scan: " + facade.StartMobileScan("ArcMobile", program));
            Thread.Sleep(9000);
            Console.WriteLine($"read from mobile: {facade.ReadFromMobile(out var data)}, {BitConverter.ToString(data ?? new byte[0])}");
            // The reads on either side of this three-byte write show the incoming data before and
            // after it, and null data prints as empty.
            Console.WriteLine("write to mobile: " + facade.WriteToMobile(new byte[] { 1, 2, 3 }, false));
            Console.WriteLine($"read from mobile: {facade.ReadFromMobile(out data)}, {BitConverter.ToString(data ?? new byte[0])}");
            Console.WriteLine("stop mobile scan: " + facade.StopMobileScan());

            facade.Exit().Wait();
            Console.WriteLine("exit");
        }

        public void AdvertiserScanStarted() => Console.WriteLine("scan started");

        public void AdvertiserScanStopped() => Console.WriteLine("scan stopped");

        /// <summary>
        /// Appends every report, so repeated reports of one sensor pile up until Main removes the
        /// duplicates. deviceScanResult is ignored.
        /// </summary>
        public void NewDeviceScanResultAvailable(List<SensorScanData> scannedSensors, DeviceScanResult deviceScanResult)
        {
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
