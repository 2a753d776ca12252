/*
 * Declares message-template logging at four levels, with an Error overload that also takes an
 * exception. Alongside it are queries for whether Debug output is on and whether each of three
 * enhanced logging areas is switched on.
 */
using System;

namespace Arc.Common.Interfaces
{
    /// <summary>
    /// Logging with message templates, plus the switches for the enhanced logging areas.
    /// </summary>
    public interface ILoggingAdapter
    {
        void Debug(string messageTemplate, params object[] propertyValues);

        void Information(string messageTemplate, params object[] propertyValues);

        void Warning(string messageTemplate, params object[] propertyValues);

        void Error(string messageTemplate, params object[] propertyValues);

        void Error(Exception exception, string messageTemplate, params object[] propertyValues);

        bool IsDebugEnabled();

        bool IsDevicesScanPerformanceLoggingEnabled();

        bool IsFwUpdateEnhancedLoggingEnabled();

        bool IsMobileConnectionEnhancedLoggingEnabled();
    }
}
