namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Enums;
using System.Collections.Generic;


/// <summary> Providing all types of communication channels implemented within the library. </summary>
public interface ISupportedChannelsProvider
{
  /// <summary>
  /// The channel list that GetChannel looks up by communication type.
  /// </summary>
  List<ICommunicationChannel> Channels { get; }

  IList<IScanningHandler> ScanningHandlers { get; }

  /// <summary> Looks up a channel for a specified CommunicationType and returns it. </summary>
  ICommunicationChannel GetChannel(CommunicationType communicationType);

  IBlePeripheralModeChannel GetBlePeripheralModeChannel();
}
