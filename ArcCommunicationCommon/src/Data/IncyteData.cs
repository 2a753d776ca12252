/*
 * Holds measurement channels and frequency-scan values with their unit strings, and offers lookups
 * over them. A channel is picked by casting a MeasurementChannelNumber to uint and matching it
 * against ChannelNumber, and for some lookups also against the exact Timestamp string. The lookups
 * use List.Find, so when several entries match, the first one in list order wins. Found values are
 * formatted through ExportHelper. MeasurementChannels and FScanValues must be set before any
 * lookup, because calling Find on a null list throws.
 */
namespace Arc.Communication.Common.Data;

using Arc.Common.Util;
using Newtonsoft.Json;
using System.Collections.Generic;


public class IncyteData
{
  [JsonProperty("measurementChannels")] public List<MeasurementChannel> MeasurementChannels { get; set; }

  [JsonProperty("frequencyUnit")] public string FrequencyUnit { get; set; }
  [JsonProperty("permittivityUnit")] public string PermittivityUnit { get; set; }
  [JsonProperty("conductivityUnit")] public string ConductivityUnit { get; set; }
  [JsonProperty("fScanValues")] public List<FScanValue> FScanValues { get; set; }

  /// <summary>
  /// For example, Permittivity matches a channel whose ChannelNumber is 12. The result is null when
  /// no channel matches or when the matching channel's Value is null.
  /// </summary>
  public double? GetMeasurementChannelValue(MeasurementChannelNumber channelNumber)
  {
    return this.MeasurementChannels
      .Find(measurementChannel =>
              measurementChannel.ChannelNumber == (uint)channelNumber
           )?.Value;
  }

  public string GetMeasurementChannelStringValue(MeasurementChannelNumber channelNumber, string format)
  {
    var value = GetMeasurementChannelValue(channelNumber);
    return ExportHelper.FormatValueString(value, format);
  }

  public string GetMeasurementChannel2DecimalPlaceString(MeasurementChannelNumber channelNumber)
  {
    var value = GetMeasurementChannelValue(channelNumber);
    return ExportHelper.Format2DecimalPlaceString(value);
  }

  /// <summary>
  /// A match needs both the channel number and an equal timestamp string. The value is formatted
  /// with ConvertFloatToString rather than the two-decimal helper used above.
  /// </summary>
  public string GetMeasurementChannel2DecimalPlaceByTimestamp(MeasurementChannelNumber channelNumber, string timestamp)
  {
    var value = this.MeasurementChannels
      .Find(measurementChannel =>
              measurementChannel.ChannelNumber == (uint)channelNumber && measurementChannel.Timestamp == timestamp
           )?.Value;

    return ExportHelper.ConvertFloatToString(value);
  }

  /// <summary>
  /// Returns every channel recorded at one timestamp, possibly an empty list. The result can be
  /// passed to GetMeasurementChannel2DecimalPlaceByChannelNumber.
  /// </summary>
  public List<MeasurementChannel> GetMeasurementChannelByTimestamp(string timestamp)
  {
    return this.MeasurementChannels.FindAll(measurementChannel =>
                                              measurementChannel.Timestamp == timestamp
                                           );
  }

  /// <summary>
  /// Searches the list it is given instead of MeasurementChannels. It returns an empty string
  /// without calling ExportHelper when no channel has the number.
  /// </summary>
  public string GetMeasurementChannel2DecimalPlaceByChannelNumber(
    List<MeasurementChannel> measurementChannels, MeasurementChannelNumber channelNumber
  )
  {
    var result = measurementChannels.Find(channel => channel.ChannelNumber == (uint)channelNumber);
    if (result == null)
    {
      return string.Empty;
    }

    return ExportHelper.ConvertFloatToString(result.Value);
  }


  /// <summary>
  /// Returns all frequency-scan points that share the timestamp; the list is empty if none match.
  /// </summary>
  public List<FScanValue> GetFScanValuesByTimestamp(string timestamp)
  {
    return this.FScanValues.FindAll(p =>
                                      p.Timestamp == timestamp
                                   );
  }

  /// <summary>
  /// Channels with a null or empty Unit are skipped, so the first channel that carries a unit
  /// supplies it. The result is null when no channel does.
  /// </summary>
  public string GetMeasurementChannelUnit(MeasurementChannelNumber channelNumber)
  {
    return this.MeasurementChannels
      .Find(measurementChannel =>
              measurementChannel.ChannelNumber == (uint)channelNumber
           && !string.IsNullOrEmpty(measurementChannel.Unit)
           )?.Unit;
  }
}


public class MeasurementChannel
{
  /// <summary>
  /// Indicates wheter or not this MeasurementChannel is the primary MeasurementChannel.
  /// </summary>
  [JsonProperty("isPrimary")]
  public bool IsPrimary { get; set; }

  [JsonProperty("channelNumber")] public uint ChannelNumber { get; set; }

  [JsonProperty("name")] public string Name { get; set; }
  [JsonProperty("value")] public double? Value { get; set; }
  [JsonProperty("unit")] public string Unit { get; set; }
  [JsonProperty("min")] public double? Min { get; set; }
  [JsonProperty("max")] public double? Max { get; set; }

  public string MeasuringPoint { get; set; }
  public string Timestamp { get; set; }
}

/// <summary>
/// Each value is the ChannelNumber that the IncyteData lookups compare against, so changing a value
/// changes which channel is found.
/// </summary>
public enum MeasurementChannelNumber
{
  Permittivity = 12,
  Conductivity = 2,
  Fc = 8,
  DeltaEps = 9,
  Alpha = 7,
  ColeFitR2 = 10,
  ColeFitRmse = 11
}


public class FScanValue
{
  [JsonProperty("frequency")]
  public double? Frequency { get; set; }
  [JsonProperty("permittivity")]
  public double? Permittivity { get; set; }
  [JsonProperty("conductivity")]
  public double? Conductivity { get; set; }
  public string FrequencyUnit { get; set; }

  public string MeasuringPoint { get; set; }
  public string Timestamp { get; set; }
  public int DataId { get; set; }
}
