/*
 * Holds one transmission reading and one reflection reading, each a nullable float with its unit
 * string, plus experiment identifiers, serialized through Newtonsoft.Json.
 */
namespace Arc.Communication.Common.Data;

using Newtonsoft.Json;

public class DencyteeData
{
  [JsonProperty("transmissionValue")] public float? TransmissionValue { get; set; }

  [JsonProperty("transmissionUnit")] public string TransmissionUnit { get; set; }

  [JsonProperty("reflectionValue")] public float? ReflectionValue { get; set; }

  [JsonProperty("reflectionUnit")] public string ReflectionUnit { get; set; }

  public string experimentId { get; set; }

  public uint experimentDataId { get; set; }
}
