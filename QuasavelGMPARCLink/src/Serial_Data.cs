using System.IO.Ports;
using System.Windows.Forms;

namespace Quasavel.GMP.ARCLink
{
    public struct Serial_Data_Struct
    {
        public byte length;
        public byte[] buffer;

        public Serial_Data_Struct(byte p1, byte[] p2)
        {
            length = p1;
            buffer = p2;
        }
    }


    public struct TX_Data_Struct
    {
        public byte count_tx_try;
        public byte packet_id;
        public byte[] buffer;
        
        public TX_Data_Struct(byte p1, byte p2, byte[] p3)
        {
            count_tx_try = p1;
            packet_id = p2;
            buffer = p3;
        }
    }

}
