namespace Arc.Communication.Common.Enums
{
    public static class CommunicationTypeHelper
    {
        /// <summary>
        /// Every type other than Bluetooth, peripheral Bluetooth and Zigbee counts as wired,
        /// including values added later.
        /// </summary>
        public static bool IsWiredCommunicationType(this CommunicationType type)
        {
            return type switch
            {
                CommunicationType.Bluetooth or CommunicationType.BluetoothPeripheral or CommunicationType.Zigbee => false,
                _ => true,
            };
        }
    }
}
