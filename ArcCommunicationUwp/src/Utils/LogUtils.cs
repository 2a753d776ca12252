/*
 * Writes a byte list to the debug log as a bracketed, comma-separated list of decimal values, and
 * does nothing when debug logging is off.
 */
using System.Collections.Generic;
using System.Text;
using Arc.Common.Interfaces;

namespace Arc.Communication.Uwp.Utils
{
    internal class LogUtils
    {
        public static void LogByteArray(ILoggingAdapter logger, string message, List<byte> data)
        {
            if (!logger.IsDebugEnabled())
            {
                return;
            }

            var builder = new StringBuilder("[");
            var start = true;

            foreach (var b in data)
            {
                if (!start)
                {
                    builder.Append(",");
                }

                builder.Append(b.ToString());
                start = false;
            }

            builder.Append("]");

            // Example: the message "FW package = " with bytes 0x40, 0x05 logs "FW package =
            // :[64,5]".
            logger.Debug(message + ":" + builder);
        }
    }
}
