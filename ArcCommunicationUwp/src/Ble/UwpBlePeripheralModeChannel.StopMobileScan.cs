using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.Uwp.Ble
{
    public partial class UwpBlePeripheralModeChannel
    {
        #region Public
        /// <summary>
        /// Method responsible for stopping the mobile scan: the transfer service stops advertising
        /// and is dropped with its characteristics, so a later start creates it anew.
        /// </summary>
        /// <returns>0; stopping a scan that is not running does nothing</returns>
        public int StopMobileScan()
        {
            lock (_syncObj)
            {
                _logger.Debug("StopMobileScan Enter");

                if (_txCharacteristic != null)
                {
                    _txCharacteristic.WriteRequested -= TxCharacteristicWriteRequested;
                    _txCharacteristic = null;
                }

                if (_rxCharacteristic != null)
                {
                    _rxCharacteristic.SubscribedClientsChanged -= _rxCharacteristic_SubscribedClientsChanged;
                    _rxCharacteristic = null;
                }

                if (_serviceProvider != null)
                {
                    _serviceProvider.AdvertisementStatusChanged -= ServiceProviderAdvertisementStatusChanged;
                    _serviceProvider.StopAdvertising();
                    _serviceProvider = null;
                }

                _advParams = null;

                // A connected phone is told about the disconnect once.
                if (_currentGattSession != null)
                {
                    _currentGattSession = null;
                    Notify?.Invoke(this, new MobileConnectionStateChangedEventArgs(ConnectionState.DisconnectedSuccessfully));
                }

                _logger.Debug("StopMobileScan Exit");
                return 0;
            }
        }
        #endregion
    }
}
