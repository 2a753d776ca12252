/*
 * Lists the local machine's serial ports through WMI. ProcessConnection builds impersonating
 * connection options and a connected scope. The two GetCOMPortsInfo methods query Win32_PnPEntity
 * for captions containing "(COM", take the port name from the caption, and flag whether the
 * DeviceID contains the given product and vendor IDs. They differ only in their default product
 * ID.
 */
using System;
using System.Management;
using System.Collections.Generic;

namespace Quasavel.GMP.ARCLink
{
    class ProcessConnection
    {

        /// <summary>
        /// Impersonates the caller with privileges enabled and default authentication.
        /// </summary>
        public static ConnectionOptions ProcessConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;
            return options;
        }

        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            ManagementScope connectScope = new ManagementScope();
            // The path is "\\" plus machineName plus path, so path must start with a backslash:
            // PC1 with "\root\CIMV2" gives "\\PC1\root\CIMV2"; Connect runs here, so connection
            // failures surface from this call.
            connectScope.Path = new ManagementPath(@"\\" + machineName + path);
            connectScope.Options = options;
            connectScope.Connect();
            return connectScope;
        }

    }

    public class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool correctPID_VID { get; set; }
        
        private const uint Product_ID_ZB = 0x8200;
        private const uint Product_ID_BT = 0x8201;
        private const uint Vendor_ID = 0x08AF;

        public COMPortInfo() { }

        /// <summary>
        /// Name comes from the last "(COM" in the caption with the parentheses removed, so "USB
        /// Serial Port (COM3)" gives "COM3". Every matching port is returned, whether or not its
        /// IDs match.
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo_ZB(uint PID = Product_ID_ZB, uint VID = Vendor_ID)
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();
            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'");
            ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

            using (comPortSearcher)
            {
                string caption = null;
                foreach (ManagementObject obj in comPortSearcher.Get())
                {
                    if (obj != null)
                    {
                        caption = obj["Caption"].ToString();
                        COMPortInfo item = new COMPortInfo();
                        item.Name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                        item.Description = caption;
                        string DevID = (obj["DeviceID"].ToString()).ToLowerInvariant();
                        // The ID test is a substring search in the lowercased DeviceID for each ID
                        // written as four lowercase hex digits; for example, VID 0x08AF is
                        // searched as "08af".
                        if (DevID.Contains(PID.ToString("x4")) && DevID.Contains(VID.ToString("x4")))
                            item.correctPID_VID = true; 
                        else
                            item.correctPID_VID = false;

                        comPortInfoList.Add(item);
                    }
                }
            }
            return comPortInfoList;

        }

        /// <summary>
        /// Uses the same query, name extraction and ID test as GetCOMPortsInfo_ZB, with the BT
        /// product ID as the default.
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo_BT(uint PID = Product_ID_BT, uint VID = Vendor_ID)
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();
            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'");
            ManagementObjectSearcher comPortSearcher = new ManagementObjectSearcher(connectionScope, objectQuery);

            using (comPortSearcher)
            {
                string caption = null;
                foreach (ManagementObject obj in comPortSearcher.Get())
                {
                    if (obj != null)
                    {
                        caption = obj["Caption"].ToString();
                        COMPortInfo item = new COMPortInfo();
                        item.Name = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                        item.Description = caption;
                        string DevID = (obj["DeviceID"].ToString()).ToLowerInvariant();
                        if (DevID.Contains(PID.ToString("x4")) && DevID.Contains(VID.ToString("x4")))
                            item.correctPID_VID = true;
                        else
                            item.correctPID_VID = false;

                        comPortInfoList.Add(item);
                    }
                }
            }
            return comPortInfoList;

        }

    }
    
}
