/*
 * Computes a table-driven, most-significant-bit-first 32-bit CRC over a byte array, starting from
 * 0xFFFFFFFF, with no final inversion and no bit reflection of input or output.
 */
namespace Arc.Communication.Common
{
    public class CrcCalculation
    {
        private readonly uint[] _crc32LookupTable = new uint[256];


        public uint Crc32Ethernet(byte[] dataArray, int dataLength)
        {
            var result = 0xFFFFFFFF;
            // The 256-entry table is rebuilt from the polynomial on every call, before the loop
            // reads it.
            Crc32LookupTable(0x04c11db7);
            for (uint index = 0; index < dataLength; index++)
            {
                // The table index is the top byte of the running CRC XORed with the next data
                // byte; the CRC then shifts left one byte and takes the table entry.
                var tableIndex = (byte)((dataArray[index] ^ (result >> 24)) & 0xFF);
                result = (_crc32LookupTable[tableIndex] ^ (result << 8)) & 0xffffffff;
            }
            return result;
        }

        private void Crc32LookupTable(uint polynomial)
        {
            for (var index = 0; index < 256; index++)
            {
                // Each entry starts as its index in the top byte and goes through eight
                // shift-and-XOR steps; for index 1 the bit reaches bit 31 after seven shifts, so
                // the eighth step makes entry 1 equal the polynomial itself.
                long crc = (index << 24) & 0xffffffff;

                for (var i = 8; i > 0; i--)
                {
                    if (0 < (crc & 0x80000000))
                    {
                        crc = ((crc << 1) ^ polynomial) & 0xffffffff;
                    }
                    else
                    {
                        crc = (crc << 1) & 0xffffffff;
                    }
                }
                _crc32LookupTable[index] = (uint)crc;
            }
        }
    }
}
