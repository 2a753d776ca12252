/*
 * Checks ARCLink helpers that need no open port: COM port discovery from a JSON list of PnP
 * entities, alpha-protocol framing and unframing, parsing of validation, sensor list and user
 * files, command delay lookup in Param, and the one-byte checksum of AQuasavelDevice. Each test
 * feeds fixed bytes or text in and compares the decoded result field by field.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Quasavel.GMP.ARCLink;
using Xunit;

namespace ArcCommunication.Tests.ArcLink
{
    public class ArcLinkTests
    {
        [Fact]
        public void ComPortInfoNamesPortsAndMatchesPidVid()
        {
            // COMPortInfo gets the entity list through the WMI_PNP_ENTITIES variable, which points
            // at this temp JSON file; the variable is process-wide.
            var entities = Path.GetTempFileName();
            File.WriteAllText(entities, @"[
              { ""Caption"": ""ARC Zigbee Dongle (COM6)"", ""DeviceID"": ""USB\\VID_08AF&PID_8200\\5&1"" },
              { ""Caption"": ""ARC BLE Dongle (COM9)"", ""DeviceID"": ""USB\\VID_08AF&PID_8201\\5&2"" },
              { ""Caption"": ""USB Input Device"", ""DeviceID"": ""USB\\VID_08AF&PID_8200\\5&3"" }
            ]");
            Environment.SetEnvironmentVariable("WMI_PNP_ENTITIES", entities);

            var zigbee = COMPortInfo.GetCOMPortsInfo_ZB();
            var bluetooth = COMPortInfo.GetCOMPortsInfo_BT();

            // The third entry, with no "(COMn)" in its caption, is left out; both lists hold the
            // same two ports with the caption as Description.
            Assert.Equal(new[] { "COM6", "COM9" }, zigbee.Select(p => p.Name));
            Assert.Equal("ARC Zigbee Dongle (COM6)", zigbee[0].Description);
            // PID_8200 matches in the Zigbee list and PID_8201 in the Bluetooth list.
            Assert.Equal(new[] { true, false }, zigbee.Select(p => p.correctPID_VID));
            Assert.Equal(new[] { false, true }, bluetooth.Select(p => p.correctPID_VID));
        }

        [Fact]
        public void AlphaProtocolEscapesFrameBytes()
        {
            var payload = new byte[] { 0x01, 0x7e, 0x02, 0x7d, 0x03 };

            var packed = ARCPortHandler.pack_alpha_protocol(new Serial_Data_Struct((byte)payload.Length, payload));

            // 0x7E opens and closes the frame, a payload 0x7E becomes 0x7D 0x5E and a 0x7D becomes
            // 0x7D 0x5D, so five bytes grow to nine; only the first length bytes of the buffer
            // count.
            Assert.Equal(new byte[] { 0x7e, 0x01, 0x7d, 0x5e, 0x02, 0x7d, 0x5d, 0x03, 0x7e }, packed.buffer.Take(packed.length));
            // Unpacking removes the frame and the escapes, which returns the original five bytes.
            var unpacked = ARCPortHandler.unpack_alpha_protocol(packed);
            Assert.Equal(payload, unpacked.buffer.Take(unpacked.length));
        }

        [Fact]
        public void ValidationDataNumbersRepeatedRegisters()
        {
            // A leading 0x00, then two records that open with 0x3B, each followed by one byte, the
            // big-endian register 0x1000, a count and that many 16-bit words of value (AA BB, then
            // 1 2 3 4).
            var content = new byte[] { 0x00, 0x3b, 0x01, 0x10, 0x00, 0x01, 0xAA, 0xBB, 0x3b, 0x01, 0x10, 0x00, 0x02, 1, 2, 3, 4 };

            var data = ArcFileHandler.ParseValidation(content);

            // The repeated register keeps its number and gets subvalidation numbers 0 and 1 in
            // order of appearance.
            Assert.Equal(new ushort[] { 0x1000, 0x1000 }, data.Select(d => d.register));
            Assert.Equal(new byte[] { 0, 1 }, data.Select(d => d.subvalidationnr));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, data[1].value);
        }

        [Fact]
        public void OldValidationFormatDecodesByRegister()
        {
            // Old-format records are 0x3B, a flag byte, a big-endian register, a word count and
            // the value; flag 0 stores under the negated register, and flag 1 stores under the
            // register itself, or plus 0x10000 when that key is taken.
            var content = new byte[]
            {
                0x3b, 0, 0x00, 0x01, 1, 0x01, 0x02,                                        // numeric
                0x3b, 0, 0x00, 0x03, 3, 26, 12, 14, 9, 30, 5,                              // date and time
                0x3b, 0, 0x03, 0x00, 2, (byte)'T', (byte)'A', (byte)'N', 0,                // text
                0x3b, 1, 0x00, 0x01, 1, 0x34, 0x12,                                        // hex words
                0x3b, 1, 0x00, 0x01, 1, 0xCD, 0xAB,                                        // same register again
                0x3b, 0, 0x00, 0x09, 3, 0x3b, 1, 0x00, 0x07, 1, 0xEF                       // unknown register
            };

            // Register 1 with flag 0 gives key -1 and value 0x0102 = 258; with flag 1 the bytes 34
            // 12 read as "1234", and the second flag-1 record lands at 0x10001 as "abcd".
            var values = ArcFileHandler.ParseValidation_old(content);

            Assert.Equal("258", values[-1]);
            // The six date bytes are year within the century, month, day, hour, minute and second,
            // printed day first.
            Assert.Equal("14.12.2026 09:30:05", values[-3]);
            // The text value stops at its NUL byte.
            Assert.Equal("TAN", values[-0x300]);
            Assert.Equal("1234", values[1]);
            Assert.Equal("abcd", values[0x10001]);
            // Register 9 is unknown: its three words, six bytes, are skipped along with the 0x3B
            // inside them, so it adds no entry and the count stays at 5.
            Assert.Equal(5, values.Count);
            // A flag byte of 2 is rejected with ArcException.
            Assert.Throws<ArcException>(() => ArcFileHandler.ParseValidation_old(new byte[] { 0x3b, 2, 0, 1, 1, 0, 0 }));
        }

        [Fact]
        public void SensorListsGiveMeasuringPointTypeAndRfid()
        {
            // One count byte followed by one 48-byte entry: measuring point at offset 1, sensor
            // type at 17 and a little-endian RFID at 45 to 48.
            var content = new byte[1 + 48];
            content[0] = 1;
            Encoding.ASCII.GetBytes("Tank 1").CopyTo(content, 1);
            Encoding.ASCII.GetBytes("pH Arc 120").CopyTo(content, 17);
            new byte[] { 0x78, 0x56, 0x34, 0x12 }.CopyTo(content, 45);
            var date = new DateTime(2026, 12, 14);

            var sensors = ArcFileHandler.ParseSensorList(content, date);
            var values = ArcFileHandler.ParseSensorList(content);

            Assert.Equal("Tank 1", sensors.Single().MeasuringPoint);
            Assert.Equal("pH Arc 120", sensors[0].SensorType);
            Assert.Equal(0x12345678u, sensors[0].RFID);
            Assert.Equal(date, sensors[0].dateTime);
            // Cut to 40 bytes the entry is incomplete and yields no sensor.
            Assert.Empty(ArcFileHandler.ParseSensorList(content.Take(40).ToArray(), date));
            // The string overload returns a 96-character text first, twice the entry length, then
            // the two names and the RFID bytes in stored order separated by colons.
            Assert.Equal(new[] { "Tank 1", "pH Arc 120", "78:56:34:12" }, values.Skip(1));
            Assert.Equal(96, values[0].Length);
        }

        [Fact]
        public void UserBinFileSwapsPasswordsAndMarksNoExpiry()
        {
            var user = ArcFileHandler.CreateUserBinFile(0x0102, "operator", new byte[] { 0x12, 0x34 }, new byte[] { 0x00, 0xFF },
                                                        new byte[] { 1, 2, 3, 4 }, new byte[] { 5, 6, 7, 8 });

            Assert.Equal("operator", Encoding.ASCII.GetString(user, 0, 8));
            // From offset 32 on, each two-byte array is swapped (12 34 becomes 34 12), 0x0102 is
            // written high byte first and each four-byte array is reversed; the closing 00 FF is
            // the no-expiry mark named by the test.
            Assert.Equal(new byte[] { 0x34, 0x12, 0xFF, 0x00, 0x01, 0x02, 4, 3, 2, 1, 8, 7, 6, 5, 0x00, 0xFF }, user.Skip(32));
        }

        [Fact]
        public void ParamDelaysFollowCommandPatternAndContainer()
        {
            // Known codes map to fixed delays; an unknown command byte falls back to 1000 and an
            // unknown string code to 5000.
            Assert.Equal(1000, Param.GetDelayTime(0x35, 0x00));
            Assert.Equal(12000, Param.GetDelayTime(0x39, 170));
            Assert.Equal(1000, Param.GetDelayTime(0x99, 0x00));
            Assert.Equal(6000, Param.GetDelayTime("b7"));
            Assert.Equal(5000, Param.GetDelayTime("ff"));
            // For command 0x39 the delay also depends on container and third argument: 10000 for
            // the user profile, and 10000 or 7000 for calibration at 0x03 and 0x20; command 0x3A
            // gives 500.
            Assert.Equal(10000, Param.GetDelayTime(0x39, ArcFileHandler.ContainerType.UserProfile, 0x20));
            Assert.Equal(10000, Param.GetDelayTime(0x39, ArcFileHandler.ContainerType.Calibration, 0x03));
            Assert.Equal(7000, Param.GetDelayTime(0x39, ArcFileHandler.ContainerType.Calibration, 0x20));
            Assert.Equal(500, Param.GetDelayTime(0x3A, ArcFileHandler.ContainerType.Calibration, 0x03));
        }

        /// <summary>
        /// An instance is needed to call generateSum; this subclass adds nothing.
        /// </summary>
        private class Device : AQuasavelDevice
        {
        }

        [Fact]
        public void ChecksumsWrapAtOneByte()
        {
            var device = new Device();
            var bytes = new byte[] { 0xFF, 0x02, 0x10, 0x20 };

            // 0xFF + 0x02 + 0x10 + 0x20 = 0x131, kept to one byte as 0x31; start 1 and count 2 sum
            // to 0x12; start 2 alone runs to the end for 0x30; starting at the length sums
            // nothing, giving 0.
            Assert.Equal(0x31, device.generateSum(bytes));
            Assert.Equal(0x12, device.generateSum(bytes, 1, 2));
            Assert.Equal(0x30, device.generateSum(bytes, 2));
            Assert.Equal(0, device.generateSum(bytes, 4));
        }
    }
}
