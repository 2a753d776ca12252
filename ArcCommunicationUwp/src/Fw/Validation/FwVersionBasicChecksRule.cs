/*
 * Rejects a firmware file whose version strings are too short, or whose first five version
 * characters differ from the file name's or from the sensor's current firmware version. Any
 * failure logs an error and returns FW_FILE_NOT_SUITED; passing returns NO_ERROR.
 */
using System;
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    public class FwVersionBasicChecksRule : ValidationRuleBase
    {
        private readonly String _fwFileName;
        private readonly String _sensorCurrentFwVersion;

        public FwVersionBasicChecksRule(IFileHandler fileHandler,
                                        String fwFileName,
                                        String sensorCurrentFwVersion,
                                        ILoggingFactory loggingFactory)
            : base("FwVersionBasicChecksRule", fileHandler, loggingFactory)
        {
            Logger = LoggingFactory.GetLoggingAdapter(GetType());

            _fwFileName = fwFileName;
            _sensorCurrentFwVersion = sensorCurrentFwVersion;
        }

        protected override int OnExecute()
        {
            Logger.Debug("File FW name = " + _fwFileName);
            Logger.Debug("File FW version = " + FileHandler.FwFileVersion);
            Logger.Debug("File FW min version = " + FileHandler.FwMinVersion);
            Logger.Debug("File FW max version = " + FileHandler.FwMaxVersion);
            Logger.Debug("Sensor FW version = " + _sensorCurrentFwVersion);
            // Checked before any Substring call so short strings fail validation instead of
            // throwing; the eight-character minimum also covers the Substring(6, 2) product-code
            // reads in the upgrade and downgrade rules.
            if (FileHandler.FwFileVersion.Length < 5 || _fwFileName.Length < 5 || _sensorCurrentFwVersion.Length < 8
                || FileHandler.FwMinVersion.Length < 8 || FileHandler.FwMaxVersion.Length < 8)
            {
                Logger.Error("FW version information has not the expected size. Validation failed!");
                return (int)Error.FW_FILE_NOT_SUITED;
            }
            // Example: file version 12345xyz with file name 12346.bin differs within the first
            // five characters and fails here.
            if (FileHandler.FwFileVersion.Substring(0, 5) != _fwFileName.Substring(0, 5))
            {
                Logger.Error("Wrong FW file version. Validation failed!");
                return (int)Error.FW_FILE_NOT_SUITED;
            }

            // The same five-character prefix must also match the sensor's running firmware, so a
            // file whose prefix differs from the sensor's is refused.
            if (FileHandler.FwFileVersion.Substring(0, 5) != _sensorCurrentFwVersion.Substring(0, 5))
            {
                Logger.Error("Wrong sensor type or version. Validation failed!");
                return (int)Error.FW_FILE_NOT_SUITED;
            }
            return (int)Error.NO_ERROR;
        }
    }
}
