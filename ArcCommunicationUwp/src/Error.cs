using Arc.Communication.Common;

namespace Arc.Communication.Uwp
{
    /// <summary>
    /// Result codes of the Bluetooth devices and of the firmware validation rules; each has the
    /// value of the ErrorCodes code that means the same.
    /// </summary>
    public enum Error
    {
        NO_ERROR = ErrorCodes.Ok,
        INVALID_STATE = ErrorCodes.DeviceNotReady,
        BT_NOT_AVAILABLE = ErrorCodes.BluetoothLeTurnedOff,
        NOT_SUPPORTED = ErrorCodes.NotImplemented,
        FW_FILE_NOT_SUITED = ErrorCodes.eError_fileWrongFW
    }
}
