using System.Globalization;

namespace Arc.Common.Util
{
    /// <summary>
    /// Formats measured values for export; a missing value gives an empty string.
    /// </summary>
    public static class ExportHelper
    {
        public static string FormatValueString(double? value, string format)
        {
            return value?.ToString(format, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string Format2DecimalPlaceString(double? value)
        {
            return FormatValueString(value, "0.00");
        }

        public static string ConvertFloatToString(double? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
