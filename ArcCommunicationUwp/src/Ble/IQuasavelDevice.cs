/*
 * Declares the device contract: IQuasavelDevice covers connecting, optionally with notifications,
 * disconnecting, checking connection state and getting scan data, and ISensor extends it with
 * register reads and writes and raw command sends. Most calls return an int, and reads and sends
 * pair that int with a byte array.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Arc.Communication.Common.Enums;

namespace Arc.Communication.Uwp.Ble
{
    public interface IQuasavelDevice
    {
        Task<int> Connect(bool withNotification = true);
        bool IsConnected();
        int Disconnect();
        void SetEnableFastConnectTimeout(bool enabled);
        UwpSensorScanData GetScanData();
    }

    public interface ISensor : IQuasavelDevice
    {
        Task<Tuple<int, byte[]>> ReadRegister(uint regAddress, uint length);
        void SetBleSupportedEncryption(List<BluetoothFeature> bleSupportedEncryptions);
        Task<int> WriteRegister(uint regAddress, byte[] data, bool ignoreResult = false);
        Task<Tuple<int, byte[]>> SendData(byte[] command, int failureErrorCode, bool ignoreResponse = false);
        bool SupportNotifications { set; }
        int WaitingTimeAfterRestart { get; }
    }
}
