/*
 * Builds the list of drivers and software packages a machine model should carry, works out what is
 * installed on this machine, and reports which entries need updating. One constructor downloads
 * the list as JSON for this model, OS and bitness, and caches the raw text in a temp file. The
 * parameterless constructor rebuilds the same list from that cache without a network call. Both
 * then match each hardware entry against signed Plug and Play drivers reported by WMI, and each
 * software-only entry against its uninstall registry key, filling version_system or
 * version_software. DriverItem uses these fields to decide need_upgrade, to check the result after
 * an install, and to run a package's uninstaller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Library
{
    public class Driver
    {
        /// <summary>
        /// The numeric values are fixed explicitly. NoSoftware, NoHardware and NoDriver are also
        /// used as text, through ToString, inside the version fields to mark a missing install,
        /// device or driver.
        /// </summary>
        public enum DriverStatus
        {
            待更新 = 0,
            下載中 = 1,
            等待中 = 2,
            安裝中 = 3,
            更新成功 = 4,
            更新失敗 = 5,
            取消更新 = 6,
            須重啟 = 7,
            手動安裝 = 8,
            移除成功 = 9,
            移除失敗 = 10,
            NoSoftware = 11,
            NoHardware = 12,
            NoDriver = 13,
        }
        /// <summary>
        /// This is the shape of the server's JSON reply, matched to property names by
        /// JavaScriptSerializer. Only driver_data is read by this class.
        /// </summary>
        private class RootObject
        {
            public int id { get; set; }
            public string model { get; set; }
            public string os { get; set; }
            public string os_type { get; set; }
            public string driver_ids { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
            public List<DriverBaseData> driver_data { get; set; }
        }
        /// <summary>
        /// Holds one element of driver_data as sent by the server. An entry with a non-empty
        /// device_id is handled as a hardware driver. An entry with an empty device_id and a
        /// non-empty app_guid is handled as software registered under the uninstall registry key.
        /// </summary>
        public class DriverBaseData
        {
            public int id { get; set; }
            public string app_guid { get; set; }
            public string device_id { get; set; }
            public string device_type { get; set; }
            public string title { get; set; }
            public string os { get; set; }
            public string os_type { get; set; }
            public string version { get; set; }
            public string serial_num { get; set; }
            public string url { get; set; }
            public string filetype { get; set; }
            public string command { get; set; }
            public string command_arg { get; set; }
            public string size { get; set; }
            public string description { get; set; }
            public string created_at { get; set; }
            public string updated_at { get; set; }
        }
        /// <summary>
        /// Adds to the server entry the versions found on this machine and a working status. The
        /// version fields hold either a real version string or a DriverStatus name when nothing was
        /// found.
        /// </summary>
        public class DriverItem : DriverBaseData
        {
            /// <summary>
            /// Holds the generated file name for URLs whose last segment has no .zip or .exe. It is
            /// null until filename first needs it.
            /// </summary>
            private string randomName;
            /// <summary>
            /// Takes the last '/' segment of the URL-decoded url; a url ending in "/a/b%20c.zip"
            /// gives "b c.zip". A name without .zip or .exe gets a random number from 100 to 499
            /// plus filetype, such as "317.zip". Any exception, for example from a null url, yields
            /// an empty string.
            /// </summary>
            public string filename
            {
                get {
                    try
                    {
                        string name = Path.GetFileName(System.Net.WebUtility.UrlDecode(url).Split(new char[] { '/' }).Last());
                        // Contains is used rather than EndsWith, so .zip or .exe anywhere in the
                        // name counts as a direct file name.
                        if (name.Contains(".zip") || name.Contains(".exe"))
                        {
                            return name;
                        }
                        else
                        {
                            // Drawn once, so every later read names the same saved download.
                            if (randomName == null)
                            {
                                randomName = new Random().Next(100, 500) + "." + this.filetype;
                            }
                            return randomName;
                        }

                    }
                    catch
                    {
                        return "";
                    }
                }
                }            
            public string version_software { get; set; }
            public string version_system { get; set; }
            /// <summary>
            /// Reading this property can change status: when the result is true, status becomes 待更新
            /// unless it is already 須重啟. A device that was found needs an upgrade when its
            /// version_system differs from version, and the NoDriver text counts as different. For
            /// example, version "1.2" against version_system "1.1" gives true. A software-only
            /// entry needs an upgrade when version_software differs from version, and that includes
            /// the NoSoftware text.
            /// </summary>
            public bool need_upgrade
            {
                get {
                    if (version_system != DriverStatus.NoHardware.ToString() && version != version_system)
                    {
                        status = status==DriverStatus.須重啟? DriverStatus.須重啟 : DriverStatus.待更新;
                        return true;
                    }
                    else if (device_id == "" && app_guid != "" && version_software!=version)
                    {
                        status = status == DriverStatus.須重啟 ? DriverStatus.須重啟 : DriverStatus.待更新;
                        return true;
                    }
                    else
                        return false;
                }              
            }
            /// <summary>
            /// Copies every field from the server entry. Only filetype and command get defaults,
            /// and only when they arrive as empty strings.
            /// </summary>
            public DriverItem(DriverBaseData baseData)
            {
                this.id = baseData.id;
                this.app_guid = baseData.app_guid;
                this.device_id = baseData.device_id;
                this.device_type = baseData.device_type;
                this.title = baseData.title;
                this.os = baseData.os;
                this.os_type = baseData.os_type;
                this.version = baseData.version;
                this.serial_num = baseData.serial_num;
                this.url = baseData.url;
                // An empty filetype becomes "exe" when the url's last segment contains "exe" in
                // any case, and "zip" otherwise. A null filetype stays null, because only the
                // empty string is tested.
                this.filetype= baseData.filetype != "" ? baseData.filetype: (url.Split(new char[] { '/' }).Last().ToLower().Contains("exe")?"exe":"zip");
                // Only an empty command becomes Setup.exe; a null command stays null.
                this.command = baseData.command != "" ? baseData.command : "Setup.exe";
                this.command_arg = baseData.command_arg;
                this.size = baseData.size;
                this.description = baseData.description;
                this.created_at = baseData.created_at;
                this.updated_at = baseData.updated_at;
            }

            /// <summary>
            /// Starts at 待更新, the zero value of the enum, until something sets it.
            /// </summary>
            public DriverStatus status { get; set; }
            /// <summary>
            /// Decides the outcome after an install step. A status of 更新失敗, 須重啟 or 取消更新 set earlier
            /// is returned as it is. Otherwise a hardware entry re-reads its driver version through
            /// WMI, and a software entry re-reads its uninstall registry version. A match gives
            /// 更新成功. A mismatch gives 須重啟, with StatusCode 0x0004 for hardware or 0x0005 for
            /// software. An entry with neither id also gives 須重啟, and any exception gives 須重啟 with
            /// 0x0006.
            /// </summary>
            public DriverStatus 是否安裝成功()
            {
                if (this.status == DriverStatus.更新失敗)
                {
                    status = DriverStatus.更新失敗;
                    return DriverStatus.更新失敗;
                }
                else if (this.status == DriverStatus.須重啟)
                {
                    status = DriverStatus.須重啟;
                    return DriverStatus.須重啟;
                }
                else if (this.status == DriverStatus.取消更新)
                {
                    status = DriverStatus.取消更新;
                    return DriverStatus.取消更新;
                }


                try
                {
                    if (device_id != "")
                    {
                        // Backslashes are doubled and single quotes escaped for the WQL string
                        // literal. The LIKE pattern with % on both sides matches any signed driver
                        // whose DeviceID contains device_id.
                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                                String.Format("SELECT DeviceID,DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceID Like '%{0}%' AND IsSigned='True'", device_id.Replace(@"\",@"\\").Replace("'", @"\'")));
                        // First throws when no row matches, and the catch below turns that into
                        // 須重啟 with 0x0006.
                        ManagementObject obj = searcher.Get().Cast<ManagementObject>().First();
                        version_system = obj["DriverVersion"].ToString();
                        if (version == version_system)
                        {
                            this.status = DriverStatus.更新成功;
                            return DriverStatus.更新成功;
                        }
                        else
                        {
                            status = DriverStatus.須重啟;
                            this.StatusCode = "0x0004";
                            return DriverStatus.須重啟;
                        }
                    }
                    else if (device_id == "" && app_guid != "")
                    {
                        // Refreshes version_software from the registry before comparing. A missing
                        // key yields the NoSoftware text, which is then compared like any other
                        // version.
                        確認軟體版本();
                        if (version == version_software)
                        {
                            this.status = DriverStatus.更新成功;
                            return DriverStatus.更新成功;
                        }
                        else
                        {
                            status = DriverStatus.須重啟;
                            this.StatusCode = "0x0005";
                            return DriverStatus.須重啟;
                        }
                    }
                    else
                    {
                        status = DriverStatus.須重啟;
                        return DriverStatus.須重啟;
                    }
                }catch
                {
                    status = DriverStatus.須重啟;
                    this.StatusCode = "0x0006";
                    return DriverStatus.須重啟;
                }
            }
            /// <summary>
            /// Reads DisplayVersion from the uninstall key named by app_guid, first in the registry
            /// view that matches the OS bitness and then in the 32-bit view. It stores the result
            /// in version_software and returns it. The NoSoftware text is used instead when
            /// app_guid is empty, when neither view has the value, or when any exception occurs.
            /// </summary>
            public string 確認軟體版本()
            {
                try
                {
                    if (this.app_guid == "")
                        throw new Exception();
                    Library.Registry rg = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + this.app_guid);
                    if (!rg.isnull && rg.GetValue("DisplayVersion") != null)
                    {
                        this.version_software = rg.GetValue("DisplayVersion").ToString();
                    }
                    else
                    {
                        rg = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + this.app_guid,true);
                        if (!rg.isnull && rg.GetValue("DisplayVersion") != null)
                        {
                            this.version_software = rg.GetValue("DisplayVersion").ToString();
                        }
                        else
                            this.version_software = DriverStatus.NoSoftware.ToString();
                    }
                }
                catch
                {
                    this.version_software = DriverStatus.NoSoftware.ToString();
                }

                return this.version_software;

            }
            public string StatusCode { get; set; }

            /// <summary>
            /// Runs the uninstaller recorded for app_guid and waits for it to exit. An entry
            /// without app_guid returns true at once, and false is returned when neither registry
            /// view has an UninstallString. QuietUninstallString is preferred over UninstallString.
            /// InstallSource is prefixed to the command only in the final fallback case.
            /// Exceptions, including a failure to start the process, reach the caller.
            /// </summary>
            public bool 移除軟體()
            {
                if (this.app_guid == "")
                    return true;
                else
                {
                    try
                    {
                        string InstallSource;
                        string QuietUninstallString;
                        Library.Registry rg = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + this.app_guid);
                        if (!rg.isnull && rg.GetValue("UninstallString") != null)
                        {
                            InstallSource = rg.GetValue("InstallSource") == null ? "" : rg.GetValue("InstallSource").ToString();
                            QuietUninstallString = rg.GetValue("QuietUninstallString") != null ? rg.GetValue("QuietUninstallString").ToString() : rg.GetValue("UninstallString").ToString();
                        }
                        else
                        {
                            rg = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + this.app_guid,true);
                            if (!rg.isnull && rg.GetValue("UninstallString") != null)
                            {
                                InstallSource = rg.GetValue("InstallSource") == null ? "" : rg.GetValue("InstallSource").ToString();
                                QuietUninstallString = rg.GetValue("QuietUninstallString") != null ? rg.GetValue("QuietUninstallString").ToString() : rg.GetValue("UninstallString").ToString();
                            }
                            else
                            {
                                return false;
                            }
                        }
                        System.Diagnostics.Process process = new System.Diagnostics.Process();
                        System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();

                        if (QuietUninstallString[1] == ':')
                        {
                            // The program ends at ".exe"; what follows is its argument list.
                            int exeEnd = QuietUninstallString.ToLower().IndexOf(".exe") + 4;
                            startInfo = exeEnd > 3 ? new ProcessStartInfo(QuietUninstallString.Substring(0, exeEnd), QuietUninstallString.Substring(exeEnd).Trim()) : new ProcessStartInfo(QuietUninstallString);
                        }
                        else if (QuietUninstallString.ToLower().Contains("msiexec"))
                            startInfo = new System.Diagnostics.ProcessStartInfo("msiexec", "/x" + app_guid);
                        else if (QuietUninstallString.ToLower().Contains("rundll32"))
                        {
                            // Matches a double-quoted path ending in DLL or dll. Groups[0] is the
                            // whole match including its quotes, which are then stripped to test
                            // whether the file exists.
                            string reg = @"""([^""]+(DLL|dll))""";
                            Regex regex = new Regex(reg);
                            var s = regex.Match(QuietUninstallString).Groups[0].Value.Replace("\"","");
                            // The first space-separated token is removed from the command, and the
                            // rest is handed to rundll32 through cmd. When the quoted DLL path is
                            // absent, the same command is run with "Program Files (x86)" rewritten
                            // to "Program Files".
                            if (File.Exists(s))
                                startInfo = new System.Diagnostics.ProcessStartInfo("cmd", "/c rundll32 "+QuietUninstallString.Replace(QuietUninstallString.Split(new char[] { ' ' })[0], ""));
                            else
                                startInfo = new System.Diagnostics.ProcessStartInfo("cmd", "/c rundll32 " + QuietUninstallString.Replace(QuietUninstallString.Split(new char[] { ' ' })[0], "").Replace("Program Files (x86)","Program Files"));
                        }
                        else
                            startInfo = new System.Diagnostics.ProcessStartInfo(InstallSource + QuietUninstallString);

                        // With UseShellExecute false the executable starts directly, and this is
                        // required for CreateNoWindow to take effect.
                        startInfo.CreateNoWindow = true;
                        startInfo.UseShellExecute = false;
                        process.StartInfo = startInfo;
                        process.Start();
                        // Blocks the calling thread until the uninstaller exits. Its exit code is
                        // not read, so a true result means only that the process ran to its end.
                        process.WaitForExit();
                        return true;
                    }
                    catch {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Holds the entries sorted by title. The list is empty when the parameterless constructor
        /// finds no cache.
        /// </summary>
        public List<DriverItem> AllItems { get; private set; }
        /// <summary>
        /// Holds every signed-driver row, read once per construction and then searched in memory
        /// for each entry instead of running one WMI query per item.
        /// </summary>
        private List<ManagementObject> managementList;
        /// <summary>
        /// Downloads this model's list, builds the sorted items, reads the installed versions, and
        /// only then writes the raw JSON to the cache that Driver() reads. Network and JSON errors
        /// reach the caller before any cache write happens.
        /// </summary>
        public Driver(string Server, string SerialNumber, string Model)
        {
            WebClient myWebClient = new WebClient();
            // The placeholders are filled as {0} os, {1} os_type, {2} Model and {3} a
            // fourteen-digit yyyyMMddHHmmss timestamp, which makes each request URL differ. Server
            // is joined to the format string by concatenation, before formatting.
            string url = string.Format(Server + "/api/machine_driver/list?model={2}&os={0}&os_type={1}&rand={3}", os, os_type, Model, System.DateTime.Now.ToString("yyyyMMddHHmmss"));

            AllItems = new List<DriverItem>();

            byte[] myDataBuffer = myWebClient.DownloadData(url);
            string data = Encoding.UTF8.GetString(myDataBuffer);
            // Only driver_data is kept; model, os and the other top-level fields of the reply are
            // not used.
            var driver_data = new JavaScriptSerializer().Deserialize<RootObject>(data).driver_data;

            foreach(DriverBaseData i in driver_data)
            {
                AllItems.Add(new DriverItem(i));
            }

            // OrderBy is a stable sort, so entries that share a title keep the order the server
            // sent them in.
            AllItems = AllItems.OrderBy(x => x.title).ToList();

            // Loads every row of Win32_PnPSignedDriver with no WHERE clause. HardWareID and
            // DeviceID are both searched in the loop below.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT HardWareID,DeviceID,DriverVersion,IsSigned FROM Win32_PnPSignedDriver"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                managementList = results.Cast<ManagementObject>().ToList();
            }

            foreach (DriverItem i in AllItems)
            {
                // Both versions start at their not-found markers, so an entry with no match keeps
                // NoHardware and NoSoftware.
                i.version_software = DriverStatus.NoSoftware.ToString();
                i.version_system = DriverStatus.NoHardware.ToString();
                if (i.device_id != "")
                {
                    try
                    {
                        // Uses a substring match on either id, and the first row in WMI's order
                        // wins; a device_id of "VEN_1234" matches any row whose id contains it.
                        // When no row matches, First throws and the catch sets NoHardware. A
                        // matched row without a DriverVersion gives NoDriver.
                        ManagementObject obj = managementList.Where(x => (x["HardWareID"] != null && x["HardWareID"].ToString().Contains(i.device_id)) || (x["DeviceID"] != null && x["DeviceID"].ToString().Contains(i.device_id))).First();
                        if (obj != null) i.version_system = (obj["DriverVersion"] == null) ? DriverStatus.NoDriver.ToString() : obj["DriverVersion"].ToString();

                    }
                    catch
                    {
                        i.version_system = DriverStatus.NoHardware.ToString();
                    }
                }
                else if (i.device_id == "" && i.app_guid != "")
                {
                    // Software entries take version_software from the uninstall registry key,
                    // while version_system stays NoHardware.
                    i.確認軟體版本();

                }
            }


            // Writes the reply exactly as it was downloaded, so Driver() can later rebuild the
            // same items from it. A write failure is caught inside WriteDriverInfo and only
            // changes its return value.
            WriteDriverInfo(data);


        }
        /// <summary>
        /// Rebuilds the list from the cached JSON without any network access, using the same
        /// sorting and version matching as the downloading constructor. When there is no cache,
        /// AllItems stays empty and managementList stays null.
        /// </summary>
        public Driver()
        {
            AllItems = new List<DriverItem>();

            // The result is null when the cache file is missing or could not be read.
            var data = ReadDriverInfo();
            if (data != null)
            {

                var driver_data = new JavaScriptSerializer().Deserialize<RootObject>(data).driver_data;

                foreach (DriverBaseData i in driver_data)
                {
                    AllItems.Add(new DriverItem(i));
                }

                AllItems = AllItems.OrderBy(x => x.title).ToList();

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT HardWareID,DeviceID,DriverVersion,IsSigned FROM Win32_PnPSignedDriver"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    managementList = results.Cast<ManagementObject>().ToList();
                }



                foreach (var i in AllItems)
                {
                    i.version_software = DriverStatus.NoSoftware.ToString();
                    i.version_system = DriverStatus.NoHardware.ToString();
                    if (i.device_id != "")
                    {
                        try
                        {
                            ManagementObject obj = managementList.Where(x => (x["HardWareID"] != null && x["HardWareID"].ToString().Contains(i.device_id)) || (x["DeviceID"] != null && x["DeviceID"].ToString().Contains(i.device_id))).First();
                            if (obj != null) i.version_system = (obj["DriverVersion"] == null) ? DriverStatus.NoDriver.ToString() : obj["DriverVersion"].ToString();

                        }
                        catch
                        {
                            i.version_system = DriverStatus.NoHardware.ToString();
                        }
                    }
                    else if (i.device_id == "" && i.app_guid != "")
                    {
                        i.確認軟體版本();

                    }
                }
            }
        }

        /// <summary>
        /// Replaces the cache file, in a fixed folder under the user's temp path, with data encoded
        /// as UTF-8. It returns true on success and false on any exception.
        /// </summary>
        private bool WriteDriverInfo(string data)
        {
            try
            {
                string dirpath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TORRETRO_drivers");
                string tempDownloadFilename = dirpath + @"\driver.json";
                if (!Directory.Exists(dirpath))
                {
                    Directory.CreateDirectory(dirpath);
                }
                // The old file is deleted first because File.OpenWrite does not truncate; shorter
                // data written over a longer file would otherwise leave the old tail behind.
                if (File.Exists(tempDownloadFilename))
                {
                    File.Delete(tempDownloadFilename);
                }

                using (FileStream fs = File.OpenWrite(tempDownloadFilename))
                {
                    Byte[] bytes = new UTF8Encoding(true).GetBytes(data);
                    fs.Write(bytes, 0, bytes.Length);
                }
                return true;

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the cache in 2000-byte chunks through a single Decoder. The Decoder keeps a
        /// multi-byte character that is split across two chunks and completes it on the next call.
        /// The method returns null when the file is missing or reading fails.
        /// </summary>
        private string ReadDriverInfo()
        {
            string rtn = null;
            try
            {
                string dirpath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TORRETRO_drivers");
                string tempDownloadFilename = dirpath + @"\driver.json";
                if (File.Exists(tempDownloadFilename))
                {
                    StringBuilder sb;
                    using (FileStream fs = File.OpenRead(tempDownloadFilename))
                    {
                        byte[] b = new byte[2000];
                        UTF8Encoding temp = new UTF8Encoding(true);
                        Decoder decoder = temp.GetDecoder();
                        char[] c = new char[temp.GetMaxCharCount(b.Length)];
                        sb = new StringBuilder();
                        int readCount = 0;
                        readCount = fs.Read(b, 0, b.Length);
                        while (readCount > 0)
                        {
                            int charCount = decoder.GetChars(b, 0, readCount, c, 0);
                            sb.Append(c, 0, charCount);
                            readCount = fs.Read(b, 0, b.Length);

                        }
                    }
                    rtn = sb.ToString();
                }
            }
            catch
            {
                return rtn;
            }
            return rtn;
        }
        /// <summary>
        /// Returns x64 for a 64-bit process, or for a 32-bit process under WOW64 where
        /// PROCESSOR_ARCHITEW6432 is set, and x86 otherwise. Registry uses the same test to pick
        /// its view.
        /// </summary>
        public static string os_type
        {
            get { if (8 == IntPtr.Size || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    return "x64";
                else
                    return "x86"; }
        }
        /// <summary>
        /// Maps ProductName by substring, testing "10" before "7": "Windows 10 Pro" gives win10 and
        /// "Windows 7 Ultimate" gives win7. Any other name, or a missing value, gives unknow. Each
        /// read builds a new Registry object.
        /// </summary>
        public static string os
        {
            get
            {
                object productname = new Library.Registry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").GetValue("ProductName");

                if(productname != null)
                {
                    if (productname.ToString().Contains("10"))
                        return "win10";
                    else if (productname.ToString().Contains("7"))
                        return "win7";
                    else
                        return "unknow";
                }else
                    return "unknow";
            }
        }
        /// <summary>
        /// Evaluates need_upgrade on every item. As a side effect, each item that qualifies has its
        /// status set to 待更新 unless it is already 須重啟.
        /// </summary>
        public List<DriverItem> NeedUpgradeItems()
        {
            return AllItems.Where(x => x.need_upgrade).ToList();
        }
    }
}
