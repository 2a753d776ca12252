using System.Collections.Generic;
using System.Linq;
using Arc.Common;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.NativeWrapper
{
    /// <summary>
    /// Provides the COM-port channels of the native library: the BLE dongle (also the BLE
    /// peripheral-mode channel), the Zigbee dongle and one RS485 channel per wired type, with one
    /// scanning handler that hands out the COM ports among them. Each channel gets its own
    /// scheduler manager, so that one channel's connection watchdog leaves the others alone.
    /// </summary>
    public class NativeSupportedChannelsProvider : SupportedChannelsProviderBase
    {
        public NativeSupportedChannelsProvider(ILoggingFactory loggingFactory)
        {
            var bleChannel = new BleCommChannel(new SchedulerManager(), loggingFactory);
            var channels = new List<IComPortBasedCommunicationChannel>
            {
                bleChannel,
                new ZigbeeCommChannel(new SchedulerManager(), loggingFactory)
            };

            foreach (var wiredType in new[]
                     {
                         CommunicationType.Wired1, CommunicationType.Wired2, CommunicationType.Wired3,
                         CommunicationType.Wired4, CommunicationType.Wired5, CommunicationType.Wired6
                     })
            {
                channels.Add(new Rs485CommChannel(wiredType, new SchedulerManager(), loggingFactory, true));
            }

            CommunicationChannels = channels.ToDictionary(channel => channel.GetCommunicationType(), channel => (ICommunicationChannel)channel);
            BlePeripheralModeChannel = bleChannel;
            ScanningHandlers = new List<IScanningHandler> { new NativeScanningHandler(loggingFactory, channels) };
        }
    }
}
