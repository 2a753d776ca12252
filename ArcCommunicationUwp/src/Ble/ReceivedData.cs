/*
 * Holds a wait handle, a received payload paired with an integer, and an error code.
 */
using System;
using System.Threading;

namespace Arc.Communication.Uwp.Ble
{
    public class ReceivedData
    {
        public ManualResetEvent SyncEvent { get; set; }
        public Tuple<int, byte[]> Data { get; set; }
        public int ErrorCodes { get; set; }
    }
}
