namespace Arc.Communication.Common.Interfaces;

/// <summary> Produces a facade with a specified communication channels handler. </summary>
public interface ICommunicationFactory
{
  /// <summary> Creates and returns a communication facade after a communication channels handler interface. </summary>
  /// <param name="channelsProvider"> Interface for a channels provider which provides all communication channels. </param>
  /// <returns> Returns a communication facade. </returns>
  ICommunicationFacade GetCommunicationHandler(ISupportedChannelsProvider channelsProvider);
}
