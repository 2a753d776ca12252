/*
 * Covers shared rules of the common communication library: scan mode validity and cloning,
 * big-endian register conversions, CRC-32, operator level codes, ArcWi production field numbers,
 * the sensor type lookup table, the scan filter that prefers wired sensors, equality of scan data
 * and ports, measurement channel formatting and the periodic scheduler. The serial settings enums
 * come in through the SettingsEnums extern alias. UniqueSensorIdLookupTable is initialised
 * statically, so its test fills the table itself before looking anything up.
 */
extern alias SettingsEnums;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Arc.Common;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using SettingsEnums::ArcComLibDotNet.ComPortSettings;
using Xunit;

namespace ArcCommunication.Tests.Common
{
    public class CommonRulesTests
    {
        [Fact]
        public void ScanModeValidity()
        {
            // The default manual mode is valid; even parity makes it invalid until the stop bits
            // become e0, so validity depends on the pair.
            var manual = SensorScanMode.GetDefaultManualScanMode();
            Assert.True(manual.IsValid());
            manual.Parity = EParity.eEven;
            Assert.False(manual.IsValid());
            manual.StopBits = EStopBit.e0;
            Assert.True(manual.IsValid());

            // Clone gives an equal object that is not the same instance.
            var clone = manual.Clone();
            Assert.Equal(manual, clone);
            Assert.NotSame(manual, clone);

            // Without the flag each baud rate yields four valid modes and with it nine, and every
            // generated mode passes IsValid.
            var all = SensorScanMode.GetAllValidScanModes(false);
            Assert.Equal(SensorScanMode.GetAllBaudRates().Count() * 4, all.Count);
            Assert.All(all, mode => Assert.True(mode.IsValid()));
            Assert.Equal(SensorScanMode.GetAllBaudRates().Count() * 9, SensorScanMode.GetAllValidScanModes(true).Count);
        }

        [Fact]
        public void RegisterBytesAreMostSignificantFirst()
        {
            // Offset 1 skips 0xAA; values read high byte first, so 12 34 gives 0x1234 and 12 34 56
            // 78 gives 0x12345678.
            var data = new byte[] { 0xAA, 0x12, 0x34, 0x56, 0x78 };
            Assert.Equal(0x1234, Helper.ByteArrayToUShort(data, 1));
            Assert.Equal(0x12345678u, Helper.ByteArrayToUInt(data, 1));
            Assert.Equal(new byte[] { 0x12, 0x34 }, Helper.UShortToByteArray(0x1234));
            // 0x3FC00000 is the IEEE 754 single-precision pattern of 1.5, written big-endian and
            // read back.
            Assert.Equal(1.5f, Helper.ByteArrayToFloat(Helper.UIntToByteArray(0x3FC00000), 0));
            Assert.Equal(0x0102030405060708ul, Helper.ByteArrayToULong(Helper.ULongToByteArray(0x0102030405060708ul), 0));
            // Over this range 1 2 3 4 becomes 3 4 1 2, the two-byte halves trading places.
            Assert.Equal(new byte[] { 3, 4, 1, 2 }, Helper.ExchangeByteArrayPairwise(new byte[] { 1, 2, 3, 4 }, 0, 4));
            // The register text has its characters swapped and trailing spaces dropped, so B A 20
            // 20 reads "AB".
            Assert.Equal("AB", Helper.ByteArrayFromModbusRegisterToEncodedString(new byte[] { (byte)'B', (byte)'A', 0x20, 0x20 }, 0, 4));
            Assert.Equal(32u, Helper.ExtendUnitByte(5));
            Assert.Equal(0u, Helper.ExtendUnitByte(32));
        }

        [Fact]
        public void Crc32OfCheckString()
        {
            // CRC-32/MPEG-2 check value of "123456789".
            Assert.Equal(0x0376E6E7u, new CrcCalculation().Crc32Ethernet(System.Text.Encoding.ASCII.GetBytes("123456789"), 9));
        }

        [Fact]
        public void OperatorLevels()
        {
            // Code 48 converts to "S"; code 5 is unknown, returns UnknownOperatorLevel and leaves
            // the out value null.
            Assert.Equal(ErrorCodes.Ok, OperatorLevelUtils.ConvertOpLevel(48, out var level));
            Assert.Equal("S", level);
            Assert.Equal(ErrorCodes.UnknownOperatorLevel, OperatorLevelUtils.ConvertOpLevel(5, out level));
            Assert.Null(level);
        }

        [Fact]
        public void ArcWiFieldNumbers()
        {
            // 0x1000A gives field 5, while 0x1000B and 0x10030 give 0; 0x10010 gives field 2 with
            // the second argument true, and 0x640 is not a production data register.
            Assert.Equal(5u, ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(0x1000A));
            Assert.Equal(0u, ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(0x1000B));
            Assert.Equal(0u, ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(0x10030));
            Assert.Equal(2u, ArcWiAdapterUtils.GetArcWiProductionDataFieldNumber(0x10010, true));
            Assert.False(ArcWiAdapterUtils.IsArcWiProductionDataRegister(0x640));
        }

        [Fact]
        public void SensorTypeLookup()
        {
            // An entry with an ExtensionNr matches only that extension; one without it serves any
            // other extension of the same SensorRef; an unknown SensorRef yields an empty string.
            UniqueSensorIdLookupTable.InitializeLookupTable(new List<UniqueSensorIdMap>
            {
                new UniqueSensorIdMap { SensorRef = "100", ExtensionNr = "1", SensorType = "pH" },
                new UniqueSensorIdMap { SensorRef = "100", SensorType = "Any" },
            });

            Assert.Equal("pH", UniqueSensorIdLookupTable.GetSensorType("100", "1"));
            Assert.Equal("Any", UniqueSensorIdLookupTable.GetSensorType("100", "2"));
            Assert.Equal(string.Empty, UniqueSensorIdLookupTable.GetSensorType("200", "1"));
        }

        [Fact]
        public void ScanFilterPrefersWiredSensor()
        {
            SensorScanData Sensor(CommunicationType type, string point, byte address)
                => new SensorScanData { CommunicationType = type, MeasuringPoint = point, RfAddress = new[] { address } };
            // The wired and Bluetooth sensors share measuring point MP1, while the Zigbee one is
            // alone on MP2.
            var wired = Sensor(CommunicationType.Wired1, "MP1", 1);
            var ble = Sensor(CommunicationType.Bluetooth, "MP1", 2);
            var zigbee = Sensor(CommunicationType.Zigbee, "MP2", 3);

            var result = SensorScanFilter.GetInstance(new LoggingFactory())
                .Filter(new List<Arc.Communication.Common.Interfaces.ICommunicationChannel>(), new List<SensorScanData> { wired, ble, zigbee });

            // Of the MP1 pair only the wired sensor survives, the Zigbee sensor stays, and the
            // result keeps input order.
            Assert.Equal(new[] { wired, zigbee }, result);
        }

        [Fact]
        public void IdentitiesWithoutAddressOrNamesHashAndCompare()
        {
            var ble = new SensorScanData { CommunicationType = CommunicationType.Bluetooth, SensorType = "pH" };
            var same = new SensorScanData { CommunicationType = CommunicationType.Bluetooth, SensorType = "pH" };
            var addressed = new SensorScanData { CommunicationType = CommunicationType.Bluetooth, SensorType = "pH", RfAddress = new byte[] { 1 } };

            // Two Bluetooth records with the same sensor type and no RfAddress hash and compare
            // equal, so the set keeps one.
            Assert.Single(new HashSet<SensorScanData> { ble, same });
            // An RfAddress makes them differ, checked in both directions so Equals stays
            // symmetric.
            Assert.False(ble.Equals(addressed) || addressed.Equals(ble));
            // AvailComPort equality follows Port.
            Assert.Single(new HashSet<AvailComPort> { new AvailComPort { Port = 3 }, new AvailComPort { Port = 3 } });
            Assert.False(CommunicationType.BluetoothPeripheral.IsWiredCommunicationType());
            Assert.True(CommunicationType.Wired2.IsWiredCommunicationType());
        }

        [Fact]
        public void IncyteDataFormatting()
        {
            // Channel 12 is read as Permittivity and channel 2 as Conductivity.
            var data = new IncyteData
            {
                MeasurementChannels = new List<MeasurementChannel>
                {
                    new MeasurementChannel { ChannelNumber = 12, Value = 3.14159, Timestamp = "t1" },
                    new MeasurementChannel { ChannelNumber = 2, Value = 0.5, Unit = "mS/cm", Timestamp = "t1" },
                }
            };

            // 3.14159 shows as "3.14" with two decimals and "3.1" with format "0.0"; a channel
            // with no entry, Fc, gives an empty string.
            Assert.Equal("3.14", data.GetMeasurementChannel2DecimalPlaceString(MeasurementChannelNumber.Permittivity));
            Assert.Equal("3.1", data.GetMeasurementChannelStringValue(MeasurementChannelNumber.Permittivity, "0.0"));
            Assert.Equal("0.5", data.GetMeasurementChannel2DecimalPlaceByTimestamp(MeasurementChannelNumber.Conductivity, "t1"));
            Assert.Equal(string.Empty, data.GetMeasurementChannel2DecimalPlaceString(MeasurementChannelNumber.Fc));
            Assert.Equal("mS/cm", data.GetMeasurementChannelUnit(MeasurementChannelNumber.Conductivity));
        }

        [Fact]
        public void SchedulerFiresRunUntilStopped()
        {
            // Each run reschedules itself 10 ahead, and the third run stops the scheduler and
            // signals the test.
            var manager = new SchedulerManager();
            var scheduler = manager.GetScheduler(SchedulerType.Periodic);
            var runs = 0;
            var threeRuns = new ManualResetEventSlim();
            scheduler.Run += (sender, args) =>
            {
                // Interlocked, because runs fire on a thread other than the test's.
                if (Interlocked.Increment(ref runs) == 3)
                {
                    manager.Stop(SchedulerType.Periodic);
                    threeRuns.Set();
                }

                // On the third run Reschedule still follows Stop, so the final count also covers a
                // reschedule issued after stopping.
                scheduler.Reschedule(10);
            };

            manager.Start(SchedulerType.Periodic, 10);

            Assert.True(threeRuns.Wait(5000));
            // The pause gives any extra run time to fire; a count still at 3 shows that Stop held.
            Thread.Sleep(100);
            Assert.Equal(3, runs);
        }
    }
}
