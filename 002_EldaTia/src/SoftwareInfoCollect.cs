/*
 * Reads the installed drivers from WMI and the installed programs from the registry Uninstall
 * keys. queryDriverInfo also checks the downloaded driver list in myDriverLists.List for pending
 * upgrades by device type; with no list, no upgrade is reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace EldaTia
{
    /// <summary>The drivers and the software installed on the machine.</summary>
    public class SoftwareInfoCollect
    {
        private static SoftwareInfoCollect instance;

        public static SoftwareInfoCollect Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SoftwareInfoCollect();
                }
                return instance;
            }
        }

        /// <summary>
        /// For the graphics (nv), touchpad and wireless (wlan) devices: whether the machine has a
        /// driver for it, and whether the driver list holds an upgrade of that kind.
        /// </summary>
        public Dictionary<string, bool> queryDriverInfo()
        {
            // Stays empty when WMI fails, so every "exist" flag is then false.
            List<string> drivers = new List<string>();
            try
            {
                // Each driver becomes one lowercase string of the form class|name manufacturer,
                // e.g. "display|nvidia geforce gtx 1060 nvidia", so the checks below match on
                // substrings; a null property formats as empty.
                drivers = new ManagementObjectSearcher("SELECT DeviceClass,DeviceName,Manufacturer FROM Win32_PnPSignedDriver").Get().Cast<ManagementObject>()
                    .Select(x => string.Format("{0}|{1} {2}", x["DeviceClass"], x["DeviceName"], x["Manufacturer"]).ToLower()).ToList();
            }
            catch { }
            // The device types of the drivers that need an update, e.g. "vga".
            List<string> upgrades = myDriverLists.List == null ? new List<string>() : myDriverLists.List.NeedUpgradeItems().Select(x => x.device_type).ToList();

            var result = new Dictionary<string, bool>();
            // Only display-class drivers count for nv and only net-class ones for wlan, while
            // touchpad matches in any class.
            result["nvexist"] = drivers.Any(x => x.StartsWith("display|") && x.Contains("nvidia"));
            result["nvneedupdate"] = upgrades.Contains("vga");
            result["touchpadexist"] = drivers.Any(x => x.Contains("touchpad") || x.Contains("touch pad"));
            result["touchpadneedupdate"] = upgrades.Contains("touchpad");
            result["wlanexist"] = drivers.Any(x => x.StartsWith("net|") && (x.Contains("wireless") || x.Contains("wi-fi") || x.Contains("wlan")));
            result["wlanneedupdate"] = upgrades.Contains("wlan");
            return result;
        }

        /// <summary>[name, version] of each program in the Uninstall keys, 64-bit and 32-bit.</summary>
        public List<List<string>> querySoftwareInfo()
        {
            var software = new List<List<string>>();
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // The 64-bit view is read first, so a program listed in both views keeps its
                // 64-bit version.
                using (RegistryKey uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A missing Uninstall key adds nothing.
                    foreach (string name in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey app = uninstall.OpenSubKey(name))
                        {
                            object displayName = app.GetValue("DisplayName");
                            // Entries without a DisplayName are skipped, and a name already listed
                            // from either view is not added again.
                            if (displayName != null && !software.Any(x => x[0] == displayName.ToString()))
                            {
                                // A missing version becomes an empty string.
                                software.Add(new List<string> { displayName.ToString(), (app.GetValue("DisplayVersion") ?? "").ToString() });
                            }
                        }
                    }
                }
            }
            return software;
        }
    }
}
