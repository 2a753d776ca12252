using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Arc.Communication.Common
{
    /// <summary>
    /// Defines the properties and methods for supported communication channels
    /// </summary>
    public class SupportedChannelsProviderBase : ISupportedChannelsProvider
    {
        /// <summary>
        /// BLE peripheral mode channel
        /// </summary>
        protected IBlePeripheralModeChannel BlePeripheralModeChannel;

        /// <summary>
        /// Derived classes must fill CommunicationChannels before Channels or GetChannel are used,
        /// otherwise they hit a null dictionary.
        /// </summary>
        protected SupportedChannelsProviderBase()
        {
        }

        /// <summary>
        /// Communication channels
        /// </summary>
        protected Dictionary<CommunicationType, ICommunicationChannel> CommunicationChannels { get; set; }

        /// <inheritdoc cref="ISupportedChannelsProvider" />
        public List<ICommunicationChannel> Channels => CommunicationChannels.Values.ToList();

        /// <inheritdoc cref="ISupportedChannelsProvider" />
        public IList<IScanningHandler> ScanningHandlers { get; protected set; }

        /// <inheritdoc cref="ISupportedChannelsProvider" />
        public ICommunicationChannel GetChannel(CommunicationType communicationType)
        {
            // Returns null instead of throwing for a type that has no registered channel.
            return !CommunicationChannels.ContainsKey(communicationType) ? null : CommunicationChannels[communicationType];
        }

        /// <inheritdoc cref="ISupportedChannelsProvider" />
        public IBlePeripheralModeChannel GetBlePeripheralModeChannel()
        {
            return BlePeripheralModeChannel;
        }
    }
}
