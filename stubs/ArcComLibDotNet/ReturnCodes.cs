// Stand-in for the maker's native COM-port library ArcComLibDotNet (see README, "Stand-ins"):
// its return codes. Where the communication layer's ErrorCodes name the same failure, the value
// is the same.
namespace ArcComLibDotNet
{
    public enum ReturnValues
    {
        Ok = 0,
        ErrOpenComPortFailed = 1,
        ErrComPortNotOpen = 2,
        ErrFileOpenFailed = 60,
        ErrFileWrongFw = 62,
        ErrFwIdentical = 63,
        ErrUnknownSensor = 106,
        ErrNotConnected = 110,
        ErrIllegalFunction = 112,
        ErrUnknownfunction = 113,
        ErrWriteFailed = 115,
        ErrReadFailed = 116,
        ErrConnected = 119,
        ErrComChannelNotAvailable = 120,
        ErrSensorBusy = 139,
        ErrNoArcWiSensor = 151,
        ErrNoWirelessConverter = 152,
        ErrNotSupported = 153,
        ErrBadScanMode = 155,
        ErrBadState = 156,
        ErrUnknownSensorType = 157,
        ErrOutdatedFirmware = 158,
        ErrMobileNotSupported = 1159
    }

    public enum EArcComLibReturnCode
    {
        ArcComLibRetOk = 0,
        ArcComLibRetCommFail = 20,
        ArcComLibRetImtpDevicePropertyValueOutOfRange = 114,
        ArcComLibRetImtpPiConnectionFailed = 151
    }

    public enum ErrorCode
    {
        mCOM_Success = 0,
        mCOM_CommunicationResponseError = 111,
        mCOM_CommunicationNotAvailable = 120,
        mCOM_CommunicationRemoveDeviceError = 121,
        mCOM_CommunicationDeviceError = 123,
        mCOM_CommunicationDataLenError = 142,
        mCOM_WirelessConverterFirmwareFileCheckProcessError = 62
    }

    public static class ComLibWrapperErrorCode
    {
        public const int mCOM_Success = 0;
    }
}
