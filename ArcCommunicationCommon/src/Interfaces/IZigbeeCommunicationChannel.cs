/*
 * Reports a sensor's ArcWi generation through an out parameter and returns an integer code.
 */
namespace Arc.Communication.Common.Interfaces;

public interface IZigbeeCommunicationChannel
{
  int GetArcWiGeneration(Arc.Communication.Common.Data.SensorScanData sensor, out Arc.Communication.Common.Enums.EArcWiType arcWiGeneration);
}
