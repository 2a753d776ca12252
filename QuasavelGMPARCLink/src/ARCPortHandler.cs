/*
 * Sends and receives byte frames over a serial port, where each frame starts and ends with
 * PROT_START. Inside the payload, PROT_START and PROT_AUSWEICH are escaped: each is written as
 * PROT_AUSWEICH followed by the byte XORed with XOR_DEF. SendRequest packs a message with
 * pack_alpha_protocol and writes it. The DataReceived handler appends incoming bytes to ByteBuffer
 * at recptr. When the last byte read is PROT_START, it either signals read_event for the blocking
 * ReadResponse or queues a copy in recv_queue for ReadBufferArray. ByteBuffer, recptr, read_event
 * and recv_queue are shared between the serial event thread and callers, so OpenPort must succeed
 * before any send or read.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace Quasavel.GMP.ARCLink
{
    public class ARCPortHandler : APortHandler
    {
        //Alpha parameters
        private const int PROT_START = 0x7e;
        /// <summary>
        /// Escape marker: the byte after it on the wire is the real value XORed with XOR_DEF.
        /// </summary>
        private const int PROT_AUSWEICH = 0x7d;
        /// <summary>
        /// Example: a payload byte 0x7e goes out as 0x7d 0x5e, and a payload 0x7d goes out as 0x7d
        /// 0x5d.
        /// </summary>
        private const int XOR_DEF = 0x20;

        private SerialPort port;
        private ComByteEvent callback;

        public SerialPort Port
        {
            get { return port; }
        }
 
        /// <summary>
        /// Holds frames received in asynchronous mode, each a copy of ByteBuffer up to and
        /// including the closing PROT_START; the serial event thread fills it and ReadBufferArray
        /// drains it, both under lock (this).
        /// </summary>
        private Queue<byte[]> recv_queue = new Queue<byte[]>();

        public ARCPortHandler()
        {
            portName = "";
            RecBuffer = "";
            ByteBuffer = new Byte[256];
        }

        /// <summary>
        /// Being static, it is shared by every instance of this class; SendRequest resets it and
        /// handleByteReceived sets it when a synchronous frame ends.
        /// </summary>
        static AutoResetEvent read_event = new AutoResetEvent(false);

        /// <summary>
        /// Number of bytes collected in ByteBuffer for the frame in progress; SendRequest,
        /// ReadResponse and the asynchronous queueing step set it back to 0.
        /// </summary>
        int recptr = 0;

        public override string[] ListPorts()
        {
            return SerialPort.GetPortNames();
        }

        public override bool isPortOpen()
        {
            return (port != null && port.IsOpen);
        }

        /// <summary>
        /// Opens pname at 38400 baud, 8 data bits, no parity, one stop bit, with XOn/XOff and
        /// DTR/RTS raised, and no byte callback. Returns false if a port is already open or opening
        /// throws; ByteBuffer keeps its constructor size here.
        /// </summary>
        public override bool OpenPort(string pname)
        {
            if (isPortOpen())
            {
                return false;
            }

            try
            {
                port = new SerialPort(pname, 38400, Parity.None, 8, StopBits.One);
                port.Handshake = Handshake.XOnXOff;

                port.DtrEnable = true;
                port.RtsEnable = true;
                port.DiscardNull = true;

                port.DataReceived += new SerialDataReceivedEventHandler(handleByteReceived);
                callback = null;

                port.Open();

                portName = pname;
            }
            catch (Exception)
            {
                // Tears down the partly built port; BaseStream throws when the port never opened,
                // and the empty catch absorbs that so Dispose still runs.
                try
                {
                    port.BaseStream.Close();
                }
                catch (Exception) { }

                port?.Dispose();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Same setup as the overload above, but it also stores _callback and replaces ByteBuffer
        /// with a 128-byte array, which matches the 128-byte read limit in handleByteReceived.
        /// </summary>
        public override bool OpenPort(string pname, ComByteEvent _callback)
        {
            if (isPortOpen()) 
            {
                return false;
            }

            try 
            {
                port = new SerialPort(pname, 38400, Parity.None, 8, StopBits.One);
                port.Handshake = Handshake.XOnXOff;

                port.DtrEnable = true;
                port.RtsEnable = true;
                port.DiscardNull = true;
                ByteBuffer = new Byte[128];

                port.DataReceived += new SerialDataReceivedEventHandler(handleByteReceived);
                callback = _callback;

                port.Open();

                portName = pname;
            }
            catch (Exception)
            {
                ClosePort();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes the stream and the port, then drops DTR and RTS; it does nothing when no port is
        /// open and swallows any exception.
        /// </summary>
        public override void ClosePort()
        {
            if (isPortOpen()) 
            {
                try
                {
                    port.BaseStream.Close();
                    port.Close();
                    port.DtrEnable = false;
                    port.RtsEnable = false;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. It appends the available bytes at recptr,
        /// reading at most 128 - recptr. A frame counts as complete when more than one byte is
        /// buffered and the last one is PROT_START, so a lone opening marker is not mistaken for an
        /// end. Example: recptr 10 plus 5 new bytes ending in 0x7e gives recptr 15 with
        /// ByteBuffer[14] == PROT_START.
        /// </summary>
        private void handleByteReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                //Probe for new data...
                recptr += (sender as SerialPort).Read(ByteBuffer, recptr, 128 - recptr);

                if (recptr > 1 && ByteBuffer[recptr - 1] == PROT_START)
                {
                    // In synchronous mode the bytes stay in ByteBuffer and recptr is left
                    // unchanged, for ReadResponse to decode and reset.
                    if (Async_rcv == false)
                        read_event.Set();
                    else
                    {
                        // In asynchronous mode the frame is copied out, so ByteBuffer can be
                        // refilled from index 0 for the next frame.
                        byte[] temp = new Byte[recptr];
                        Array.Copy(ByteBuffer, temp, recptr);

                        lock (this)
                        {
                            recv_queue.Enqueue(temp);
                        }
                        recptr = 0;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Frames msg, then discards stale input and zeroes recptr before writing, so the next
        /// PROT_START-terminated data belongs to the reply; msg.Length is cast to byte, so a length
        /// above 255 wraps.
        /// </summary>
        public override void SendRequest(byte[] msg)
        {
            Serial_Data_Struct config_data = new Serial_Data_Struct((byte) msg.Length, msg);
            Serial_Data_Struct ASCII_data;

            ASCII_data = pack_alpha_protocol(config_data);

            //Time to listen a loooooot!
            read_event.Reset();

            lock (this)
            {
                port.DiscardInBuffer();
                recptr = 0;

                port.Write(ASCII_data.buffer, 0, ASCII_data.length);
            }

        } //end sendRequest

        /// <summary>
        /// Waits up to command_timeout milliseconds for read_event and then decodes ByteBuffer,
        /// even after a timeout. It returns a one-byte zero array if nothing arrived or the decoded
        /// payload is empty. Example: buffer 7e 01 7d 5e 7e with recptr 5 returns { 0x01, 0x7e }.
        /// </summary>
        public override byte[] ReadResponse(int command_timeout)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(command_timeout);
            read_event.WaitOne(ts);
            if (recptr == 0) return new byte[1];
            
            Serial_Data_Struct temp = unpack_alpha_protocol(new Serial_Data_Struct( (byte) recptr, ByteBuffer));

            recptr = 0;

            if (temp.length == 0) return new byte[1];

            byte[] t = new byte[temp.length];
            for (int i = 0; i < temp.length; i++)
                t[i] = temp.buffer[i];
            return t;

        }

        /// <summary>
        /// Drains recv_queue and splits each queued chunk into frames by pairing PROT_START bytes.
        /// The first marker of a pair opens a frame and the second closes it, with both included,
        /// and the scan then restarts after it. Each frame in result is then replaced by its
        /// unescaped payload.
        /// </summary>
        public override byte[][] ReadBufferArray()
        {
            // The count is read before taking the lock, and only that many items are dequeued, so
            // frames that arrive in the meantime stay queued for the next call.
            int i = recv_queue.Count;
            byte[][] buffers = new byte[i][];

            byte[][] result;
            byte[] ret;

            lock (this)
            {
                for (int k = 0; k < i; k++)
                {
                    buffers[k] = recv_queue.Dequeue();
                }
            }

            // Each chunk adds startCount / 2 frames: for example, 4 markers give 2 and 3 markers
            // give 1, because the pairing loop below drops a trailing unpaired marker.
            int frameCount = 0;
            for (int m = 0; m < buffers.Length; m++)
            {
                int startCount = 0;
                for (int j = 0; j < buffers[m].Length; j++)
                {
                    if (buffers[m][j] == PROT_START)
                        startCount += 1;
                }

                if (startCount % 2 == 0 || (startCount < 2))
                {
                    frameCount += startCount / 2;
                    continue;
                }

                if (startCount > 2)
                {
                    frameCount += startCount / 2;
                    
                }


            }

            result = new byte[frameCount][];
            int p = 0;
            for (int m = 0; m < buffers.Length; m++)
            {
                // first and last track the open pair; they are cleared after each frame is cut
                // out.
                int first = -1;
                int last = -1;

                for (int j = 0; j < buffers[m].Length; j++)
                {
                    if (buffers[m][j] == PROT_START)
                    {
                       
                        if (first == -1) first = j;
                        else
                        {
                            last = j;
                            result[p] = new byte[last - first + 1];
                            Array.Copy(buffers[m], first, result[p], 0, last - first + 1);

                            p += 1;
                            

                            first = -1; last = -1;
                        }
                    }
                }
            }


            for (int n = 0; n < frameCount; n++)
            {
                Serial_Data_Struct temp = unpack_alpha_protocol(new Serial_Data_Struct((byte)result[n].Length, result[n]));


                if (temp.length == 0)
                {
                    ret = new byte[0];
                    continue;
                }

                ret = new byte[temp.length];
                for (int l = 0; l < temp.length; l++)
                    ret[l] = temp.buffer[l];

                result[n] = ret;
            }

            return result;
    
        }

        /// <summary>
        /// Builds a wire frame from an opening PROT_START, the escaped payload and a closing
        /// PROT_START, in a 256-byte buffer with a byte-sized index. Example: payload { 0x01, 0x7e
        /// } becomes 7e 01 7d 5e 7e, with length 5.
        /// </summary>
        public static Serial_Data_Struct pack_alpha_protocol(Serial_Data_Struct TX)
	    {
		    Serial_Data_Struct TX_alpha = new Serial_Data_Struct();
		    byte j = 0;
            TX_alpha.buffer = new Byte[256];

		    TX_alpha.buffer[j++] = PROT_START;
		    for (byte i=0; i < TX.length;i++)
		    {
                switch (TX.buffer[i])
			    {
				    case PROT_AUSWEICH:
					    TX_alpha.buffer[j++] = PROT_AUSWEICH;
					    TX_alpha.buffer[j++] = (byte)(TX.buffer[i] ^ XOR_DEF);
					    break;
				   case PROT_START:
					    TX_alpha.buffer[j++] = PROT_AUSWEICH;
					    TX_alpha.buffer[j++] = (byte)(TX.buffer[i] ^ XOR_DEF);
					    break;
				   default:
					    TX_alpha.buffer[j++] = TX.buffer[i];
					    break;
			   }
		    }// data in ARC structure
		    TX_alpha.buffer[j++] = PROT_START;

            TX_alpha.length = j;
		    return TX_alpha;
	    }//send int_arc and convert it to int_tx


        /// <summary>
        /// Reverses pack_alpha_protocol. It skips the first PROT_START, copies bytes into a
        /// 128-byte buffer, XORs any byte that follows PROT_AUSWEICH with XOR_DEF, and stops at the
        /// next PROT_START. length is set only when that closing marker is found, so input without
        /// one returns length 0, which callers treat as empty.
        /// </summary>
        public static Serial_Data_Struct unpack_alpha_protocol(Serial_Data_Struct RX_alpha)
	    {
		    Serial_Data_Struct RX_arc;
		    byte index = 0;
            RX_arc.buffer = new byte[128];
            RX_arc.length = 0;

		    byte i;
		    byte beginpacket = 0;
		    byte error =0;
		    byte add = 0;

		    for (i = 0;i < RX_alpha.length;i++)
		    {
			    switch(RX_alpha.buffer[i])
			    {
				    case PROT_AUSWEICH:
					    
					    add = 1;
					    break;

				    case PROT_START:
					    if (beginpacket == 0)
					    {
						    beginpacket = 1;
						    continue;
					    }
					    // A closing marker before the last input byte ends decoding by moving i
					    // past the end; any bytes after it are ignored.
					    if (RX_alpha.length > (i + 1))
					    {
						    RX_arc.length = index;
						    i = RX_alpha.length;
						    error = 1;
						    continue;
					    }
					    error = 1;
					    RX_arc.length = index;
					    break;
				    default:
                        RX_arc.buffer[index] = RX_alpha.buffer[i];

					    if (add == 1)
					    {
                            RX_arc.buffer[index] ^= XOR_DEF;
						    add = 0;
					    }
					    index++;
					    break;
			    }
		    }

            if (error != 1)
                index = 0;

		    return RX_arc;
	    }

    } // class Com-port

} // namespace
