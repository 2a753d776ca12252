/*
 * Drives ArcCommHandler through DonglePortHandler instances built from Dongle and Handheld
 * records. It covers dongle state and firmware checks, handheld listing and connection, naming,
 * file listing, download, upload, delete and report counting over both Zigbee and Bluetooth. Each
 * test builds a fresh port through Dongles and opens it on COM6 with Open, then either connects
 * the first handheld (Zigbee) or switches the dongle into Bluetooth mode (Bluetooth) before
 * running commands. FaultyDongle wraps the same port so that one command goes unanswered or one
 * download packet's replies vanish. Files are listed before they are downloaded or deleted,
 * because those calls take an entry from ArcFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ArcLinkDongle;
using Quasavel.GMP.ARCLink;
using Xunit;
using ContainerType = Quasavel.GMP.ARCLink.ArcFileHandler.ContainerType;

namespace ArcCommunication.Tests.ArcLink
{
    public class ArcCommHandlerTests
    {
        /// <summary>
        /// Builds a handheld file with a fixed timestamp and length bytes of cycling content; the
        /// listing tests read back its date, id and name.
        /// </summary>
        private static HandheldFile File(ContainerType type, byte id, string name, int length)
        {
            // 0x70..0x7f holds both alpha-protocol frame bytes, so the replies carry escapes.
            var data = Enumerable.Range(0, length).Select(i => (byte)(0x70 + i % 16)).ToArray();
            // Index 13 gives 0x7D and index 14 gives 0x7E, and the pattern repeats every 16 bytes,
            // so any file of 15 bytes or more holds both.
            return new HandheldFile { Type = type, Id = id, Name = name, Date = new DateTime(2026, 11, 30, 10, 15, 0), Data = data };
        }

        /// <summary>
        /// A dongle that stays silent to one command and loses one download packet.
        /// </summary>
        private sealed class FaultyDongle : DonglePortHandler
        {
            /// <summary>
            /// SendRequest drops any request whose first byte equals this value; while it is null
            /// the lifted comparison with a byte is never equal, so every request is forwarded.
            /// </summary>
            public byte? SilentTo;
            /// <summary>
            /// Download replies carrying this packet number are removed; -1 matches no byte value
            /// from 0 to 255, so by default nothing is lost.
            /// </summary>
            public int LostPacket = -1;

            public FaultyDongle(List<Dongle> dongles) : base(dongles)
            {
            }

            public override void SendRequest(byte[] msg)
            {
                if (msg[0] != SilentTo)
                {
                    base.SendRequest(msg);
                }
            }

            /// <summary>
            /// Filters each batch of buffered replies, dropping only those with 0xB1 in the second
            /// byte and the lost packet number in the third; all others pass through in their
            /// order.
            /// </summary>
            public override byte[][] ReadBufferArray()
                => base.ReadBufferArray().Where(m => !(m[1] == 0xB1 && m[2] == LostPacket)).ToArray();
        }

        /// <summary>
        /// Shortcut for a fault-free port carrying one dongle with the given firmware string and
        /// files on its first handheld.
        /// </summary>
        private static ArcCommHandler Open(string firmware, params HandheldFile[] files) => Open(new DonglePortHandler(Dongles(firmware, files)));

        /// <summary>
        /// Opens the port under the same name the Dongle record uses and hands it to a handler
        /// whose progress callback ignores every report.
        /// </summary>
        private static ArcCommHandler Open(DonglePortHandler port)
        {
            port.OpenPort("COM6");
            return new ArcCommHandler(port, (percent, text) => { });
        }

        private static List<Dongle> Dongles(string firmware, params HandheldFile[] files)
        {
            // One dongle with two linked handhelds; only the first carries files and a protocol
            // value, so switching to the second, as ConnectAndDisconnectHandheld does, shows an
            // empty file list.
            return new List<Dongle>
            {
                new Dongle
                {
                    Port = "COM6",
                    Firmware = firmware,
                    Handhelds =
                    {
                        new Handheld { Link = 3, Name = "ARC View 1", Protocol = 2, Files = files.ToList() },
                        new Handheld { Link = 7, Name = "ARC View 2" }
                    }
                }
            };
        }

        private static ArcCommHandler Zigbee(params HandheldFile[] files) => Zigbee(new DonglePortHandler(Dongles("WLCZB 02 V1.04", files)));

        /// <summary>
        /// GetHandheldList fills ArcTable, so it has to run before ConnectHandheld can pick entry
        /// 0, the handheld at link 3 that holds the files.
        /// </summary>
        private static ArcCommHandler Zigbee(DonglePortHandler port)
        {
            var arc = Open(port);
            arc.GetHandheldList(false);
            arc.ConnectHandheld(arc.ArcTable[0]);
            return arc;
        }

        private static ArcCommHandler Bluetooth(params HandheldFile[] files) => Bluetooth(new DonglePortHandler(Dongles("WLCGB 01 V2.10", files)));

        private static ArcCommHandler Bluetooth(DonglePortHandler port)
        {
            var arc = Open(port);
            arc.SetUSBDongleState_BT();
            // The second call is needed because on a fresh dongle the first call returns false and
            // only the second returns true; return values are not checked here, so a failed setup
            // shows up later as link 0 on CurrentHandheld.
            arc.SetUSBDongleState_BT();
            arc.getConnectionStatus();
            return arc;
        }

        [Fact]
        public void DongleStateAndFirmwareChecks()
        {
            // The older Zigbee firmware string fails the state check while the newer one passes; a
            // Zigbee dongle also fails the Bluetooth firmware query.
            Assert.False(Open("WLCZB 01 V1.00").SetUSBDongleState_ZB());
            Assert.True(Open("WLCZB 02 V1.04").SetUSBDongleState_ZB());

            // The same instance is used on purpose, because the answer to the state call depends
            // on the call before it.
            var bluetooth = Open("WLCGB 01 V2.10");
            Assert.False(bluetooth.SetUSBDongleState_BT());
            Assert.True(bluetooth.SetUSBDongleState_BT());
            Assert.True(bluetooth.GetFirmwareVersion_BT());
            Assert.False(Open("WLCZB 02 V1.04").GetFirmwareVersion_BT());

            // A dongle that does not answer the RF status request.
            Assert.False(Open(new FaultyDongle(Dongles("WLCZB 02 V1.04")) { SilentTo = 0x48 }).SetUSBDongleState_ZB());
            // Without that answer the Bluetooth setup leaves no handheld connected, which shows as
            // link id 0.
            Assert.Equal(0, Bluetooth(new FaultyDongle(Dongles("WLCGB 01 V2.10")) { SilentTo = 0x48 }).CurrentHandheld.link_id);
        }

        [Fact]
        public void HandheldListNamesEachLinkedHandheld()
        {
            var arc = Open("WLCZB 02 V1.04");

            arc.GetHandheldList(false);

            // ArcTable keeps the dongle's order, pairing each name with its link byte.
            Assert.Equal(new[] { "ARC View 1", "ARC View 2" }, arc.ArcTable.Select(h => h.Name));
            Assert.Equal(new byte[] { 3, 7 }, arc.ArcTable.Select(h => h.link_id));
            // Listing again with the default argument must not append a second copy of the two
            // entries.
            arc.GetHandheldList();
            Assert.Equal(2, arc.ArcTable.Count);
        }

        [Fact]
        public void ConnectAndDisconnectHandheld()
        {
            var arc = Zigbee(File(ContainerType.Calibration, 1, "CAL00001", 10));
            // Link 3 confirms that the helper connected the first handheld, which owns the single
            // calibration file.
            Assert.Equal(3, arc.CurrentHandheld.link_id);
            arc.ListArcFiles_ZB(ContainerType.Calibration);
            Assert.Single(arc.ArcFiles);

            arc.ConnectHandheld(arc.ArcTable[1]);
            Assert.Equal("ARC View 2", arc.CurrentHandheld.Name);
            // After disconnecting, the link id drops to 0 and a new listing returns nothing, so
            // ArcFiles is replaced rather than kept from the earlier listing.
            arc.DisconnectHandheld();
            Assert.Equal(0, arc.CurrentHandheld.link_id);
            arc.ListArcFiles_ZB(ContainerType.Calibration);
            Assert.Empty(arc.ArcFiles);

            var bluetooth = Bluetooth();
            // Over Bluetooth the connected handheld reports link id 1 instead of the Zigbee link
            // 3, and its name arrives padded with NUL bytes, hence TrimEnd.
            bluetooth.getMobileName();
            Assert.Equal(1, bluetooth.CurrentHandheld.link_id);
            Assert.Equal("ARC View 1", bluetooth.CurrentHandheld.Name.TrimEnd('\0'));
            Assert.Equal(2, bluetooth.CurrentHandheld.protocol_version);
        }

        [Fact]
        public void NameAndDateTimeAreSetOnTheHandheld()
        {
            var arc = Zigbee();

            // The handheld keeps only 16 characters: "ARC View in the " is the first 16 of the 26
            // given, trailing space included.
            arc.SetHandheldName("ARC View in the laboratory");

            Assert.Equal("ARC View in the ", arc.CurrentHandheld.Name);
            // GetHandheldName reads the name back by link number as raw bytes that decode to the
            // same truncated text.
            Assert.Equal("ARC View in the ", Encoding.UTF8.GetString(arc.GetHandheldName(3)));
            Assert.True(arc.SetHandheldDateTime());
        }

        [Fact]
        public void FileListsParseEveryEntry()
        {
            // Five calibration files with ids 1 to 5 and lengths of 1000 to 5000 bytes.
            var files = Enumerable.Range(1, 5).Select(i => File(ContainerType.Calibration, (byte)i, "CAL0000" + i, 1000 * i)).ToArray();
            var arc = Zigbee(files);

            arc.ListArcFiles_ZB(ContainerType.Calibration);

            Assert.Equal(files.Select(f => f.Name), arc.ArcFiles.Select(f => f.Name));
            // The Zigbee listing reports 1000 times i bytes as "i KB".
            Assert.Equal(new[] { "1 KB", "2 KB", "3 KB", "4 KB", "5 KB" }, arc.ArcFiles.Select(f => f.Size));
            // The Zigbee Date string uses a dotted, year-first layout with seconds.
            Assert.Equal("2026.11.30 10:15:00", arc.ArcFiles[4].Date);

            var bluetooth = Bluetooth(files);
            bluetooth.ListArcFiles_BT(ContainerType.Calibration);
            Assert.Equal(files.Select(f => f.Name), bluetooth.ArcFiles.Select(f => f.Name));
            // The Bluetooth listing reports the same 5000-byte file as "4 KB" and gives its
            // timestamp as a DateTime in DateUniVersArc instead of a string.
            Assert.Equal("4 KB", bluetooth.ArcFiles[4].Size);
            Assert.Equal(new DateTime(2026, 11, 30, 10, 15, 0), bluetooth.ArcFiles[4].DateUniVersArc);
        }

        [Fact]
        public void ZigbeeDownloadJoinsCrcCheckedBlocks()
        {
            // 130 bytes of the cycling pattern contain several frame bytes, so the joined blocks
            // only match if the escapes are undone.
            var file = File(ContainerType.Verification, 4, "VER00004", 130);
            var arc = Zigbee(file);
            arc.ListArcFiles_ZB(ContainerType.Verification);
            var listed = arc.ArcFiles[0];

            // Content is written back through the ref argument and then compared with the source
            // bytes.
            arc.Download_File_ZB(ref listed);

            Assert.Equal(file.Data, listed.Content);
        }

        [Fact]
        public void BluetoothDownloadAcknowledgesBlocksAndChecksMd5()
        {
            var file = File(ContainerType.Calibration, 1, "CAL00031", 300);
            var arc = Bluetooth(file);
            arc.ListArcFiles_BT(ContainerType.Calibration);
            var listed = arc.ArcFiles[0];

            arc.Download_File_BT(ref listed);

            Assert.Equal(file.Data, listed.Content);

            // A block that stays incomplete ends the download after its retries.
            arc = Bluetooth(new FaultyDongle(Dongles("WLCGB 01 V2.10", file)) { LostPacket = 3 });
            arc.ListArcFiles_BT(ContainerType.Calibration);
            listed = arc.ArcFiles[0];
            // The download runs on a worker task so that a hang fails the 20-second wait instead
            // of stalling the run; the TimeoutException must arrive within that time.
            var download = Task.Run(() => Assert.Throws<TimeoutException>(() => arc.Download_File_BT(ref listed)));
            Assert.True(download.Wait(20000));
        }

        [Fact]
        public void ZigbeeUploadIsListedAndDownloadsBack()
        {
            var arc = Zigbee();
            var content = File(ContainerType.UserProfile, 0, "", 100).Data;
            // The date goes in as DateTime.ToString() in the current culture and comes back from
            // the listing in the dotted, year-first layout.
            var upload = new ArcCommHandler.ArcFile { Type = ContainerType.UserProfile, Name = "USERS001", Date = new DateTime(2026, 12, 1, 8, 0, 0).ToString(), Content = content };

            // UploadFile is the Zigbee path here, matching the handler set up by Zigbee().
            Assert.True(arc.UploadFile(upload));

            arc.ListArcFiles_ZB(ContainerType.UserProfile);
            var listed = arc.ArcFiles.Single();
            Assert.Equal("USERS001", listed.Name);
            Assert.Equal("2026.12.01 08:00:00", listed.Date);
            arc.Download_File_ZB(ref listed);
            Assert.Equal(content, listed.Content);

            // A data block the handheld does not acknowledge fails the upload.
            var unacknowledged = Zigbee(new FaultyDongle(Dongles("WLCZB 02 V1.04")) { SilentTo = 0x3B });
            bool uploaded;
            try
            {
                uploaded = unacknowledged.UploadFile(upload);
            }
            catch (TypeInitializationException)
            {
                // The failure's message box cannot open without a display.
                uploaded = false;
            }
            Assert.False(uploaded);
        }

        [Fact]
        public void BluetoothUploadOfWholeBlocksIsListedAndDownloadsBack()
        {
            var arc = Bluetooth();
            var content = File(ContainerType.Calibration, 0, "", 144).Data;

            Assert.True(arc.UploadFile_BT(new ArcCommHandler.ArcFile { Type = ContainerType.Calibration, Name = "CAL1", Content = content }));

            arc.ListArcFiles_BT(ContainerType.Calibration);
            var listed = arc.ArcFiles.Single();
            // The Bluetooth listing pads the four-character name with spaces to eight characters.
            Assert.Equal("CAL1    ", listed.Name);
            arc.Download_File_BT(ref listed);
            Assert.Equal(content, listed.Content);
        }

        [Fact]
        public void DeleteRemovesOnlyThatFile()
        {
            var arc = Zigbee(File(ContainerType.Calibration, 1, "CAL00001", 10), File(ContainerType.Calibration, 2, "CAL00002", 10));
            arc.ListArcFiles_ZB(ContainerType.Calibration);
            // Zigbee removes the first entry and Bluetooth the second, so both positions are
            // covered and each relisting keeps only the other file.
            arc.Delete_File_ZB(arc.ArcFiles[0]);
            arc.ListArcFiles_ZB(ContainerType.Calibration);
            Assert.Equal("CAL00002", arc.ArcFiles.Single().Name);

            var bluetooth = Bluetooth(File(ContainerType.Calibration, 1, "CAL00001", 10), File(ContainerType.Calibration, 2, "CAL00002", 10));
            bluetooth.ListArcFiles_BT(ContainerType.Calibration);
            bluetooth.Delete_File_BT(bluetooth.ArcFiles[1]);
            bluetooth.ListArcFiles_BT(ContainerType.Calibration);
            Assert.Equal("CAL00001", bluetooth.ArcFiles.Single().Name);
        }

        [Fact]
        public void ReportCountsSumTheFourReportTypes()
        {
            // Six files across five container types.
            var files = new[]
            {
                File(ContainerType.Calibration, 1, "CAL00001", 10), File(ContainerType.Calibration, 2, "CAL00002", 10),
                File(ContainerType.Communication, 1, "COM00001", 10), File(ContainerType.Configuration, 1, "CFG00001", 10),
                File(ContainerType.Verification, 1, "VER00001", 10), File(ContainerType.UserProfile, 1, "USERS001", 10)
            };

            var arc = Zigbee(files);
            arc.DownloadReportsNumber_ZB();
            var bluetooth = Bluetooth(files);
            bluetooth.DownloadReportsNumber_BT();

            // Two calibration files plus one each of communication, configuration and verification
            // give 5; the user profile file is not counted on either link.
            Assert.Equal(5, arc.report_number);
            Assert.Equal(5, bluetooth.report_number);
        }
    }
}
