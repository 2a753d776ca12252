// Stand-in for the USB dongles and the handhelds behind them (see README, "Stand-ins"): what each
// dongle and handheld holds. They are read from the JSON file that the environment variable
// ARCLINK_DONGLES names; without it there are no dongles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Quasavel.GMP.ARCLink;

namespace ArcLinkDongle
{
    /// <summary>
    /// A USB dongle on a port: its production data (firmware string) and the handhelds in reach.
    /// </summary>
    public class Dongle
    {
        public const string DonglesFileVariable = "ARCLINK_DONGLES";

        public string Port { get; set; }
        public string Firmware { get; set; }
        public List<Handheld> Handhelds { get; set; } = new List<Handheld>();

        public static List<Dongle> Load()
        {
            var path = Environment.GetEnvironmentVariable(DonglesFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<Dongle>();
            }

            return JsonConvert.DeserializeObject<List<Dongle>>(File.ReadAllText(path));
        }
    }

    public class Handheld
    {
        public byte Link { get; set; }
        public string Name { get; set; }
        public int Protocol { get; set; }
        public List<HandheldFile> Files { get; set; } = new List<HandheldFile>();

        [JsonIgnore]
        public bool Connected { get; set; }
    }

    /// <summary>
    /// A file (container) on a handheld; its name always has the eight characters of the protocol.
    /// </summary>
    public class HandheldFile
    {
        private string name;

        public ArcFileHandler.ContainerType Type { get; set; }
        public byte Id { get; set; }
        public string Name
        {
            get { return name; }
            set { name = value.PadRight(8).Substring(0, 8); }
        }
        public DateTime Date { get; set; }

        /// <summary>
        /// The content as text, as the JSON input gives it.
        /// </summary>
        public string Text
        {
            get { return Encoding.UTF8.GetString(Data); }
            set { Data = Encoding.UTF8.GetBytes(value); }
        }

        [JsonIgnore]
        public byte[] Data { get; set; }
    }
}
