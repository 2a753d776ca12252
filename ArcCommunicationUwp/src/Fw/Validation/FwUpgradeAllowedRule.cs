using System;
using System.Linq;
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    /// <summary>
    /// Rejects a file whose lowest allowed product code is above the sensor's current one.
    /// </summary>
    public class FwUpgradeAllowedRule : ValidationRuleBase
    {
        private readonly String _sensorCurrentFwVersion;

        public FwUpgradeAllowedRule(IFileHandler fileHandler,
                                   String sensorCurrentFwVersion,
                                   ILoggingFactory loggingFactory)
            : base("FwUpgradeAllowedRule", fileHandler, loggingFactory)
        {
            Logger = LoggingFactory.GetLoggingAdapter(GetType());
            _sensorCurrentFwVersion = sensorCurrentFwVersion;
        }

        protected override int OnExecute()
        {
            Logger.Debug("File FW version = " + FileHandler.FwFileVersion);
            Logger.Debug("File FW min version = " + FileHandler.FwMinVersion);
            Logger.Debug("Sensor FW version = " + _sensorCurrentFwVersion);
            // Characters 6 and 7 are the product code, e.g. "...xx12" against "...xx10" gives 12 >
            // 10 and the rule fails.
            String fwFileMinProductCode = FileHandler.FwMinVersion.Substring(6, 2);
            String sensorFwProductCode = _sensorCurrentFwVersion.Substring(6, 2);
            // NOTE: Comparison of Product codes must be different from major and minor versions.
            //       In the cases when we want to upgrade from version which differ only in
            //       product code this test must be disabled.
            if (int.Parse(fwFileMinProductCode) > int.Parse(sensorFwProductCode))
            {
                Logger.Error("Upgrade is not allowed . Validation failed!");
                return (int)Error.FW_FILE_NOT_SUITED;
            }
            return (int)Error.NO_ERROR;
        }
    }
}
