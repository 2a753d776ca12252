/*
 * Maps reference and extension numbers to a sensor type through one static table shared by the
 * process. Initializing stores the caller's list itself, so later changes to it show in lookups.
 */
using System.Collections.Generic;
using Arc.Communication.Common.Data;

namespace Arc.Communication.Common
{
    public static class UniqueSensorIdLookupTable
    {
        private static List<UniqueSensorIdMap> _lookupTable = new List<UniqueSensorIdMap>();

        public static void InitializeLookupTable(List<UniqueSensorIdMap> lookupTable)
        {
            _lookupTable = lookupTable;
        }

        public static string GetSensorType(string referenceNumber, string extensionNumber)
        {
            var retVal = string.Empty;

            // The first match in list order wins, and an entry with no extension matches any
            // extension. referenceNumber must be non-null, and no match returns an empty string.
            foreach (var item in _lookupTable)
            {
                if (!referenceNumber.Equals(item.SensorRef))
                    continue;

                if (string.IsNullOrEmpty(item.ExtensionNr))
                {
                    retVal = item.SensorType;
                    break;
                }

                if (referenceNumber.Equals(item.SensorRef) && extensionNumber.Equals(item.ExtensionNr))
                {
                    retVal = item.SensorType;
                    break;
                }
            }

            return retVal;
        }
    }
}
