/*
 * Identifies a COM port by manufacturer and product name, and compares and hashes instances by
 * both names.
 */
namespace Arc.Communication.Common.Data;

using Newtonsoft.Json;


public class SupportedComPort
{
  [JsonProperty("_manufacturerName")]
  public string ManufacturerName { get; set; }

  [JsonProperty("_productName")]
  public string ProductName { get; set; }

  public override int GetHashCode()
  {
    // Both names must be non-null, because GetHashCode is called on each of them.
    return ((17 * 23) + this.ManufacturerName.GetHashCode()) * 23 + this.ProductName.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    if (obj == null ||
        this.GetType() != obj.GetType())
    {
      return false;
    }

    var comPort = (SupportedComPort)obj;

    return this.ManufacturerName == comPort.ManufacturerName && 
           this.ProductName == comPort.ProductName;
  }
}
