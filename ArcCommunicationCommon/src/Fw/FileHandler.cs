/*
 * Loads a firmware file into memory and parses it as text records of hex digit pairs in two
 * layouts. One layout fills a caller's list with bytes padded to 16 per record, then reads info
 * strings from records after the end record. The other collects the data of one chosen bank and
 * reads version strings that follow that bank's end record. OpenFile must succeed first, since
 * every reader works on the bytes it stores. The version properties are set only as a side effect
 * of a hex read. Each parser keeps its cursor in a state object shared with helpers, which return
 * 0 or the data-corrupt code.
 */
using Arc.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Arc.Communication.Common.Fw
{
    public class FileHandler : IFileHandler
    {
        #region Fields

        /// <summary>
        /// Helpers return this when a record runs past the buffer. The record parser also uses it
        /// when no end record exists. Any nonzero code stops the loops and makes the public read
        /// return false.
        /// </summary>
        private const int RcodeDataCorrupt = 71;

        private readonly ILoggingAdapter _logger;
        /// <summary>
        /// Set by OpenFile and only read afterwards. FileReadBin works on a copy.
        /// </summary>
        private byte[] _fileData;
        /// <summary>
        /// These fields are null until a hex read sets them. Once the bank parser finds the end
        /// record, it assigns all five, with empty text for any missing string record. The record
        /// parser assigns only those whose info records appear.
        /// </summary>
        private string _bootLoaderVersion;
        private string _fwFileDate;
        private string _fwFileVersion;
        private string _fwMaxVersion;
        private string _fwMinVersion;

        #endregion Fields

        #region Properties

        public string BootLoaderVersion
        {
            get => _bootLoaderVersion;
        }

        public string FwFileDate
        {
            get => _fwFileDate;
        }

        public string FwFileVersion
        {
            get => _fwFileVersion;
        }

        public string FwMaxVersion
        {
            get => _fwMaxVersion;
        }

        public string FwMinVersion
        {
            get => _fwMinVersion;
        }

        #endregion Properties

        #region Constructors

        public FileHandler(ILoggingFactory loggingFactory)
        {
            // The adapter is requested for the runtime type, so a subclass gets its own.
            _logger = loggingFactory.GetLoggingAdapter(GetType());
        }

        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// readType: 0 = Standard, 64 = PADDING (align to 64)
        /// reads the hex file and returns the buffer including parity bits
        /// </summary>
        public List<byte> FileReadBin(int readType)
        {
            // An empty buffer gives null. A null buffer passes this test, because null == 0 is
            // false, and is caught by the next check.
            if (_fileData?.Length == 0)
            {
                return null;
            }

            var data = _fileData?.ToList();

            if (data == null)
            {
                return null;
            }

            // Example: 100 bytes leave a rest of 36, so 28 bytes of 0xff bring the list to 128.
            // Any other readType returns the bytes unpadded.
            if (64 == readType)
            {
                var fileDataLengthRest = data.Count % 64;
                if (0 != fileDataLengthRest)
                {
                    for (var i = 0; i < (64 - fileDataLengthRest); i++)
                    {
                        data.Add(0xff);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// reads the data of the opened hex-file into the given data array
        /// </summary>
        public bool FileReadHexMb(List<byte> pDataArray)
        {
            if (pDataArray == null)
            {
                return false;
            }

            // A fresh state per call. The helpers advance ByteCount past what they consume.
            var state = new HexMbState
            {
                ByteCount = 0,
                LastAddress = 0,
                EndOfFileFound = false
            };

            var retVal = 0;

            // First pass: at each 0x3A marker, decode one record until the end record or an error.
            // Bytes between records are skipped.
            while (state.ByteCount < _fileData.Length && !state.EndOfFileFound && 0 == retVal)
            {
                if (_fileData[state.ByteCount] == 0x3A)
                {
                    state.ByteCount++;
                    retVal = HandleHexMbLine(pDataArray, state);
                }
                else
                {
                    state.ByteCount++;
                }
            }

            // Without an end record the read fails, but pDataArray keeps whatever was already
            // added.
            if (!state.EndOfFileFound)
            {
                retVal = RcodeDataCorrupt;
            }

            // Second pass: records after the end record carry info strings selected by their
            // address field.
            while (state.ByteCount < _fileData.Length && 0 == retVal)
            {
                if (_fileData[state.ByteCount] == 0x3A)
                {
                    state.ByteCount++;
                    retVal = HandleHexMbAppendixLine(state);
                }
                else
                {
                    state.ByteCount++;
                }
            }

            return 0 == retVal;
        }

        /// <summary>
        /// opens the hex file (normal or compressed)
        /// </summary>
        public bool OpenFile(string fwFile)
        {
            if (!File.Exists(fwFile))
            {
                return false;
            }

            try
            {
                // If the read throws, the previous buffer stays. An empty file is stored but
                // reported as failure. Errors other than IO and access errors propagate.
                _fileData = File.ReadAllBytes(fwFile);
                if (_fileData.Length == 0)
                {
                    return false;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Error(ex, "Data cannot be read!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// reads the hex file of a bluetooth module and extracts the file dates and the fw data for the
        /// given bank
        /// </summary>
        public bool FileReadHexBt(uint fwBank, List<byte> pDataArray)
        {
            if (_fileData == null || _fileData.Length == 0)
            {
                return false;
            }

            // The bank counter starts at 0 and is incremented before the compare, so banks count
            // from 1. An fwBank of 0, or one past the last bank, collects nothing and still
            // returns true.
            var state = new HexBtState
            {
                ByteCount = 0,
                FwBankCount = 0,
                FwBankStartFound = false,
                EndOfFileFound = false
            };

            var fileLength = _fileData.Length;

            var retVal = 0;

            // Records are told apart by a three-byte prefix: the text ":02" starts a bank, ":10"
            // is a data record and ":00" an end record. Any other byte is skipped one at a time.
            while (((state.ByteCount + 2) < fileLength) &&
                   !state.EndOfFileFound && 0 == retVal)
            {
                if ((_fileData[state.ByteCount] == 0x3A) &&
                    _fileData[state.ByteCount + 1] == 0x30 &&
                    _fileData[state.ByteCount + 2] == 0x32)
                {
                    state.ByteCount += 3;
                    retVal = HandleHexBtLine02(fwBank, state);
                }
                else if ((_fileData[state.ByteCount] == 0x3A) &&
                    _fileData[state.ByteCount + 1] == 0x31 &&
                    _fileData[state.ByteCount + 2] == 0x30)
                {
                    state.ByteCount += 3;
                    retVal = HandleHexBtLine10(pDataArray, state);
                }
                else if ((_fileData[state.ByteCount] == 0x3A) &&
                    _fileData[state.ByteCount + 1] == 0x30 &&
                    _fileData[state.ByteCount + 2] == 0x30)
                {
                    state.ByteCount += 3;
                    retVal = HandleHexBtLine00(state);
                }
                else
                {
                    state.ByteCount += 1;
                }
            }

            // Counts the whole list, including entries the caller had already added. Example: 100
            // bytes get 44 bytes of 0xff to reach 144.
            var dataLen = pDataArray.Count;
            if (dataLen % 72 != 0 &&
                0 == retVal)
            {
                for (var i = 0; i < (72 - (dataLen % 72)); i++)
                {
                    pDataArray.Add(0xff);
                }
            }

            return 0 == retVal;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Every bank-start record is counted. Once the count equals fwBank, the flag stays set,
        /// and the following data records are collected until the end record is read. The record
        /// body is skipped undecoded.
        /// </summary>
        private int HandleHexBtLine02(uint fwBank, HexBtState pState)
        {
            pState.FwBankCount++;
            if (pState.FwBankCount == fwBank)
            {
                pState.FwBankStartFound = true;
            }

            pState.ByteCount += 14;
            return 0;
        }

        /// <summary>
        /// In the chosen bank, it skips 6 characters, decodes 32 hex characters into 16 bytes, then
        /// skips 4 more. Otherwise it jumps 26 characters, and the main loop scans on to the next
        /// marker.
        /// </summary>
        private int HandleHexBtLine10(List<byte> pDataArray, HexBtState pState)
        {
            if (pState.FwBankStartFound)
            {
                pState.ByteCount += 6;
                for (var i = 0; i < 16; i++)
                {
                    if (pState.ByteCount + 1 < _fileData.Length)
                    {
                        pDataArray.Add((byte)MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]));
                        pState.ByteCount += 2;
                    }
                    else
                    {
                        return RcodeDataCorrupt;
                    }
                }
            }
            else
            {
                pState.ByteCount += 22;
            }

            pState.ByteCount += 4;
            return 0;
        }

        /// <summary>
        /// End records before the chosen bank are stepped over. After it, the 01FF text must be
        /// found before the trailing version records are read, and finding it ends the whole read.
        /// </summary>
        private int HandleHexBtLine00(HexBtState pState)
        {
            //find EOF
            {
                if (!pState.FwBankStartFound)
                {
                    pState.ByteCount += 10;
                    return 0;
                }

                var retVal = FindEof(pState);
                if (retVal != 0)
                {
                    return retVal;
                }
            }

            // No 01FF here, so the main loop keeps scanning.
            if (!pState.EndOfFileFound)
            {
                return 0;
            }

            //read date and versions
            {
                // The records must follow in this order: date, file version, min version, max
                // version, then the boot loader version after 180 more characters.
                var retVal = HexBtGetString(pState, out _fwFileDate);
                if (retVal != 0)
                {
                    return retVal;
                }

                retVal = HexBtGetString(pState, out _fwFileVersion);
                if (retVal != 0)
                {
                    return retVal;
                }

                retVal = HexBtGetString(pState, out _fwMinVersion);
                if (retVal != 0)
                {
                    return retVal;
                }

                retVal = HexBtGetString(pState, out _fwMaxVersion);
                if (retVal != 0)
                {
                    return retVal;
                }

                pState.ByteCount += 180;
                retVal = HexBtGetString(pState, out _bootLoaderVersion);
                return retVal;
            }
        }

        /// <summary>
        /// Searches up to the next record marker for the text 01FF, then skips 6 characters from
        /// its start. Not finding it returns 0 with EndOfFileFound still false.
        /// </summary>
        private int FindEof(HexBtState pState)
        {
            while (pState.ByteCount + 3 < _fileData.Length &&
                   _fileData[pState.ByteCount] != 0x3a)
            {
                if ((_fileData[pState.ByteCount] == 0x30) &&
                    (_fileData[pState.ByteCount + 1] == 0x31) &&
                    (_fileData[pState.ByteCount + 2] == 0x46) &&
                    (_fileData[pState.ByteCount + 3] == 0x46))
                {
                    pState.EndOfFileFound = true;
                    pState.ByteCount += 6;
                    return 0;
                }

                pState.ByteCount += 1;
            }

            return 0;
        }

        //parst eine HEXBT Zeile auf eine Versions-String-Information
        private int HexBtGetString(HexBtState pState, out string result)
        {
            result = string.Empty;

            // Only a ":10" record exactly at the cursor is read. Otherwise the result stays empty
            // and the cursor does not move.
            if ((pState.ByteCount + 2) < _fileData.Length &&
                (_fileData[pState.ByteCount] == 0x3A) &&
                (_fileData[pState.ByteCount + 1] == 0x31) &&
                (_fileData[pState.ByteCount + 2] == 0x30))
            {
                // Skips 9 characters from the marker, then decodes 16 hex pairs into characters.
                // Trimming drops padding, so pairs 31 2E 30 followed by thirteen 20 pairs give
                // "1.0".
                pState.ByteCount += 9;

                for (var i = 0; i < 16; i++)
                {
                    if (pState.ByteCount + 1 >= _fileData.Length)
                    {
                        return RcodeDataCorrupt;
                    }

                    var asciiInt = MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]);
                    result += GetAsciiSign(asciiInt);
                    pState.ByteCount += 2;
                }

                result = result.Trim();
                pState.ByteCount += 4;
                return 0;
            }

            return 0;
        }

        private int HandleHexMbLine(List<byte> pDataArray, HexMbState pState)
        {
            if (pState.ByteCount + 5 >= _fileData.Length)
            {
                return RcodeDataCorrupt;
            }

            // Example: the pairs 10, 01 and 20 give 16 data bytes at address 256 * 1 + 0x20 =
            // 0x0120.
            var bytes = MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]);
            pState.ByteCount += 2;
            var address = 256 * MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]) +
                          MakeByte(_fileData[pState.ByteCount + 2], _fileData[pState.ByteCount + 3]);
            pState.ByteCount += 4;
            // The text 01FF after the address marks the end record and stops the first pass.
            if (pState.ByteCount + 3 < _fileData.Length &&
                (_fileData[pState.ByteCount] == 0x30) &&
                (_fileData[pState.ByteCount + 1] == 0x31) &&
                (_fileData[pState.ByteCount + 2] == 0x46) &&
                (_fileData[pState.ByteCount + 3] == 0x46))
            {
                pState.EndOfFileFound = true;
                pState.ByteCount += 6;
                return 0;
            }

            // Records of any type other than 00 are ignored without error, and the caller scans on
            // to the next marker.
            if ((pState.ByteCount + 1 >= _fileData.Length) ||
                (_fileData[pState.ByteCount] != 0x30) ||
                (_fileData[pState.ByteCount + 1] != 0x30))
            {
                return 0;
            }

            pState.ByteCount += 2;

            // Gaps between records are filled with 0xff, assuming each earlier record covered 16
            // bytes; for example going from 0x0000 to 0x0030 adds 32 fill bytes. A record below
            // the previous one adds none.
            if (address > pState.LastAddress + 16)
            {
                for (var j = 0; j < (address - pState.LastAddress - 16); j++)
                {
                    pDataArray.Add(0xff);
                }
            }

            // Each record is padded with 0xff up to 16 bytes, so the gap fill's
            // 16-bytes-per-record rule holds. LastAddress starts at 0, so a first record at 0x0020
            // gets 16 fill bytes.
            for (var i = 0; i < bytes; i++)
            {
                if (pState.ByteCount + 1 >= _fileData.Length)
                {
                    return RcodeDataCorrupt;
                }
                pDataArray.Add((byte)MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]));
                pState.ByteCount += 2;
            }

            for (var i = bytes; i < 16; i++)
            {
                pDataArray.Add(0xff);
            }

            pState.LastAddress = address;
            // 0xfff0 + 16 reaches 0x10000, so the address resets to 0. A following record at
            // 0x0000 then adds no fill.
            if (address == 0xfff0)
            {
                pState.LastAddress = 0;
            }

            pState.ByteCount += 4;
            return 0;
        }

        private int HandleHexMbAppendixLine(HexMbState pState)
        {
            if (pState.ByteCount + 5 >= _fileData.Length)
            {
                return RcodeDataCorrupt;
            }

            // Reads a length, an info type from the address field and a required record type 01.
            // The type picks the property that receives the text: 0x1A0 and 0x1B0 are read and
            // dropped. Unknown types, or other record types, consume nothing and return 0.
            var stringLength = MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]);
            pState.ByteCount += 2;
            var infoType = 256 * MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]) +
                           MakeByte(_fileData[pState.ByteCount + 2], _fileData[pState.ByteCount + 3]);
            pState.ByteCount += 4;
            if ((pState.ByteCount + 1 >= _fileData.Length) ||
                (_fileData[pState.ByteCount] != 0x30) || (_fileData[pState.ByteCount + 1] != 0x31))
            {
                return 0;
            }

            pState.ByteCount += 2;
            var retVal = 0;

            switch (infoType)
            {
                case 0x100:
                    retVal = HexMbGetString(stringLength, pState, out _fwFileDate);
                    pState.ByteCount += 4;
                    break;

                case 0x110:
                    retVal = HexMbGetString(stringLength, pState, out _fwFileVersion);
                    pState.ByteCount += 4;
                    break;

                case 0x120:
                    retVal = HexMbGetString(stringLength, pState, out _fwMinVersion);
                    pState.ByteCount += 4;
                    break;

                case 0x130:
                    retVal = HexMbGetString(stringLength, pState, out _fwMaxVersion);
                    pState.ByteCount += 4;
                    break;

                case 0x1A0:
                    retVal = HexMbGetString(stringLength, pState, out _);
                    pState.ByteCount += 4;
                    break;

                case 0x1B0:
                    retVal = HexMbGetString(stringLength, pState, out _);
                    pState.ByteCount += 4;
                    break;

                case 0x200:
                    retVal = HexMbGetString(stringLength, pState, out _bootLoaderVersion);
                    pState.ByteCount += 4;
                    break;
            }

            return retVal;
        }

        private int HexMbGetString(uint stringLength, HexMbState pState, out string result)
        {
            result = string.Empty;

            // Decodes stringLength hex pairs and trims whitespace. A length of 0 gives an empty
            // string.
            for (var i = 0; i < stringLength; i++)
            {
                if (pState.ByteCount + 1 >= _fileData.Length)
                {
                    return RcodeDataCorrupt;
                }

                var ascii = MakeByte(_fileData[pState.ByteCount], _fileData[pState.ByteCount + 1]);
                result += GetAsciiSign(ascii);
                pState.ByteCount += 2;
            }

            result = result.Trim();
            return 0;
        }

        private uint MakeByte(byte highPart, byte lowPart)
        {
            // Reads two hex digit characters as base 16, so '4' and '1' give 65. A non-hex
            // character throws FormatException, which leaves the public read method.
            return Convert.ToUInt32(new string(new[] { (char)highPart, (char)lowPart }), 16);
        }

        private string GetAsciiSign(uint asciiInt)
        {
            // Maps a value to the character with that code point, so 65 gives "A". Values above
            // 255 give "?".
            return asciiInt > 255 ? "?" : char.ConvertFromUtf32((int)asciiInt);
        }
        #endregion Private Methods
    }

    /// <summary>
    /// Cursor and flags for one bank read, created fresh per call.
    /// </summary>
    internal class HexBtState
    {
        #region Properties

        public uint ByteCount { get; set; }
        public uint FwBankCount { get; set; }
        public bool FwBankStartFound { get; set; }
        public bool EndOfFileFound { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// LastAddress holds the previous data record's address, for the gap fill.
    /// </summary>
    internal class HexMbState
    {
        #region Properties

        public uint ByteCount { get; set; }
        public uint LastAddress { get; set; }
        public bool EndOfFileFound { get; set; }

        #endregion Properties
    }
}
