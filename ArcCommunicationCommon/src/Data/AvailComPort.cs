/*
 * Describes one available serial port, with lower camel-case JSON names. It gives the class value
 * equality over all four properties, so equal ports match in comparisons and hash-based
 * collections.
 */
using Newtonsoft.Json;

namespace Arc.Communication.Common.Data
{
    public class AvailComPort
    {
        #region Properties

        [JsonProperty("manufacturerName")]
        public string ManufacturerName { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; }

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// A null string adds 0; unchecked lets the multiply wrap instead of overflowing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 23 + (ManufacturerName?.GetHashCode() ?? 0);
                hash = hash * 23 + (ProductName?.GetHashCode() ?? 0);
                hash = hash * 23 + (FriendlyName?.GetHashCode() ?? 0);
                hash = hash * 23 + Port.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            // Demands the exact same runtime type, so an instance of a subclass never equals a
            // base instance, even when every field is equal.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var other = (AvailComPort)obj;
            // GetHashCode uses these same four fields, so equal objects hash equally. Change both
            // methods together when adding a property. The setters are public, so changing a
            // property while the object is in a hash set changes its hash.
            return ManufacturerName == other.ManufacturerName &&
                   ProductName == other.ProductName &&
                   FriendlyName == other.FriendlyName &&
                   Port == other.Port;
        }

        #endregion Public Methods
    }
}
