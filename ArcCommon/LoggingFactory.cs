using System;
using Arc.Common.Interfaces;
using Serilog;

namespace Arc.Common
{
    /// <summary>
    /// Hands out Serilog-backed adapters; without a logger the global Serilog logger is used.
    /// </summary>
    public class LoggingFactory : ILoggingFactory
    {
        private readonly ILogger _logger;

        public LoggingFactory(ILogger logger = null)
        {
            _logger = logger;
        }

        public bool DevicesScanPerformanceLogging { get; set; }

        public bool FwUpdateEnhancedLogging { get; set; }

        public bool MobileConnectionEnhancedLogging { get; set; }

        public ILoggingAdapter GetLoggingAdapter(Type type)
        {
            return new LoggingAdapter((_logger ?? Log.Logger).ForContext(type), this);
        }
    }
}
