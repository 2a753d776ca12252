namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


/// <summary>
/// Interface for accessing the communication channel.
/// </summary>
public interface ICommunicationChannel : ICommunicationChannelNotifications
{
  /// <summary>
  /// Returns an error code.
  /// </summary>
  Task<int> DisconnectAllSensors();


  CommunicationType GetCommunicationType();


  /// <summary>
  /// Checks whether connection to a bus unit has been established
  /// </summary>
  /// <returns>
  /// True:  Connection established
  /// False: Connection not established
  /// </returns>
  bool IsConnected();

  /// <summary>
  /// Checks whether a remote sensor is connected to the library.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor for which the connection state has to be checked.
  ///
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <returns>
  /// True:  sensor connection established
  /// False: sensor connection not established
  /// </returns>
  bool IsConnected(SensorScanData sensor);


  /// <summary>
  /// Item1 is an error code and Item2 the sensor list; unlike ScanSensors, this takes the serial
  /// settings for a full scan.
  /// </summary>
  Tuple<int, List<SensorScanData>> FullScanSensors(SensorScanMode scanMode);


  Tuple<int, List<SensorScanData>> ScanSensors();

  void CloseCommunication();

  /// <summary>
  /// Sets the selected QuickScan or FullScan.
  /// </summary>
  /// <param name="scanMode">Container for scan mode to set.</param>
  /// <returns>Error code as specified in CommErrors.h.</returns>
  int SetScanMode(SensorScanMode scanMode);
  /// <summary>
  /// Asynchronously connects to a sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor to which a connection shall be established.
  ///
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <returns>
  /// - Item1: error code as specified in CommErrors.h
  /// </returns>
  Task<int> ConnectToSensor(SensorScanData sensor);

  /// <summary>
  /// Asynchronously disconnects from a sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor from which the connection shall be disconnected.
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <returns>
  /// - Item1: error code as specified in CommErrors.h
  /// </returns>
  Task<int> DisconnectFromSensor(SensorScanData sensor);

  /// <summary>
  /// Reads one or more registers from the specified sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor from which the reading shall be done.
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <param name="regAddr">
  /// The hex address of the register to read from.
  /// </param>
  /// <param name="length">
  /// The amount of bytes to be read.
  /// </param>
  /// <returns>
  /// - Item1: error code as specified in CommErrors.h
  /// - Item2: byte buffer with register content or null in case of an error
  /// </returns>
  Task<Tuple<int, byte[]>> ReadRegister(SensorScanData sensor, uint regAddr, uint length);

  /// <summary>
  /// Writes to ONE register of the specified sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor to which the writing shall be done.
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <param name="regAddr">
  /// The hex address of the register to write to.
  /// </param>
  /// <param name="regContent">Content to be written.</param>
  /// <returns>
  /// - Item1: error code as specified in CommErrors.h
  /// </returns>
  Task<int> WriteRegister(SensorScanData sensor, uint regAddr, byte[] regContent);

  /// <summary>
  /// Indicates if communication libray is available per default
  /// </summary>
  /// <returns>
  /// True if avaialble  
  /// False if not
  /// </returns>
  bool IsCommunicationAvailable();


  /// <summary>
  /// Indicates if communication libray is available per default
  /// </summary>
  /// <param name="available">True if available False if not</param>
  /// <returns>0 if successful or error code if failed</returns>
  int IsCommunicationAvailable(out bool available);
}
