/*
 * Drives the communication facade through NativeSupportedChannelsProvider, with each test building
 * its own FacadeRecorder from the default or a temporary devices file. The recorder is both caller
 * and delegate, so the tests check returned error codes and the text recorded for scan, connection
 * and mobile callbacks. Sensors come from an advertiser scan through FacadeRecorder.Sensor before
 * any connection, and connection events are only recorded after RegisterForSensorConnectionEvents.
 * Firmware tests use files from FacadeRecorder.FirmwareFile, where the number of data records sets
 * the progress steps and the version record sets what validation compares.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Xunit;

namespace ArcCommunication.Tests.Native
{
    public class NativeFacadeTests
    {
        /// <summary>
        /// Passed wherever validation or update is expected to accept the caller; level 5 in the
        /// sensor firmware test gets UnknownOperatorLevel instead.
        /// </summary>
        private const uint OperatorLevelS = 48;

        [Fact]
        public void ListsComPortsWithFriendlyNames()
        {
            using var native = FacadeRecorder.Native();

            // The false argument is passed to GetComPorts; the same facade then lists the
            // available subset through GetAvailComPorts.
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.GetComPorts(out var all, false));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.GetAvailComPorts(out var available));

            // Port 7 appears in the full list but not among the available ports.
            Assert.Equal(new[] { 3, 4, 5, 7 }, all.Select(p => p.Port));
            Assert.Equal(new[] { 3, 4, 5 }, available.Select(p => p.Port));
            // The friendly name joins the product name with the port in brackets.
            Assert.Equal("USB-RS485 Cable (COM3)", all[0].FriendlyName);
            Assert.Equal("Zigbee Dongle (COM4)", all[1].FriendlyName);
        }

        [Fact]
        public void AdvertiserScanReportsSensorsOfAllChannels()
        {
            using var native = FacadeRecorder.Native();

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.StartAdvertiserScan(SensorScanMode.GetDefaultManualScanMode(), native));
            // A second start while a scan is running is refused with C_ERRC_SENSORSCANNING.
            Assert.Equal(ErrorCodes.C_ERRC_SENSORSCANNING, native.Facade.StartAdvertiserScan(SensorScanMode.GetDefaultManualScanMode(), native));
            Assert.True(native.WaitFor(() => native.Found.Select(s => s.MeasuringPoint).Distinct().Count() == 3));
            native.Facade.StopAdvertiserScan();

            // Descending order puts "started" before "advanced". The exact match also shows that
            // no "stopped" was recorded by this point, even though StopAdvertiserScan has already
            // been called.
            Assert.Equal(new[] { "started", "advanced" }, native.Events.Distinct().OrderByDescending(e => e));
            // TANK-1, TANK-2 and TANK-3 come from three different channels: wired, Zigbee and
            // Bluetooth.
            var wired = native.Found.First(s => s.MeasuringPoint == "TANK-1");
            Assert.Equal(CommunicationType.Wired1, wired.CommunicationType);
            Assert.Equal(7.02f, wired.Measurements.Single().Value);
            Assert.Equal(CommunicationType.Zigbee, native.Found.First(s => s.MeasuringPoint == "TANK-2").CommunicationType);
            Assert.Equal(CommunicationType.Bluetooth, native.Found.First(s => s.MeasuringPoint == "TANK-3").CommunicationType);
        }

        [Fact]
        public void ScanWithoutDevicesReportsStopped()
        {
            // The test never writes this file, and the scan then ends with "stopped" on its own
            // without reporting any sensor.
            using var native = FacadeRecorder.Native(Path.Combine(Path.GetTempPath(), "no-devices.json"));

            native.Facade.StartAdvertiserScan(SensorScanMode.GetDefaultManualScanMode(), native);
            Assert.True(native.WaitFor(() => native.Events.Contains("stopped")));
            native.Facade.StopAdvertiserScan();

            Assert.Empty(native.Found);
        }

        [Fact]
        public async Task ConnectReadWriteAndDisconnect()
        {
            using var native = FacadeRecorder.Native();
            var sensor = native.Sensor("TANK-1");
            Assert.True(native.Facade.RegisterForSensorConnectionEvents(native));
            // Registering the same delegate a second time returns false.
            Assert.False(native.Facade.RegisterForSensorConnectionEvents(native));

            // Writing before connecting is refused with ResourceBusy.
            Assert.Equal(ErrorCodes.ResourceBusy, await native.Facade.WriteRegister(sensor, 0x1000, new byte[] { 1, 2 }));
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(sensor));
            // A fresh scan result for the same measuring point counts as the connected sensor, so
            // a second connect returns AlreadyConnected.
            Assert.Equal(ErrorCodes.AlreadyConnected, await native.Facade.ConnectToSensor(native.Sensor("TANK-1")));

            var read = await native.Facade.ReadRegister(sensor, 0x1000, 8);
            Assert.Equal(ErrorCodes.C_ERRC_OK, read.Item1);
            // Only the first four of the 16 bytes read are turned into a float.
            Assert.Equal(25f, Helper.ByteArrayToFloat(read.Item2, 0));

            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.WriteRegister(sensor, 0x1000, new byte[] { 0x42, 0x48, 0, 0 }));
            // The four bytes written above read back as 50f.
            Assert.Equal(50f, Helper.ByteArrayToFloat((await native.Facade.ReadRegister(sensor, 0x1000, 4)).Item2, 0));

            // Register 0x640 (1600) holds the measuring point as 16 bytes with each byte pair
            // exchanged. Writing "PIPE-9  " renames the scanned object itself, with the padding
            // trimmed.
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.WriteRegister(sensor, 0x640, Helper.ExchangeByteArrayOneByOne(System.Text.Encoding.ASCII.GetBytes("PIPE-9  "), 0, 8)));
            Assert.Equal("PIPE-9", sensor.MeasuringPoint);

            var records = await native.Facade.ReadRecordData(sensor);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }, records.Item2);

            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.DisconnectAllSensors());
            // The connect event carries TANK-1 and the disconnect event carries PIPE-9, so the
            // name is read when each event is reported, after the rename.
            Assert.Equal(new[] { "TANK-1 ConnectedSuccessfully", "PIPE-9 DisconnectedSuccessfully" }, native.Events.Where(e => e.Contains("Success")));
            // Disconnecting a sensor that is already disconnected returns Disconnected.
            Assert.Equal(ErrorCodes.Disconnected, await native.Facade.DisconnectFromSensor(sensor));

            // A channel closed under a connected sensor releases it on disconnect.
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(sensor));
            native.Provider.GetChannel(CommunicationType.Wired1).CloseCommunication();
            // The result of this disconnect is not checked; the test only requires that the sensor
            // can be connected again afterwards.
            await native.Facade.DisconnectFromSensor(sensor);
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(sensor));
        }

        [Fact]
        public async Task LostSensorIsDisconnectedWhileAnotherChannelDisconnects()
        {
            var devices = Path.GetTempFileName();
            // One wired sensor on COM3 and one Zigbee sensor on COM4, so that the two sensors sit
            // on different channels.
            File.WriteAllText(devices, @"{ ""comPorts"": [
                { ""comPortNumber"": 3, ""manufacturerName"": ""FTDI"", ""productName"": ""USB-RS485 Cable"", ""device"": ""rs485"",
                  ""sensors"": [ { ""measuringPoint"": ""PIPE-1"", ""modbusAddress"": 1, ""registers"": { ""0800"": ""0001"" } } ] },
                { ""comPortNumber"": 4, ""device"": ""zigbee"",
                  ""sensors"": [ { ""measuringPoint"": ""LOST-2"", ""rfAddress"": ""ESIzRFVmd4g="", ""registers"": { ""1000"": ""41C80000"" } } ] } ] }");
            using var native = FacadeRecorder.Native(devices);
            // Registered before scanning so that every connection event for both sensors is
            // recorded.
            native.Facade.RegisterForSensorConnectionEvents(native);
            var lost = native.Sensor("LOST-2");
            var wired = native.Sensor("PIPE-1");

            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(lost));
            Assert.Equal(ErrorCodes.C_ERRC_OK, (await native.Facade.ReadRegister(lost, 0x1000, 2)).Item1);
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(wired));
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.DisconnectFromSensor(wired));

            // After the read, nothing in the test addresses LOST-2 again, so this event must come
            // from the facade itself once the wired sensor disconnects. The wait allows 20 seconds
            // instead of the default 15.
            Assert.True(native.WaitFor(() => native.Events.Contains("LOST-2 DisconnectedSuccessfully"), 20000));
        }

        [Fact]
        public void SensorFirmwareValidationAndUpdate()
        {
            using var native = FacadeRecorder.Native();
            var sensor = native.Sensor("TANK-1");
            var scanMode = SensorScanMode.GetDefaultManualScanMode();
            var progress = new List<float>();

            // With operator level 5 the check fails with UnknownOperatorLevel, even though the
            // file is one that passes with OperatorLevelS.
            Assert.Equal(ErrorCodes.UnknownOperatorLevel, native.Facade.ValidateSensorFwFile(scanMode, sensor, FacadeRecorder.FirmwareFile("S1.20"), 5, 0));
            Assert.Equal(ErrorCodes.eError_fileOpenFailed, native.Facade.ValidateSensorFwFile(scanMode, sensor, "missing.hex", OperatorLevelS, 0));
            // S1.10 is the version the sensor reports as previous in the update below, and a file
            // carrying that version is refused.
            Assert.Equal(ErrorCodes.eError_updateFwNotIdentical, native.Facade.ValidateSensorFwFile(scanMode, sensor, FacadeRecorder.FirmwareFile("S1.10"), OperatorLevelS, 0));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.ValidateSensorFwFile(scanMode, sensor, FacadeRecorder.FirmwareFile("S1.20"), OperatorLevelS, 0));

            // Four data records give four progress reports of 25 each. The dongle test below shows
            // the same pattern, with two records giving 50 and 100.
            var result = native.Facade.UpdateSensor(scanMode, sensor, FacadeRecorder.FirmwareFile("S1.20", 4), OperatorLevelS, 0, progress.Add);

            Assert.Equal(ErrorCodes.C_ERRC_OK, result.Result);
            Assert.Equal("S1.10", result.PreviousFirmwareVersion);
            Assert.Equal("S1.20", result.NewFirmwareVersion);
            Assert.Equal(new[] { 25f, 50f, 75f, 100f }, progress);
        }

        [Fact]
        public void WirelessAdaptersAndTheirFirmware()
        {
            using var native = FacadeRecorder.Native();
            var scanMode = SensorScanMode.GetDefaultManualScanMode();

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.GetWirelessAdapters(scanMode, out var adapters));
            // Adapters are listed as TANK-2 and then TANK-1, not in measuring point order.
            Assert.Equal(new[] { "TANK-2", "TANK-1" }, adapters.Select(a => a.MeasuringPoint));

            foreach (var adapter in adapters)
            {
                Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.ValidateWirelessAdapterFwFile(scanMode, adapter, FacadeRecorder.FirmwareFile("W2.00")));
                Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.UpdateWirelessAdapter(scanMode, adapter, FacadeRecorder.FirmwareFile("W2.00"), null));
                // After a successful update, the same version is refused, so each adapter now
                // reports W2.00.
                Assert.Equal(ErrorCodes.eError_updateFwNotIdentical, native.Facade.ValidateWirelessAdapterFwFile(scanMode, adapter, FacadeRecorder.FirmwareFile("W2.00")));
            }
        }

        [Fact]
        public void DongleFirmwareAvailabilityAndFeatures()
        {
            using var native = FacadeRecorder.Native();
            var progress = new List<float>();

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.IsBluetoothConnectionActive(out var bluetooth));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.IsZigbeeCommunicationAvailable(out var zigbee));
            Assert.True(bluetooth && zigbee && native.Facade.IsWirelessConnectionActive());

            // An empty version gives a zero-length version record, and the file is refused with
            // eError_fileWrongFW.
            Assert.Equal(ErrorCodes.eError_fileWrongFW, native.Facade.ValidateBluetoothDeviceFwFile(FacadeRecorder.FirmwareFile("")));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.ValidateBluetoothDeviceFwFile(FacadeRecorder.FirmwareFile("B1.10")));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.UpdateBluetoothDongle(FacadeRecorder.FirmwareFile("B1.10", 2), progress.Add));
            // Once the dongle runs B1.10, a file with that version is refused as not identical.
            Assert.Equal(ErrorCodes.eError_updateFwNotIdentical, native.Facade.ValidateBluetoothDeviceFwFile(FacadeRecorder.FirmwareFile("B1.10")));
            Assert.Equal(new[] { 50f, 100f }, progress);

            Assert.Equal(ErrorCodes.eError_updateFwNotIdentical, native.Facade.ValidateZigbeeDongleFwFile(FacadeRecorder.FirmwareFile("Z2.00")));
            // A null progress callback is accepted.
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.UpdateZigbeeDongle(FacadeRecorder.FirmwareFile("Z2.01"), null));

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.GetSupportedBluetoothFeatures(out var features));
            // Exactly one feature is reported.
            Assert.Equal(BluetoothFeature.BleCsd, Assert.Single(features));
        }

        [Fact]
        public void MobileScanExchangesDataWithThePhone()
        {
            using var native = FacadeRecorder.Native();

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.StartMobileScan("ArcMobile", native));
            // A second mobile scan while one is running is refused like a second advertiser scan.
            Assert.Equal(ErrorCodes.C_ERRC_SENSORSCANNING, native.Facade.StartMobileScan("ArcMobile", native));
            Assert.True(native.WaitFor(() => native.Events.Contains("mobile ConnectedSuccessfully"), 20000));

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.ReadFromMobile(out var hello));
            Assert.Equal("HELLO", System.Text.Encoding.ASCII.GetString(hello));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.WriteToMobile(new byte[] { 1, 2, 3 }, false));
            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.ReadFromMobile(out var echo));
            // A read returns 20 bytes: the three bytes written, followed by zero padding.
            Assert.Equal(20, echo.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, echo.Take(4));

            Assert.Equal(ErrorCodes.C_ERRC_OK, native.Facade.StopMobileScan());
            // The disconnect event from StopMobileScan is the last thing recorded.
            Assert.Equal("mobile DisconnectedSuccessfully", native.Events.Last());
        }

        [Fact]
        public async Task ExitDisconnectsAndClosesChannels()
        {
            // No using declaration here, because Exit is called and awaited directly in the test.
            var native = FacadeRecorder.Native();
            var sensor = native.Sensor("TANK-3");
            native.Facade.RegisterForSensorConnectionEvents(native);
            Assert.Equal(ErrorCodes.C_ERRC_OK, await native.Facade.ConnectToSensor(sensor));

            await native.Facade.Exit();

            Assert.False(native.Facade.IsWirelessConnectionActive());
            // After Exit, a read is refused with ResourceBusy, the same code as a write before
            // connecting.
            Assert.Equal(ErrorCodes.ResourceBusy, (await native.Facade.ReadRegister(sensor, 0x800, 2)).Item1);
            // Exit records no disconnect event for TANK-3; only the connect event is present.
            Assert.Equal(new[] { "TANK-3 ConnectedSuccessfully" }, native.Events.Where(e => e.StartsWith("TANK")));
        }
    }
}
