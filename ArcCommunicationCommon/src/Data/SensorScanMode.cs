/*
 * Describes the serial settings used for sensor scanning: an automatic flag, baud rate, parity and
 * stop bits. GetAllValidScanModes builds every combination of the enum values and keeps the ones
 * IsValid accepts. Equals and GetHashCode both cover all four fields, so scan modes compare by
 * value.
 */
namespace Arc.Communication.Common.Data;

using ArcComLibDotNet.ComPortSettings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;


public class SensorScanMode
{
  [JsonProperty("_automatic")] public bool Automatic { get; set; }

  [JsonProperty("_baudRate")] public EBaudRate BaudRate { get; set; }
  [JsonProperty("_parity")] public EParity Parity { get; set; }

  [JsonProperty("_stopBits")] public EStopBit StopBits { get; set; }


  /// <summary>
  /// The manual default is 19200 baud, no parity and EStopBit.e2.
  /// </summary>
  public static SensorScanMode GetDefaultManualScanMode()
  {
    return new SensorScanMode
    {
      Automatic = false,
      BaudRate = EBaudRate.e19200,
      Parity = EParity.eNone,
      StopBits = EStopBit.e2
    };
  }


  /// <summary>
  /// Starts from the manual default, so the automatic mode carries the same port settings and
  /// differs only in the flag.
  /// </summary>
  public static SensorScanMode GetAutomaticScanMode()
  {
    var scanMode = GetDefaultManualScanMode();
    scanMode.Automatic = true;
    return scanMode;
  }


  /// <summary>
  /// An automatic mode accepts any port settings. In manual mode, no parity allows e0 or e2, even
  /// or odd parity allows only e0, and any other parity is rejected.
  /// </summary>
  public bool IsValid()
  {
    if (this.Automatic)
    {
      return true;
    }

    switch (this.Parity)
    {
      case EParity.eNone:
        return this.StopBits == EStopBit.e0 ||
               this.StopBits == EStopBit.e2;
      case EParity.eEven:
      case EParity.eOdd:
        return this.StopBits == EStopBit.e0;
      default:
        return false;
    }
  }


  /// <summary>
  /// All four fields are enums or bools, so the copy shares no state with the original.
  /// </summary>
  public SensorScanMode Clone()
  {
    return new SensorScanMode
           {
             Automatic = this.Automatic,
             BaudRate = this.BaudRate,
             Parity = this.Parity,
             StopBits = this.StopBits,
           };
  }

  public override int GetHashCode()
  {
    // Seeds with 17 and folds in each field with multiplier 23, so modes that are equal also hash
    // equally.
    return ((((unchecked((17 * 23) + this.Automatic.GetHashCode()) * 23) + this.BaudRate.GetHashCode()) * 23) + this.Parity.GetHashCode()) * 23 + this.StopBits.GetHashCode();
  }

  public override bool Equals(object obj)
  {
    // Requires the exact same runtime type, so an instance of a subclass never equals a base
    // instance.
    if (obj == null 
        || this.GetType() != obj.GetType())
    {
      return false;
    }

    var otherScanMode = (SensorScanMode)obj;

    return this.Automatic == otherScanMode.Automatic && 
           this.BaudRate == otherScanMode.BaudRate && 
           this.Parity == otherScanMode.Parity && 
           this.StopBits == otherScanMode.StopBits;
  }


  /// <summary>
  /// When automatic is true, IsValid accepts everything, so every combination of baud rate, parity
  /// and stop bits is returned.
  /// </summary>
  public static List<SensorScanMode> GetAllValidScanModes(bool automatic)
  {
    var result = new List<SensorScanMode>();

    foreach (var baudRate in GetAllBaudRates())
    {
      foreach (var parity in GetAllParities())
      {
        foreach (var stopBits in GetAllStopBits())
        {
          var scanMode = new SensorScanMode
                         {
                           Automatic = automatic,
                           BaudRate = baudRate,
                           Parity = parity,
                           StopBits = stopBits
                         };
          if (scanMode.IsValid())
          {
            result.Add(scanMode);
          }
        }
      }
    }

    return result;
  }


  public static IEnumerable<EBaudRate> GetAllBaudRates()
  {
    return GetEnumValues<EBaudRate>();
  }


  public static IEnumerable<EParity> GetAllParities()
  {
    return GetEnumValues<EParity>();
  }


  public static IEnumerable<EStopBit> GetAllStopBits()
  {
    return GetEnumValues<EStopBit>();
  }

  private static IEnumerable<T> GetEnumValues<T>()
  {
    return (T[])Enum.GetValues(typeof(T));
  }
}
