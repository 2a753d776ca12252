/*
 * Stores packets received from a mobile device by chunk index and hands them to a reader one at a
 * time. NewCommandReceived sets the transfer command and resets the store. AddNewData files each
 * packet according to that command. WaitForNextData blocks until the expected chunk arrives or the
 * wait budget runs out. GetNextData returns that chunk and, for the multi-chunk commands, moves to
 * the next index. The receiving side and the reader share the dictionary and _dataCounter.
 */
using Arc.Common.Interfaces;
using Arc.Communication.Common.Interfaces;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Arc.Communication.Uwp.PeripheralMode
{
    public class TransferProvider
    {
        /// <summary>
        /// Once the read counter reaches 254, a Response1FileTransferMobileToPc command resets the
        /// counter and empties the store. Below that it leaves both untouched.
        /// </summary>
        private const int MaxPackagesCount = 254;
        private readonly ILoggingAdapter _logger;
        private readonly IMobileCommunicationTimeOuts _mobileCommunicationTimeOuts;
        /// <summary>
        /// Concurrent, because WaitForNextData polls it while the receive thread adds packages.
        /// </summary>
        private readonly ConcurrentDictionary<uint, List<byte>> _dictionaryWithData = new ConcurrentDictionary<uint, List<byte>>();
        /// <summary>
        /// This is the key GetNextData reads next. It restarts at 0 on each new command, so chunk
        /// keys must start at 0.
        /// </summary>
        private uint _dataCounter;

        public TransferProvider(IMobileCommunicationTimeOuts mobileCommunicationTimeOuts, ILoggingFactory loggingFactory)
        {
            _logger = loggingFactory.GetLoggingAdapter(GetType());
            _mobileCommunicationTimeOuts = mobileCommunicationTimeOuts;
        }

        public TransferCommands CurrentCommand { get; private set; }

        /// <summary>
        /// New package received.
        /// </summary>
        /// <param name="command">Content = transfer command + maxChunkCount</param>
        /// <param name="callBackExpected">Mobile device wants response</param>
        /// <returns>Response is set, no further actions required from caller</returns>
        public bool NewCommandReceived(byte[] command, bool callBackExpected)
        {
            // Only byte 0 is read, and an empty array throws here.
            var receivedCommand = (TransferCommands)command[0];

            // A Response1FileTransferMobileToPc command keeps CurrentCommand, so it does not
            // restart a transfer in progress.
            if (HandleResponseTransferFromMobileCommand(receivedCommand))
            {
                return true;
            }

            CurrentCommand = receivedCommand;
            _dataCounter = 0;
            _dictionaryWithData.Clear();

            return callBackExpected;
        }
        
        public void AddNewData(List<byte> data)
        {
            // Packets shorter than two bytes are dropped, because byte 1 may serve as the chunk
            // key.
            if (data == null || data.Count < 2)
            {
                return;
            }

            switch (CurrentCommand)
            {
                case TransferCommands.RequestFileTransferMobileToPc:
                {
                    // During a mobile-to-PC transfer, byte 1 is the key and the store is not
                    // cleared, so chunks accumulate and a repeated key replaces the earlier chunk.
                    // Example: packets with byte 1 = 0, 1, 2 are read back in that order by
                    // GetNextData.
                    var countDownIndex = (uint)data[1];
                    if (_dictionaryWithData.ContainsKey(countDownIndex))
                    {
                        _dictionaryWithData[countDownIndex] = data;
                    }
                    else
                    {
                        _dictionaryWithData.TryAdd(countDownIndex, new List<byte>(data));
                    }
                }

                return;

                case TransferCommands.RequestSendFileHash:
                {
                    // For a hash request, only a packet starting with 0xD2 is kept. Anything else
                    // empties the store, so GetNextData returns null.
                    if (data[0] != 0xD2)
                    {
                        _dictionaryWithData.Clear();
                        _dataCounter = 0;
                        return;
                    }
                }
                break;
            }

            // Every other command keeps just the latest packet, stored under key 0.
            _dictionaryWithData.Clear();
            _dataCounter = 0;
            const uint packageIndex = 0;
            _dictionaryWithData.TryAdd(packageIndex, new List<byte>(data));
        }

        /// <summary>
        /// <see cref="GetNextData"/>
        /// </summary>
        public void WaitForNextData()
        {
            var waitCounter = 0;
            // The loop polls at most WaitCounterMobileConnectionReadFromMobileOperation times,
            // sleeping between checks. It returns without saying whether the chunk arrived; the
            // caller finds out when GetNextData returns null.
            while (waitCounter < _mobileCommunicationTimeOuts.WaitCounterMobileConnectionReadFromMobileOperation)
            {
                if (_dictionaryWithData.ContainsKey(_dataCounter))
                {
                    // Jumping past the limit leaves the loop at once.
                    waitCounter = _mobileCommunicationTimeOuts.WaitCounterMobileConnectionReadFromMobileOperation + 1;
                }
                else
                {
                    Thread.Sleep(_mobileCommunicationTimeOuts.SleepTimeMobileConnectionReadFromMobileOperation);
                    waitCounter++;
                }
            }
        }

        /// <summary>
        /// The method automatically increases the counter to find the next part.
        /// </summary>
        /// <returns>Content</returns>
        public byte[] GetNextData()
        {
            if (_dictionaryWithData.Count == 0)
            {
                return null;
            }

            if (!_dictionaryWithData.ContainsKey(_dataCounter))
            {
                return null;
            }

            var content = _dictionaryWithData[_dataCounter].ToArray();

            // Only these two commands advance the counter. For other commands, each call returns
            // the same key-0 packet again.
            if (CurrentCommand == TransferCommands.RequestFileTransferMobileToPc ||
                CurrentCommand == TransferCommands.Response2FileTransferPcToMobile)
            {
                _dataCounter++;
            }
            return content;
        }

        private bool HandleResponseTransferFromMobileCommand(TransferCommands cmd)
        {
            if (cmd != TransferCommands.Response1FileTransferMobileToPc)
            {
                return false;
            }
            if (_dataCounter < MaxPackagesCount)
            {
                return true;
            }
            _dataCounter = 0;
            _dictionaryWithData.Clear();
            return true;
        }
    }
}
