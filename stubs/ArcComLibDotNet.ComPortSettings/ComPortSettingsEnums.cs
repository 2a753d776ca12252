// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// the serial settings enums.
namespace ArcComLibDotNet.ComPortSettings
{
    public enum EBaudRate
    {
        e9600,
        e19200,
        e38400,
        e57600,
        e115200
    }

    public enum EParity
    {
        eNone,
        eOdd,
        eEven
    }

    /// <summary>
    /// e0 is one stop bit, e1 one and a half, e2 two.
    /// </summary>
    public enum EStopBit
    {
        e0,
        e1,
        e2
    }
}
