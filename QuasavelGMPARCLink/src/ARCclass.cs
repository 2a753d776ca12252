/*
 * Parses and builds the binary contents of device containers and defines the exception these
 * parsers raise. ParseValidation turns semicolon-led records into ValidationData entries that keep
 * the raw value bytes, while ParseValidation_old decodes similar records into display strings
 * keyed by register. The two ParseSensorList overloads read fixed 48-byte sensor entries, one into
 * SensorData and the other into a flat list of strings. ContainerTypes maps ContainerType codes to
 * display names and file extensions, and CreateUserBinFile lays out one 48-byte user record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;

namespace Quasavel.GMP.ARCLink
{
    /// <summary>
    /// Carries a severity level alongside the message; the parsers in this file raise it with
    /// Severe.
    /// </summary>
    public class ArcException : Exception
    {
        public enum ExcLevel { Moderate, Severe, Critical };
        private ExcLevel level;
        public ExcLevel Level
        {
            get { return level; }
        }

        public ArcException(string message, ExcLevel _level) : base(message)
        {
            level = _level;
        }
    }



    public class ArcFileHandler
    {

        private static readonly byte SEPChar = 0x3b;
        // ;  semikolon

        public ArcFileHandler() { }
        
        /// <summary>
        /// Record layout: ';', a source byte, a 16-bit register read big-endian on little-endian
        /// hosts, a count of 16-bit words, then count*2 value bytes. Bytes before a ';' are skipped
        /// one at a time. Example: 3b 01 00 05 02 aa bb cc dd gives source 1, register 5 and value
        /// aa bb cc dd.
        /// </summary>
        public static List<ValidationData> ParseValidation(byte[] content)
        {
            List<ValidationData> valData = new List<ValidationData>();

            int p = 0;
            byte len = 0;
            while (p < content.Length)
            {
                try
                {
                    ValidationData actVal = new ValidationData();

                    if (content[p++] != SEPChar)
                        continue;

                    actVal.source = content[p++];     

                    byte[] s = new byte[2];
                    Array.Copy(content, p, s, 0, 2);
                    Array.Reverse(s);
                    actVal.register = BitConverter.ToUInt16(s, 0);
                    p += 2;
                      
                    len = content[p++];
                    // len is a byte, so a word count above 127 wraps when doubled.
                    len *= 2;

                    actVal.value = new byte[len];
                    Array.Copy(content, p, actVal.value, 0, len);
                    p += len;

                    // bei mehreren Einträgen für eine Position?
                    // suche
                    actVal.subvalidationnr = (byte)valData.FindAll(x => x.register == actVal.register && x.source == actVal.source).Count;

                    valData.Add(actVal);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error in parsing: " + ex.Message);
                }
            }

            return valData;
        }
        
        /// <summary>
        /// Older decoder that returns display strings. Each record is ';', a data type of 0 or 1, a
        /// big-endian 16-bit register n, and a word count giving l = count*2 bytes in the range 2
        /// to 32, followed by l bytes. Type 0 decodes by register, and type 1 hex-dumps the bytes.
        /// Any error is rethrown as a Severe ArcException, which ends the parse.
        /// </summary>
        public static Dictionary<int, string> ParseValidation_old(byte[] content)
        {
            Dictionary<int, string> dict = new Dictionary<int, string>();

            if (content == null) return dict;

            ASCIIEncoding enc = new ASCIIEncoding();

            int p = 0;
            int dataType = 0;
            int l = 0;
            int n = 0;
            string value = "";
            while (p < content.Length)
            {
                try
                {
                    if (content[p++] != SEPChar)
                        continue;

                    dataType = content[p++];
                    if ((dataType < 0) || (dataType > 1))
                        throw new ArcException("bin parse error pos. 0x" + String.Format("{0:x4}", p) + ", dataType: " + dataType, ArcException.ExcLevel.Severe);

                    n = content[p++];
                    n = n * 256 + content[p++];

                    l = content[p++] * 2;
                    if ((l < 2) || (l > 32))
                        throw new ArcException("bin parse error pos. 0x" + String.Format("{0:x4}", p) + ", dataLength: " + l, ArcException.ExcLevel.Severe);

                    switch (dataType)
                    {
                        case (0):
                            // Register n selects the decoding; an unknown register skips its l
                            // bytes through continue and adds no entry.
                            switch (n)
                            {
                                case (1):      // 1   normal numeric
                                case (2):       // 2 normal numeric
                                case (4):      // 4
                                case (7):      // 7
                                    // Accumulates big-endian over all l bytes: for example, 01 02
                                    // gives 258.
                                    int str = 0;
                                    for (int i = 0; i < l; i++)
                                        str = str * 256 + content[p + i];
                                    value = str.ToString();
                                    break;
                                case (1282):      // 0x502 Latitude
                                case (1287):      // 0x507
                                    // Two big-endian words, low word first: bytes 12 34 56 78 give
                                    // 0x56781234.
                                    value = (content[p] * 256 + content[p + 1] + content[p + 2] * 16777216 + content[p + 3] * 65536).ToString();
                                    break;
                                case (1286):      // 0x506
                                    value = (content[p] * 256 + content[p + 1]).ToString();
                                    break;
                                case (1024):      // 0x400
                                case (1281):      // 0x501
                                case (1283):      // 0x503 Altitude
                                case (1284):      // 0x504
                                case (1285):      // 0x505 Speed
                                case (1296):      // 0x510
                                case (1298):      // 0x512
                                    // Uses the same word order as above, reordered so that
                                    // BitConverter on a little-endian host reads it as a float:
                                    // bytes a b c d are passed as { b, a, d, c }.
                                    value = BitConverter.ToSingle(new byte[] { content[p + 1], content[p], content[p + 3], content[p + 2] }, 0).ToString();
                                    break;
                                case (3):      // 0x0003 normal datetime
                                    // Six bytes: the year offset from 2000, then month, day, hour,
                                    // minute and second; an invalid date throws and is rethrown as
                                    // ArcException.
                                    DateTime dt = new DateTime(content[p] + 2000, content[p + 1], content[p + 2], content[p + 3], content[p + 4], content[p + 5]);
                                    value = string.Format("{0:dd.MM.yyyy HH:mm:ss}", dt);
                                    break;
                                case (5):      // 0x0005 normal Messpunkt
                                case (6):      // 0x0006 Identification
                                case (768):      // 0x300 Messpunkt needs ASCIIEncoding
                                case (1280):      // 0x500 Sensor Type
                                    // ASCII text up to the first zero byte or l bytes, whichever
                                    // comes first.
                                    int m = 0;
                                    for (; m < l; m++)
                                        if (content[p + m] == 0)
                                            break;
                                    value = enc.GetString(content, p, m);
                                    break;
                                default:
                                    p += l;
                                    continue;
                            }
                            break;
                        case (1):
                            value = "";
                            // Shows each two-byte word as hex with its bytes swapped: 34 12 gives
                            // "1234".
                            for (int j = 0; j < l; j += 2)
                            {
                                value += String.Format("{0:x2}", content[p + j + 1]);
                                value += String.Format("{0:x2}", content[p + j]);

                            }
                            break;
                    }

                    // Type 0 keys are negated so both types can share one dictionary. A repeated
                    // key is pushed outward in steps of 0x10000 until it is free: a second type-0
                    // register 5 lands at -65541.
                    if (dataType == 0)
                        n = -n;

                    while (dict.ContainsKey(n))
                        if (n > 0)
                            n += 0x10000;
                        else
                            n -= 0x10000;

                    dict.Add(n, value);

                    p += l;
                }
                catch (Exception ex)
                {
                    throw new ArcException("ParseValidation: " + ex.Message, ArcException.ExcLevel.Severe);
                }
            }

            return dict;
        }
        
        /// <summary>
        /// Expects one count byte followed by exactly that many 48-byte entries, so 2 entries need
        /// length 97; any other length returns an empty list. Within each entry, the measuring
        /// point is at offset 0 and the sensor type at 16, each 16 ASCII bytes with zeros turned to
        /// spaces and then trimmed. The RFID is at offset 44, read as a little-endian uint.
        /// </summary>
        public static List<SensorData> ParseSensorList(byte[] content, DateTime date)
        {
            List<SensorData> sensorData = new List<SensorData>();

            if (content == null) return sensorData;

            byte n = content[0];
            ASCIIEncoding enc = new ASCIIEncoding();
            if (content.Length != n * 48 + 1) return sensorData;

            for (int i = 0; i < n; i++)
            {
                SensorData temp = new SensorData();

                temp.MeasuringPoint = (enc.GetString(content, i * 48 + 1, 16)).Replace('\0', ' ').Trim();
                temp.SensorType = (enc.GetString(content, i * 48 + 17, 16)).Replace('\0', ' ').Trim();

                byte[] rfid = new byte[4];
                System.Buffer.BlockCopy(content, i * 48 + 45, rfid, 0, 4);

                if (!BitConverter.IsLittleEndian) Array.Reverse(rfid);
                temp.RFID = BitConverter.ToUInt32(rfid, 0);
                temp.dateTime = date;

                sensorData.Add(temp);
            }


            return sensorData;
        }

        /// <summary>
        /// Returns four strings for each 48-byte entry after the first byte: a hex dump of the
        /// whole entry, the two trimmed 16-byte ASCII fields, and bytes 44 to 47 as colon-separated
        /// hex. Entries are read until the data ends rather than by the count byte, and a short
        /// tail throws an ArcException.
        /// </summary>
        public static List<String> ParseSensorList(byte[] content)
        {
            List<String> values = new List<String>();

            if (content == null) return values;

            ASCIIEncoding enc = new ASCIIEncoding();

            int p = 0;
            byte number = 0;
            string value = "";

            number = content[p++];
            while (p < content.Length)
            {
                try
                {
                    value = "";
                    for (int i = 0; i < 48; i++)
                        value += String.Format("{0:x2}", content[p + i]);
                    values.Add(value);

                    value = (enc.GetString(content, p, 16));
                    values.Add(value.Replace('\0', ' ').Trim()); p += 16;

                    value = (enc.GetString(content, p, 16));
                    values.Add(value.Replace('\0', ' ').Trim()); p += 16;
                    
                    value = "";
                    for (int i = 12; i < 16; i++)
                        value += String.Format("{0:x2}", content[p + i]) + ":";
                    values.Add(value.TrimEnd(new char[] { ':' }));

                    p += 16;
                }
                catch (Exception ex)
                {
                    throw new ArcException("ParseSensorList: " + ex.Message, ArcException.ExcLevel.Severe);
                }
            }

            return values;
        }

        public struct SensorData
        {
            public String MeasuringPoint;
            public String SensorType;
            public DateTime dateTime;
            public uint RFID;
        }

        /// <summary>
        /// One record from ParseValidation; value holds the bytes as stored, with no word swapping.
        /// </summary>
        public struct ValidationData
        {
            public UInt16 register;
            public byte source;
            public byte subvalidationnr;
            public byte[] value;
        }

        // Container Types
        public enum ContainerType : byte {
            StatusReport = 0x01,
            LogFile = 0x02,
            Calibration = 0x03,
            Communication = 0x04,
            Verification = 0x05,
            SensorList = 0x06,
            Configuration = 0x07,
            UserList = 0x08,
            AuditTrail = 0x09,
            SensorProfile = 0xA0,
            Language = 0xA1,
            UserProfile = 0xA2
        };

        public struct ContainerInfo
        {
            public ContainerType Type;
            public string Name;
            public string Extension;

            /// <summary>
            /// Name doubles as the text shown when an entry is converted to a string.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        public static List<ContainerInfo> ContainerTypes = new List<ContainerInfo> {
                    new ContainerInfo { Type = ContainerType.StatusReport,      Name = "Status Report1" ,    Extension = ".txt" },
                    new ContainerInfo { Type = ContainerType.LogFile,           Name = "Log File3",          Extension = ".txt" },
                    new ContainerInfo { Type = ContainerType.Calibration,       Name = "Calibration File",   Extension = "" },
                    new ContainerInfo { Type = ContainerType.Communication,     Name = "Communication File", Extension = "" },
                    new ContainerInfo { Type = ContainerType.Verification,      Name = "Verification File",  Extension = "" },
                    new ContainerInfo { Type = ContainerType.SensorList,        Name = "Sensor List",        Extension = "" },
                    new ContainerInfo { Type = ContainerType.Configuration,     Name = "Configuration File", Extension = "" },
                    new ContainerInfo { Type = ContainerType.SensorProfile,     Name = "Sensor Profile1" ,   Extension = ".pro"  },
                    new ContainerInfo { Type = ContainerType.Language,          Name = "Language" ,          Extension = ".lng"  },
                    new ContainerInfo { Type = ContainerType.UserProfile,       Name = "User Profile" ,      Extension = "" }
                    };


        /// <summary>
        /// Lays out a 48-byte user record. The login goes in as ASCII from offset 0, followed by
        /// the byte-swapped password and permission words and a big-endian userId. Next come the
        /// handheld and sensor passwords with their 4 bytes reversed, and 0xFF at offset 47, while
        /// byte 46 stays 0. Example: userId 300 writes 0x01, 0x2C at offsets 36 and 37.
        /// </summary>
        public static byte[] CreateUserBinFile(int userId, string login, byte[] password, byte[] permBits, byte[] HandhPW, byte[] SensPW)
        {
            // login: name, zero padded to length 32 bytes
            byte[] user_Container = new byte[48];

            new ASCIIEncoding().GetBytes(login).CopyTo(user_Container, 0);

            // password: 2 bytes, swapped
            user_Container[32] = password[1]; user_Container[33] = password[0];
            // PerBits: nominal permission bitmask high, low
            user_Container[34] = permBits[1]; user_Container[35] = permBits[0];
            // user ID: order number in user list (inconsistent values lead to errors!)
            user_Container[36] = (byte)(userId >> 8 & 255);
            user_Container[37] = (byte)(userId & 255);
            // Handheld: handheld password binary, length 4 bytes
            user_Container[38] = HandhPW[3]; user_Container[39] = HandhPW[2];  
            user_Container[40] = HandhPW[1]; user_Container[41] = HandhPW[0];
            // Sensor: sensor password binary, length 4 bytes
            user_Container[42] = SensPW[3]; user_Container[43] = SensPW[2];
            user_Container[44] = SensPW[1]; user_Container[45] = SensPW[0];
            // expiration date 

            user_Container[47] = 0xFF;   // No expiration

            return user_Container;
        }



    }
}
