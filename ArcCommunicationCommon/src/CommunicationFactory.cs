using Arc.Common.Interfaces;
using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.Common
{
    /// <summary>
    ///     Creates the communication facade, with its own devices scanner, over the channels of the given provider.
    /// </summary>
    public class CommunicationFactory : ICommunicationFactory
    {
        private readonly ILoggingFactory _loggingFactory;

        public CommunicationFactory(ILoggingFactory loggingFactory)
        {
            _loggingFactory = loggingFactory;
        }

        public ICommunicationFacade GetCommunicationHandler(ISupportedChannelsProvider channelsProvider)
        {
            return new CommunicationFacade(channelsProvider, new DevicesScanner(_loggingFactory), _loggingFactory);
        }
    }
}
