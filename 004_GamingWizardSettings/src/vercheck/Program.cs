/*
 * Decides whether an update check is due, asks the update server for the latest agent version, and
 * records the result in the registry. Main loads the serial number, installed version, next check
 * time and interval into static fields. AppList reads those fields to build its request, so they
 * must be loaded before it is constructed. Any exception ends the run silently and skips the
 * remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using GamingWizardSettings;
using Microsoft.Win32;


namespace vercheck
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                //Get current ver, next check time
                      
                using (RegistryKey readSetting = Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                {
                    // OpenSubKey returns null when the key is missing, so these calls throw. The
                    // catch below swallows that exception, and no check happens until the key
                    // exists.
                    NB_SN = readSetting.GetValue("SerialNumber") ?? "";
                    OTAver = readSetting.GetValue("OTAVersion") ?? "";
                    NextCheckTime = readSetting.GetValue("NextCheckTime") ?? DateTime.Now;
                    CheckInterval = readSetting.GetValue("CheckInterval") ?? 7;
                }

                // Registry values come back as objects, so the time is parsed from its string
                // form, which is the form SetValue stores for a DateTime. Passing -f forces a
                // check regardless of the stored time.
                if (DateTime.Parse(NextCheckTime.ToString())< DateTime.Now ||
                    args.Contains("-f") )
                {
                                       
                    //Check Newer version
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        // The constructor performs the request. If the request or the parse fails,
                        // neither value below is written, and the old next check time stays in
                        // place, so the check is still due on the next run.
                        AppList appList = new AppList();

                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                        {
                            key.SetValue("NewerVersionExist", appList.NewerVersionExist.ToString());
                        }
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                        {
                            // With the default interval of 7, the next check is set to seven days
                            // from now. Parsing the interval's string form accepts it whether it
                            // is stored as a number or as text.
                            key.SetValue("NextCheckTime", DateTime.Now.AddDays(double.Parse(CheckInterval.ToString())));
                        }
                    }
                }
            }

            catch
            {
            }
        }

        /// <summary>
        /// These are typed object because GetValue returns object. Main overwrites them before
        /// AppList reads OTAver and NB_SN.
        /// </summary>
        static object NB_SN = "";
        static object OTAver = "";
        static object NextCheckTime = DateTime.Now;
        static object CheckInterval = 7;

        public class AppList
        {
            public AppList.Item List { get; set; }
            public AppList()
            {
                // The rand timestamp makes each URL distinct.
                var url = string.Format(Constant.otaDomain + "/api/agent/list?os={0}&os_type={1}&rand={2}&myver={3}&sn={4}", os, os_type, DateTime.Now.ToString("yyyyMMddHHmmss"),OTAver,NB_SN);

                byte[] rt;
                using (var webClient = new WebClient())
                {
                    rt = webClient.DownloadData(url);
                }
                var responseString = Encoding.UTF8.GetString(rt);

                var jsSerializer = new JavaScriptSerializer();
                List = jsSerializer.Deserialize<Item>(responseString);
            }

            public static string os_type
            {
                // A 64-bit process has 8-byte pointers, and a 32-bit process under WOW64 sees
                // PROCESSOR_ARCHITEW6432 set, so both cases report x64.
                get
                {
                    //#Correctly detect 64-bit regardless of platform.
                    return 8 == IntPtr.Size
                           || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))
                        ? "x64" : "x86";
                }
            }

            public static string os
            {
                get
                {
                    object name;
                    using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                    using (var results = searcher.Get())
                    {
                        name = (from x in results.Cast<ManagementObject>()
                                select x.GetPropertyValue("Caption")).FirstOrDefault();
                    }
                    var win = name != null ? name.ToString() : "Unknown";
                    if (win != null)
                    {
                        // Order matters: 10 is tested before 7 and 8, and any other caption yields
                        // unknow.
                        if (win.Contains("10"))
                            return "win10";
                        if (win.Contains("7"))
                            return "win7";
                        if (win.Contains("8"))
                            return "win8";
                        return "unknow";
                    }

                    return "unknow";
                }
            }

            public bool NewerVersionExist
            {
                get
                {
                    string myver = OTAver.ToString();
                    string online = List.version.ToString();

                    try
                    {
                        string _myver = string.Empty;
                        string _online = string.Empty;

                        // Takes the text after the first underscore and pads each dot-separated
                        // field to three digits. For example, v_1.2.3 gives 001002003.
                        string[] _myver_fields = myver.Split('_')[1].Split('.');
                        foreach (string tmp in _myver_fields)
                        {
                            _myver += tmp.PadLeft(3, '0');
                        }

                        string[] _online_fields = online.Split('_')[1].Split('.');
                        foreach (string tmp in _online_fields)
                        {
                            _online += tmp.PadLeft(3, '0');
                        }

                        // Dropping the last three digits ignores the final field. Continuing the
                        // example, 001002003 becomes 1002, and online v_1.3.0 gives 1003, which
                        // counts as newer; 1.2.3 and 1.2.9 compare equal.
                        _myver = _myver.Remove(_myver.Length - 3, 3);
                        _online = _online.Remove(_online.Length - 3, 3);

                        return Int32.Parse(_myver) < Int32.Parse(_online);
                    }
                    catch
                    {
                        // This branch is reached when a version has no underscore, when a field is
                        // not numeric, or when five or more fields overflow Int32. In those cases
                        // any difference between the raw strings counts as newer.
                        return (myver != online);
                    }
                }
            }

            /// <summary>
            /// Only version is used by the comparison above.
            /// </summary>
            public class Item
            {
                public string uuid { get; set; }
                public string version { get; set; }
                public string release_date { get; set; }
                public string os { get; set; }
                public string os_type { get; set; }
                public string url { get; set; }
            }
        }
    }
}
