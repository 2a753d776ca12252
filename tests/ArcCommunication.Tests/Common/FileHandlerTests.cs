/*
 * Checks FileHandler reading firmware hex files written to temp files: the Modbus hex reader with
 * address gaps, an end record and a trailing appendix of date and version text, and the Bluetooth
 * hex reader that picks one bank by extended address. Ascii and Line build Intel HEX record text,
 * and Open writes it to disk and asserts OpenFile succeeds before any read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Arc.Common;
using Arc.Communication.Common.Fw;
using Xunit;

namespace ArcCommunication.Tests.Common
{
    public class FileHandlerTests
    {
        /// <summary>
        /// Hex digits of the text's ASCII bytes, space-padded to length.
        /// </summary>
        private static string Ascii(string text, int length)
            => string.Concat(Encoding.ASCII.GetBytes(text.PadRight(length)).Select(b => b.ToString("X2")));

        /// <summary>
        /// Wraps a record as an Intel HEX line whose checksum byte is always 00, which the readers
        /// accept in these tests.
        /// </summary>
        private static string Line(string record) => ":" + record + "00\r\n";

        private static FileHandler Open(string content)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            var handler = new FileHandler(new LoggingFactory());
            Assert.True(handler.OpenFile(path));
            return handler;
        }

        [Fact]
        public void ReadsModbusHexWithGapsAndAppendix()
        {
            // Data records at 0x0000 and 0x0020, the end record, then three type-01 records
            // holding the date, firmware version and boot loader version.
            var handler = Open(
                Line("04000000" + "01020304")
                + Line("02002000" + "0A0B")
                + ":00000001FF\r\n"
                + Line("0A010001" + Ascii("2024-01-31", 10))
                + Line("06011001" + Ascii("V2.10", 6))
                + Line("06020001" + Ascii("BL1.0", 6)));

            var data = new List<byte>();
            Assert.True(handler.FileReadHexMb(data));

            // Bytes 4 to 31 are filled with 0xFF up to the second record at 32; the data ends at
            // 34, yet 48 bytes come back.
            Assert.Equal(48, data.Count);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xff }, data.Take(5));
            Assert.All(data.Skip(4).Take(28), b => Assert.Equal(0xff, b));
            Assert.Equal(new byte[] { 0x0A, 0x0B }, data.Skip(32).Take(2));
            Assert.Equal("2024-01-31", handler.FwFileDate);
            Assert.Equal("V2.10", handler.FwFileVersion);
            Assert.Equal("BL1.0", handler.BootLoaderVersion);
            // FileReadBin(64) returns whole 64-byte blocks.
            Assert.Equal(0, handler.FileReadBin(64).Count % 64);
        }

        [Fact]
        public void ModbusHexWithoutEndRecordIsCorrupt()
        {
            // The same data without the end record makes the read fail.
            var handler = Open(Line("04000000" + "01020304"));

            Assert.False(handler.FileReadHexMb(new List<byte>()));
        }

        [Fact]
        public void ModbusHexRecordBelowThePreviousAddsNoGap()
        {
            // The second record's address 0x0000 lies below the first one's 0x0020, and the
            // expected result is the same 48 bytes with 0x0A 0x0B at offset 32.
            var handler = Open(Line("04002000" + "01020304") + Line("02000000" + "0A0B") + ":00000001FF\r\n");

            var data = new List<byte>();
            Assert.True(handler.FileReadHexMb(data));

            Assert.Equal(48, data.Count);
            Assert.Equal(new byte[] { 0x0A, 0x0B }, data.Skip(32).Take(2));
        }

        [Fact]
        public void ReadsSelectedBankOfBluetoothHex()
        {
            // Sixteen spaces at address 0.
            var filler = Line("10000000" + Ascii("", 16));
            // Type 04 records select segments 0x00FF and 0x00FE; bank 2 is expected to return the
            // 0x00FE data, 0x22 then 0x33, and skip the 0x11 bytes of 0x00FF.
            var handler = Open(
                Line("0200000400FF")
                + Line("10000000" + new string('1', 32))
                + Line("0200000400FE")
                + Line("10000000" + "22222222222222222222222222222222")
                + Line("10001000" + "33333333333333333333333333333333")
                + ":00000001FF\r\n"
                + Line("10000000" + Ascii("2024-02-29", 16))
                + Line("10001000" + Ascii("V3.01", 16))
                + Line("10002000" + Ascii("V3.00", 16))
                + Line("10003000" + Ascii("V3.99", 16))
                + filler + filler + filler + filler
                + Line("10004000" + Ascii("BL2", 16)));

            var data = new List<byte>();
            Assert.True(handler.FileReadHexBt(2, data));

            // 32 data bytes plus 0xFF fill make 72.
            Assert.Equal(72, data.Count);
            Assert.All(data.Take(16), b => Assert.Equal(0x22, b));
            Assert.All(data.Skip(16).Take(16), b => Assert.Equal(0x33, b));
            Assert.All(data.Skip(32), b => Assert.Equal(0xff, b));
            // The appendix after the end record gives date, version, minimum and maximum version
            // at 0x00 to 0x30; four filler records precede the boot loader text at 0x40, which is
            // still found.
            Assert.Equal("2024-02-29", handler.FwFileDate);
            Assert.Equal("V3.01", handler.FwFileVersion);
            Assert.Equal("V3.00", handler.FwMinVersion);
            Assert.Equal("V3.99", handler.FwMaxVersion);
            Assert.Equal("BL2", handler.BootLoaderVersion);
        }

        [Fact]
        public void MissingFileDoesNotOpen()
        {
            // An absent path makes OpenFile return false instead of throwing.
            Assert.False(new FileHandler(new LoggingFactory()).OpenFile(Path.Combine(Path.GetTempPath(), "none.hex")));
        }
    }
}
