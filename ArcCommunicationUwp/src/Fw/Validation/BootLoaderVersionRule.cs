/*
 * Validation rule that passes only when the boot loader version in the firmware file and the one
 * read from the sensor agree in their first 8 characters. A short string or a mismatch returns
 * 0x3F. The base class gets the rule name, the file handler and the logging factory, and OnExecute
 * supplies the rule's result.
 */
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    public class BootLoaderVersionRule : ValidationRuleBase
    {
        private readonly string _sensorCurrentBootLoaderVersion;

        public BootLoaderVersionRule(IFileHandler fileHandler, string sensorCurrentBootLoaderVersion, ILoggingFactory loggingFactory)
            : base("BootLoaderVersionRule", fileHandler, loggingFactory)
        {
            // Takes a logger created for this type.
            Logger = LoggingFactory.GetLoggingAdapter(GetType());
            _sensorCurrentBootLoaderVersion = sensorCurrentBootLoaderVersion;
        }

        protected override int OnExecute()
        {
            Logger.Debug("File bootLoader version = " + FileHandler.BootLoaderVersion);
            Logger.Debug("Sensor bootLoader version = " + _sensorCurrentBootLoaderVersion);

            // Both boot loader versions must have at least 8 characters, or validation fails with
            // 0x3F.
            if ((FileHandler.BootLoaderVersion.Length < 8) ||
                (_sensorCurrentBootLoaderVersion.Length < 8))
            {
                Logger.Error("Boot loader version string is to short. Validation failed!");
                return 0x3F;
            }

            // Only the first 8 characters must match; anything after them may differ.
            if (FileHandler.BootLoaderVersion.Substring(0, 8) != _sensorCurrentBootLoaderVersion.Substring(0, 8))
            {
                Logger.Error("Boot loader version not identical. Validation failed!");
                return 0x3F;
            }

            // Reached only when both strings have at least 8 characters and those characters
            // match.
            return (int)Error.NO_ERROR;
        }
    }
}
