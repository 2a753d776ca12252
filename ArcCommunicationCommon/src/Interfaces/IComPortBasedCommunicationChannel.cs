namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using System.Collections.Generic;
using System.Threading.Tasks;


public interface IComPortBasedCommunicationChannel: ICommunicationChannel
{
  /// <summary>
  /// Provides the COM port to which the device is connected to.
  /// </summary>
  /// <returns>
  /// Returns the COM port number to use.
  /// </returns>
  int GetComPort();

  /// <summary>
  /// Checks if the COM port to which the device is connected to is still valid.
  /// </summary>
  /// <returns>
  /// True if the COM port should be changed.
  /// </returns>
  bool ShouldChangeComPort();
    

  /// <summary>
  /// Provides the currently available COM ports.
  /// </summary>
  /// <returns>
  /// Returns the currently available COM ports.
  /// </returns>
  IList<ComPortProperties> GetAvailComPorts();


  /// <summary>
  /// Same as GetAvailComPorts when onlyAvailable is true; false also lists ports that are not
  /// available.
  /// </summary>
  IList<ComPortProperties> GetComPorts(bool onlyAvailable);


  /// <summary>
  /// Sets the COM port to which the device is connected to.
  /// </summary>
  /// <param name="newComPort">
  /// The new COM port the dongle is connected to.
  /// </param>
  void SetComPort(int newComPort);


  /// <summary>
  /// Reads the record data of capability list set #6 from the specified sensor.
  /// </summary>
  /// <param name="sensor">
  /// Container for the sensor for which the record data shall be read.
  /// Undefined results if specified sensor doesn't match connected sensor.
  /// </param>
  /// <returns>
  /// - Item1: error code as specified in CommErrors.h
  /// - Item2: byte buffer with record data
  /// </returns>
  Task<System.Tuple<int, byte[]>> ReadRecordData(SensorScanData sensor);
}
