/*
 * Pins down the UWP transfer and scan-data rules with xunit facts. Each TransferProvider test
 * first puts the provider into a command with a true flag, then feeds it packages and sometimes a
 * follow-up command, and checks which bytes GetNextData returns and in what order. The
 * UwpSensorScanData tests feed advertisements built by the UwpDevices helpers and check when
 * ScanDataComplete turns true and how a new measuring point restarts collection. The last test
 * checks which byte layouts the static validators accept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Arc.Common;
using Arc.Communication.Uwp.Ble;
using Arc.Communication.Uwp.PeripheralMode;
using Xunit;
using static ArcCommunication.Tests.Uwp.UwpDevices;

namespace ArcCommunication.Tests.Uwp
{
    public class UwpRulesTests
    {
        /// <summary>
        /// Builds a provider already in the given command, failing the test at once if the provider
        /// refuses that start, so every later assert runs against a known command.
        /// </summary>
        private static TransferProvider Provider(TransferCommands command)
        {
            var provider = new TransferProvider(new MobileCommunicationTimeOuts(), new LoggingFactory());
            Assert.True(provider.NewCommandReceived(new[] { (byte)command }, true));
            return provider;
        }

        [Fact]
        public void FileTransferPackagesAreReadInIndexOrder()
        {
            var provider = Provider(TransferCommands.RequestFileTransferMobileToPc);
            // Packages arrive out of order and index 1 comes twice. Reads must follow the second
            // byte, and the later copy of index 1 (0xCC) replaces the earlier 0xBB.
            provider.AddNewData(new List<byte> { 0xB1, 1, 0xBB });
            provider.AddNewData(new List<byte> { 0xB1, 0, 0xAA });
            provider.AddNewData(new List<byte> { 0xB1, 1, 0xCC });

            // The response command with a false flag is accepted but leaves CurrentCommand on the
            // original request. After two reads the queue is empty and null comes back.
            Assert.True(provider.NewCommandReceived(new[] { (byte)TransferCommands.Response1FileTransferMobileToPc }, false));
            Assert.Equal(TransferCommands.RequestFileTransferMobileToPc, provider.CurrentCommand);
            Assert.Equal(new byte[] { 0xB1, 0, 0xAA }, provider.GetNextData());
            Assert.Equal(new byte[] { 0xB1, 1, 0xCC }, provider.GetNextData());
            Assert.Null(provider.GetNextData());
        }

        [Fact]
        public void OtherCommandsKeepOnlyTheLatestPackage()
        {
            var provider = Provider(TransferCommands.RequestSendFileHash);
            provider.AddNewData(new List<byte> { 0xD2, 0x00, 0x11 });
            Assert.Equal(new byte[] { 0xD2, 0x00, 0x11 }, provider.GetNextData());
            // Once the single package has been read, a later package for this command is not
            // handed out, so the next read is null.
            provider.AddNewData(new List<byte> { 0xB0, 0x00 });
            Assert.Null(provider.GetNextData());

            provider = Provider(TransferCommands.RequestDeviceName);
            // Sending the same command again with a false flag is refused.
            Assert.False(provider.NewCommandReceived(new[] { (byte)TransferCommands.RequestDeviceName }, false));
            // Only the second package is kept, and unlike the file-hash case it can be read again
            // on a second call.
            provider.AddNewData(new List<byte> { 0xB0, 0x01 });
            provider.AddNewData(new List<byte> { 0xB0, 0x02 });
            Assert.Equal(new byte[] { 0xB0, 0x02 }, provider.GetNextData());
            Assert.Equal(new byte[] { 0xB0, 0x02 }, provider.GetNextData());
        }

        [Fact]
        public void LegacyScanDataIsCompleteWithEveryRegisterFirstAndAnyOneLater()
        {
            var scanData = new UwpSensorScanData(0x1234);
            var advertisements = Advertisements40("TANK-4");

            // Completeness stays false until the last advertisement of the set has gone in.
            foreach (var advertisement in advertisements)
            {
                Assert.False(scanData.ScanDataComplete());
                scanData.SetAdvScanData(advertisement);
            }
            Assert.True(scanData.ScanDataComplete());

            // After a reset, the first advertisement plus the third completes the data again,
            // because every register was already seen once.
            scanData.ResetScanDataReception();
            scanData.SetScanData(advertisements[0]);
            Assert.False(scanData.ScanDataComplete());
            scanData.SetAdvScanData(advertisements[2]);
            Assert.True(scanData.ScanDataComplete());

            // Another name or type is another sensor: all four registers are needed again.
            var other = Advertisements40("TANK-9");
            scanData.SetAdvScanData(other[0]);
            Assert.Equal("TANK-9", scanData.MeasuringPoint);
            Assert.False(scanData.ScanDataComplete());
            scanData.SetAdvScanData(other[2]);
            Assert.False(scanData.ScanDataComplete());

            scanData.ResetScanDataReception();
            // A hand-built register block followed by other[2] still leaves the data incomplete
            // after a reset.
            scanData.SetAdvScanData(Bytes(0x00, 0x08, 0x1F, Register("DO")));
            scanData.SetAdvScanData(other[2]);
            Assert.False(scanData.ScanDataComplete());
        }

        [Fact]
        public void ExtendedAdvertisementOutranksLegacyBlocks()
        {
            var scanData = new UwpSensorScanData(0x1234);

            scanData.SetAdvScanData(Extended50("TANK-6"));
            Assert.False(scanData.IsArcWi3G);
            // The later legacy block carries a different name but does not replace the extended
            // advertisement's measuring point. It is what turns IsArcWi3G true.
            scanData.SetAdvScanData(Bytes(0x13, Encoding.ASCII.GetBytes("OTHER".PadRight(16)), new byte[3]));

            Assert.True(scanData.ScanDataComplete() && scanData.HasExtendedAdvData && scanData.IsArcWi3G);
            Assert.Equal("TANK-6", scanData.MeasuringPoint);
        }

        [Fact]
        public void AdvertisementFormatsAreRecognisedByCodeRegisterAndLength()
        {
            var measuringPoint = Advertisements40("TANK-4")[0];
            var pmc1 = Advertisements40("TANK-4")[2];

            Assert.True(UwpSensorScanData.IsValidSensorAdvertiserData(measuringPoint));
            // One trailing extra byte is still accepted, while cutting the third block to 19
            // bytes, or a leading 0x16, is rejected.
            Assert.True(UwpSensorScanData.IsValidSensorAdvertiserData(measuringPoint.Concat(new byte[1]).ToArray()));
            Assert.False(UwpSensorScanData.IsValidSensorAdvertiserData(pmc1.Take(19).ToArray()));
            Assert.False(UwpSensorScanData.IsValidSensorAdvertiserData(Bytes(0x00, 0x10, 0x00, new byte[17])));
            Assert.True(UwpSensorScanData.IsValidBle50LegacySensorAdvertiserData(Bytes(0x25, 0x00, 0x00)));
            Assert.False(UwpSensorScanData.IsValidSensorAdvertiserData(Bytes(0x16, new byte[19])));
            // The extended validator rejects the extended advertisement once it is cut to 85
            // bytes.
            Assert.False(UwpSensorScanData.IsValidBle50ExtendedSensorAdvertiserData(Extended50("TANK-6").Take(85).ToArray()));
        }
    }
}
