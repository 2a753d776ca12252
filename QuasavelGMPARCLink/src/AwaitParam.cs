/*
 * Looks up wait times in milliseconds for commands sent to the device. One GetDelayTime overload
 * matches a command/action byte pair against para and returns the constDelay entry with the same
 * index. Another matches a pattern string against paraStr and constDelayStr. The third walks
 * Delaytime in order, matching the command, a container type or its group, and a container ID.
 * Each overload returns its first match, or a fixed fallback of 1000, 5000 or 500 respectively.
 */
using System;

namespace Quasavel.GMP.ARCLink
{
    public static class Param
    {
        /// <summary>
        /// Each row is a command byte and an action byte; row i's delay is constDelay[i].
        /// </summary>
        private static readonly byte[,] para = {

	    {0x35, 0x00}, //Get_VersionAndIdent
	    {0x35, 0x01}, //Action_InitProcessData
	    {0x35, 0x02}, //Action_InitProcessData
	    {0x36, 0x00},
	    {0x37, 0x00}, //GetLicenceInfo
	    {0x38, 0x00}, //Get_TimeSettings
        { 0x39, 170 }, //Set_TimeSettings
	    {0x3a, 0x00},
	    {0x3b, 0x00},
	    {0x39, 0x00}, //Set_TimeSettings
	    {0x41, 0x00}, //Action_ResetProcessData
	    };
        /// <summary>
        /// Must stay the same length as para's row count, because GetDelayTime uses
        /// constDelay.Length to bound its scan of para.
        /// </summary>
        private static readonly int[] constDelay = { 1000, 100, 100, 100, 5000, 100, 12000, 100, 100, 100, 100 };

public struct delaytimestruct
{
    public delaytimestruct(byte command, byte type, byte containerID, int delaytime) { this.command = command; this.type = type; ContainerID = containerID; this.delaytime = delaytime; }
    public byte command;
    public byte type;
    public byte ContainerID;
    public int delaytime;
}

        /// <summary>
        /// Rows are checked top to bottom, so specific rows must come before the 0xFF/0xFF
        /// catch-all. Example for command 0x39: UserProfile matches row one for 10000, Calibration
        /// with ID 0x05 collapses to ID 0 and matches row two for 10000, and UserList falls through
        /// to 7000.
        /// </summary>
        static private delaytimestruct[] Delaytime =
        {
            // the first two match different ContainerIf: If type FF is used, specificContainerID is always matching.  If type = F0, always calibration, if F1 logging data group(logging data, comunication, language)
            new delaytimestruct( 0x39, 0xA2, 0xFF, 10000 ),    //userfile
            new delaytimestruct( 0x39, 0xF0, 0x00, 10000 ), // calibration group, ContainerID up to 0x0F
            new delaytimestruct( 0x39, 0xFF, 0xFF, 7000 ),  // all other calls
        };

        private static readonly string[] paraStr = {
    "30", "48 40", "c8 40", "c1", "b0", "b1", "b2", //these variables are for a pattern String
    "50", "b5", "b6", "b7", "b8", "b9", "ba", "bb", "bc", "bd", "be", "bf", "5b f6"
  };
        /// <summary>
        /// Pairs with paraStr by index, and both hold 20 entries; matching uses exact string
        /// equality, so spacing and letter case must agree.
        /// </summary>
        private static readonly int[] constDelayStr = { 100, 100, 50, 100, 500, 150, 50, 100, 2000, 100, 6000, 1000, 12000, 9000, 9000, 1000, 1000, 1000, 1000, 2000 };


        public static int GetDelayTime(byte Com, byte Act)
        {
            for (int i = 0; i < constDelay.Length; i++)
            {
                if (para[i, 0] == Com && para[i, 1] == Act)
                    return constDelay[i];
            }

            return 1000;
        }

        public static int GetDelayTime(String awaitPattern)
        {
            for (int i = 0; i < paraStr.Length; i++)
            {
                if (paraStr[i] == awaitPattern)
                    return constDelayStr[i];
            }

            return 5000;
        }

        /// <summary>
        /// Collapses container types into groups: 0xF0 for Calibration, Communication,
        /// Configuration and Verification, 0xF1 for Language, LogFile, SensorProfile and
        /// StatusReport, and otherwise the type's own code.
        /// </summary>
        static byte getContainerType(Quasavel.GMP.ARCLink.ArcFileHandler.ContainerType type)
        {
                if (type == ArcFileHandler.ContainerType.Calibration || type == ArcFileHandler.ContainerType.Communication || type == ArcFileHandler.ContainerType.Configuration || type == ArcFileHandler.ContainerType.Verification)
                    return 0xF0;
                if (type == ArcFileHandler.ContainerType.Language || type == ArcFileHandler.ContainerType.LogFile || type == ArcFileHandler.ContainerType.SensorProfile || type == ArcFileHandler.ContainerType.StatusReport)
                    return 0xF1;
                return (byte) type;
        }

        /// <summary>
        /// IDs 0x00 to 0x0F collapse to 0, so a single table row covers that whole range.
        /// </summary>
        static byte getContainerID(byte ContainerID)
        {
            if (ContainerID <= 0xf)
                return 0;
            return ContainerID;
        }

        public static int GetDelayTime(byte command, Quasavel.GMP.ARCLink.ArcFileHandler.ContainerType type, byte ContainerID)
        {
            byte contType = getContainerType(type);
            byte contID = getContainerID(ContainerID);

            foreach (delaytimestruct s in Delaytime)
            {
                if (s.command == command)
                {
                    // A row's type matches as the 0xFF wildcard, the exact code or the group; its
                    // ContainerID matches as 0xFF, the exact ID or the collapsed ID.
                    if (s.type == 0xFF || s.type == (byte)type || s.type == contType)
                    {
                        if (s.ContainerID == 0xFF || s.ContainerID == ContainerID || s.ContainerID == contID)
                        {
                            return s.delaytime;
                        }
                    }
                }
            }
            return 500;
        }
    
    }

}
