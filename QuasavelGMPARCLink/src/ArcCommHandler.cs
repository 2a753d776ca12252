/*
 * Drives a dongle reached through an APortHandler to find handheld devices, attach to one, and
 * list, download, upload and delete the containers stored on it. Each operation builds a small
 * byte request whose first byte is a command type and passes it to SendReceive, which accepts a
 * reply whose first byte is that type with bit 7 set. The _BT variants wrap their inner request in
 * an extra 0x72 byte, and some of them stream data through Send and Receive instead. The connected
 * handheld lives in currentHandheld, where a link id of 0 means none, and many file operations
 * return early in that state. Listings fill ArcTable and ArcFiles, transfers fill or read
 * ArcFile.Content, and progress goes out through the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quasavel.GMP.ARCLink;
using System.Windows.Forms;
using System.Diagnostics;

namespace Quasavel.GMP.ARCLink
{
    public class ArcCommHandler
    {
        #region Variables
        /// <summary>
        /// Filled by DownloadReportsNumber_ZB and DownloadReportsNumber_BT with the sum of the
        /// container counts for Calibration, Communication, Configuration and Verification. Being a
        /// byte it keeps only the low 8 bits, so counts of 200 and 100 are stored as 44.
        /// </summary>
        public byte report_number { get; set; }
        /// <summary>
        /// Static, so every instance shares one value; UploadFile and UploadFile_BT set it to 0
        /// when they start.
        /// </summary>
        public static int ProgressPercentageOperation
        {
            get { return progressPercentageOperation; }
        }
        private static int progressPercentageOperation;
        public int p_ComBytesArised(byte[] msg)
        {
            return progressPercentageOperation;
        }

        #endregion

        #region Constants
        //--packet type
        enum Application_Mode : byte
        {
            /// <summary>
            /// Sent as the second byte of the 0x3C request in Get_Set_Application. request_status
            /// only asks for the current mode, and SetUSBDongleState_BT compares the first reply
            /// byte with BLE_Peripheral.
            /// </summary>
            request_status = 0x00,
            BLE_Master = 0x01,
            BLE_Peripheral = 0x02,
        }

        /// <summary>
        /// Placed at offset 2 of the 0x30 request. Set_Connection_Indication gives
        /// disconnect_Arc_View a single attempt and the other values up to three.
        /// </summary>
        enum Connection_Indication_Status : byte
        {
            request_status = 0x00,
            connect_Arc_View = 0x10,
            disconnect_Arc_View = 0x20,
        }

        /// <summary>
        /// Picks the handheld parameter for the 0x31 and 0x32 requests. Set_Arc_View_Parameter
        /// demands a 16-byte payload for name and a 6-byte payload for date_time, and it throws for
        /// anything else.
        /// </summary>
        enum Arc_View_Parameter : byte
        {
            name = 0x01,
            date_time = 0x02
        }

        //--container manipulation action
        enum container_manipulation_action : byte
        {
            /// <summary>
            /// Sent as the last byte of the 0x39 request built by Data_Container_Manipulation.
            /// </summary>
            delete = 0x00,
        }

        //--BLE RF Status
        public enum RF_Status : byte
        {
            /// <summary>
            /// Each value is both the request byte for Get_Set_Local_RF_Status and the value
            /// callers expect back as the first reply byte. SetUSBDongleState_ZB and
            /// GetHandheldList(bool) treat an echoed RF_Set_Handheld_Communication as success.
            /// </summary>
            RF_Read_actual_status = 0x00,
            RF_Set_Sensor_Communication = 0x10,
            RF_Off = 0x20,
            RF_Reset = 0x30,
            RF_Set_Handheld_Communication = 0x40
        }

        #endregion

        #region Properties
        /// <summary>
        /// Padded with NUL characters to at least 16 characters because Set_Connection_Indication
        /// copies exactly the first 16. A six-letter machine name becomes those six letters plus
        /// ten NULs, and a longer name is cut at 16 there. Each character is later cast to a byte,
        /// so only its low 8 bits reach the device.
        /// </summary>
        public string PCName
        {
            get
            {
                return Environment.MachineName.PadRight(16, '\0');
            }
        }

        /// <summary>
        /// Every request and read in this class goes through this handler.
        /// </summary>
        private APortHandler pHandler;
        private List<ArcView> arcTable;
        /// <summary>
        /// Created on first read, so callers get an empty list rather than null. Both
        /// GetHandheldList overloads clear and refill it, and DisconnectHandheld removes entries
        /// from the field directly.
        /// </summary>
        public List<ArcView> ArcTable
        {
            get
            {
                if (arcTable == null)
                {
                    arcTable = new List<ArcView>();
                }
                return arcTable;
            }
        }

        /// <summary>
        /// ArcView is a struct, so the CurrentHandheld getter hands out a copy, and changes callers
        /// make to that copy do not reach this field. A link_id of 0 marks that no handheld is
        /// connected; ConnectHandheld, DisconnectHandheld and getConnectionStatus change it.
        /// </summary>
        private ArcView currentHandheld;
        public ArcView CurrentHandheld
        {
            get { return currentHandheld; }
        }

        /// <summary>
        /// Holds the last first byte read by getConnectionStatus, or 0 when the dongle gave no
        /// reply.
        /// </summary>
        public byte BLEConnectionStatus;

        /// <summary>
        /// Cleared and refilled by the list methods; a listing that fails keeps whatever entries
        /// were added before the failure.
        /// </summary>
        private List<ArcFile> arcFiles;
        public List<ArcFile> ArcFiles
        {
            get
            {
                if (arcFiles == null)
                {
                    arcFiles = new List<ArcFile>();
                }
                return arcFiles;
            }
        }
        #endregion

        /// <summary>
        /// Progress sink. The download paths and the per-block upload steps check it for null,
        /// while UploadFile's first call and both delete methods call it directly.
        /// </summary>
        private SendEvent callback;

        /// <summary>
        /// In the shown calls the int is a percentage from 0 to 100. The string is a status text
        /// such as "Initializing Upload" or a "kB / kB" progress pair.
        /// </summary>
        public delegate void SendEvent(int a, String b);

        public ArcCommHandler(APortHandler _pHandler, SendEvent _callback)
        {
            pHandler = _pHandler;
            callback = _callback;
        }

        /// <summary>
        /// Value type, so List.Remove finds an entry through the default field-by-field Equals.
        /// Only an entry whose name, link id and protocol version all match the searched value is
        /// removed.
        /// </summary>
        public struct ArcView
        {
            public string Name { get; set; }
            public byte link_id;
            public override string ToString()
            {
                return Name;
            }
            public int protocol_version { get; set; }
        }

        public class ArcFile
        {
            public ArcFileHandler.ContainerType Type { get; set; }
            public byte containerID { get; set; }
            public String Name { get; set; }
            public String Size { get; set; }
            /// <summary>
            /// Text form of the container date, written by the list methods as "yyyy.MM.dd
            /// HH:mm:ss". DateUniVers and UploadFile parse it back with the current culture, so it
            /// must stay parseable there.
            /// </summary>
            public String Date { get; set; }
            public int SizeRead { get; set; }
            public String TypeName { get; set; }
            public DateTime DateUniVers
            {
                get
                {
                    return Convert.ToDateTime(Date);
                }
            }
            /// <summary>
            /// The date as a DateTime. ListArcFiles_ZB takes it directly from the device fields,
            /// ListArcFiles_BT converts it to local time, and UploadFile re-parses it from Date.
            /// </summary>
            public DateTime DateUniVersArc { get; set; }
            public byte[] Content { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Makes two checks in order: the production data must carry a number of at least 2 in
        /// characters 6 and 7, and the dongle must echo RF_Set_Handheld_Communication after being
        /// switched to it. For example, characters "01" parse to 1 and the method returns false
        /// without touching the RF state, while "03" passes on to the switch.
        /// </summary>
        public bool SetUSBDongleState_ZB()
        {
            byte[] ret = Get_Local_Production_Data_Firmware();
            // int.Parse throws FormatException if these two characters are not digits, and the RF
            // switch below is then skipped.
            if (int.Parse(System.Text.Encoding.ASCII.GetString(ret).Substring(6, 2)) < 2)
            {
                return false;
            }
            ret = Get_Set_Local_RF_Status(RF_Status.RF_Set_Handheld_Communication);
            if (ret == null || ret.Length == 0 || ret[0] != (byte)RF_Status.RF_Set_Handheld_Communication)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the mode is not yet BLE_Peripheral, it asks the dongle to switch and returns false,
        /// so the caller needs a second call once the switch has happened. Only when the mode
        /// already reads BLE_Peripheral does it announce the PC name and return true. A null mode
        /// reply makes the indexing throw NullReferenceException.
        /// </summary>
        public bool SetUSBDongleState_BT()
        {
            if (Get_Set_Application(Application_Mode.request_status)[0] != (byte)Application_Mode.BLE_Peripheral)
            {
                Get_Set_Application(Application_Mode.BLE_Peripheral);
                return false;
            }
            // Uses link id 0 because no handheld is addressed yet; the reply is not examined.
            Set_Connection_Indication(0x00, Connection_Indication_Status.connect_Arc_View, PCName);
            return true;
        }

        /// <summary>
        /// Returns true only when the first five ASCII characters of the 16-byte production data
        /// are "WLCGB".
        /// </summary>
        public bool GetFirmwareVersion_BT()
        {
            byte[] ret = Get_Local_Production_Data_Firmware();
            string fw = System.Text.Encoding.ASCII.GetString(ret).Substring(0, 5);
            if (fw != "WLCGB")
            {
                return false;
            }
            return true;
        }

        #region Functions
        /// <summary>
        /// Maps the RF status onto currentHandheld. RF_Set_Sensor_Communication sets link id 1 and
        /// keeps the name, while RF_Off and every other value clear both the link id and the name.
        /// </summary>
        public void getConnectionStatus()
        {
            byte[] rfStatus = Get_Set_Local_RF_Status(RF_Status.RF_Read_actual_status);
            // Get_Set_Local_RF_Status turns a missing reply into an empty array, which is read
            // here as 0x00 and lands in the final else branch.
            BLEConnectionStatus = rfStatus.Length == 0 ? (byte)0x00 : rfStatus[0];
            if (BLEConnectionStatus == (byte)RF_Status.RF_Off)
            {
                currentHandheld.link_id = 0x00;
                currentHandheld.Name = null;
            }
            else if (BLEConnectionStatus == (byte)RF_Status.RF_Set_Sensor_Communication)
            {
                currentHandheld.link_id = 0x01;
            }
            else
            {
                currentHandheld.link_id = 0x00;
                currentHandheld.Name = null;
            }
        }

        /// <summary>
        /// Fills the name and protocol version of currentHandheld from two wrapped requests. The
        /// name is 19 bytes from reply offset 1, decoded with Encoding.Default, and is null when
        /// the reply is too short. A missing version reply throws from Get_Protocol_Version.
        /// </summary>
        public void getMobileName()
        {
            currentHandheld.Name = Get_Mobile_Name();
            currentHandheld.protocol_version = Get_Protocol_Version();
        }

        /// <summary>
        /// Treats each of the 32 link-table bytes as a link id, with 0 marking an empty slot. Every
        /// non-zero id is asked for its name, and handhelds whose name request fails are left out.
        /// For example, a table holding 0x05 and 0x09 with all other bytes 0 yields at most two
        /// entries.
        /// </summary>
        public void GetHandheldList()
        {
            ArcTable.Clear();
            byte[] ret = Get_Link_Table_ARC_View();
            // Any length other than 32 ends in an exception: a null reply throws
            // NullReferenceException, other lengths throw NotImplementedException. ArcTable stays
            // empty because it was cleared first.
            if (ret.Length != 32)
            {
                throw new NotImplementedException();
            }
            for (int index = 0x00; index < 32; index++)
            {
                if (ret[index] != 0x00)
                {
                    //find the name of the connected handhelds
                    byte[] arcViewName = GetHandheldName(ret[index]);
                    if (arcViewName != null)
                    {
                        // Names arrive padded with NULs to 16 bytes, so removing the NULs leaves
                        // only the text; "ARC1" stored as 4 letters and 12 NULs becomes "ARC1".
                        string arcViewNameString = System.Text.Encoding.UTF8.GetString(arcViewName).Replace("\0", "");
                        ArcView arcView = new ArcView() { Name = arcViewNameString, link_id = ret[index] };
                        ArcTable.Add(arcView);
                    }
                }
            }
        }

        /// <summary>
        /// Static and shared by every instance. It becomes true once the dongle has echoed
        /// RF_Set_Handheld_Communication, which lets later calls skip that switch until a failure
        /// or the caller's flag resets it.
        /// </summary>
        private static bool dongleModeDone = false;

        /// <summary>
        /// Unlike the parameterless overload, it first makes sure the dongle is in handheld
        /// communication mode. It accepts a table of 32 or more bytes and scans every byte, and it
        /// returns quietly with an empty table when fewer than 32 bytes arrive. Any failure resets
        /// the static flag and becomes a critical ArcException.
        /// </summary>
        public void GetHandheldList(bool inReactived)
        {
            try
            {
                ArcTable.Clear();
                // The mode switch is skipped only when both inReactived and dongleModeDone are
                // true. Traced: true/false and false/false leave the flag false and switch;
                // false/true resets the flag and switches again; true/true skips.
                if (inReactived != dongleModeDone)
                {
                    dongleModeDone = false; //recreat dongel
                }
                if (!dongleModeDone)
                {
                    // An empty reply makes retRadioMode[0] throw IndexOutOfRangeException, which
                    // the catch below turns into an ArcException.
                    byte[] retRadioMode = Get_Set_Local_RF_Status(RF_Status.RF_Set_Handheld_Communication);
                    if (retRadioMode[0] == (byte)RF_Status.RF_Set_Handheld_Communication)
                    {
                        dongleModeDone = true;
                    }
                }

                byte[] ret = Get_Link_Table_ARC_View();
                if (ret.Length < 32)
                {
                    return;
                }
                foreach (byte val in ret)
                {
                    if (!val.Equals((byte)0x00))
                    {
                        //find the name of the connected handhelds
                        byte[] arcViewName = GetHandheldName(val);
                        if (arcViewName != null)
                        {
                            string arcViewNameString = System.Text.Encoding.UTF8.GetString(arcViewName).Replace("\0", "");
                            ArcView arcView = new ArcView() { Name = arcViewNameString, link_id = val };
                            ArcTable.Add(arcView);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //internal connection lost
                dongleModeDone = false;
                // Because dongleModeDone was reset just above, the next call sends the mode switch
                // again. The original exception message is kept in the new text.
                throw new ArcException("Get Arc List error: " + ex.Message, ArcException.ExcLevel.Critical);
            }
        }

        /// <summary>
        /// Disconnects any handheld already held, then announces the PC name to the new one with up
        /// to three attempts, stores it as current and sets its clock. Because currentHandheld is
        /// assigned before SetHandheldDateTime, a failure in the clock step still leaves the new
        /// handheld as current while the ArcException is thrown.
        /// </summary>
        public void ConnectHandheld(ArcView handheld)
        {
            if (currentHandheld.link_id != 0x00)
            {
                DisconnectHandheld(false);
            }
            try
            {
                Set_Connection_Indication(handheld.link_id, Connection_Indication_Status.connect_Arc_View, PCName);
                currentHandheld = handheld;
                SetHandheldDateTime();
            }
            catch (Exception ex)
            {
                throw new ArcException("Connection to handheld failed (Function Connect Handheld)" + ex.Message, ArcException.ExcLevel.Critical);
            }
        }
        /// <summary>
        /// Sends no request when nothing is connected. Otherwise it makes one disconnect attempt,
        /// optionally drops the entry from the table, and clears the link id while leaving Name as
        /// it was.
        /// </summary>
        public void DisconnectHandheld(bool removefromtable = false)
        {
            if (currentHandheld.link_id == 0)
            {
                return;
            }
            Set_Connection_Indication(currentHandheld.link_id, Connection_Indication_Status.disconnect_Arc_View, PCName);
            if (removefromtable)
            {
                // Remove compares by value (see ArcView). An ArcTable entry whose protocol version
                // differs from currentHandheld, for instance after getMobileName filled the
                // version in, is therefore not removed.
                arcTable.Remove(currentHandheld);
            }
            currentHandheld.link_id = 0x00;
        }

        /// <summary>
        /// SendReceive has already stripped the type and link id bytes, so the first remaining byte
        /// must be 0x01, the same value as Arc_View_Parameter.name, and the next 16 bytes are the
        /// name. A null reply or another first byte gives null. A reply with fewer than 17
        /// remaining bytes throws IndexOutOfRangeException.
        /// </summary>
        public byte[] GetHandheldName(byte linkID)
        {
            byte[] ret = Get_Arc_View_Parameter(linkID, Arc_View_Parameter.name);
            byte[] name = new byte[16];
            if (ret != null)
            {
                if (ret[0] == 0x01)
                {
                    for (int i = 0x00; i < 16; i++)
                    {
                        name[i] = ret[i + 1];
                    }
                    return name;
                }
            }
            return null;
        }

        public void SetHandheldName(String name)
        {
            int maxRetrys = 0x03;
            char[] charArray = name.ToCharArray(0, Math.Min(name.Length, 0x10));
            byte[] nameArray = new byte[16];
            for (int i = 0; i < charArray.Length; i++)
            {
                nameArray[i] = (byte)charArray[i];
            }
            for (int retry = 0; retry < maxRetrys; retry++)
            {
                byte[] ret = Set_Arc_View_Parameter(currentHandheld.link_id, ArcCommHandler.Arc_View_Parameter.name, nameArray);
                if (ret == null)
                {
                    throw new NotImplementedException();
                }
                if (ret[1] == 0x06)
                {
                    currentHandheld.Name = new String(charArray);
                    return;
                }
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends the local clock as six bytes: year minus 2000, month, day, hour, minute and
        /// second, so 14:05:09 gives 14, 5 and 9 in the last three bytes. It returns true only when
        /// reply byte 1 is 0x06, and a null reply throws NullReferenceException.
        /// </summary>
        public bool SetHandheldDateTime()
        {
            DateTime systemDateTime = DateTime.Now;
            byte[] date_time = new byte[6];

            date_time[0x00] = (byte)(systemDateTime.Year - 2000);
            date_time[0x01] = (byte)(systemDateTime.Month);
            date_time[0x02] = (byte)(systemDateTime.Day);
            date_time[0x03] = (byte)(systemDateTime.Hour);
            date_time[0x04] = (byte)(systemDateTime.Minute);
            date_time[0x05] = (byte)(systemDateTime.Second);

            if (Set_Arc_View_Parameter(currentHandheld.link_id, Arc_View_Parameter.date_time, date_time)[1] == 0x06)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears ArcFiles and makes up to three browse-init attempts for the type. It stops at the
        /// first non-null reply, whether that reply reports zero containers or more.
        /// </summary>
        public void ListArcViewHandheldFiles(ArcFileHandler.ContainerType filetype)
        {
            int maxRetrys = 0x03;
            ArcFiles.Clear();
            for (int retry = 0; retry < maxRetrys; retry++)
            {
                byte[] ret = Init_Browse_Data(currentHandheld.link_id, filetype);
                if (ret != null)
                {
                    if (ret[0x01] == 0x00)
                    {
                        //no file
                        return;
                    }
                    else break;
                }
            }
        }

        /// <summary>
        /// Fetches the container count, then reads the listing in blocks of four 16-byte entries
        /// per reply, starting at reply offset 1. Each entry holds the container id, an 8-byte
        /// name, a size byte, then year minus 2000, month, day, hour, minute and second. For
        /// example, 10 containers need (10 + 3) / 4 = 3 blocks holding 4, 4 and 2 entries.
        /// </summary>
        public void ListArcFiles_ZB(ArcFileHandler.ContainerType fileTyp)
        {
            ArcFiles.Clear();
            if (currentHandheld.link_id == 0x00)
            {
                return;
            }
            try
            {
                byte[] ret = Init_Browse_Data(currentHandheld.link_id, fileTyp);
                // After SendReceive strips the type and link id, the count sits at byte 1. A null
                // reply throws here and surfaces as a critical ArcException.
                int containers = ret[0x01]; //Value
                if (containers < 0x01)
                {
                    return;
                }
                int blocksRequired = (containers + 0x03) / 0x04;
                for (int block = 0x00; block < blocksRequired; block++)
                {
                    ret = Download_Browse_Data_Container_Info(currentHandheld.link_id, (byte)block);
                    int pos = 0x01;
                    for (int entry = 0x00; entry < Math.Min(containers - (block * 0x04), 0x04); entry++)
                    {

                        try
                        {
                            // An entry needs 16 bytes from pos, so the first entry requires a
                            // reply of at least 17 bytes. A shorter reply ends parsing of that
                            // block early without an error.
                            if (pos + 0x0F >= ret.Length)
                            {
                                break;
                            }
                            ArcFile arcFile = new ArcFile();
                            arcFile.Type = fileTyp;
                            arcFile.containerID = ret[pos];
                            arcFile.Name = System.Text.Encoding.UTF8.GetString(ret, pos + 0x01, 0x08);
                            // The size byte counts kilobytes minus one: 0 shows as "1 KB" and 9 as
                            // "10 KB".
                            arcFile.Size = (ret[pos + 0x09] + 0x01).ToString() + " KB";
                            // A month or day of 0 is raised to 1 so the DateTime constructor
                            // accepts it. Other out-of-range values throw and become a Severe
                            // ArcException, which the outer catch wraps again as Critical with
                            // both messages in its text.
                            DateTime tmpDate = new DateTime(((ret[pos + 0x0A] + 2000) % 10000), Math.Max(ret[pos + 0x0B], (byte)0x01), Math.Max(ret[pos + 0x0C], (byte)0x01), ret[pos + 0x0D], ret[pos + 0x0E], ret[pos + 0x0F]);
                            arcFile.Date = String.Format("{0:yyyy.MM.dd HH:mm:ss}", tmpDate);
                            arcFile.DateUniVersArc = tmpDate;
                            ArcFiles.Add(arcFile);
                            pos += 0x10;
                        }
                        catch (Exception ex)
                        {
                            throw new ArcException("parse error: " + ex.Message, ArcException.ExcLevel.Severe);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ArcException("ListArcFiles error: " + ex.Message, ArcException.ExcLevel.Critical);
            }
        }
        /// <summary>
        /// Asks for the count through the wrapped protocol, then requests one reply per container,
        /// numbered from 0, and uses that number as containerID. Each reply holds the name at
        /// offset 3 (8 bytes), a big-endian 32-bit second count at offset 11 and a big-endian
        /// 32-bit byte size at offset 15. A null reply stops the loop and keeps the entries read so
        /// far.
        /// </summary>
        public void ListArcFiles_BT(ArcFileHandler.ContainerType fileTyp)
        {
            ArcFiles.Clear();
            if (currentHandheld.link_id == 0x00)
            {
                return;
            }
            try
            {
                int containers = Init_Browse_Data_BT(fileTyp);
                if (containers < 0x01)
                {
                    return;
                }
                for (int block = 0; block < containers; block++)
                {
                    byte[] ret = Download_Browse_Data_Container_Name_BT(fileTyp, (byte)block);
                    if (ret == null)
                    {
                        break;
                    }
                    ArcFile arcFile = new ArcFile();
                    arcFile.Type = fileTyp;
                    arcFile.containerID = (byte)block;
                    arcFile.Name = System.Text.Encoding.UTF8.GetString(ret, 3, 0x08);

                    byte[] temp = new byte[4];
                    // Bytes arrive most significant first, so they are reversed on little-endian
                    // machines before BitConverter reads them. The size is integer-divided, so
                    // 1500 bytes shows as "1 KB" and anything under 1024 bytes as "0 KB".
                    Array.Copy(ret, 15, temp, 0, 4);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(temp);
                    }
                    arcFile.Size = (BitConverter.ToInt32(temp, 0) / 1024).ToString() + " KB";

                    temp = new byte[4];
                    Array.Copy(ret, 11, temp, 0, 4);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(temp);
                    }
                    // The second count is added to 1 January 1970. That DateTime has Unspecified
                    // kind, which ToLocalTime treats as UTC, so the stored date is shifted into
                    // the PC's time zone.
                    DateTime dt = new DateTime(1970, 1, 1);
                    dt = dt.Add(TimeSpan.FromSeconds((double)BitConverter.ToInt32(temp, 0)));
                    arcFile.DateUniVersArc = dt.ToLocalTime();
                    arcFile.Date = String.Format("{0:yyyy.MM.dd HH:mm:ss}", arcFile.DateUniVersArc);

                    ArcFiles.Add(arcFile);
                }
            }
            catch (Exception ex)
            {
                throw new ArcException("ListArcFiles error: " + ex.Message, ArcException.ExcLevel.Critical);
            }
        }

        /// <summary>
        /// Reads the size, then fetches 62-byte blocks one request at a time, checking each reply's
        /// block number and CRC before copying it into Content. A size of 0 or above 262144 (4096 *
        /// 64) returns without touching Content. The block count is datasize / 62 + 1, so 130 bytes
        /// take 3 blocks (62, 62 and 6), and 124 bytes also take 3, the last contributing nothing.
        /// </summary>
        public void Download_File_ZB(ref ArcFile arcFile) {
            if (currentHandheld.link_id == 0x00 )
            {
                return;
            }
            byte[] ret = Init_Download_Data_Container(currentHandheld.link_id, arcFile.Type, arcFile.containerID);
            // The size is four bytes, most significant first, at reply offsets 1 to 4; 00 00 01 00
            // means 256.
            uint datasize = Convert.ToUInt32(((uint)ret[0x01] << 24) + ((uint)ret[0x02] << 16) + ((uint)ret[0x03] << 8) + ret[0x04]);
            if (datasize == 0x00)
            {
                return;
            }
            if (datasize > (4096 * 64))
            {
                return;
            }

            arcFile.Content = new byte[datasize];

            
            for (int block = 0; block < (datasize / 0x3E) + 1; block++)
            {
                ret = Download_Data_Container(currentHandheld.link_id, block);
                byte[] back = new byte[ret.Length - 1];
                Array.Copy(ret, 1, back, 0, ret.Length - 1);
                // ret[0] is the block number modulo 256, matching the low byte that
                // Download_Data_Container sends. The rest is data followed by a 2-byte CRC, which
                // checkCRC verifies.
                if (ret[0] == (block & 0xFF) && checkCRC(back))
                {
                    // Copies every byte after the block number, the two CRC bytes included. With
                    // 62 data bytes per reply, those two bytes land on the next block's first
                    // positions and are replaced when that block is stored, or they fall past
                    // datasize and are skipped.
                    for (int i = 0; i < ret.Length - 1; i++)
                    {
                        if ((block * 0x3E) + i >= datasize)
                        {
                            break;
                        }
                        arcFile.Content[(block * 0x3E) + i] = ret[i + 1];
                    }
                }
                else
                {
                    // Decrementing here makes the loop's increment request the same block again,
                    // so a block is fetched until its number and CRC match.
                    block--;
                }
                if (callback != null)
                {
                    // Progress counts blocks done. After block 0 of a 130-byte file it is 62 * 100
                    // / 130 = 47, and it is capped at 100.
                    int perc = Math.Min(((block + 1) * 0x3E * 100) / ((int)datasize), 100);
                    callback(perc, ((block + 1) * 0x3E / 1024 + 1).ToString() + "kB / " + (datasize / 1024 + 1).ToString() + "kB");
                }
            }
        }

        /// <summary>
        /// Makes up to three whole-file attempts, each ending in an MD5 match (return) or another
        /// attempt; after three failures it throws TimeoutException. Within an attempt, data
        /// arrives as numbered messages of up to 18 bytes in windows of eight, held in a 16-slot
        /// ring. A complete window is appended to Content and answered with status 0, an incomplete
        /// one with status 1, and three consecutive failures abort the attempt.
        /// </summary>
        public void Download_File_BT(ref ArcFile arcFile)
        {
            for (int count = 0; count < 3; count++)
            {
                bool? hashVerified = null;
                if (currentHandheld.link_id == 0x00)
                {
                    return;
                }
                // A size of zero or below, including a missing reply, throws
                // NullReferenceException instead of starting another attempt.
                int datasize = Init_Download_Data_Container_BT(arcFile.Type, arcFile.Name);
                if (datasize <= 0x00)
                {
                    throw new NullReferenceException();
                }
                arcFile.Content = new byte[datasize];

                int offset = 0x00;
                int numRetrys = 3;
                const uint BLOCKSIZE = 0x08;
                // Sixteen slots hold two windows of eight. The sequence number modulo 16 picks the
                // slot, so numbers 0–7 and 16–23 share slots 0–7.
                byte[][] recBlocks = new byte[BLOCKSIZE * 2][];
                uint lastIndex = 0x00;
                bool endOfDataTransfer = false;
                bool aborted = false;
                Stopwatch time = new Stopwatch();
                Start_file_transfer(arcFile.Type, arcFile.Name);

                // Receive
                time.Start();
                while (true)
                {
                    // 0xB1 is 0x31 | 0x80, the same request-to-reply relation SendReceive expects,
                    // and 0x31 is the type sent by Start_file_transfer.
                    byte[][] recMsgs = BLE_GMP_data_transfer_Recv(0xB1);
                    for (int n = 0; n < recMsgs.Length; n++)
                    {
                        time.Restart();
                        if (recMsgs[n] == null || recMsgs[n].Length == 0)
                        {
                            continue;
                        }
                        recBlocks[recMsgs[n][0] % (BLOCKSIZE * 2)] = new byte[recMsgs[n].Length - 1];
                        // Computes the end of the window holding this message: ((seq % 16) + 8) /
                        // 8 * 8 gives 8 for slots 0–7 and 16 for slots 8–15. For example, seq 13
                        // gives 21 / 8 * 8 = 16, so the window spans slots 8 to 15.
                        uint nextDataBlock = ((recMsgs[n][0] % (BLOCKSIZE * 2)) + BLOCKSIZE) / BLOCKSIZE * BLOCKSIZE;

                        // lastIndex is the first number of the window being collected; messages
                        // numbered below it are not stored.
                        if (recMsgs[n][0] >= lastIndex)
                        {
                            Array.Copy(recMsgs[n], 1, recBlocks[recMsgs[n][0] % (BLOCKSIZE * 2)], 0, recMsgs[n].Length - 1);

                            // Is block full, then process
                            if ((recMsgs[n][0] + 1) % BLOCKSIZE == 0 || (((datasize - offset) / (18 * BLOCKSIZE)) == 0 && recMsgs[n][0] == ((datasize - 1) / 18) % 256))
                            {
                                // Reaching here means either the message closes a window (its
                                // number plus one is a multiple of 8), or fewer than 144 bytes
                                // remain and it is the last message, whose number is (datasize -
                                // 1) / 18 modulo 256.
                                bool success = true;

                                // In the final window, empty slots after the last message are
                                // allowed. For example, datasize 200 gives last number 199 / 18 =
                                // 11. After 144 bytes, 56 remain; slots 8–11 are filled and the
                                // scan stops at slot 12 with success still true. The append loop
                                // below then takes 18 + 18 + 18 + 2 bytes and stops at offset 200
                                // before reaching the empty slot.
                                for (uint i = nextDataBlock - BLOCKSIZE; i < nextDataBlock; i++)
                                {
                                    if (recBlocks[i] == null)
                                    {
                                        if (((datasize - offset) / (18 * BLOCKSIZE)) == 0 && recMsgs[n][0] == ((datasize - 1) / 18) % 256) break;
                                        success = false;
                                        break;
                                    }
                                }

                                if (success)
                                {
                                    for (uint i = nextDataBlock - BLOCKSIZE; i < nextDataBlock; i++)
                                    {
                                        int append = Math.Min(recBlocks[i].Length, datasize - offset);

                                        Array.Copy(recBlocks[i], 0, arcFile.Content, offset, append);
                                        offset += append;

                                        if ((datasize - offset) == 0)
                                        {
                                            endOfDataTransfer = true;
                                            break;
                                        }
                                    }
                                    // The status carries lastIndex, the first number of the window
                                    // just finished. lastIndex then advances by 8 modulo 256, and
                                    // the retry count is restored to 3.
                                    Send_Status(0x00, (byte)lastIndex); // ACK
                                    time.Restart();
                                    numRetrys = 3;
                                    lastIndex = (lastIndex + BLOCKSIZE) % 256;
                                }
                                else
                                {
                                    Send_Status(0x01, (byte)lastIndex); // NACK
                                    numRetrys--;
                                    if (numRetrys == 0)
                                    {
                                        // ABORT
                                        aborted = true;
                                        break;
                                    }
                                }

                                //Delete block
                                 for (uint i = nextDataBlock - BLOCKSIZE; i < nextDataBlock; i++)
                                 {
                                     // Both outcomes empty the window's slots, so after a status 1
                                     // the whole window has to arrive again.
                                     recBlocks[i] = null;
                                 }
                            }
                        }
                        if (callback != null)
                        {
                            int perc = (100 * offset) / datasize;
                            callback(perc, ((offset / 1024).ToString() + "kB / " + ((datasize / 1024) + 1).ToString() + "kB"));
                        }
                    }
                    if (aborted)
                    {
                        break;
                    }
                    // Checked once per polling pass. Half a second without a message or completed
                    // window counts as one failure: it sends status 1 for the current window start
                    // and empties all 16 slots. The third failure in a row, counting window
                    // refusals too, aborts the attempt.
                    if (time.ElapsedMilliseconds > 500)
                    {
                        // Did not receive for 0.5 seconds!
                        Send_Status(0x01, (byte)lastIndex); // NACK
                        numRetrys--;
                        if (numRetrys == 0)
                        {
                            // ABORT
                            aborted = true;
                            break;
                        }
                        // Empty the blocks array
                        for (uint i = 0; i < BLOCKSIZE * 2; i++)
                        {
                            recBlocks[i] = null;
                        }
                        time.Restart();
                    }
                    if (endOfDataTransfer)
                    {
                        break;
                    }
                }
                // An aborted attempt skips the hash check and starts over from the size request.
                if (aborted)
                {
                    continue;
                }
                // The device's hash reply must hold at least 18 bytes, and its bytes 2 to 17 are
                // compared with the MD5 of the received Content. Any difference, or a short or
                // missing reply, sends the loop into another attempt.
                byte[] md5 = Get_File_Hash(arcFile.Type, arcFile.Name);

                // Calculate MD5 hash.
                byte[] hash = System.Security.Cryptography.MD5.Create().ComputeHash(arcFile.Content);

                // Verify the hashes
                hashVerified = md5 != null && md5.Length >= 18;
                for (int i = 0; hashVerified == true && i < 16; i++)
                {
                    if (md5[i + 2] != hash[i])
                    {
                        hashVerified = false;
                        break;
                    }
                }
                if (hashVerified == true)
                {
                    return;
                }
            }
            throw new TimeoutException();
        }
        #endregion

        #region [CRC]
        /// <summary>
        /// Computes a CRC-16 with polynomial 0x1021 and starting value 0, processed most
        /// significant bit first with no final inversion; empty input gives 0. The casts to short
        /// rely on C#'s default unchecked context, where values of 0x8000 and above wrap to
        /// negative shorts instead of throwing.
        /// </summary>
        private static short calcCrc(byte[] data)
        {
            short crc = 0;

            for (int byteCtr = 0; byteCtr < data.Length; byteCtr++)
            {
                crc ^= (short)(data[byteCtr] << 8);
                for (int bitctr = 0; bitctr < 8; bitctr++)
                {
                    if ((crc & 0x8000) != 0x00)
                    {
                        crc = (short)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Treats the last two bytes as the stored CRC, high byte first, and computes the CRC over
        /// everything before them. Input shorter than 2 bytes throws when the copy buffer is
        /// created.
        /// </summary>
        private bool checkCRC(byte[] data)
        {
            byte[] data2 = new byte[data.Length - 2];
            Array.Copy(data, 0, data2, 0, data.Length - 2);
            short result = calcCrc(data2);
            if ((byte)result == data[data.Length - 1] && (byte)(result >> 8) == data[data.Length - 2])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends the CRC high byte then low byte, the same order checkCRC expects, so addCRC
        /// output always passes checkCRC. A 62-byte block becomes 64 bytes.
        /// </summary>
        private byte[] addCRC(byte[] data)
        {
            short result = calcCrc(data);
            byte[] data2 = new byte[data.Length + 0x02];
            Array.Copy(data, data2, data.Length);
            data2[data2.Length - 2] = (byte)(result >> 0x08);
            data2[data2.Length - 1] = (byte)(result & 0xFF);
            return data2;
        }
        #endregion

        #region Reports, Upload and Delete
        /// <summary>
        /// Sums the counts reported at reply byte 1 for four container types; the byte sum wraps at
        /// 256. A null reply for any type throws NullReferenceException, and nothing is set when no
        /// handheld is connected.
        /// </summary>
        public void DownloadReportsNumber_ZB()
        {
            byte reports = 0x00;
            if (currentHandheld.link_id == 0x00)
            {
                return;
            }
            byte[] ret = Init_Browse_Data(currentHandheld.link_id, ArcFileHandler.ContainerType.Calibration);
            reports += ret[0x01];
            ret = Init_Browse_Data(currentHandheld.link_id, ArcFileHandler.ContainerType.Communication);
            reports += ret[0x01];
            ret = Init_Browse_Data(currentHandheld.link_id, ArcFileHandler.ContainerType.Configuration);
            reports += ret[0x01];
            ret = Init_Browse_Data(currentHandheld.link_id, ArcFileHandler.ContainerType.Verification);
            reports += ret[0x01];
            report_number = reports;
        }

        /// <summary>
        /// Gets the same four counts through the wrapped protocol, adds them as an int and
        /// truncates the total to a byte at the end. A type with no valid reply counts as 0, and
        /// the method runs without checking currentHandheld.
        /// </summary>
        public void DownloadReportsNumber_BT()
        {
            int reports = 0;
            int containers = Init_Browse_Data_BT(ArcFileHandler.ContainerType.Calibration);
            reports += containers;
            containers = Init_Browse_Data_BT(ArcFileHandler.ContainerType.Communication);
            reports += containers;
            containers = Init_Browse_Data_BT(ArcFileHandler.ContainerType.Configuration);
            reports += containers;
            containers = Init_Browse_Data_BT(ArcFileHandler.ContainerType.Verification);
            reports += containers;
            report_number = (byte)reports;
        }

        /// <summary>
        /// Parses Date with the current culture, sends the size, 8-character name and date, then
        /// uploads 62-byte blocks, each followed by its CRC. Every failure inside the try,
        /// including a name shorter than 8 characters or a refused reply, ends in a message box and
        /// a false result.
        /// </summary>
        public bool UploadFile(ArcFile arcFile)
        {
            if (currentHandheld.link_id == 0x00)
            {
                return false;
            }
            progressPercentageOperation = 0;
            try
            {
                // DateUniVersArc is refreshed from Date before the upload, so Date is the value
                // that counts.
                arcFile.DateUniVersArc = Convert.ToDateTime(arcFile.Date);
                DateTime fileDate = DateTime.Parse(arcFile.Date);
                int fileLength = arcFile.Content.Length;
                byte[] date_time = new byte[6];
                date_time[0x00] = (byte)(fileDate.Year - 2000);
                date_time[0x01] = (byte)(fileDate.Month);
                date_time[0x02] = (byte)(fileDate.Day);
                date_time[0x03] = (byte)(fileDate.Hour);
                date_time[0x04] = (byte)(fileDate.Minute);
                date_time[0x05] = (byte)(fileDate.Second);

                callback(0, "Initializing Upload");
                // Sends protocol version 1 with the request. The upload proceeds only when the
                // first reply byte is 0x06, and a null reply throws NullReferenceException, which
                // ends in the catch below.
                if (Init_Upload_Data_Container(currentHandheld.link_id, 0x01, arcFile.Type, fileLength, arcFile.Name, date_time)[0] != 0x06)
                {
                    throw new ArcException("Upload ArcFile NAK", ArcException.ExcLevel.Critical);
                }

                // The do-while condition sets the block count: 130 bytes give blocks 0, 1 and 2,
                // the last holding 6 bytes, while 124 bytes give only blocks 0 and 1.
                int block = 0;
                byte[] dataBytes = new byte[0x3E];
                do
                {
                    try
                    {
                        for (int i = 0; i < 0x3E; i++)
                        {
                            if ((block * 0x3E) + i < fileLength)
                            {
                                dataBytes[i] = arcFile.Content[(block * 0x3E) + i];
                            }
                            else
                            {
                                // Shrinking the buffer to the bytes actually filled keeps the last
                                // block from carrying leftovers of the previous one; only the
                                // final block can reach this point.
                                Array.Resize(ref dataBytes, i);
                                break;
                            }
                        }
                        byte[] crcBlock = addCRC(dataBytes);
                        // The null-conditional makes a missing reply compare unequal to 0x06, so
                        // it fails like a refused reply instead of throwing
                        // NullReferenceException.
                        if (Upload_Data_Container(currentHandheld.link_id, block, crcBlock)?[1] != 0x06)
                        {
                            throw new ArcException("Upload ArcFile NAK", ArcException.ExcLevel.Critical);
                        }
                        if (callback != null)
                        {
                            int perc = ((block + 1) * 0x3E * 100) / fileLength;
                            if (perc > 100)
                            {
                                perc = 100;
                            }
                            callback(perc, ((block + 1) * 0x3E / 1024 + 1).ToString() + "kB / " + (fileLength / 1024 + 1).ToString() + "kB");
                        }
                        block++;
                    }
                    catch (Exception ex)
                    {
                        throw new ArcException("Upload ArcFile canceled: " + ex.Message, ArcException.ExcLevel.Critical);
                    }
                } while (block * 0x3E < fileLength);
            }
            catch (Exception)
            {
                // Reached for any failure above, including the ArcExceptions thrown inside the
                // loop.
                MessageBox.Show("Upload Failed", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Repeats the init request up to three times until reply byte 10 is 0x00 or 0x10. It then
        /// sends the content in windows of 144 bytes, eight 18-byte messages each, waiting up to
        /// one second after each window for a matching reply and resending the window up to three
        /// times. After the last window it sends the MD5 of the whole content, and success needs
        /// reply byte 10 to be 0x00. Failures show a message box and return false.
        /// </summary>
        public bool UploadFile_BT(ArcFile arcFile)
        {
            if (currentHandheld.link_id == 0x00)
            {
                return false;
            }
            progressPercentageOperation = 0;
            try
            {
                int fileLength = arcFile.Content.Length;
                byte[] date_time = new byte[6];
                callback(0, "Initializing Upload");

                bool success = false;
                for (int retry = 0; retry < 3; retry++)
                {
                    byte[] ret = Init_Upload_Data_Container_BT(arcFile.Type, fileLength, arcFile.Name, date_time);
                    // A null reply throws here and goes to the outer catch instead of being
                    // retried.
                    if (ret[0x0A] == 0x00 || ret[0x0A] == 0x10)
                    {
                        success = true;
                        break;
                    }
                }
                if (!success)
                {
                    MessageBox.Show("Upload Failed", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    return false;
                }

                // block counts 18-byte messages, not windows, so the content offset is block * 18
                // and each confirmed window advances it by 8.
                byte[] dataBytes = new byte[144];
                int block = 0;
                do
                {
                    // For example, 300 bytes are (300 + 17) / 18 = 17 messages. Windows start at
                    // 0, 8 and 16, the last carrying 12 bytes, and block 24 ends the loop.
                    for (int i = 0; i < 144; i++)
                    {
                        if ((block * 18) + i < fileLength)
                        {
                            dataBytes[i] = arcFile.Content[(block * 18) + i];
                        }
                        else
                        {
                            Array.Resize(ref dataBytes, i);
                            break;
                        }
                    }

                    success = false;
                    for (int retry = 0; retry < 3; retry++)
                    {
                        // Progress is reported right after sending, before any reply, so a resent
                        // window reports the same figure again.
                        Upload_Data_Container_BT(block, dataBytes);
                        if (callback != null)
                        {
                            int perc = ((block + 1) * 18 * 100) / fileLength;
                            if (perc > 100)
                            {
                                perc = 100;
                            }
                            callback(perc, ((block + 1) * 18 / 1024 + 1).ToString() + "kB / " + (fileLength / 1024 + 1).ToString() + "kB");
                        }

                        // Each attempt polls Receive for up to 1000 ms and leaves as soon as a
                        // matching reply appears.
                        Stopwatch time = new Stopwatch();
                        time.Start();
                        do
                        {
                            byte[][] recMsgs = Receive();
                            if (recMsgs.Length != 0)
                            {
                                for (int n = 0; n < recMsgs.Length; n++)
                                {
                                    byte[] recMsg = recMsgs[n];
                                    // The matching reply begins 0xD1 (0x51 | 0x80), followed by
                                    // 0x00 and then the low byte of the window's first message
                                    // number.
                                    if (recMsg[0] == 0xD1 && recMsg[1] == 0x00 && recMsg[2] == (block & 0xFF))
                                    {
                                        block += 8;
                                        success = true;
                                    }
                                }
                                if (success)
                                {
                                    break;
                                }
                            }
                        } while (time.ElapsedMilliseconds <= 1000);
                        if (success)
                        {
                            break;
                        }
                    }
                    if (!success)
                    {
                        MessageBox.Show("Upload Failed", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                        return false;
                    }
                } while (block < (fileLength + 17) / 18);

                byte[] hash = System.Security.Cryptography.MD5.Create().ComputeHash(arcFile.Content);
                if (Upload_Hash_BT(arcFile.Type, hash)[0x0A] == 0x00)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                MessageBox.Show("Upload Failed", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return false;
            }
        }

        /// <summary>
        /// Reports progress that depends on the type (100 for the four report types, 0 otherwise),
        /// then sends the delete request. The reply's first byte is read, so a null reply throws
        /// NullReferenceException.
        /// </summary>
        public void Delete_File_ZB(ArcFile WorkFile)
        {
            if (WorkFile.Type == ArcFileHandler.ContainerType.UserProfile)
            {
                callback(0, "Deleting Users");
            }
            else if (WorkFile.Type == ArcFileHandler.ContainerType.Calibration || WorkFile.Type == ArcFileHandler.ContainerType.Communication || WorkFile.Type == ArcFileHandler.ContainerType.Configuration || WorkFile.Type == ArcFileHandler.ContainerType.Verification)
            {
                callback(100, "Deleting Files");
            }
            else
            {
                callback(0, "Deleting Files");
            }
            byte result = Data_Container_Manipulation(currentHandheld.link_id, WorkFile.Type, WorkFile.containerID, container_manipulation_action.delete)[0x00];
        }

        /// <summary>
        /// Reports the same progress messages, then deletes by name through the wrapped protocol.
        /// The name must give at least 8 ASCII bytes, or Delete_File throws ArgumentException.
        /// </summary>
        public void Delete_File_BT(ArcFile WorkFile)
        {
            if (WorkFile.Type == ArcFileHandler.ContainerType.UserProfile)
            {
                callback(0, "Deleting Users");
            }
            else if (WorkFile.Type == ArcFileHandler.ContainerType.Calibration || WorkFile.Type == ArcFileHandler.ContainerType.Communication || WorkFile.Type == ArcFileHandler.ContainerType.Configuration || WorkFile.Type == ArcFileHandler.ContainerType.Verification)
            {
                callback(100, "Deleting Files");
            }
            else
            {
                callback(0, "Deleting Files");
            }
            Delete_File(WorkFile.Type, WorkFile.Name);
        }
        #endregion

    #region ZB-Communication
        #region Application
        /// <summary>
        /// Sent without a link-id check and with a single attempt. The returned bytes start right
        /// after the reply type.
        /// </summary>
        private byte[] Get_Set_Application(Application_Mode mode)
        {
            //Type
            byte TYPE = 0x3C;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[2];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)mode;
            return SendReceive(dataBlock, timeOut, false, 0);
        }
        #endregion

        #region Connection Indication
        /// <summary>
        /// Request layout: type, link id, status, then 16 name characters, each cast to a byte.
        /// PCName must hold at least 16 characters or ToCharArray throws; the PCName property pads
        /// to that length.
        /// </summary>
        private byte[] Set_Connection_Indication(byte linkID, Connection_Indication_Status status, string PCName)
        {
            //Type
            byte TYPE = 0x30;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[19];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)status;
            char[] charArray = PCName.ToCharArray(0, 0x10);
            for (int i = 0x00; i < 0x10; i++)
            {
                dataBlock[i + 0x03] = (byte)charArray[i];
            }

            // A disconnect gets one attempt. Connect and status requests get up to three, since
            // retrys 2 means attempts 0 to 2.
            if (status == Connection_Indication_Status.disconnect_Arc_View)
            {
                return SendReceive(dataBlock, timeOut, true, 0);
            }
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }
        #endregion

        #region Arc View Parameter
        /// <summary>
        /// Uses a longer 1000 ms timeout with up to three attempts. The reply must echo the link
        /// id, or null comes back.
        /// </summary>
        private byte[] Get_Arc_View_Parameter(byte linkID, Arc_View_Parameter parameter)
        {
            //Type
            byte TYPE = 0x31;

            //TimeOut
            int timeOut = 1000;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)parameter;
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }

        /// <summary>
        /// Payload length is fixed by the parameter: a 16-byte name makes a 19-byte request and a
        /// 6-byte date a 9-byte request, each following type, link id and parameter.
        /// </summary>
        private byte[] Set_Arc_View_Parameter(byte linkID, Arc_View_Parameter parameter, byte[] name_date_time)
        {
            //Type
            byte TYPE = 0x32;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock;
            switch (parameter)
            {
                case Arc_View_Parameter.name:
                    {
                        if (name_date_time.GetLength(0) != 16)
                        {
                            throw new NotImplementedException();
                        }
                        dataBlock = new byte[19];
                        break;
                    }
                case Arc_View_Parameter.date_time:
                    {
                        if (name_date_time.GetLength(0) != 6)
                        {
                            throw new NotImplementedException();
                        }
                        dataBlock = new byte[9];
                        break;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)parameter;
            for (int index = 0x00; index < name_date_time.GetLength(0); index++)
            {
                dataBlock[index + 0x03] = (byte)(name_date_time[index]);
            }
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }
        #endregion

        #region Browse Data
        /// <summary>
        /// Asks how many containers of a type exist; callers read the count at byte 1 of the
        /// returned bytes.
        /// </summary>
        private byte[] Init_Browse_Data(byte linkID, ArcFileHandler.ContainerType fileType)
        {
            //Type
            byte TYPE = 0x35;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)fileType;
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }


        /// <summary>
        /// The inner reply must begin 0xB5 (0x35 | 0x80), and the count is four bytes, most
        /// significant first, at offsets 2 to 5. Resizing to 6 bytes pads a short reply with zeros
        /// and drops extra bytes, so 00 00 00 0A reads as 10. Any other reply returns 0.
        /// </summary>
        private int Init_Browse_Data_BT(ArcFileHandler.ContainerType fileType)
        {
            //Type
            byte TYPE = 0x35;

            //DataPacket
            byte[] dataBlock = new byte[2];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)fileType;
            byte[] ret = BLE_GMP_data_transfer_SendRecv(dataBlock);
            if (ret != null && ret[0] == 0xB5)
            {
                Array.Resize(ref ret, 6);

                byte[] len = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    len[i] = ret[i + 0x02];
                }
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(len);
                }
                return BitConverter.ToInt32(len, 0);
            }
            return 0x00;
        }

        private byte[] Download_Browse_Data_Container_Info(byte linkID, byte block_nr)
        {
            //Type
            byte TYPE = 0x36;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = block_nr;
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }

        /// <summary>
        /// Fixed 20-byte request; the bytes after the container number stay zero.
        /// </summary>
        private byte[] Download_Browse_Data_Container_Name_BT(ArcFileHandler.ContainerType fileType, byte block_nr)
        {
            //Type
            byte TYPE = 0x38;

            //DataPacket
            byte[] dataBlock = new byte[20];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)fileType;
            dataBlock[0x02] = block_nr;
            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }
        #endregion

        #region Download Data

        /// <summary>
        /// Copies the first nine bytes of req after the type, so req needs at least nine bytes.
        /// </summary>
        private byte[] Download_File_Size_BT(byte[] req)
        {
            //Type
            byte TYPE = 0x37;

            //DataPacket
            byte[] dataBlock = new byte[10];
            dataBlock[0x00] = TYPE;
            Array.Copy(req, 0, dataBlock, 0x01, 9);

            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }
        /// <summary>
        /// Opens a container download; Download_File_ZB reads the size from offsets 1 to 4 of the
        /// returned bytes.
        /// </summary>
        private byte[] Init_Download_Data_Container(byte linkID, ArcFileHandler.ContainerType containerType, byte container_ID)
        {
            //Type
            byte TYPE = 0x37;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[4];
            dataBlock[0] = TYPE;
            dataBlock[1] = linkID;
            dataBlock[2] = (byte)containerType;
            dataBlock[3] = container_ID;
            return SendReceive(dataBlock, timeOut, true, 2);
        }

        /// <summary>
        /// Sends the type and the first 8 ASCII bytes of the name; a name shorter than 8 bytes
        /// makes Buffer.BlockCopy throw. The size is read as four big-endian bytes at reply offset
        /// 10, and a null reply gives 0.
        /// </summary>
        private int Init_Download_Data_Container_BT(ArcFileHandler.ContainerType containerType, String container_name)
        {
            //Type
            byte TYPE = 0x37;

            //DataPacket
            byte[] dataBlock = new byte[10];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)containerType;
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(container_name), 0, dataBlock, 0x02, 0x08);
            byte[] ret = BLE_GMP_data_transfer_SendRecv(dataBlock);

            if (ret != null)
            {
                byte[] len = new byte[4];
                Array.Copy(ret, 10, len, 0, 4);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(len);
                }
                return BitConverter.ToInt32(len, 0);
            }
            return 0x00;
        }

        /// <summary>
        /// Sent without waiting for a reply; the data then comes in as 0xB1 messages read by
        /// Download_File_BT.
        /// </summary>
        private void Start_file_transfer(ArcFileHandler.ContainerType containerType, String container_name)
        {
            //Type
            byte TYPE = 0x31;

            byte[] dataBlock = new byte[10];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)containerType;
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(container_name), 0, dataBlock, 0x02, 0x08);
            BLE_GMP_data_transfer_Send(dataBlock);
        }

        /// <summary>
        /// Download_File_BT calls this with the window's first message number as index.
        /// </summary>
        private void Send_Status(byte status, byte index)
        {
            //Type
            byte TYPE = 0xB1;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = status;
            dataBlock[0x02] = index;
            BLE_GMP_data_transfer_Send(dataBlock);
        }

        /// <summary>
        /// Asks for the device's hash of a container; Download_File_BT compares bytes 2 to 17 of
        /// the reply.
        /// </summary>
        private byte[] Get_File_Hash(ArcFileHandler.ContainerType containerType, String container_name)
        {
            //Type
            byte TYPE = 0x32;

            //DataPacket
            byte[] dataBlock = new byte[10];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)containerType;
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(container_name), 0, dataBlock, 0x02, 0x08);
            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }

        private byte[] Download_Data_Container(byte linkID, int block_nr)
        {
            //Type
            byte TYPE = 0x38;

            //TimeOut
            int timeOut = 500;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            // Only the low byte of the block number is sent, so block 256 goes out as 0;
            // Download_File_ZB compares the reply against the same low byte.
            dataBlock[0x02] = (byte)(block_nr & 0xFF);
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }
        #endregion

        #region Manipulation
        /// <summary>
        /// Takes its timeout from Param.GetDelayTime for this command type, container type and id.
        /// </summary>
        private byte[] Data_Container_Manipulation(byte linkID, ArcFileHandler.ContainerType type, byte container_ID, container_manipulation_action action)
        {
            //Type
            byte TYPE = 0x39;

            //TimeOut
            int timeOut = Param.GetDelayTime(TYPE, type, container_ID);

            //DataPacket
            byte[] dataBlock = new byte[5];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)type;
            dataBlock[0x03] = container_ID;
            dataBlock[0x04] = (byte)action;
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }

        /// <summary>
        /// Request layout: type, container type, then the first 8 ASCII bytes of the name.
        /// </summary>
        private byte[] Delete_File(ArcFileHandler.ContainerType type, String file_name)
        {
            //Type
            byte TYPE = 0x40;

            //DataPacket
            byte[] dataBlock = new byte[10];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)type;
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(file_name), 0, dataBlock, 0x02, 0x08);
            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }
        #endregion

        #region Upload
        /// <summary>
        /// Layout: type, link id, protocol version, container type, four length bytes most
        /// significant first, 8 name characters and 6 date bytes. A length of 1000 goes out as 00
        /// 00 03 E8. The name must have at least 8 characters or ToCharArray throws.
        /// </summary>
        private byte[] Init_Upload_Data_Container(byte linkID, byte prot_Version, ArcFileHandler.ContainerType containerType, int fileLength, String name, byte[] date_time)
        {
            //Type
            byte TYPE = 0x3A;

            //TimeOut
            int timeOut = 1000;

            //DataPacket
            byte[] dataBlock = new byte[22];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = prot_Version;
            dataBlock[0x03] = (byte)containerType;
            dataBlock[0x04] = (byte)((fileLength >> 0x18) & 0x0FF);
            dataBlock[0x05] = (byte)((fileLength >> 0x10) & 0x0FF);
            dataBlock[0x06] = (byte)((fileLength >> 0x08) & 0x0FF);
            dataBlock[0x07] = (byte)(fileLength & 0x0FF);

            char[] charArray = name.ToCharArray(0, 0x08);
            for (int i = 0x00; i < 0x08; i++)
            {
                dataBlock[i + 0x08] = (byte)charArray[i];
            }

            for (int i = 0x00; i < 0x06; i++)
            {
                dataBlock[i + 0x10] = date_time[i];
            }

            return SendReceive(dataBlock, timeOut, true, 0x02);
        }

        /// <summary>
        /// Layout: type, container type, 8 name characters at offsets 2 to 9, and four big-endian
        /// length bytes at 10 to 13.
        /// </summary>
        private byte[] Init_Upload_Data_Container_BT(ArcFileHandler.ContainerType containerType, int fileLength, String name, byte[] date_time)
        {
            //Type
            byte TYPE = 0x50;

            //DataPacket
            byte[] dataBlock = new byte[14];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)containerType;
            dataBlock[0x0A] = (byte)((fileLength >> 0x18) & 0x0FF);
            dataBlock[0x0B] = (byte)((fileLength >> 0x10) & 0x0FF);
            dataBlock[0x0C] = (byte)((fileLength >> 0x08) & 0x0FF);
            dataBlock[0x0D] = (byte)(fileLength & 0x0FF);
            // Pads names shorter than 8 characters with spaces and cuts longer ones at 8, so
            // "CAL1" is sent as "CAL1" plus four spaces.
            name = name.PadRight(8, ' ');
            char[] charArray = name.ToCharArray(0, 0x08);
            for (int i = 0x00; i < 0x08; i++)
            {
                dataBlock[i + 0x02] = (byte)charArray[i];
            }
            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }

        /// <summary>
        /// Wraps one CRC-protected block after the type, link id and the block number's low byte.
        /// The longer 1500 ms timeout applies to each of up to three attempts.
        /// </summary>
        private byte[] Upload_Data_Container(byte linkID, int block_nr, byte[] dataBytes)
        {
            //Type
            byte TYPE = 0x3B;

            //TimeOut
            int timeOut = 1500;

            //DataPacket
            byte[] dataBlock = new byte[3 + dataBytes.GetLength(0)];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = linkID;
            dataBlock[0x02] = (byte)(block_nr & 0x0FF);

            for (int index = 0x00; index < dataBytes.GetLength(0); index++)
            {
                dataBlock[0x03 + index] = dataBytes[index];
            }
            return SendReceive(dataBlock, timeOut, true, 0x02);
        }

        /// <summary>
        /// Cuts the data into 20-byte messages of type, sequence number and up to 18 data bytes,
        /// all sent in one Send call. There are (len + 17) / 18 messages, and the buffer holds two
        /// header bytes per message plus the data: 144 bytes become 8 messages and 160 bytes, while
        /// 12 bytes become one message of 14.
        /// </summary>
        private void Upload_Data_Container_BT(int block_nr, byte[] dataBytes)
        {
            //DataPacket
            int dataLen = dataBytes.Length;
            byte TYPE = 0x51;
            byte[] dataBlock = new byte[((dataLen + 17) / 18) * 2 + dataLen];
            for (int i = 0; i < ((dataLen + 17) / 18); i++)
            {
                dataBlock[0x00 + i * 20] = TYPE;
                dataBlock[0x01 + i * 20] = (byte)((block_nr + i) & 0x0FF);
                for (int j = 0; j < 0x12; j++)
                {
                    if (i * 0x12 + j >= dataBytes.Length)
                    {
                        break;
                    }
                    dataBlock[0x02 + j + i * 20] = dataBytes[i * 0x12 + j];
                }
            }
            BLE_GMP_data_transfer_Send(dataBlock);
        }

        /// <summary>
        /// Layout: type, container type, then the first 16 bytes of md5; an md5 shorter than 16
        /// bytes throws.
        /// </summary>
        private byte[] Upload_Hash_BT(ArcFileHandler.ContainerType containerType, byte[] md5)
        {
            byte[] dataBlock = new byte[18];

            //Type
            byte TYPE = 0x52;

            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)containerType;

            Array.Copy(md5, 0, dataBlock, 0x02, 0x10);

            return BLE_GMP_data_transfer_SendRecv(dataBlock);
        }
        #endregion
        #endregion

    #region Local Commands
        /// <summary>
        /// Local dongle request with no link-id check, using a short 300 ms timeout and up to three
        /// attempts.
        /// </summary>
        private byte[] Get_Link_Table_ARC_View()
        {
            //Type
            byte TYPE = 0x41;

            //DataPacket
            byte[] dataBlock = new byte[2];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = 0x00;

            //TimeOut
            int timeOut = 300;

            return SendReceive(dataBlock, timeOut, false, 0x02);
        }

        /// <summary>
        /// Returns reply bytes 1 to 16 as the production data. A null reply, or one shorter than 17
        /// bytes, throws.
        /// </summary>
        private byte[] Get_Local_Production_Data_Firmware()
        {
            //Type
            byte TYPE = 0x4A;

            //DataPacket
            byte[] dataBlock = new byte[3];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = 0x00;
            dataBlock[0x02] = 0x0F;

            //TimeOut
            int timeOut = 100;

            byte[] ret = SendReceive(dataBlock, timeOut, false, 0x02);

            byte[] answ = new byte[16];
            for (int i = 0; i < answ.Length; i++)
            {
                answ[i] = ret[i + 1];
            }
            return answ;
        }

        /// <summary>
        /// Turns a missing reply into an empty array so callers can test the length instead of
        /// checking for null.
        /// </summary>
        private byte[] Get_Set_Local_RF_Status(RF_Status action)
        {
            //Type
            byte TYPE = 0x48;

            //DataPacket
            byte[] dataBlock = new byte[2];
            dataBlock[0x00] = TYPE;
            dataBlock[0x01] = (byte)action;

            //TimeOut
            int timeOut = 500;

            byte[] ret = SendReceive(dataBlock, timeOut, false, 0x02);
            if (ret == null)
            {
                return new byte[0];
            }
            return ret;
        }
        #endregion

        #region Remote Commands
        /// <summary>
        /// Requests the name through the wrapper and decodes 19 bytes from offset 1 with
        /// Encoding.Default. It returns null when the reply is null or too short, because
        /// GetString's exceptions are caught.
        /// </summary>
        private string Get_Mobile_Name()
        {
            //Type
            byte TYPE = 0x30;

            //DataPacket
            byte[] dataBlock = new byte[1];
            dataBlock[0x00] = TYPE;

            byte[] ret = BLE_GMP_data_transfer_SendRecv(dataBlock);

            try
            {
                return System.Text.Encoding.Default.GetString(ret, 0x01, 0x13);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the version as four bytes, most significant first, at reply offset 1; a null or
        /// short reply throws.
        /// </summary>
        private int Get_Protocol_Version()
        {
            //Type
            byte TYPE = 0x20;

            //DataPacket
            byte[] dataBlock = new byte[1];
            dataBlock[0x00] = TYPE;
            byte[] ret = BLE_GMP_data_transfer_SendRecv(dataBlock);
            byte[] len = new byte[4];
            Array.Copy(ret, 0x01, len, 0, 4);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(len);
            }

            return BitConverter.ToInt32(len, 0);
        }

        /// <summary>
        /// Prefixes the inner command with 0x72 and sends it through SendReceive without a link-id
        /// check. The expected reply type is 0x72 | 0x80 = 0xF2, which SendReceive strips, so
        /// callers see the inner reply starting with its own type byte.
        /// </summary>
        private byte[] BLE_GMP_data_transfer_SendRecv(byte[] dataBytes)
        {
            //Type
            byte TYPE = 0x72;

            byte[] dataBlock = new byte[dataBytes.GetLength(0) + 1];
            dataBlock[0x00] = TYPE;

            for (int index = 0x00; index < dataBytes.GetLength(0); index++)
            {
                dataBlock[index + 0x01] = dataBytes[index];
            }

            int timeOut = 500;
            return SendReceive(dataBlock, timeOut, false, 0x02);
        }

        /// <summary>
        /// Reads whatever Receive has collected without sending anything, keeps the messages whose
        /// first byte equals cmd and strips that byte.
        /// </summary>
        private byte[][] BLE_GMP_data_transfer_Recv(byte cmd)
        {
            byte[][] msgs = Receive();
            List<byte[]> dataList = new List<byte[]>();
            for (int i = 0; i < msgs.Length; i++)
            {
                if (msgs[i][0x00] == cmd)
                {
                    byte[] temp = new byte[msgs[i].Length - 1];
                    Array.Copy(msgs[i], 1, temp, 0, msgs[i].Length - 1);
                    dataList.Add(temp);
                }
            }
            return dataList.ToArray();
        }

        /// <summary>
        /// Uses the same 0x72 prefix as BLE_GMP_data_transfer_SendRecv but does not wait; replies
        /// are picked up later through Receive.
        /// </summary>
        private void BLE_GMP_data_transfer_Send(byte[] dataBytes)
        {
            //Type
            byte TYPE = 0x72;

            byte[] dataBlock = new byte[dataBytes.GetLength(0) + 1];
            dataBlock[0x00] = TYPE;

            for (int index = 0x00; index < dataBytes.GetLength(0); index++)
            {
                dataBlock[index + 0x01] = dataBytes[index];
            }

            Send(dataBlock);
        }
        #endregion

        #region GMP-Communication
        /// <summary>
        /// Sets pHandler.Async_rcv to true before sending, while SendReceive sets it to false, so
        /// the flag follows the path used for the last request.
        /// </summary>
        private void Send(byte[] msg)
        {
            pHandler.Async_rcv = true;
            pHandler.SendRequest(msg);
        }

        /// <summary>
        /// Takes the handler's buffered messages, keeps only those starting with 0xF2 and returns
        /// them without that byte; 0xF2 is the reply type produced by the 0x72 wrapper.
        /// </summary>
        private byte[][] Receive()
        {
            byte[][] msgs = pHandler.ReadBufferArray();
            List<byte[]> answ = new List<byte[]>();
            for (int i = 0x00; i < msgs.Length; i++)
            {
                if (msgs[i][0x00] == 0xF2)
                {
                    byte[] temp = new byte[msgs[i].Length - 1];
                    Array.Copy(msgs[i], 1, temp, 0, msgs[i].Length - 1);
                    answ.Add(temp);
                }
            }
            return answ.ToArray();
        }

        /// <summary>
        /// Makes retrys + 1 attempts, each sending msg and reading one response with the given
        /// timeout. A reply counts when its first byte is msg[0] with bit 7 set, for example 0x35
        /// answered by 0xB5. A non-matching reply triggers the next attempt, and null comes back
        /// when none match.
        /// </summary>
        private byte[] SendReceive(byte[] msg, int command_timeout, bool checklinkID, int retrys)
        {
            pHandler.Async_rcv = false;
            for (int retry = 0x00; retry <= retrys; retry++)
            {
                pHandler.SendRequest(msg);
                byte[] answ = pHandler.ReadResponse(command_timeout);
                if ((msg[0x00] | 0x80) == answ[0x00])
                {
                    // With the check, byte 1 must echo the link id, and both bytes are stripped. A
                    // matching type with another link id returns null at once, without further
                    // attempts. Without the check, only the type byte is stripped.
                    if (checklinkID)
                    {
                        if (msg[0x01] == answ[0x01])
                        {
                            byte[] ret = new byte[answ.Length - 0x02];
                            for (int index = 0x00; index < (answ.Length - 0x02); index++)
                            {
                                ret[index] = answ[index + 0x02];
                            }
                            return ret;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        byte[] ret = new byte[answ.Length - 1];
                        for (int index = 0x00; index < (answ.Length - 1); index++)
                        {
                            ret[index] = answ[index + 1];
                        }
                        return ret;
                    }
                }
            }
            return null;
        }
        #endregion

    }
}
