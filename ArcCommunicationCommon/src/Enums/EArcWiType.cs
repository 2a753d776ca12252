/*
 * ArcWi types: unknown is 0 and later members count up.
 */
namespace Arc.Communication.Common.Enums;

public enum EArcWiType
{
  eArcWiType_unknown = 0,
  eArcWiType_SZ1G,
  eArcWiType_SZ2G,
  eArcWiType_BT1G,
  eArcWiType_BT2G,
  eArcWiType_autoDetection,
}
