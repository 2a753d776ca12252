/*
 * Plain data holder for one COM port: its manufacturer, product and display names, and its port
 * number.
 */
namespace Arc.Communication.Common
{
    public class ComPortProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string FriendlyName { get; set; }
        public uint ComPortNumber { get; set; }
    }
}
