/*
 * Exercises a handheld through two USB dongles in turn. The COM ports are listed with whether each
 * matches the Zigbee and the Bluetooth dongle, then a job sequence runs on the first matching port
 * of each kind. Each run opens a DonglePortHandler and wraps it in an ArcCommHandler that reports
 * progress to the console. It then lists, downloads, uploads and deletes files, reads the report
 * count and disconnects. Results are read back from ArcCommHandler state, such as ArcTable,
 * ArcFiles, CurrentHandheld and report_number, after each call.
 */
using System;
using System.Linq;
using System.Text;
using ArcLinkDongle;
using Quasavel.GMP.ARCLink;
using ContainerType = Quasavel.GMP.ARCLink.ArcFileHandler.ContainerType;

namespace ArcLinkExample
{
    /// <summary>
    /// Runs the handheld jobs of ArcCommHandler: the COM ports come from WMI (WMI_PNP_ENTITIES),
    /// the dongles behind them from ARCLINK_DONGLES.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            var zigbeePorts = COMPortInfo.GetCOMPortsInfo_ZB();
            var bluetoothPorts = COMPortInfo.GetCOMPortsInfo_BT();
            // Single throws unless exactly one Bluetooth port has the same name, so both lists
            // must describe the same set of ports.
            zigbeePorts.ForEach(p => Console.WriteLine($"{p.Name}: {p.Description}, Zigbee dongle: {p.correctPID_VID}, " +
                                                       $"Bluetooth dongle: {bluetoothPorts.Single(b => b.Name == p.Name).correctPID_VID}"));

            // First throws when no port matches, so without both dongles attached the program
            // stops here.
            Zigbee(zigbeePorts.First(p => p.correctPID_VID).Name);
            Bluetooth(bluetoothPorts.First(p => p.correctPID_VID).Name);
        }

        private static void Zigbee(string portName)
        {
            var port = new DonglePortHandler();
            Console.WriteLine($"\nZigbee dongle on {portName}: open {port.OpenPort(portName)}");
            var arc = new ArcCommHandler(port, Progress);
            Console.WriteLine("dongle state (firmware and handheld mode): " + arc.SetUSBDongleState_ZB());
            arc.GetHandheldList(false);
            arc.ArcTable.ForEach(h => Console.WriteLine($"handheld {h.Name} (link {h.link_id})"));

            // ArcTable is read after GetHandheldList; indexing it at 0 fails when the table is
            // empty.
            arc.ConnectHandheld(arc.ArcTable[0]);
            Console.WriteLine($"connected {arc.CurrentHandheld.Name} (link {arc.CurrentHandheld.link_id})");
            arc.SetHandheldName("Lab " + arc.CurrentHandheld.Name);
            Console.WriteLine("date and time set: " + arc.SetHandheldDateTime());
            // The name comes back as bytes, and any trailing zero characters are trimmed before
            // printing.
            Console.WriteLine("name on the handheld: " + Encoding.UTF8.GetString(arc.GetHandheldName(arc.CurrentHandheld.link_id)).TrimEnd('\0'));

            ListFiles(arc, () => arc.ListArcFiles_ZB(ContainerType.Calibration));
            // ArcFiles holds what the last list call left, here the calibration files.
            var file = arc.ArcFiles[0];
            // Passed by ref so the download can update this local entry; its Content is read right
            // after.
            arc.Download_File_ZB(ref file);
            Console.WriteLine($"{file.Name}: {Encoding.UTF8.GetString(file.Content)}");

            // Content comes from CreateUserBinFile, and the file is uploaded into the UserProfile
            // container.
            var users = new ArcCommHandler.ArcFile
            {
                Type = ContainerType.UserProfile,
                Name = "USERS001",
                Date = DateTime.Now.ToString(),
                Content = ArcFileHandler.CreateUserBinFile(1, "operator", new byte[] { 0x12, 0x34 }, new byte[] { 0x00, 0xFF },
                                                           new byte[] { 1, 2, 3, 4 }, new byte[] { 5, 6, 7, 8 })
            };
            Console.WriteLine("upload user profile: " + arc.UploadFile(users));
            ListFiles(arc, () => arc.ListArcFiles_ZB(ContainerType.UserProfile));

            // Deletes the downloaded calibration file, then lists again so the change shows.
            arc.Delete_File_ZB(file);
            ListFiles(arc, () => arc.ListArcFiles_ZB(ContainerType.Calibration));
            arc.DownloadReportsNumber_ZB();
            // The count is read from report_number after the call, not from a return value.
            Console.WriteLine("reports: " + arc.report_number);
            arc.DisconnectHandheld();
            Console.WriteLine("disconnected, link " + arc.CurrentHandheld.link_id);
        }

        private static void Bluetooth(string portName)
        {
            var port = new DonglePortHandler();
            Console.WriteLine($"\nBluetooth dongle on {portName}: open {port.OpenPort(portName)}");
            var arc = new ArcCommHandler(port, Progress);
            Console.WriteLine("dongle state: " + arc.SetUSBDongleState_BT() + ", again: " + arc.SetUSBDongleState_BT());
            Console.WriteLine("firmware check: " + arc.GetFirmwareVersion_BT());
            // CurrentHandheld is read right after these two queries; this path makes no
            // ConnectHandheld call.
            arc.getConnectionStatus();
            arc.getMobileName();
            Console.WriteLine($"handheld {arc.CurrentHandheld.Name.TrimEnd('\0')} (link {arc.CurrentHandheld.link_id}, protocol {arc.CurrentHandheld.protocol_version})");

            ListFiles(arc, () => arc.ListArcFiles_BT(ContainerType.Calibration));
            var file = arc.ArcFiles[0];
            arc.Download_File_BT(ref file);
            Console.WriteLine($"{file.Name}: {Encoding.UTF8.GetString(file.Content)}");

            // The copy reuses the downloaded content under a new name and goes up through
            // UploadFile_BT, not the UploadFile used on the Zigbee path.
            var copy = new ArcCommHandler.ArcFile { Type = ContainerType.Calibration, Name = "CAL00032", Content = file.Content };
            Console.WriteLine("upload a copy: " + arc.UploadFile_BT(copy));
            ListFiles(arc, () => arc.ListArcFiles_BT(ContainerType.Calibration));

            arc.Delete_File_BT(file);
            ListFiles(arc, () => arc.ListArcFiles_BT(ContainerType.Calibration));
            arc.DownloadReportsNumber_BT();
            Console.WriteLine("reports: " + arc.report_number);
            arc.DisconnectHandheld();
            Console.WriteLine("disconnected, link " + arc.CurrentHandheld.link_id);
        }

        /// <summary>
        /// Runs the given list call first, since ArcFiles is read only after it, then prints the
        /// entries it left there.
        /// </summary>
        private static void ListFiles(ArcCommHandler arc, Action list)
        {
            list();
            Console.WriteLine($"files ({arc.ArcFiles.Count}):");
            arc.ArcFiles.ForEach(f => Console.WriteLine($"  {f.Name} {f.Type} #{f.containerID} {f.Size} {f.Date}"));
        }

        private static void Progress(int percent, string text)
        {
            // The progress callback handed to each ArcCommHandler prints the percent and text
            // indented.
            Console.WriteLine($"  {percent}% {text}");
        }
    }
}
