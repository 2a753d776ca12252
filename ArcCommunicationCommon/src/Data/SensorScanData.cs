namespace Arc.Communication.Common.Data;

using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;


public class Measurement
{
  /// <summary>
  /// The channel comes first in the parameter list although it is assigned last; callers must pass
  /// arguments in this order.
  /// </summary>
  public Measurement(uint channel, float value, uint unit, float min, float max)
  {
    this.Value = value;
    this.Unit = unit;
    this.Min = min;
    this.Max = max;
    this.Channel = channel;
  }

  [JsonProperty("channel")] public uint Channel { get; set; }

  [JsonProperty("value")] public float Value { get; set; }

  [JsonProperty("unit")] public uint Unit { get; set; }

  [JsonProperty("min")] public float Min { get; set; }

  [JsonProperty("max")] public float Max { get; set; }
}


/// <summary>
/// Result holds an error code; the version strings stay null when built with the one-argument
/// constructor.
/// </summary>
public class SensorFirmwareUpdateResult
{
  [JsonProperty("result")] public int Result { get; set; }

  [JsonProperty("previousFirmwareVersion")]
  public string PreviousFirmwareVersion { get; set; }

  [JsonProperty("newFirmwareVersion")] public string NewFirmwareVersion { get; set; }

  public SensorFirmwareUpdateResult(int result)
  {
    this.Result = result;
  }

  public SensorFirmwareUpdateResult(int result, string previousFirmwareVersion, string newFirmwareVersion)
  {
    this.Result = result;
    this.PreviousFirmwareVersion = previousFirmwareVersion;
    this.NewFirmwareVersion = newFirmwareVersion;
  }
}


/// <summary>
/// Data class that represents scan data of a sensor.
/// </summary>
public class SensorScanData
{
  /// <summary>
  /// The lists start empty, so a freshly built instance never exposes null collections.
  /// </summary>
  public SensorScanData()
  {
    this.Measurements = new List<Measurement>();
    this.WarningAct = new List<uint>();
    this.ErrorAct = new List<uint>();
  }

  [JsonProperty("commType")] public Enums.CommunicationType CommunicationType { get; set; }

  [JsonProperty("rfAddress")] public byte[] RfAddress { get; set; }

  [JsonProperty("modbusAddress")] public uint ModbusAddress { get; set; }

  [JsonProperty("btAddress")] public string BtAddress { get; set; }


  /// <summary>
  /// Raw, full DIS content, e.g. received over bluetooth.
  /// </summary>
  [JsonProperty("rawReferenceNumber")] public string RawReferenceNumber { get; set; }

  /// <summary>
  /// Raw, full DIS content, e.g. received over bluetooth.
  /// </summary>
  [JsonProperty("rawSerialNumber")] public string RawSerialNumber { get; set; }


  /// <summary>
  /// Raw, full DIS content, e.g. received over bluetooth.
  /// </summary>
  [JsonProperty("rawExtensionNumber")] public string RawExtensionNumber { get; set; }


  [JsonProperty("measuringPoint")] public string MeasuringPoint { get; set; }

  [JsonProperty("sensorType")] public string SensorType { get; set; }

  /// <summary>
  /// Null measurements are left out of the JSON instead of being written as null.
  /// </summary>
  [JsonProperty("measurements", NullValueHandling = NullValueHandling.Ignore)]
  public List<Measurement> Measurements { get; set; }


  /// <summary>
  /// Raw PMC status.
  /// </summary>
  [JsonProperty("pmcStatus")]
  public uint PmcStatus { get; set; }


  /// <summary>
  /// General warning activators.
  /// </summary>
  [JsonProperty("warningAct")]
  public List<uint> WarningAct { get; }


  /// <summary>
  /// General error activators.
  /// </summary>
  [JsonProperty("errorAct")]
  public List<uint> ErrorAct { get; }

  [JsonProperty("strength")] public short Strength { get; set; }

  /// <summary>
  /// Rolling hash of multiplier 31 ((h &lt;&lt; 5) - h), wrapping on overflow. Example: "AB" gives
  /// 65 * 31 + 66 = 2081. An empty string gives 0.
  /// </summary>
  protected static int ComputeHash(string ids)
  {
    int hash = 0;
    for (int i = 0; i < ids.Length; i++)
    {
      int c = ids[i];
      hash = (hash << 5) - hash + c;
    }

    return hash;
  }

  /// <summary>
  /// Builds a key from the same fields that Equals compares, so equal objects get equal hashes.
  /// Addresses and reference numbers are not part of identity.
  /// </summary>
  public override int GetHashCode()
  {
    string full = ((int)this.CommunicationType).ToString();

    // A scan without RfAddress hashes like one with an empty address, as Equals compares them.
    string rfAddr = System.Convert.ToBase64String(this.RfAddress ?? new byte[0]);
    if (!string.IsNullOrEmpty(rfAddr))
    {
      full += rfAddr;
    }

    // Fields are concatenated without separators, so different field splits can produce the same
    // key; this only costs extra collisions.
    full += this.ModbusAddress.ToString();


    if (!string.IsNullOrEmpty(this.SensorType))
    {
      full += this.SensorType;
    }

    return ComputeHash(full);
  }

  /// <summary>
  /// Two scans match when type, RF address bytes, Modbus address and sensor type agree; signal
  /// strength and measurements are ignored.
  /// </summary>
  public override bool Equals(object obj)
  {
    if (obj == null 
        || this.GetType() != obj.GetType())
    {
      return false;
    }

    var otherBroadcastData = (SensorScanData)obj;

    bool result = this.CommunicationType == otherBroadcastData.CommunicationType;

    // A missing RfAddress counts as an empty one; a length mismatch returns before the
    // element-by-element comparison runs.
    var rfAddress = this.RfAddress ?? new byte[0];
    var otherRfAddress = otherBroadcastData.RfAddress ?? new byte[0];
    if (rfAddress.Length != otherRfAddress.Length)
    {
      return false;
    }

    if (rfAddress
        .Where((item, index) => item != otherRfAddress[index])
        .Any())
    {
      return false;
    }

    result = result && this.ModbusAddress == otherBroadcastData.ModbusAddress;

    result = result && this.SensorType == otherBroadcastData.SensorType;

    return result;
  }
}


/// <summary>
/// Maps *ALL* unique fields in the <see cref="SensorScanData"/> class,
/// if present in database.
/// </summary>
public class UniqueSensorIdMap
{
  public int Id { get; set; }

  /// <summary>
  /// Sensor ref as string.
  /// </summary>
  public string SensorRef { get; set; }

  /// <summary>
  /// Extension Nr as string.
  /// </summary>
  public string ExtensionNr { get; set; }

  /// <summary>
  /// Serial Nr as string.
  /// </summary>
  public string SerialNr { get; set; }

  /// <summary>
  /// FullName as string.
  /// </summary>
  public string FullName { get; set; }

  /// <summary>
  /// Sensor type as string.
  /// </summary>
  public string SensorType { get; set; }

  /// <summary>
  /// Not mapped from SensorScanData; these keep PMC names alongside the unique fields.
  /// </summary>
  public string Pmc1Name { get; set; }
  public string Pmc2Name { get; set; }
}
