// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// the records it hands to and takes from its callers.
extern alias SettingsEnums;

using System.Collections.Generic;
using SettingsEnums::ArcComLibDotNet.ComPortSettings;

namespace ArcComLibDotNet
{
    public class ComPortSettings
    {
        public EBaudRate baudRate;
        public EParity parity;
        public EStopBit stopBits;
    }

    public class ArcComPortProperties
    {
        public string friendlyName;
        public string manufacturerName;
        public string productName;
        public uint comPortNumber;
    }

    public class Measurement
    {
        public uint channel;
        public float value;
        public uint unit;
        public float min;
        public float max;
    }

    public class SensorProperties
    {
        public string measuringPoint;
        public uint modbusAddress;
        public string sensorType;
        public uint pmcStatus;
        public byte[] rfAddress = new byte[0];
        public string rawReferenceNumber;
        public string rawSerialNumber;
        public List<Measurement> measurements = new List<Measurement>();
        public List<uint> warningAct = new List<uint>();
        public List<uint> errorAct = new List<uint>();
    }
}
