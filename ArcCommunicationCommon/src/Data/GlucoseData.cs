/*
 * Carries one measurement record. It holds four float values, four warning words and four error
 * words for the measurement, calibration, interface and hardware categories, the experiment it
 * belongs to, and an optional lactate value with its unit.
 */
using Newtonsoft.Json;
using System;

namespace Arc.Communication.Common.Data
{
    public class GlucoseData
    {
        #region Properties

        #region JSON data
        [JsonProperty(PropertyName = "s1Value")]
        public float S1Value { get; set; }

        [JsonProperty(PropertyName = "s2Value")]
        public float S2Value { get; set; }

        [JsonProperty(PropertyName = "s3Value")]
        public float S3Value { get; set; }

        [JsonProperty(PropertyName = "s4Value")]
        public float S4Value { get; set; }

        /// <summary>
        /// Warnings and errors stay as raw unsigned words. This class gives no meaning to their
        /// bits.
        /// </summary>
        [JsonProperty(PropertyName = "measurementWarnings")]
        public uint MeasurementWarnings { get; set; }

        [JsonProperty(PropertyName ="calibrationWarnings")]
        public uint CalibrationWarnings { get; set; }

        [JsonProperty(PropertyName = "interfaceWarnings")]
        public uint InterfaceWarnings { get; set; }

        [JsonProperty(PropertyName = "hardwareWarnings")]
        public uint HardwareWarnings { get; set; }

        [JsonProperty(PropertyName = "measurementErrors")]
        public uint MeasurementErrors { get; set; }

        [JsonProperty(PropertyName = "calibrationErrors")]
        public uint CalibrationErrors { get; set; }

        [JsonProperty(PropertyName = "interfaceErrors")]
        public uint InterfaceErrors { get; set; }

        [JsonProperty(PropertyName = "hardwareErrors")]
        public uint HardwareErrors { get; set; }
        #endregion
        /// <summary>
        /// These four properties have no JsonProperty attribute, so Json.NET's default resolver
        /// writes them under their C# names.
        /// </summary>
        public String ExperimentId { get; set; }
        public uint ExperimentDataId { get; set; }
        /// <summary>
        /// Nullable, so a missing lactate value differs from a lactate of 0.
        /// </summary>
        public float? Lactate { get; set; }
        public string LactateUnit { get; set; }
        #endregion Properties
    }
}
