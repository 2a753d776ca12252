/*
 * Maps even register addresses from 0x10002 to 0x1002C onto production data field numbers 1 to 22
 * and returns 0 for any other address. The check method reads any nonzero result as a production
 * data register.
 */
namespace Arc.Communication.Common
{
    public class ArcWiAdapterUtils
    {
        private static readonly uint QuasavelSensorsArcWiProductionDataOffset = 0x10000u;

        public static uint GetArcWiProductionDataFieldNumber(uint regAddress, bool isArcWi3G = false)
        {
            if (regAddress < QuasavelSensorsArcWiProductionDataOffset || regAddress % 2 != 0)
            {
                return 0U;
            }

            // For example, 0x10010 gives 0x10 / 2 = 8. With the 3G flag, fields from 6 upward move
            // down by six, so the result is 2.
            var productionDataFieldNumber = (regAddress - QuasavelSensorsArcWiProductionDataOffset) / 2;
            if (productionDataFieldNumber < 1 || productionDataFieldNumber > 22)
            {
                return 0U;
            }

            if (isArcWi3G && productionDataFieldNumber >= 6)
            {
                productionDataFieldNumber -= 6;
            }

            return productionDataFieldNumber;
        }

        public static bool IsArcWiProductionDataRegister(uint regAddress)
        {
            // Always uses the non-3G mapping, so only the address range and parity decide the
            // answer.
            return GetArcWiProductionDataFieldNumber(regAddress) != 0U;
        }
    }
}
