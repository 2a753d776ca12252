/*
 * Defines the one-byte codes of a request and response file transfer protocol, where each request
 * has a response code and status values qualify some responses. Most responses are the request
 * code with the top bit, 0x80, set. Several members share a value, so compare bytes by value,
 * since ToString on a shared value need not give the intended name.
 */
using System;

namespace Arc.Communication.Uwp.PeripheralMode
{
    public enum TransferCommands : Byte
    {
        #region Request protocol version sequence

        /// <summary>
        /// Request 0x20 pairs with response 0x20 | 0x80 = 0xA0, and the same top-bit rule maps 0x30
        /// to 0xB0 and 0x50 to 0xD0 below.
        /// </summary>
        RequestProtocolVersion = 0b00100000,
        ResponseProtocolVersion = 0b10100000,

        #endregion

        RequestDeviceName = 0b00110000,
        ResponseDeviceName = 0b10110000,

        RequestDeviceId = 0b00111001,
        ResponseDeviceId = 0b10111001,

        #region Request file list count sequence

        RequestFileListCount = 0b00110101,
        ResponseFileListCount = 0b10110101,
        /// <summary>
        /// 255 is also FileNotFoundGetFileHashResponse, FileNotFoundResponseDeleteFileOnMobile and
        /// StatusErrorResponse1FileTransferPcToMobile, so a 255 byte means what its place in the
        /// sequence says.
        /// </summary>
        FileTypeDoesNotExist = 0b11111111, // 255

        #endregion

        #region Request file list names sequence

        RequestFileListNames = 0b00110110,
        ResponseFileListNames = 0b10110110,

        #endregion

        #region Request file list names/attr sequence

        RequestFileListNamesWithAttributes = 0b00111000,
        ResponseFileListNamesWithAttributes = 0b10111000,

        #endregion

        #region Request file size sequence

        RequestFileSize = 0b00110111,
        ResponseFileSize = 0b10110111,

        #endregion

        #region Request file transfer sequence

        RequestFileTransferMobileToPc = 0b00110001,
        Response1FileTransferMobileToPc = 0b10110001,
        ErrorResponse1FileTransferMobileToPc = 0b10110011,
        FileNotFoundErrorResponse1FileTransferMobileToPc = 0b00000001,
        IoExceptionErrorResponse1FileTransferMobileToPc = 0b00000010,
        /// <summary>
        /// This has the same value, 0xB1, as Response1FileTransferMobileToPc, so the two replies
        /// differ only by when they arrive, not by code.
        /// </summary>
        Response2FileTransferMobileToPc = 0b10110001,
        StatusSuccessResponse2FileTransferMobileToPc = 0x00,
        StatusWindowFailedResponse2FileTransferMobileToPc = 0x01,

        #endregion

        #region Request get file hash sequence

        RequestGetFileHash = 0b00110010,
        ResponseGetFileHash = 0b10110010,
        FileNotFoundGetFileHashResponse = 0b11111111, // 255

        #endregion

        #region Request delete file on mobile sequence

        RequestDeleteFileOnMobile = 0b01000000,
        ResponseDeleteFileOnMobile = 0b11000000,
        SuccessResponseDeleteFileOnMobile = 0b00000000,
        FileNotFoundResponseDeleteFileOnMobile = 0b11111111,
        FailedResponseDeleteFileOnMobile = 0b11110000,

        #endregion

        #region Request file transfer pc -> mobile sequence

        RequestFileTransferPcToMobile = 0b01010000,
        Response1FileTransferPcToMobile = 0b11010000,
        StatusReadyResponse1FileTransferPcToMobile = 0b00000000,
        StatusOverrideResponse1FileTransferPcToMobile = 0b00010000,
        StatusErrorResponse1FileTransferPcToMobile = 0b11111111,
        /// <summary>
        /// 0x51 lacks the top bit, unlike the other responses, and Response3 is 0x51 | 0x80 = 0xD1.
        /// </summary>
        Response2FileTransferPcToMobile = 0b01010001,
        Response3FileTransferPcToMobile = 0b11010001,
        StatusSuccessResponse3FileTransferPcToMobile = 0x00,
        StatusWindowFailedResponse3FileTransferPcToMobile = 0x01,

        #endregion

        #region Request send file hash sequence

        RequestSendFileHash = 0b01010010,
        ResponseSendFileHash = 0b11010010,
        /// <summary>
        /// Match is 0x00 and no match is 0x01, the same pair used for the window success and
        /// failure statuses.
        /// </summary>
        StatusMatchResponseSendFileHash = 0x00,
        StatusNoMatchResponseSendFileHash = 0x01,

        #endregion
    }
}
