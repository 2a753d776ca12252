/*
 * Plain value types for serial data: Serial_Data_Struct pairs a buffer with a count of valid bytes
 * and is used for both payloads and wire frames, while TX_Data_Struct holds a buffer with a retry
 * count and a packet id.
 */
using System.IO.Ports;
using System.Windows.Forms;

namespace Quasavel.GMP.ARCLink
{
    public struct Serial_Data_Struct
    {
        /// <summary>
        /// Counts the valid bytes at the start of buffer, limited to 255 by its type; the array
        /// itself may be larger.
        /// </summary>
        public byte length;
        public byte[] buffer;

        public Serial_Data_Struct(byte length, byte[] buffer)
        {
            this.length = length;
            this.buffer = buffer;
        }
    }


    public struct TX_Data_Struct
    {
        public byte count_tx_try;
        public byte packet_id;
        public byte[] buffer;
        
        public TX_Data_Struct(byte countTxTry, byte packetId, byte[] buffer)
        {
            count_tx_try = countTxTry;
            packet_id = packetId;
            this.buffer = buffer;
        }
    }

}
