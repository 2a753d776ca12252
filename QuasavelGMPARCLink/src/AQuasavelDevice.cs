namespace Quasavel.GMP.ARCLink
{
    /// <summary>
    /// Identifier of module and command
    /// </summary>
    public class CmdID
    {
        /// <summary>
        /// module identifier
        /// </summary>
        public byte modId;
        /// <summary>
        /// command identifier
        /// </summary>
        public byte[] cmdId;

        /// <summary>
        /// Constructor
        /// </summary>
        public CmdID()
        {          
            
        }
    }
    
    /// <summary>
    /// base class for a Quasavel GMP device and state machine
    /// </summary>
    public abstract class AQuasavelDevice
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AQuasavelDevice()
        {

        }
		
		/// <summary>
        /// Generate Sum from byte buffer
        /// </summary>
		/// <param name="buffer" type="byte[]">
		///   <para>
		/// Bytes for sum generation
		///   </para>
		/// </param>
		///<returns>Checksum</returns>
        public byte generateSum(byte[] buffer)
        {
            // The sum is a byte, so each addition wraps modulo 256. For example, bytes 0xFF and
            // 0x02 give 0x01. An empty buffer returns 0.
            byte sum = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                sum += buffer[i];
            }
            return sum;
        }

        /// <summary>
        /// Generate Sum from byte buffer with startindex and length
        /// </summary>
		/// <param name="buffer" type="byte[]">
		///   <para>
		/// Bytes for sum generation
		///   </para>
		/// </param>
		/// <param name="startIndex" type="int">
		///   <para>
		/// Startindex for sum generation
		///   </para>
		/// </param>
		/// <param name="length" type="int">
		///   <para>
		/// Number of bytes for sum generation
		///   </para>
		/// </param>
		///<returns>Checksum</returns>
        public byte generateSum(byte[] buffer, int startIndex, int length)
        {
            byte sum = 0;
            // This covers buffer[startIndex] through buffer[startIndex + length - 1]. A length of
            // zero or less returns 0, and a range reaching past either end of the array throws
            // IndexOutOfRangeException.
            for (int i = startIndex; i < startIndex+length; i++)
            {
                sum += buffer[i];
            }
            return sum;
        }

        /// <summary>
        /// Generate Sum from byte buffer with startindex
        /// </summary>
		/// <param name="buffer" type="byte[]">
		///   <para>
		/// Bytes for sum generation
		///   </para>
		/// </param>
		/// <param name="startIndex" type="int">
		///   <para>
		/// Startindex for sum generation
		///   </para>
		/// </param>
		///<returns>Checksum</returns>
        public byte generateSum(byte[] buffer, int startIndex)
        {
            byte sum = 0;
            // This sums from startIndex to the last byte. A startIndex at or beyond buffer.Length
            // returns 0, and a negative startIndex throws IndexOutOfRangeException.
            for (int i = startIndex; i < buffer.Length; i++)
            {
                sum += buffer[i];
            }
            return sum;
        }
    }
}
