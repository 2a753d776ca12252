/*
 * Converts between device byte arrays and numbers or text, treating multi-byte numbers as
 * big-endian whatever the host's byte order. The numeric readers pass their bytes through
 * FixEndianess and then read them with BitConverter at the same start index; the writers convert
 * with BitConverter and then reorder. The swap helpers reorder bytes within 16-bit registers or
 * 32-bit groups, and the string reader uses one before decoding.
 */
using System;
using System.Text;

namespace Arc.Communication.Common
{
    public static class Helper
    {
        /// <summary>
        /// Swaps the two bytes of each 16-bit register, then decodes them with code page 1252 and
        /// trims surrounding whitespace; length must be even.
        /// </summary>
        public static string ByteArrayFromModbusRegisterToEncodedString(byte[] data, int startIndex, int length)
        {
            data = ExchangeByteArrayOneByOne(data, startIndex, length);
            return GetSensorEncoding().GetString(data, startIndex, length).Trim();
        }

        public static Encoding GetSensorEncoding()
        {
            return Encoding.GetEncoding(1252);
        }

        public static ushort ByteArrayToUShort(byte[] data, int startIndex)
        {
            return BitConverter.ToUInt16(FixEndianess(data, startIndex, 2), startIndex);
        }

        public static uint ByteArrayToUInt(byte[] data, int startIndex)
        {
            return BitConverter.ToUInt32(FixEndianess(data, startIndex, 4), startIndex);
        }

        public static float ByteArrayToFloat(byte[] data, int startIndex)
        {
            return BitConverter.ToSingle(FixEndianess(data, startIndex, 4), startIndex);
        }

        public static ulong ByteArrayToULong(byte[] data, int startIndex)
        {
            return BitConverter.ToUInt64(FixEndianess(data, startIndex, 8), startIndex);
        }

        /// <summary>
        /// Swaps the 16-bit halves of each four-byte group, so A B C D becomes C D A B; length must
        /// be a multiple of 4. The returned array is startIndex + length long, with zeros before
        /// startIndex.
        /// </summary>
        public static byte[] ExchangeByteArrayPairwise(byte[] data, int startIndex, int length)
        {
            var result = new byte[startIndex + length];
            for (var i = startIndex; i < startIndex + length; i += 4)
            {
                var t0 = data[i];
                var t1 = data[i + 1];
                result[i] = data[i + 2];
                result[i + 1] = data[i + 3];
                result[i + 2] = t0;
                result[i + 3] = t1;
            }

            return result;
        }

        /// <summary>
        /// Swaps each byte pair, so A B C D becomes B A D C; length must be even, and the result
        /// has the same size and zero prefix as in the pairwise swap.
        /// </summary>
        public static byte[] ExchangeByteArrayOneByOne(byte[] data, int startIndex, int length)
        {
            var result = new byte[startIndex + length];
            for (var i = startIndex; i < startIndex + length; i += 2)
            {
                result[i] = data[i + 1];
                result[i + 1] = data[i];
            }

            return result;
        }

        public static byte[] UShortToByteArray(ushort value)
        {
            return FixEndianess(BitConverter.GetBytes(value), 0, 2);
        }

        public static byte[] UIntToByteArray(uint value)
        {
            return FixEndianess(BitConverter.GetBytes(value), 0, 4);
        }
        
        public static byte[] ULongToByteArray(ulong value)
        {
            return FixEndianess(BitConverter.GetBytes(value), 0, 8);
        }

        /// <summary>
        /// Maps 0 to 31 to a single set bit; 5 gives 32, 31 gives 0x80000000, and anything above 31
        /// gives 0.
        /// </summary>
        public static uint ExtendUnitByte(byte shortUnitData)
        {
            return shortUnitData > 31 ? 0 : (uint) (1 << shortUnitData);
        }

        /// <summary>
        /// On little-endian hosts, copies the length bytes to the front of a new array of
        /// startIndex + length bytes and reverses the whole array, which puts them back at
        /// startIndex in reverse order. Bytes 12 34 at index 3 become 00 00 00 34 12 and are then
        /// read as 0x1234. On big-endian hosts the input array itself is returned.
        /// </summary>
        private static byte[] FixEndianess(byte[] data, int startIndex, int length)
        {
            byte[] result;
            if (BitConverter.IsLittleEndian)
            {
                result = new byte[startIndex + length];
                for (var i = 0; i < length; i++)
                {
                    result[i] = data[i + startIndex];
                }

                Array.Reverse(result);
            }
            else
            {
                result = data;
            }

            return result;
        }
    }
}
