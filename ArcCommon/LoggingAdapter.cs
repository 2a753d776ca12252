/*
 * Forwards each logging call unchanged to the Serilog logger it wraps. It answers the
 * enhanced-logging queries by reading the switches of the factory it was given, so changing a
 * factory property later changes the answer of every adapter built over that factory.
 */
using System;
using Arc.Common.Interfaces;
using Serilog;
using Serilog.Events;

namespace Arc.Common
{
    public class LoggingAdapter : ILoggingAdapter
    {
        private readonly ILogger _logger;
        private readonly LoggingFactory _factory;

        public LoggingAdapter(ILogger logger, LoggingFactory factory)
        {
            _logger = logger;
            _factory = factory;
        }

        public void Debug(string messageTemplate, params object[] propertyValues)
            => _logger.Debug(messageTemplate, propertyValues);

        public void Information(string messageTemplate, params object[] propertyValues)
            => _logger.Information(messageTemplate, propertyValues);

        public void Warning(string messageTemplate, params object[] propertyValues)
            => _logger.Warning(messageTemplate, propertyValues);

        public void Error(string messageTemplate, params object[] propertyValues)
            => _logger.Error(messageTemplate, propertyValues);

        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
            => _logger.Error(exception, messageTemplate, propertyValues);

        /// <summary>
        /// Asks the wrapped logger whether Debug events would be written, so the answer follows the
        /// logger's configured minimum level rather than any factory switch.
        /// </summary>
        public bool IsDebugEnabled() => _logger.IsEnabled(LogEventLevel.Debug);

        /// <summary>
        /// The switch is read from the factory on each call rather than copied at construction, so
        /// a change takes effect at once.
        /// </summary>
        public bool IsDevicesScanPerformanceLoggingEnabled() => _factory.DevicesScanPerformanceLogging;

        public bool IsFwUpdateEnhancedLoggingEnabled() => _factory.FwUpdateEnhancedLogging;

        public bool IsMobileConnectionEnhancedLoggingEnabled() => _factory.MobileConnectionEnhancedLogging;
    }
}
