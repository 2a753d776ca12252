using System;
using System.Collections.Generic;

namespace Quasavel.GMP.ARCLink
{
    /// <summary>
    /// Base class for a com port handler.
    /// </summary>
    public abstract class APortHandler
    {
        /// <summary>
        /// Name of the port.
        /// </summary>
        protected string portName = null;
        /// <summary>
        /// Text receive buffer, read and replaced through RecBuffer with no checks; it stays null
        /// until something assigns it.
        /// </summary>
        private string recBuffer;
        private byte[] byteBuffer;
        /// <summary>
        /// Only stored here and exposed through Async_rcv; derived classes decide what the flag
        /// changes.
        /// </summary>
        private bool async_rcv;
        /// <summary>
        /// Indicates the reception of data.
        /// </summary>
        protected bool activeRecData;
        /// <summary>
        /// Indicates the reception of byte array.
        /// </summary>
        protected bool activeRecByte;
        /// <summary>
        /// Indicator for activity flag. Communication on.
        /// </summary>
        protected bool activTrans;

        private byte[][] receiveArray;
        private int receiveArrayIndex = 0;

        #region Delegate Definitions
        /// <summary>
        /// Delegate for string com event.
        /// </summary>
        /// <param name="msg" type="string">
        /// <para>Message.</para>
        /// </param>
        public delegate void ComMsgEvent(string msg);
        /// <summary>
        /// Delegate for byte com event.
        /// </summary>
        /// <param name="msg" type="byte[]">
        /// <para>Array of Bytes.</para>
        /// </param>
        public delegate void ComByteEvent(byte[] msg);
        #endregion

        #region Extern Methods
        /// <summary>
        /// List com ports available.
        /// </summary>
        /// <returns type="String[]">
        /// String array of com ports.
        /// </returns>
        public abstract string[] ListPorts();
        /// <summary>
        /// Indicator for port status.
        /// </summary>
        /// <returns type="bool">
        /// Returns true if port open.
        /// </returns>
        public abstract bool isPortOpen();
        /// <summary>
        /// Open a com port.
        /// </summary>
        /// <param name="pname" type="String">
        /// <para>Name of port.</para>
        /// </param>
        /// <returns type="bool">
        /// Returns true if it has been opened successfully.
        /// </returns>
        public abstract bool OpenPort(string pname);

        /// <summary>
        /// Open a com port.
        /// </summary>
        /// <param name="pname" type="String">
        /// <para>Name of port.</para>
        /// </param>
        /// <param name="callback" type="ComByteEvent">
        /// <para>Event registration for received data via ComByteEvent callback.</para>
        /// </param>
        /// <returns type="bool">
        /// Returns true if it has been opened successfully.
        /// </returns>
        public abstract bool OpenPort(string pname, ComByteEvent callback);

        /// <summary>
        /// Close the port.
        /// </summary>
        public abstract void ClosePort();

        /// <summary>
        /// Send a message.
        /// </summary>
        /// <param name="msg" type="byte[]">
        /// <para>Message as byte array.</para>
        /// </param>
        public abstract void SendRequest(byte[] msg);

        /// <summary>
        /// Read a response.
        /// </summary>
        /// <param name="command_timeout" type="int">
        /// Defines the response time.
        /// </param>
        /// <returns type="byte[]">
        /// Byte array with response.
        /// </returns>
        public abstract byte[] ReadResponse(int command_timeout);
        /// <summary>
        /// Read bytes from port buffer.
        /// </summary>
        /// <returns type="byte[][]">
        /// Array of byte arrays.
        /// </returns>
        public abstract byte[][] ReadBufferArray();
        #endregion
        #region Properties
        /// <summary>
        /// Port name.
        /// </summary>
        public string PortName
        {
            // Null until a derived class assigns portName. There is no setter, so callers outside
            // the hierarchy cannot change the name.
            get { return portName; }
        }
        /// <summary>
        /// Receive buffer.
        /// </summary>
        public string RecBuffer
        {
            get { return recBuffer; }
            // Stores the value as given; null is accepted and no length limit is applied.
            set { recBuffer = value; }
        }

        /// <summary>
        /// Indicator for asynchron receive.
        /// </summary>
        public bool Async_rcv
        {
            get { return async_rcv; }
            // Changing this flag has no effect in this class itself; only code that reads
            // Async_rcv reacts to it.
            set { async_rcv = value; }
        }
        
        /// <summary>
        /// Byte array receive buffer.
        /// </summary>
        public byte[] ByteBuffer
        {
            get { return byteBuffer; }
            // Stores the array reference rather than a copy, so later writes into that array by
            // the caller show through ByteBuffer, and the reverse.
            set { byteBuffer = value; }
        }
        
        /// <summary>
        /// Indicator for byte array receive.
        /// </summary>
        public bool ActiveRecByte
        {
            get { return activeRecByte; }
        }
        
        /// <summary>
        /// Indicator for activity flag. Communication on.
        /// </summary>
        public bool ActivTrans
        {
            // Read-only from outside; only derived classes set activTrans, so its meaning depends
            // on where they raise and clear it.
            get { return activTrans; }
        }      
        #endregion
    }
}
