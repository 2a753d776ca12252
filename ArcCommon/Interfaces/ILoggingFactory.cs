using System;

namespace Arc.Common.Interfaces
{
    /// <summary>
    /// Hands out a logging adapter per class that logs.
    /// </summary>
    public interface ILoggingFactory
    {
        ILoggingAdapter GetLoggingAdapter(Type type);
    }
}
