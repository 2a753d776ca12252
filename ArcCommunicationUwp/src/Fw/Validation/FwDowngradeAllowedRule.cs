using System;
using System.Linq;
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    /// <summary>
    /// Rejects a file whose highest allowed product code is below the sensor's current one, so the
    /// sensor is never moved back to an older product code.
    /// </summary>
    public class FwDowngradeAllowedRule : ValidationRuleBase
    {
        private readonly String _sensorCurrentFwVersion;

        public FwDowngradeAllowedRule(IFileHandler fileHandler,
                                     String sensorCurrentFwVersion,
                                     ILoggingFactory loggingFactory)
            : base("FwDowngradeAllowedRule", fileHandler, loggingFactory)
        {
            Logger = LoggingFactory.GetLoggingAdapter(GetType());
            _sensorCurrentFwVersion = sensorCurrentFwVersion;
        }

        protected override int OnExecute()
        {
            Logger.Debug("File FW version = " + FileHandler.FwFileVersion);
            Logger.Debug("File FW max version = " + FileHandler.FwMaxVersion);
            Logger.Debug("Sensor FW version = " + _sensorCurrentFwVersion);
            // Characters 6 and 7 of the version string hold the product code; strings shorter than
            // 8 characters throw here, which is why the basic checks rule tests lengths first.
            String fwFileMaxProductCode = FileHandler.FwMaxVersion.Substring(6, 2);
            String sensorFwProductCode = _sensorCurrentFwVersion.Substring(6, 2);
            // NOTE: Comparison of Product codes must be different from major and minor versions.
            //       In the cases when we want to upgrade from version which differ only in
            //       product code (looks like that we want to "downgrade") this test must be
            //       disabled.
            if (int.Parse(fwFileMaxProductCode) < int.Parse(sensorFwProductCode))
            {
                Logger.Error("Downgrade is not allowed. Validation failed!");
                return (int)Error.FW_FILE_NOT_SUITED;
            }
            return (int)Error.NO_ERROR;
        }
    }
}
