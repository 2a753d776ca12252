using System.Collections.Generic;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using Arc.Communication.Uwp.Ble;
using Arc.Communication.Uwp.PeripheralMode;

namespace Arc.Communication.Uwp
{
    /// <summary>
    /// Provides the channels over the operating system's Bluetooth: the Bluetooth channel, which
    /// also scans, and the BLE peripheral-mode channel for the phone.
    /// </summary>
    public class UwpSupportedChannelsProvider : SupportedChannelsProviderBase
    {
        public UwpSupportedChannelsProvider(ILoggingFactory loggingFactory)
        {
            var bluetoothChannel = new UwpBleCommChannel(loggingFactory);
            CommunicationChannels = new Dictionary<CommunicationType, ICommunicationChannel>
            {
                { CommunicationType.Bluetooth, bluetoothChannel }
            };
            ScanningHandlers = new List<IScanningHandler> { bluetoothChannel };
            BlePeripheralModeChannel = new UwpBlePeripheralModeChannel(new MobileCommunicationTimeOuts(), loggingFactory);
        }
    }
}
