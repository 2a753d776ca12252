/*
 * Collects firmware validation rules under unique names and runs them against one firmware file
 * and the sensor's current boot loader and firmware versions. RegisterDefaultRules adds the four
 * built-in rules from the values passed to the constructor; Validate then executes the registered
 * rules and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using Arc.Common.Interfaces;
using Arc.Communication.Common.Fw;

namespace Arc.Communication.Uwp.Fw.Validation
{
    internal class FwUpdaterVersionValidator
    {
        /// <summary>
        /// Keyed by rule name, so each name can be registered once.
        /// </summary>
        private readonly Dictionary<string, IValidationRule> _rules = new Dictionary<string, IValidationRule>();
        private readonly String _fwFileName;
        private readonly IFileHandler _fileHandler;
        private readonly String _sensorBootLoaderVersion;
        private readonly ILoggingFactory _loggingFactory;
        private readonly String _sensorCurrentFwVersion;

        public FwUpdaterVersionValidator(String fwFileName,
                                         IFileHandler fileHandler,
                                         String sensorCurrentBootLoaderVersion,
                                         String sensorCurrentFwVersion,
                                         ILoggingFactory loggingFactory)
        {
            _fwFileName = fwFileName;
            _fileHandler = fileHandler;
            _sensorBootLoaderVersion = sensorCurrentBootLoaderVersion;
            _sensorCurrentFwVersion = sensorCurrentFwVersion;
            _loggingFactory = loggingFactory;
        }

        public void RegisterDefaultRules()
        {
            RegisterRule(new BootLoaderVersionRule(_fileHandler, _sensorBootLoaderVersion, _loggingFactory));
            RegisterRule(new FwVersionBasicChecksRule(_fileHandler, _fwFileName, _sensorCurrentFwVersion, _loggingFactory));
            RegisterRule(new FwUpgradeAllowedRule(_fileHandler, _sensorCurrentFwVersion, _loggingFactory));
            RegisterRule(new FwDowngradeAllowedRule(_fileHandler, _sensorCurrentFwVersion, _loggingFactory));
        }

        public void RegisterRule(IValidationRule rule)
        {
            // Rejects null rules, a null or empty Name, and duplicate names, since the name is the
            // dictionary key; a duplicate throws InvalidOperationException and leaves the first
            // rule in place.
            if (rule == null)
            {
                throw new System.ArgumentNullException("rule");
            }

            if (String.IsNullOrEmpty(rule.Name))
            {
                throw new System.ArgumentNullException("Name");
            }

            if (_rules.ContainsKey(rule.Name))
            {
                throw new System.InvalidOperationException(
                        String.Format("A rule with the name {0} already exist!", rule.Name));
            }
            _rules.Add(rule.Name, rule);
        }

        public int Validate()
        {
            int result = (int) Error.NO_ERROR;
            // With no rules registered the result stays NO_ERROR; otherwise the first code other
            // than NO_ERROR ends the loop and is returned, so later rules never run.
            foreach (KeyValuePair<string, IValidationRule> pair in _rules)
            {
                result = pair.Value.Execute();
                if (result != (int)Error.NO_ERROR)
                {
                    break;
                }
            }
            return result;
        }
    }
}
