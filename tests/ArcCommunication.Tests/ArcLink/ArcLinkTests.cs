using System;
using System.IO;
using System.Linq;
using Quasavel.GMP.ARCLink;
using Xunit;

namespace ArcCommunication.Tests.ArcLink
{
    public class ArcLinkTests
    {
        [Fact]
        public void ComPortInfoNamesPortsAndMatchesPidVid()
        {
            var entities = Path.GetTempFileName();
            File.WriteAllText(entities, @"[
              { ""Caption"": ""ARC Zigbee Dongle (COM6)"", ""DeviceID"": ""USB\\VID_08AF&PID_8200\\5&1"" },
              { ""Caption"": ""ARC BLE Dongle (COM9)"", ""DeviceID"": ""USB\\VID_08AF&PID_8201\\5&2"" },
              { ""Caption"": ""USB Input Device"", ""DeviceID"": ""USB\\VID_08AF&PID_8200\\5&3"" }
            ]");
            Environment.SetEnvironmentVariable("WMI_PNP_ENTITIES", entities);

            var zigbee = COMPortInfo.GetCOMPortsInfo_ZB();
            var bluetooth = COMPortInfo.GetCOMPortsInfo_BT();

            Assert.Equal(new[] { "COM6", "COM9" }, zigbee.Select(p => p.Name));
            Assert.Equal("ARC Zigbee Dongle (COM6)", zigbee[0].Description);
            Assert.Equal(new[] { true, false }, zigbee.Select(p => p.correctPID_VID));
            Assert.Equal(new[] { false, true }, bluetooth.Select(p => p.correctPID_VID));
        }

        [Fact]
        public void AlphaProtocolEscapesFrameBytes()
        {
            var payload = new byte[] { 0x01, 0x7e, 0x02, 0x7d, 0x03 };

            var packed = ARCPortHandler.pack_alpha_protocol(new Serial_Data_Struct((byte)payload.Length, payload));

            Assert.Equal(new byte[] { 0x7e, 0x01, 0x7d, 0x5e, 0x02, 0x7d, 0x5d, 0x03, 0x7e }, packed.buffer.Take(packed.length));
            var unpacked = ARCPortHandler.unpack_alpha_protocol(packed);
            Assert.Equal(payload, unpacked.buffer.Take(unpacked.length));
        }
    }
}
