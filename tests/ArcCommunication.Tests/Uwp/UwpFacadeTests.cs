/*
 * Runs the communication facade through UwpSupportedChannelsProvider against the simulated
 * Bluetooth radio that UwpDevices.Facade installs, with sensors, a phone and firmware files built
 * by UwpDevices. Each test sets up only the devices it needs and then works with the facade
 * through a FacadeRecorder, blocking on the returned tasks with Result or Wait. Scanning,
 * connecting, register access, pairing, firmware validation and update, and the phone transfer are
 * each checked by the error codes returned and the values read back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Windows.Devices.Bluetooth.Simulation;
using Xunit;
using static ArcCommunication.Tests.Uwp.UwpDevices;

namespace ArcCommunication.Tests.Uwp
{
    public class UwpFacadeTests
    {
        /// <summary>
        /// Passed as the operator level in every firmware call in this file.
        /// </summary>
        private const uint OperatorLevelS = 48;

        [Fact]
        public void ScanReportsSensorsOfEveryAdvertisementFormat()
        {
            // The lookup table is initialised before the scan, so that TANK-5's reference number
            // can be resolved to a sensor type.
            UniqueSensorIdLookupTable.InitializeLookupTable(new List<UniqueSensorIdMap>
            {
                new UniqueSensorIdMap { SensorRef = "243560", SensorType = "DO Arc" }
            });
            var reference = new byte[] { 0x00, 0x00, 0x03, 0xB7, 0x68 };
            var legacy50 = new SimulatedSensor
            {
                Address = "C4:7F:51:00:00:50",
                Advertisements =
                {
                    Hex(Bytes(0x12, reference, 0x00, 0x00, 0x01, 0x00, 0x00, 0x30, 0x39, 0x00, 0x00, 0x00, 0x05, new byte[3])),
                    Hex(Bytes(0x13, Encoding.ASCII.GetBytes("TANK-5".PadRight(16)), new byte[3])),
                    Hex(Bytes(0x14, 0x00, 0x00, 0x00, 0x00, 2, BigEndian(8.5f), 6, BigEndian(21.5f), new byte[5])),
                    Hex(Bytes(0x15, new byte[19]))
                }
            };
            var extended = new SimulatedSensor
            {
                Address = "C4:7F:51:00:00:51",
                Advertisements = { Hex(Extended50("TANK-6")) }
            };
            using var uwp = Facade(Sensor40("TANK-4"), legacy50, extended);

            uwp.Facade.StartAdvertiserScan(SensorScanMode.GetDefaultManualScanMode(), uwp);
            // The three sensors use three advertisement formats: BLE 4.0, legacy BLE 5.0 and
            // extended BLE 5.0.
            Assert.True(uwp.WaitFor(() => uwp.Found.Select(s => s.MeasuringPoint).Distinct().Count() == 3));
            uwp.Facade.StopAdvertiserScan();

            // A sensor can be reported more than once, so the first entry of each measuring point
            // is kept.
            var sensors = uwp.Found.GroupBy(s => s.MeasuringPoint).ToDictionary(g => g.Key, g => g.First());
            Assert.Equal("pH", sensors["TANK-4"].SensorType);
            // Values come from the Swapped floats in Sensor40's advertisements, where the
            // advertised numbers 1 and 5 appear next to units 2 and 32.
            Assert.Equal(new[] { (1u, 7.02f, 2u), (6u, 25.3f, 32u) }, sensors["TANK-4"].Measurements.Select(m => (m.Channel, m.Value, m.Unit)));
            Assert.Equal(CommunicationType.Bluetooth, sensors["TANK-4"].CommunicationType);
            Assert.Equal(("DO Arc", "243560", "12345"), (sensors["TANK-5"].SensorType, sensors["TANK-5"].RawReferenceNumber, sensors["TANK-5"].RawSerialNumber));
            // The advertised numbers 2 and 6 are reported as channels 1 and 3.
            Assert.Equal(new[] { (1u, 8.5f), (3u, 21.5f) }, sensors["TANK-5"].Measurements.Select(m => (m.Channel, m.Value)));
            Assert.Equal("2", sensors["TANK-6"].RawExtensionNumber);
            Assert.Equal(new[] { (1u, 9.25f, 4u), (2u, 19f, 64u) }, sensors["TANK-6"].Measurements.Select(m => (m.Channel, m.Value, m.Unit)));
        }

        [Fact]
        public void ConnectedSensorReadsAndWritesRegisters()
        {
            using var uwp = Facade(Sensor40("TANK-4"));
            var sensor = uwp.Sensor("TANK-4");
            uwp.Facade.RegisterForSensorConnectionEvents(uwp);

            // The connection event is recorded synchronously enough that Contains succeeds on the
            // next line without waiting.
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.ConnectToSensor(sensor).Result);
            Assert.Contains("TANK-4 ConnectedSuccessfully", uwp.Events);

            var name = uwp.Facade.ReadRegister(sensor, 1600, 8).Result;
            // Eight registers give 16 bytes, and the measuring point, stored padded to 16
            // characters, is decoded without the padding.
            Assert.Equal("TANK-4", Helper.ByteArrayFromModbusRegisterToEncodedString(name.Item2, 0, 16));
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.WriteRegister(sensor, 0x1000, new byte[] { 0x41, 0xC8, 0x00, 0x00 }).Result);
            Assert.Equal(new byte[] { 0x41, 0xC8, 0x00, 0x00 }, uwp.Facade.ReadRegister(sensor, 0x1000, 2).Result.Item2);
            // An address the simulated sensor does not hold is refused with InvalidFunctionCode.
            Assert.Equal(ErrorCodes.InvalidFunctionCode, uwp.Facade.ReadRegister(sensor, 0x3000, 2).Result.Item1);
            var production = uwp.Facade.ReadRegister(sensor, 0x1000A, 4).Result;
            // The production data stored as "ARCW1234" is returned with each byte pair swapped.
            Assert.Equal((ErrorCodes.Ok, "RAWC2143"), (production.Item1, Encoding.ASCII.GetString(production.Item2)));

            Assert.Equal(ErrorCodes.Ok, uwp.Facade.DisconnectFromSensor(sensor).Result);
            // After disconnecting, a read is refused with DeviceNotReady.
            Assert.Equal(ErrorCodes.DeviceNotReady, uwp.Facade.ReadRegister(sensor, 1600, 8).Result.Item1);
        }

        [Fact]
        public void EncryptedSensorAnswersOnlyOncePaired()
        {
            var paired = Sensor40("TANK-4");
            paired.Encrypted = true;
            paired.Pin = "000000";
            var refused = Sensor40("TANK-7", "C4:7F:51:00:00:47");
            refused.Encrypted = true;
            refused.Pin = "123456";
            using var uwp = Facade(paired, refused);

            var sensor = uwp.Sensor("TANK-4");
            // The result of the connect is not checked; the read below decides whether the sensor
            // answered.
            uwp.Facade.ConnectToSensor(sensor).Wait();
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.ReadRegister(sensor, 1600, 8).Result.Item1);
            uwp.Facade.DisconnectFromSensor(sensor).Wait();

            sensor = uwp.Sensor("TANK-7");
            uwp.Facade.ConnectToSensor(sensor).Wait();
            // Connecting succeeds, but a read from the sensor with the other PIN fails with
            // ReadFailed.
            Assert.Equal(ErrorCodes.ReadFailed, uwp.Facade.ReadRegister(sensor, 1600, 8).Result.Item1);
            refused.Paired = true;
            // Once the sensor is marked as paired, the same connection answers without
            // reconnecting.
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.ReadRegister(sensor, 1600, 8).Result.Item1);
        }

        [Fact]
        public void FirmwareValidationRulesRefuseUnsuitedFiles()
        {
            var withoutBank = Sensor40("TANK-8", "C4:7F:51:00:00:48");
            withoutBank.Registers.Clear();
            using var uwp = Facade(Sensor40("TANK-4"), withoutBank);
            var sensor = uwp.Sensor("TANK-4");
            var scanMode = SensorScanMode.GetDefaultManualScanMode();
            // Each call writes a new firmware file. The local function captures the variable
            // sensor, so the reassignment further down redirects later calls to TANK-8.
            int Validate(string name, string version, string min, string max, string bootLoader = "BL.02.00")
                => uwp.Facade.ValidateSensorFwFile(scanMode, sensor, FirmwareFile(name, version, min, max, bootLoader), OperatorLevelS, 0);

            // The name prefix and version match the sensor's ODOUH.03.0110, that version lies
            // between the lowest and highest version, and the boot loader matches the sensor's
            // BL.02.00.
            Assert.Equal(ErrorCodes.Ok, Validate("ODOUH_0120.hex", "ODOUH.03.0120", "ODOUH.02.0000", "ODOUH.04.9999"));
            // A boot loader other than the sensor's BL.02.00 is refused with the raw code 0x3F.
            Assert.Equal(0x3F, Validate("ODOUH_0120.hex", "ODOUH.03.0120", "ODOUH.02.0000", "ODOUH.04.9999", "BL.01.00"));
            // A file name whose prefix differs from the version inside the file is refused.
            Assert.Equal(ErrorCodes.eError_fileWrongFW, Validate("LDOUH_0120.hex", "ODOUH.03.0120", "ODOUH.02.0000", "ODOUH.04.9999"));
            Assert.Equal(ErrorCodes.eError_fileWrongFW, Validate("LDOUH_0120.hex", "LDOUH.03.0120", "LDOUH.02.0000", "LDOUH.04.9999"));
            // The sensor's current version ODOUH.03.0110 lies outside the range 05.0000 to
            // 05.9999, so the file is refused.
            Assert.Equal(ErrorCodes.eError_fileWrongFW, Validate("ODOUH_0120.hex", "ODOUH.05.0120", "ODOUH.05.0000", "ODOUH.05.9999"));
            Assert.Equal(ErrorCodes.eError_fileWrongFW, Validate("ODOUH_0120.hex", "ODOUH.02.0120", "ODOUH.01.0000", "ODOUH.02.9999"));
            sensor = uwp.Sensor("TANK-8");
            // TANK-8 had its bank register cleared, and validation then fails with
            // InvalidFunctionCode, the same code as reading an unknown register.
            Assert.Equal(ErrorCodes.InvalidFunctionCode, Validate("ODOUH_0120.hex", "ODOUH.03.0120", "ODOUH.02.0000", "ODOUH.04.9999"));
        }

        [Fact]
        public void FirmwareUpdateReachesHundredAndReadsBackTheNewVersion()
        {
            using var uwp = Facade(Sensor40("TANK-4"));
            var sensor = uwp.Sensor("TANK-4");
            var progress = new List<float>();

            var result = uwp.Facade.UpdateSensor(SensorScanMode.GetDefaultManualScanMode(), sensor,
                                                 FirmwareFile("ODOUH_0120.hex", "ODOUH.03.0120", "ODOUH.02.0000", "ODOUH.04.9999"), OperatorLevelS, 0, progress.Add);

            Assert.Equal((ErrorCodes.Ok, "ODOUH.03.0110", "ODOUH.03.0120"), (result.Result, result.PreviousFirmwareVersion, result.NewFirmwareVersion));
            Assert.Equal(100f, progress.Last());
            // OrderBy is stable, so equality holds only if the progress values never decrease.
            Assert.Equal(progress.OrderBy(p => p), progress);
        }

        [Fact]
        public void PhoneConnectsAndExchangesDataThroughTheTransferService()
        {
            using var uwp = Facade();

            Assert.Equal(ErrorCodes.Ok, uwp.Facade.StartMobileScan("ArcMobile", uwp));
            Assert.True(uwp.WaitFor(() => uwp.Events.Contains("mobile ConnectedSuccessfully")));
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.ReadFromMobile(out var hello));
            // Trailing zero bytes are trimmed before the text is compared.
            Assert.Equal("HELLO", Encoding.ASCII.GetString(hello).TrimEnd('\0'));

            Assert.Equal(ErrorCodes.Ok, uwp.Facade.WriteToMobile(new byte[] { 0x30, 0x01 }, true));
            Assert.Equal(ErrorCodes.Ok, uwp.Facade.ReadFromMobile(out var echo));
            // Two written bytes come back padded with 18 zeros to 20 bytes.
            Assert.Equal(new byte[] { 0x30, 0x01 }.Concat(new byte[18]), echo);

            Assert.Equal(ErrorCodes.Ok, uwp.Facade.StopMobileScan());
            Assert.Contains("mobile DisconnectedSuccessfully", uwp.Events);
        }
    }
}
