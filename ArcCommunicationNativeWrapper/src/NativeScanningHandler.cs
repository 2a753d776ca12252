/*
 * Assigns COM ports to a fixed set of channels so that no two channels hold the same port.
 * UpdateChannelsConnectionState first gathers the ports already held, then, for each channel that
 * asks to change, builds its candidate ports and moves it to the first free candidate, or to -1
 * when none is free. The supported-port list and the candidate filtering share one static lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Arc.Common.Interfaces;
using Arc.Communication.Common;
using Arc.Communication.Common.Data;
using Arc.Communication.Common.Enums;
using Arc.Communication.Common.Interfaces;

namespace Arc.Communication.NativeWrapper
{
  public class NativeScanningHandler : IComPortBasedScanningHandler
  {
    #region Private fields
    /// <summary>
    /// Replaced as a whole by the setter with a copy of the given list.
    /// </summary>
    private IList<SupportedComPort> _supportedComPorts = new List<SupportedComPort>();
    private readonly List<IComPortBasedCommunicationChannel> _channels;
    private readonly ILoggingAdapter _logger;

    /// <summary>
    /// Static, so every handler instance shares this lock.
    /// </summary>
    protected static readonly object SupportedComPortsLock = new object();
    #endregion

    #region Construction and Destruction
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="loggingFactory">Logging factory.</param>
    /// <param name="channels">Managed channels.</param>
    public NativeScanningHandler(ILoggingFactory loggingFactory, List<IComPortBasedCommunicationChannel> channels)
    {
      _logger = loggingFactory.GetLoggingAdapter(GetType());
      // Copies the list so later changes to the caller's list do not affect this handler.
      _channels = new List<IComPortBasedCommunicationChannel>(channels);
    }
    #endregion

    #region Properties
    public IList<SupportedComPort> SupportedComPorts
    {
      // Returns the stored list itself, not a copy; it is read inside the lock taken in
      // UpdateChannelsConnectionState.
      private get
      {
        lock (SupportedComPortsLock)
        {
          return _supportedComPorts;
        }
      }

      set
      {
        lock (SupportedComPortsLock)
        {
          _supportedComPorts = new List<SupportedComPort>(value);
        }
      }
    }
    #endregion

    #region IComPortBasedScanningHandler implementation
    public void UpdateChannelsConnectionState()
    {
      Stopwatch watch = null;

      try
      {
        if (_logger.IsDevicesScanPerformanceLoggingEnabled())
        {
          watch = Stopwatch.StartNew();
        }
        //List of occupied com ports at first
        List<int> activeComPorts = new List<int>();

        foreach (var channel in _channels)
        {
          // Negative ports mean no port and are not counted as occupied.
          int port = channel.GetComPort();

          if (port >= 0)
          {
            activeComPorts.Add(port);
          }
        }

        //Loop over channels to decide to use one of avail com ports
        foreach (var channel in _channels)
        {
          if (channel.ShouldChangeComPort())
          {
            IList<int> availableComPorts = new List<int>();

            lock (SupportedComPortsLock)
            {
              foreach (var comPort in channel.GetAvailComPorts())
              {
                bool isSupportedCp = false;

                // Wired channels accept a port only when both its manufacturer and product names
                // match a supported entry; other channel types accept every available port.
                if (channel.GetCommunicationType().IsWiredCommunicationType())
                {
                  foreach (var supportedComPort in SupportedComPorts)
                  {
                    if (comPort.ManufacturerName == supportedComPort.ManufacturerName &&
                        comPort.ProductName == supportedComPort.ProductName)
                    {
                      isSupportedCp = true;
                      break;
                    }
                  }
                }
                else
                {
                  isSupportedCp = true;
                }

                if (isSupportedCp)
                {
                  availableComPorts.Add((int)comPort.ComPortNumber);
                }
              }
            }

            var chosenComPort = channel.GetComPort();

            // A channel keeps its port if it is still a candidate. Otherwise its port is released
            // and the first candidate not held by another channel is taken: with A on 3, B on 5
            // and B's candidates {3, 7}, B drops 5, skips 3 and gets 7. With no free candidate it
            // is set to -1.
            if (!availableComPorts.Contains(chosenComPort))
            {
              //Remove the one choosen port, to get a new one
              activeComPorts.Remove(chosenComPort);
              bool connected = false;

              //Now try to find next unused port to connect
              foreach (var port in availableComPorts)
              {
                if (!activeComPorts.Contains(port))
                {
                  connected = true;
                  // Adding the new port stops later channels in the same pass from choosing it.
                  activeComPorts.Add(port);
                  channel.SetComPort(port);
                  break;
                }
              }

              if (!connected)
              {
                channel.SetComPort(-1);
              }
            }
          }
        }
      }
      finally
      {
        if (_logger.IsDevicesScanPerformanceLoggingEnabled())
        {
          watch?.Stop();
          _logger.Debug("Execution time = " + watch?.Elapsed.TotalMilliseconds + " (ms)");
        }
      }
    }

    public void StartScanning()
    {
    }

    public void StopScanning()
    {
    }
    #endregion
  }
}
