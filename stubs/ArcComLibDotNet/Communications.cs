// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// the RS485 converter, the wireless dongles and the phone behind the BLE dongle.
using System.Collections.Generic;
using System.Linq;

namespace ArcComLibDotNet
{
    public class WirelessCommunication : AbstractCommunication
    {
        internal override string DeviceKind => null;

        public int ReadArcWiAdapterProductionData(SensorProperties sensor, uint fieldNumber, out byte[] content)
        {
            content = null;
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            return ReadProductionData(Connected.ProductionData, fieldNumber, ReturnValues.ErrNoArcWiSensor, out content);
        }

        public int ReadWirelessConverterProductionData(uint fieldNumber, out byte[] content)
        {
            content = null;
            return Port == null
                ? (int)ReturnValues.ErrComPortNotOpen
                : ReadProductionData(Port.ProductionData, fieldNumber, ReturnValues.ErrNoWirelessConverter, out content);
        }

        public int ValidateWirelessConverterFwFile(string path)
        {
            return Port == null ? (int)ReturnValues.ErrComPortNotOpen : LoadNewFirmware(path, Port.FirmwareVersion, out _);
        }

        public int UpdateWirelessConverter(string path, ProgressCallback progressCallback)
        {
            return UpdateFirmware(path, () => Port.FirmwareVersion, v => Port.FirmwareVersion = v, progressCallback);
        }

        private static int ReadProductionData(Dictionary<uint, string> data, uint fieldNumber, ReturnValues missing, out byte[] content)
        {
            content = data.TryGetValue(fieldNumber, out var hex) ? Hex.ToBytes(hex) : null;
            return content == null ? (int)missing : 0;
        }
    }

    public class ZigbeeCommunication : WirelessCommunication
    {
        internal override string DeviceKind => "zigbee";

        public int RefreshConnectionIndication(SensorProperties sensor)
        {
            return Connected != null && Connected.Matches(sensor) ? 0 : (int)ReturnValues.ErrNotConnected;
        }

        public int GetArcWiGeneration(SensorProperties sensor, ref EArcWiType generation)
        {
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            generation = (EArcWiType)Connected.ArcWiGeneration;
            return 0;
        }

        public int ValidateWirelessAdapterFwFile(SensorProperties sensor, string path)
        {
            var target = Find(sensor, out var result);
            return result != 0 ? result : LoadNewFirmware(path, target.AdapterFirmwareVersion, out _);
        }

        public int UpdateWirelessAdapter(SensorProperties sensor, string path, ProgressCallback progressCallback)
        {
            var target = Find(sensor, out var result);
            return result != 0 ? result
                : UpdateFirmware(path, () => target.AdapterFirmwareVersion, v => target.AdapterFirmwareVersion = v, progressCallback);
        }
    }

    public class BluetoothCommunication : WirelessCommunication
    {
        public enum DongleMode
        {
            Sensor,
            Mobile
        }

        public enum AdvertisingStatus
        {
            AdvertisingStop,
            AdvertisingStart
        }

        public enum BleConnectStatus
        {
            Disconnected,
            Connected,
            NotBonded,
            AppwakeMode,
            CsdProcedure
        }

        private const byte RfOnSensorCommunication = 16;
        private const byte RfOff = 32;
        private const byte RfOnMobileCommunication = 64;

        private readonly Queue<byte[]> _fromPhone = new Queue<byte[]>();
        private DongleMode _mode = DongleMode.Sensor;
        private string _advertisedName;

        internal override string DeviceKind => "bluetooth";

        private bool PhoneConnected => _mode == DongleMode.Mobile && Port?.Phone != null && Port.Phone.DeviceName == _advertisedName;

        public int SwitchDongleMode(DongleMode mode)
        {
            if (Port == null)
            {
                return (int)ReturnValues.ErrComPortNotOpen;
            }

            _mode = mode;
            _advertisedName = null;
            _fromPhone.Clear();
            return 0;
        }

        public int StartStopAdvertising(AdvertisingStatus status, string deviceName)
        {
            if (Port == null || _mode != DongleMode.Mobile)
            {
                return (int)ErrorCode.mCOM_CommunicationDeviceError;
            }

            _advertisedName = status == AdvertisingStatus.AdvertisingStart ? deviceName : null;
            if (PhoneConnected)
            {
                Port.Phone.Messages.ForEach(m => _fromPhone.Enqueue(Hex.ToBytes(m)));
            }

            return 0;
        }

        /// <summary>
        /// The dongle answers a get (0) with its RF state: 64 while a phone is linked, 16 in sensor
        /// mode, 32 otherwise.
        /// </summary>
        public int GetSetRfStatusOfDongle(byte status, ref byte response)
        {
            if (Port == null)
            {
                return (int)ReturnValues.ErrComPortNotOpen;
            }

            response = PhoneConnected ? RfOnMobileCommunication
                : _mode == DongleMode.Sensor ? RfOnSensorCommunication : RfOff;
            return 0;
        }

        public int ReadFromMaster(ref byte[] data)
        {
            if (!PhoneConnected || _fromPhone.Count == 0)
            {
                return (int)ErrorCode.mCOM_CommunicationResponseError;
            }

            data = _fromPhone.Dequeue();
            return 0;
        }

        public int WriteToMaster(byte[] data)
        {
            if (!PhoneConnected)
            {
                return (int)ErrorCode.mCOM_CommunicationNotAvailable;
            }

            _fromPhone.Enqueue(data.ToArray());
            return 0;
        }

        public int GetConnectStatus(SensorProperties sensor, ref BleConnectStatus status)
        {
            if (Port == null)
            {
                return (int)ReturnValues.ErrComPortNotOpen;
            }

            status = Connected != null && Connected.Matches(sensor) ? BleConnectStatus.Connected : BleConnectStatus.Disconnected;
            return 0;
        }

        public int GetPartNumber(ref string partNumber)
        {
            if (Port == null)
            {
                return (int)ReturnValues.ErrComPortNotOpen;
            }

            partNumber = Port.PartNumber;
            return 0;
        }
    }

    public class RS485Communication : AbstractCommunication
    {
        internal override string DeviceKind => null;

        /// <summary>
        /// Broadcast: one answer gives the sensor, several answers a collision.
        /// </summary>
        public int GetSensor(ref SensorProperties sensor, ref bool collisionOccurred)
        {
            var answering = AnsweringSensors().ToList();
            collisionOccurred = answering.Count > 1;
            if (answering.Count == 0)
            {
                return Port == null ? (int)ReturnValues.ErrComPortNotOpen : (int)EArcComLibReturnCode.ArcComLibRetCommFail;
            }

            sensor = answering[0].ToProperties();
            return 0;
        }

        public int GetSensor(int modbusAddress, ref SensorProperties sensor)
        {
            var found = AnsweringSensors().FirstOrDefault(s => s.ModbusAddress == modbusAddress);
            sensor = found?.ToProperties();
            return found == null ? (int)EArcComLibReturnCode.ArcComLibRetCommFail : 0;
        }

        public int GetSensor(ref SensorProperties sensor)
        {
            return GetSensor((int)sensor.modbusAddress, ref sensor);
        }

        public int RecordReadout(SensorProperties sensor, ref byte[] records)
        {
            if (Connected == null || !Connected.Matches(sensor))
            {
                return (int)ReturnValues.ErrNotConnected;
            }

            if (Connected.Records == null)
            {
                return (int)ReturnValues.ErrUnknownSensorType;
            }

            records = Hex.ToBytes(Connected.Records);
            return 0;
        }

        public int ValidateWirelessAdapterFwFile(EArcWiType adapterType, string path)
        {
            return Port == null ? (int)ReturnValues.ErrComPortNotOpen : LoadNewFirmware(path, Port.AdapterFirmwareVersion, out _);
        }

        public int UpdateWirelessAdapter(EArcWiType adapterType, string path, ProgressCallback progressCallback)
        {
            return UpdateFirmware(path, () => Port.AdapterFirmwareVersion, v => Port.AdapterFirmwareVersion = v, progressCallback);
        }
    }
}
