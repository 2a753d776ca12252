/*
 * A scanning handler that also takes a write-only list of supported COM ports.
 */
namespace Arc.Communication.Common.Interfaces;

using Arc.Communication.Common.Data;
using System.Collections.Generic;


public interface IComPortBasedScanningHandler : IScanningHandler
{
  IList<SupportedComPort> SupportedComPorts { set; }
}
