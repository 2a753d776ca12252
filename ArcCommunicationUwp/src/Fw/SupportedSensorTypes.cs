/*
 * Lists two sensor types; by default VisiPro is 0 and VisiTrace is 1.
 */
namespace Arc.Communication.Uwp.Fw
{
    internal enum SupportedSensorTypes
    {
        VisiPro,
        VisiTrace,
    }
}
