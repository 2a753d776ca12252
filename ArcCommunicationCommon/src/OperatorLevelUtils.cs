/*
 * Maps a numeric operator level to a one-letter code and returns a result code saying whether the
 * value was recognized.
 */
namespace Arc.Communication.Common
{
    public static class OperatorLevelUtils
    {
        /// <summary>
        /// Only the five exact values 3, 12, 48, 192 and 768 are recognized, each a pair of
        /// adjacent set bits. Any other value, including a combination such as 15, leaves the
        /// string null and returns UnknownOperatorLevel.
        /// </summary>
        public static int ConvertOpLevel(uint opLevel, out string opLevelString)
        {
            var returnCode = ErrorCodes.Ok;
            opLevelString = null;
            switch (opLevel)
            {
                case 3:
                    opLevelString = "U";
                    break;
                case 12:
                    opLevelString = "A";
                    break;
                case 48:
                    opLevelString = "S";
                    break;
                case 192:
                    opLevelString = "D";
                    break;
                case 768:
                    opLevelString = "H";
                    break;
                default:
                    returnCode = ErrorCodes.UnknownOperatorLevel;
                    break;
            }

            return returnCode;
        }
    }
}
