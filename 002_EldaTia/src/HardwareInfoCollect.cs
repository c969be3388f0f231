using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace EldaTia
{
    /// <summary>
    /// The machine's hardware as WMI reports it. recognizeDevice, run once by DataCollectThread,
    /// sets whether the hardware could be read and whether the server knows the device.
    /// </summary>
    public class HardwareInfoCollect
    {
        private static HardwareInfoCollect instance;

        /// <summary>The server knows this device by its network addresses.</summary>
        public static bool isMULCANDevice = false;

        /// <summary>The serial number and the model could be read.</summary>
        public static bool bSysInfoRet = false;

        // The fields of a disk, in the order queryHDDInfo gives them.
        private static readonly string[] DiskFields = { "Model", "InterfaceType", "MediaType", "Partitions", "Size", "SerialNumber", "FirmwareRevision", "Status" };

        public static HardwareInfoCollect Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HardwareInfoCollect();
                }
                return instance;
            }
        }

        public static bool isDesktop
        {
            // PCSystemType 1 is a desktop, 2 a mobile computer.
            get { return query("Win32_ComputerSystem", "PCSystemType").FirstOrDefault() == "1"; }
        }

        public static string getSerialNum()
        {
            return query("Win32_BIOS", "SerialNumber").FirstOrDefault() ?? "";
        }

        public static string getModel()
        {
            return query("Win32_ComputerSystem", "Model").FirstOrDefault() ?? "";
        }

        public static string getManufacture()
        {
            return query("Win32_ComputerSystem", "Manufacturer").FirstOrDefault() ?? "";
        }

        public static string getMachineType()
        {
            return query("Win32_ComputerSystemProduct", "Version").FirstOrDefault() ?? "";
        }

        public static bool isProductModelExist()
        {
            return getModel() != "";
        }

        public void recognizeDevice()
        {
            bSysInfoRet = getSerialNum() != "" && getModel() != "";
            string fgSN = UserDataAPI.Instance.CheckSerialNumber(macOf(NetworkInterfaceType.Ethernet), macOf(NetworkInterfaceType.Wireless80211));
            isMULCANDevice = !string.IsNullOrEmpty(fgSN);
        }

        /// <summary>Model, serial number, CPU, graphics, memory, disks and OS, in the order of ComputerInfoArray.</summary>
        public List<string> getPCSimpleInfo()
        {
            double memory = query("Win32_ComputerSystem", "TotalPhysicalMemory").Select(x => double.Parse(x)).FirstOrDefault();
            return new List<string>
            {
                getModel(),
                getSerialNum(),
                string.Join(" / ", query("Win32_Processor", "Name")),
                string.Join(" / ", query("Win32_VideoController", "Name")),
                string.Format("{0} GB", Math.Round(memory / (1024 * 1024 * 1024))),
                string.Join(" / ", queryHDDInfo().Select(x => x[0])),
                getOSName()
            };
        }

        public string getUserName()
        {
            return Environment.UserName;
        }

        public string getOSName()
        {
            return query("Win32_OperatingSystem", "Caption").FirstOrDefault() ?? "";
        }

        public string getOSArchitecture()
        {
            return query("Win32_OperatingSystem", "OSArchitecture").FirstOrDefault() ?? "";
        }

        /// <summary>One list a disk: model, interface, media type, partitions, size, serial number, firmware, status; none when WMI fails.</summary>
        public List<List<string>> queryHDDInfo()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT " + string.Join(",", DiskFields) + " FROM Win32_DiskDrive");
                return searcher.Get().Cast<ManagementObject>().Select(disk => DiskFields.Select(x => (disk[x] ?? "").ToString().Trim()).ToList()).ToList();
            }
            catch
            {
                return new List<List<string>>();
            }
        }

        /// <summary>The property of every instance of the class that has it; none when WMI fails.</summary>
        private static List<string> query(string className, string property)
        {
            try
            {
                var searcher = new ManagementObjectSearcher(string.Format("SELECT {0} FROM {1}", property, className));
                return searcher.Get().Cast<ManagementObject>().Where(x => x[property] != null).Select(x => x[property].ToString().Trim()).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        private static string macOf(NetworkInterfaceType type)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType == type)
                .Select(x => x.GetPhysicalAddress().ToString()).FirstOrDefault() ?? "";
        }
    }
}
