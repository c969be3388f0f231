/*
 * Reads the CSV logs that a test run leaves beside the executable (CPU, VGA, EC, FPS and network).
 * It reduces each log to flags, temperatures and averages, held in one dictionary per source.
 * Those values then become localized issue lists, chart data, an upload zip and a JSON report.
 * createTestReport must run first, because the issue getters, getTempInfo and the JSON builders
 * only read what it leaves in the dictionaries. Every parser catches its own errors, so a missing
 * or malformed file gives absent keys or partial values rather than an exception. Driver state is
 * asked of SoftwareInfoCollect on each call and is never kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace EldaTia
{
    /// <summary>
    /// Holds the results of one test run in per-source dictionaries. Other code reaches it through
    /// Instance, which builds it once and then returns the same object.
    /// </summary>
    internal class TestDataProcessor
    {
        /// <summary>
        /// Created by the first read of Instance.
        /// </summary>
        static TestDataProcessor instance = null;
        /// <summary>
        /// Rows from the last parse of each file. fpsData keeps its first line; the others have it
        /// removed by parseData.
        /// </summary>
        List<string[]> ecData = null;
        List<string[]> fpsData = null;
        List<string[]> networkData = null;
        List<string[]> vgaData = null;
        List<string[]> cpuData = null;
        /// <summary>
        /// Values are mostly text such as "True"/"False" or numbers formatted with ToString. The
        /// temperature lists are List&lt;float&gt;, the network loadings are boxed floats and
        /// fpsInfo holds JObjects, and the readers cast to these exact types.
        /// </summary>
        Dictionary<string, object> ecInfo = null;
        Dictionary<string, object> fpsInfo = null;
        Dictionary<string, object> networkInfo = null;
        /// <summary>
        /// vgaInfo is filled by two parsers: parseEC writes VGADownEvent and parseGpu writes every
        /// other key.
        /// </summary>
        Dictionary<string, object> vgaInfo = null;
        Dictionary<string, object> cpuInfo = null;
        /// <summary>
        /// Static, but set only in the constructor, so it stays null until Instance is first read.
        /// The issue getters and prepareUploadJson take their texts from it.
        /// </summary>
        public static System.Windows.ResourceDictionary langDict = null;

        public TestDataProcessor()
        {
            // The dictionaries are created once here and afterwards only cleared, so each info
            // field keeps the same dictionary object for the life of the instance.
            initMember();
            langDict = Application.LoadComponent(new Uri("/GamingWizard;component/Language/zh-CN.xaml", UriKind.Relative)) as ResourceDictionary;
        }

        public static TestDataProcessor Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TestDataProcessor();
                }
                return instance;
            }
        }

        void initMember()

        {
            ecInfo = new Dictionary<string, object>();
            fpsInfo = new Dictionary<string, object>();
            networkInfo = new Dictionary<string, object>();
            vgaInfo = new Dictionary<string, object>();
            cpuInfo = new Dictionary<string, object>();
        }

        void clearPreviousInfo()
        {
            // Must run before the parsers. parseFps uses Dictionary.Add, which throws on a key
            // already present, so a second run without this would fail at its first app and keep
            // the old FPS figures. It also makes keys that a failed parser does not write absent
            // rather than stale.
            cpuInfo.Clear();
            fpsInfo.Clear();
            ecInfo.Clear();
            networkInfo.Clear();
            vgaInfo.Clear();
        }

        // 读CSV文件
        List<string[]> readCSVFile(string filePath)
        {
            // Rows read before a failure are kept, and a missing file gives an empty list rather
            // than an exception. FileNotFoundException and DirectoryNotFoundException are both
            // IOExceptions.
            List<string[]> parsedCSV = new List<string[]>();
            try
            {
                using (StreamReader streamReader = new StreamReader(filePath))
                {
                    string line = null;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        // Splits on every comma with no quote handling, so a line with n commas
                        // gives n+1 cells and an empty line gives one empty cell. Callers index
                        // columns directly, so a short row throws IndexOutOfRangeException in
                        // them.
                        string[] row = line.Split(',');
                        parsedCSV.Add(row);
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine("IO Error" + e.ToString());
            }
            catch (NullReferenceException e)
            {
                Console.WriteLine("NULL Error" + e.ToString());
            }
            catch (System.FormatException e)
            {
                Console.WriteLine("Format Error" + e.ToString());
            }
            return parsedCSV;
        }

        public void createTestReport()
        {
            // parseEC runs before parseGpu and both write into vgaInfo, but neither clears it, so
            // this order keeps every key both of them write.
            clearPreviousInfo();
            parseCpu();
            parseEC();
            parseFps();
            parseGpu();
            parseNetwork();

        }

        List<string[]> parseData(string fileName)
        {

            // The file is looked up in the application's base directory, not the current working
            // directory.
            string filePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, fileName);
            List<string[]> temp = new List<string[]>();
            try
            {
                temp = readCSVFile(filePath);

                // The first line is treated as a header and dropped; an empty list is returned
                // unchanged.
                if (temp.Count != 0)
                {
                    temp.RemoveAt(0);
                }
            }
            catch
            {

            }

            return temp;
        }

        public void parseCpu()
        {

            cpuData = parseData("CPU.csv");
            bool down = false;
            bool overload = false;
            try
            {

                // A cell that does not parse ends the loop, but the flags found so far are still
                // written below. An empty or missing file writes False for both flags.
                foreach (string[] row in cpuData)
                {
                    // Column 1 holds a P-state such as "P-8", read as 8, and any value of 8 or
                    // more sets the down flag. Column 3 holds a load such as "95%", read as 95.
                    String freq = row[1].Replace("P-", "");
                    String loading = row[3].Replace("%", "");
                    if (double.Parse(freq) >= 8)
                    {
                        down = true;
                    }
                    // CPU负载阈值90%
                    if (double.Parse(loading) >= 90)
                    {
                        overload = true;
                    }


                }

            }
            catch
            {
            }
            // Written on every call, so getLagIssue can read these two keys without checking for
            // them once createTestReport has run.
            cpuInfo["CPUDown"] = down.ToString();
            cpuInfo["CPUOverload"] = overload.ToString();

        }

        /// <summary>
        /// Column 1 is the P-state, column 4 the load and column 5 the temperature. An empty
        /// load or temperature is read as -1. The temperature is added to the list before the other
        /// parses, so the list can hold one entry more than the rows fully checked.
        /// </summary>
        public void parseGpu()
        {

            vgaData = parseData("VGA.csv");
            bool down = false;
            bool overload = false;
            // Start, end and maximum are kept as text and stay "-1" when no row supplies them.
            String startTemp = "-1";

            String endTemp = "-1";

            String maxTemp = "-1";
            List<float> vgaList = new List<float>();
            int vgaIndex = 0;

            try
            {

                foreach (string[] row in vgaData)
                {
                    // vgaIndex counts rows from 1, so the first and last rows can be recognised
                    // against vgaData.Count.
                    vgaIndex++;
                    String freq = row[1];
                    String loading = row[4].Equals("") ? "-1" : row[4].Replace("%", "");
                    float gpuTemp = row[5].Equals("") ? -1 : float.Parse(row[5]);
                    vgaList.Add(gpuTemp);
                    if (float.Parse(freq) >= 8)
                    {
                        down = true;
                    }
                    // 显卡利用率阈值90%
                    if (float.Parse(loading) >= 90)
                    {
                        overload = true;
                    }

                    // 记录第一秒的温度
                    if (vgaIndex == 1)
                    {
                        // The raw cell is kept, so an empty first temperature gives an empty
                        // string here, even though the list holds -1 for it.
                        startTemp = row[5];
                    }
                    else if (vgaIndex == vgaData.Count)
                    {
                        // Reached only on the last row of a file with two or more rows, since a
                        // single row takes the first branch; such a file keeps endTemp at "-1".
                        endTemp = row[5];
                    }

                    // 记录最高温
                    if (float.Parse(maxTemp) < gpuTemp)
                    {
                        // maxTemp goes back and forth through float text. For temperatures 50, 60
                        // and 55, the run ends with start "50", end "55" and max "60".
                        maxTemp = gpuTemp.ToString();
                    }
                }
            }
            catch
            {
            }
            // Written even after a parse error, holding the values reached by then.
            vgaInfo["VGADown"] = down.ToString();
            vgaInfo["VGAOverload"] = overload.ToString();
            vgaInfo["VGAStartTemp"] = startTemp;
            vgaInfo["VGAEndTemp"] = endTemp;
            vgaInfo["VGAMaxTemp"] = maxTemp;
            vgaInfo["VGATempList"] = vgaList;
        }
        /// <summary>
        /// Adds the lengths of all files in d and, by recursion, in every subdirectory below it.
        /// Any exception from listing a folder passes to the caller.
        /// </summary>
        public static long DirSize(DirectoryInfo d)

        {

            long Size = 0;

            // Add file sizes.

            FileInfo[] fis = d.GetFiles();

            foreach (FileInfo fi in fis)

            {

                Size += fi.Length;

            }

            // Add subdirectory sizes.

            DirectoryInfo[] dis = d.GetDirectories();

            foreach (DirectoryInfo di in dis)

            {

                Size += DirSize(di);

            }

            return Size;

        }
        // 目前只从EC.csv获取CPU温度
        public void parseEC()
        {

            // Uses column 38 for the CPU temperature, 26 for the charger state and the eight cells
            // 43, 45, ... 57 for the down-frequency check. Columns 24, 75 and 77 are read from the
            // last row only, for status bits.
            ecData = parseData("EC.csv");

            try
            {

                // Assume first row is the start time, last row is the end time
                float cpuStartTemp = 0;
                float cpuEndTemp = 0;
                float cpuMaxTemp = 0;
                bool cpuDown = false;
                bool gpuDown = false;
                string chargerState = "0";
                List<float> cpuList = new List<float>();
                // index counts rows from 1 to tell the first and last rows apart, as in parseGpu.
                int index = 0;
                
                foreach (string[] row in ecData)
                {
                    index++;
                    // Calculate CPU DownFrequencyEvent
                    for (int i = 0; i < 8; i++)
                    {
                        // For i from 0 to 7 this reads columns 43 to 57 in steps of 2. An empty
                        // cell reads 0, which falls in neither range. A single cell in range, in
                        // any row, sets its flag for the whole run.
                        float freq = row[43 + 2 * i].Equals("") ? 0 : float.Parse(row[43 + 2 * i]);
                        if ((210 <= freq) && (freq <= 213))
                        {
                            gpuDown = true;

                        }
                        else if ((65 <= freq) && (freq <= 71))
                        {
                            cpuDown = true;

                        }
                    }


                    // CPU T
                    float cpuTemp = row[38].Equals("") ? 0 : float.Parse(row[38]);
                    // The end temperature comes only from the last row of a file with at least two
                    // rows, so a single row leaves it at 0.
                    if (index == 1)
                    {
                        cpuStartTemp = cpuTemp;
                    }
                    else if (index == ecData.Count())
                    {
                        cpuEndTemp = cpuTemp;
                    }
                    // The maximum starts at 0, so if every reading is below 0 the reported maximum
                    // is 0.
                    cpuMaxTemp = cpuMaxTemp < cpuTemp ? cpuTemp : cpuMaxTemp;
                    cpuList.Add(cpuTemp);

                    // Overwritten on every row, so the state reported is column 26 of the last
                    // row, with an empty cell read as "0".
                    chargerState = row[26].Equals("") ? "0" : row[26];

                }
                // These keys are written only after every row has parsed. A bad number in any row
                // skips all of them and the bit decoding below. The issue getters then skip the
                // checks on these keys, and each JSON section that reads them leaves that entry out.
                cpuInfo["CPUStartTemp"] = cpuStartTemp.ToString();
                cpuInfo["CPUEndTemp"] = cpuEndTemp.ToString();
                cpuInfo["CPUMaxTemp"] = cpuMaxTemp.ToString();
                cpuInfo["CPUDownEvent"] = cpuDown.ToString();
                cpuInfo["CPUTempList"] = cpuList;
                vgaInfo["VGADownEvent"] = gpuDown.ToString();
                ecInfo["ChargerState"] = chargerState;


                // An empty file writes the keys above with 0, False and "0" and skips the status
                // bits.
                if (ecData.Count != 0)
                {
                    string[] row = ecData.Last();


                    // int.Parse then BitConverter.GetBytes gives four bytes in machine order. On
                    // little-endian hardware byte 0 is the lowest eight bits, and that byte is all
                    // the checks below use. An empty cell gives null, and its keys are then not
                    // written.
                    byte[] row77 = row[77].Equals("") ? null : BitConverter.GetBytes(int.Parse(row[77]));
                    // ACStatus
                    byte[] row24 = row[24].Equals("") ? null : BitConverter.GetBytes(int.Parse(row[24]));
                    // SilenceMode
                    byte[] row75 = row[75].Equals("") ? null : BitConverter.GetBytes(int.Parse(row[75]));

                    if (row77 != null)
                    {
                        // 把TPStatus的Bit1反转以符合blink规格
                        byte TPStatus = !GetBit(row77[0], 1) ? (byte)1 : (byte)0;
                        // Stored as "True"/"False" text so getTPIssue and getTPObj can read it
                        // back.
                        ecInfo["TPStatus"] = GetBit(TPStatus, 0).ToString();

                        ecInfo["WifiStatus"] = GetBit(row77[0], 7).ToString();
                    }
                    if (row24 != null)
                    {
                        // Bit 0 set means AC and clear means DC. getLagIssue and getScoreIssue
                        // report an issue for DC.
                        String PowerSource = GetBit(row24[0], 0) ? "AC" : "DC";
                        ecInfo["PowerSource"] = PowerSource;
                    }
                    if (row75 != null)
                    {
                        // Only the PowerSavingOn text raises an issue in the getters.
                        String SilenceMode = GetBit(row75[0], 0) ? "PowerSavingOn" : "PowerSavingOff";
                        ecInfo["SilenceMode"] = SilenceMode;
                    }


                }
            }
            catch (Exception e)
            {
                // A failure here is only written to the console, and the keys written before it
                // stay.
                Console.WriteLine(e.ToString());
            }



        }

        // 解析FPS
        public void parseFps()
        {
            try
            {
                // FPS.csv is read without parseData, so its first line is not dropped and is
                // handled like any other row.
                string filePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "FPS.csv");
                fpsData = readCSVFile(filePath);

                // 遍历CSV文件
                string currentApp = "";
                float minFPS = 1000;
                float maxFPS = -1;
                float avgFPS = 0;

                int rows = 0;

                foreach (string[] row in fpsData)
                {
                    // A row whose column 1 contains "APP" starts a new section named by that whole
                    // cell. The rows up to the next such row are that app's samples.
                    if (row[1].Contains("APP"))
                    {
                        // 记录值
                        if (!currentApp.Equals(""))
                        {

                            // Each finished app is stored as a JObject of text values, which
                            // prepareUploadJson later parses again from its JSON text.
                            Newtonsoft.Json.Linq.JObject child1 = new Newtonsoft.Json.Linq.JObject();
                            child1.Add("MinFPS", minFPS.ToString());
                            child1.Add("MaxFPS", maxFPS.ToString());
                            // Math.Max keeps an app with no sample rows from dividing by zero.
                            // Such an app is stored with MinFPS 1000, MaxFPS -1 and AvgFPS 0.
                            child1.Add("AvgFPS", (avgFPS / Math.Max(rows, 1)).ToString());
                            // Add throws if the same app name appears twice. The catch then ends
                            // the parse, keeping the apps stored before it.
                            fpsInfo.Add(currentApp, child1);
                            currentApp = "";
                        }
                        // 下一个APP
                        currentApp = row[1];
                        // Samples read before the first APP row are reset here and never stored.
                        rows = 0;
                        minFPS = 1000;
                        maxFPS = -1;
                        avgFPS = 0;
                        continue;

                    }
                    // 获取当前APP的信息
                    float fps = row[1].Equals("") ? 0 : float.Parse(row[1].Replace("fps", ""));

                    minFPS = fps < minFPS ? fps : minFPS;
                    maxFPS = fps > maxFPS ? fps : maxFPS;
                    avgFPS += fps;
                    rows++;

                }
                // 最后一个APP数据记录
                if (!currentApp.Equals(""))
                {
                    // An app is otherwise stored only when the next APP row appears, so without
                    // this step the last section would be lost.
                    Newtonsoft.Json.Linq.JObject child1 = new Newtonsoft.Json.Linq.JObject();
                    child1.Add("MinFPS", minFPS.ToString());
                    child1.Add("MaxFPS", maxFPS.ToString());
                    child1.Add("AvgFPS", (avgFPS / Math.Max(rows, 1)).ToString());
                    fpsInfo.Add(currentApp, child1);
                    currentApp = "";
                }

            }
            catch
            {
            }
        }

        public void parseNetwork()
        {
            // Columns 1 and 2 are send and receive rates with "bytes/sec" removed, and column 3 is
            // a load with "%" removed. Empty cells count as 0.
            networkData = parseData("NETWORK.csv");
            float sendAvg = 0;
            float rcvAvg = 0;
            float maxLoadingLimit = 0;
            float avgLoading = 0;
            try
            {

                // If a cell fails to parse, the loop stops and the divisions below are skipped, so
                // the stored averages are the raw sums of the rows read so far.
                foreach (string[] row in networkData)
                {
                    float send = row[1].Equals("") ? 0 : float.Parse(row[1].Replace("bytes/sec", ""));
                    float rcv = row[2].Equals("") ? 0 : float.Parse(row[2].Replace("bytes/sec", ""));
                    float loading = row[3].Equals("") ? 0 : float.Parse(row[3].Replace("%", ""));
                    sendAvg += send;
                    rcvAvg += rcv;
                    avgLoading += loading;
                    if (maxLoadingLimit < loading)
                    {
                        maxLoadingLimit = loading;
                    }
                }
                // Float division: for an empty or missing file this is 0/0, which gives NaN rather
                // than an exception.
                rcvAvg = rcvAvg / networkData.Count();
                sendAvg = sendAvg / networkData.Count();
                avgLoading = avgLoading / networkData.Count();
            }
            catch
            {
            }
            // The averages are stored as text and the loadings as boxed floats. getLagIssue
            // unboxes MaxLoading with a (float) cast, which works only while it stays a float.
            networkInfo["RcvAvg"] = rcvAvg.ToString();
            networkInfo["SendAvg"] = sendAvg.ToString();
            networkInfo["AvgLoading"] = avgLoading;
            networkInfo["MaxLoading"] = maxLoadingLimit;

        }

        /// <summary>
        /// True when bit bitNumber (0 is least significant) of b is set. For b = 0x82, bits 1 and 7
        /// are set.
        /// </summary>
        bool GetBit(byte b, int bitNumber)
        {

            return (b & (1 << bitNumber)) != 0;
        }

        // 检查卡顿项
        public List<WizardPage.Issue> getLagIssue()
        {
            // The checks run in a fixed order inside one try, so an exception in any of them ends
            // the list there and returns the issues found so far.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {
                // The EC keys are missing when EC.csv is missing, empty or has a bad cell; that
                // check then finds no issue and the checks after it still run.
                if (Boolean.Parse(cpuInfo["CPUOverload"].ToString())|| Boolean.Parse(vgaInfo["VGAOverload"].ToString()))
                {
                    //Overload

                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["SystemOverload"]
                    };
                    issues.Add(issue);
                }
                //PowerMode
                if (ecInfo.ContainsKey("PowerSource") && ecInfo["PowerSource"].Equals("DC"))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["DCMode"]
                    };
                    issues.Add(issue);

                }

                if (ecInfo.ContainsKey("SilenceMode") && ecInfo["SilenceMode"].Equals("PowerSavingOn"))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["PowerSaving"]
                    };
                    issues.Add(issue);
                }
                // 降频
                if ((cpuInfo.ContainsKey("CPUDownEvent") && Boolean.Parse(cpuInfo["CPUDownEvent"].ToString())) || (vgaInfo.ContainsKey("VGADownEvent") && Boolean.Parse(vgaInfo["VGADownEvent"].ToString())))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["DownFrequency"]
                    };
                    issues.Add(issue);

                }
                // 网络繁忙
                if ((float)networkInfo["MaxLoading"] >= 90)
                {
                    // MaxLoading is the highest network load percentage from parseNetwork, and an
                    // empty network file leaves it at 0.
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["NetworkBusy"]
                    };
                    issues.Add(issue);
                }

                // 驱动项
                //查询显卡驱动版本信息
                Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
                // Each call asks queryDriverInfo again. A key missing from its result throws and
                // ends the remaining checks.
                if (!driverUpdate["nvexist"])
                {
                    //显卡驱动遗失
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["VGAUndetect"]
                    };
                    issues.Add(issue);
                }
                // 显卡驱动不是最新
                if (driverUpdate["nvneedupdate"])
                {
                    //显卡驱动不是最新
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["VGADriverUpdate"]
                    };
                    issues.Add(issue);
                }

            }
            catch
            {
            }
            return issues;
        }

        // 检查触控板失效问题
        public List<WizardPage.Issue> getTPIssue()
        {
            // A disabled touchpad gives an issue of type TPHotkey, with ModelPreference.tpFnKey as
            // its detail. The driver checks that follow give Normal issues.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {
                // EC记录TPStatus
                if (ecInfo.ContainsKey("TPStatus") && !Boolean.Parse(ecInfo["TPStatus"].ToString()))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.TPHotkey.ToString(),
                        issueDesc = (string)langDict["TPOff"],
                        issueDetail = ModelPreference.Instance.tpFnKey
                    };
                    issues.Add(issue);
                }


                //驱动项
                Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
                // 触控板驱动遗失
                if (!driverUpdate["touchpadexist"])
                {
                    //触控板驱动遗失
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["TPUndetect"]
                    };
                    issues.Add(issue);
                }
                // 触控板驱动不是最新
                if (driverUpdate["touchpadneedupdate"])
                {
                    // 触控板驱动不是最新
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["TPDriverUpdate"]
                    };
                    issues.Add(issue);
                }

            }
            catch
            {
            }
            return issues;
        }

        // 检查无线网络失效问题
        public List<WizardPage.Issue> getWifiIssue()
        {
            // Follows getTPIssue. A WifiStatus of False, from a clear bit 7 in column 77, gives a
            // WifiHotkey issue with wifiFnKey as its detail, and the WLAN driver checks follow.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {

                // EC记录WifiStatus
                if (ecInfo.ContainsKey("WifiStatus") && !Boolean.Parse(ecInfo["WifiStatus"].ToString()))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.WifiHotkey.ToString(),
                        issueDesc = (string)langDict["WifiOff"],
                        issueDetail = ModelPreference.Instance.wifiFnKey
                    };
                    issues.Add(issue);
                }

                //检查无线网卡驱动信息
                Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
                if (!driverUpdate["wlanexist"])
                {
                    // 无线网卡驱动遗失
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["WifiUndetect"]
                    };
                    issues.Add(issue);
                }
                // 无线网卡驱动不是最新
                if (driverUpdate["wlanneedupdate"])
                {
                    // 无线网卡驱动不是最新
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["WifiDriverUpdate"]
                    };
                    issues.Add(issue);
                }

            }
            catch
            {
            }
            return issues;
        }

        // 检查外接电源问题
        public List<WizardPage.Issue> getChargerIssue()
        {
            // ChargerState is read without a ContainsKey check. If parseEC failed before writing
            // it, the lookup throws and the list comes back empty.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {
                // 充电器过流或异常断开问题
                if (!ecInfo["ChargerState"].Equals("0"))
                {
                    // Any state other than the exact text "0" counts. A state of "3" puts 3 into
                    // the ChargeError text at its {0} placeholder.
                    string msg = string.Format((string)langDict["ChargeError"], (string)ecInfo["ChargerState"]);
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = msg
                    };
                    issues.Add(issue);
                }
            }
            catch
            {
            }
            return issues;
        }

        // 获取画布内所需数据
        public Dictionary<string, object> getTempInfo()
        {
            // Copies in a fixed order and stops at the first missing key. The CPU keys come first
            // and come from parseEC, so if parseEC failed the result is empty even when parseGpu
            // wrote the VGA keys.
            Dictionary<string, object> TempInfo = new Dictionary<string, object>();
            try
            {
                TempInfo["CPUStartTemp"] = cpuInfo["CPUStartTemp"];
                TempInfo["CPUEndTemp"] = cpuInfo["CPUEndTemp"];
                TempInfo["CPUMaxTemp"] = cpuInfo["CPUMaxTemp"];
                // The list itself is handed over, not copied, so the caller gets the same
                // List<float> held in cpuInfo, and likewise for the VGA list.
                TempInfo["CPUTempList"] = cpuInfo["CPUTempList"];
                TempInfo["VGAStartTemp"] = vgaInfo["VGAStartTemp"];
                TempInfo["VGAEndTemp"] = vgaInfo["VGAEndTemp"];
                TempInfo["VGAMaxTemp"] = vgaInfo["VGAMaxTemp"];
                TempInfo["VGATempList"] = vgaInfo["VGATempList"];
            }
            catch
            {
            }
            return TempInfo;
        }

        // 提升常规运行环境项，不在这里设置Driver Info，和CollectionPage分离开
        public List<WizardPage.Issue> getSystemIssue()
        {

            // The only check is whether SysEvent.txt exists beside the executable.
            // prepareUploadZip moves that file into the staging folder, so after it runs this
            // returns no issue until the file exists again.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {
                // 查看是否需要上传日志
                string logFilePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "SysEvent.txt");
                if (File.Exists(logFilePath))
                {

                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["LogCollect"]
                    };
                    issues.Add(issue);

                }
            }
            catch
            {
            }
            return issues;
        }

        // 分数项异常处理
        public List<WizardPage.Issue> getScoreIssue(float cpuScore, float gpuScore)
        {
            // Adds one CPU entry and one GPU entry, OK or Bad, unless an exception ends the list.
            // The rest repeats getLagIssue's power, down-frequency and graphics driver checks,
            // without its overload and network checks.
            List<WizardPage.Issue> issues = new List<WizardPage.Issue>();
            try
            {
                // CPU分数低下
                if (cpuScore >= ModelPreference.Instance.cpuScoreLow)
                {
                    // A score equal to the threshold counts as OK. With cpuScoreLow at 1000, a
                    // score of 1000 gives CpuScoreOK and 999.5 gives CpuScoreBad.
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["CpuScoreOK"]
                    };
                    issues.Add(issue);
                }
                else
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["CpuScoreBad"]
                    };
                    issues.Add(issue);
                }

                // GPU分数低下
                if (gpuScore >= ModelPreference.Instance.gpuScoreLow)
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["GpuScoreOK"]
                    };
                    issues.Add(issue);
                }
                else
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["GpuScoreBad"]
                    };
                    issues.Add(issue);
                }

                //PowerMode
                if (ecInfo.ContainsKey("PowerSource") && ecInfo["PowerSource"].Equals("DC"))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["DCMode"]
                    };
                    issues.Add(issue);

                }
                if (ecInfo.ContainsKey("SilenceMode") && ecInfo["SilenceMode"].Equals("PowerSavingOn"))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["PowerSaving"]
                    };
                    issues.Add(issue);
                }
                // 降频
                if ((cpuInfo.ContainsKey("CPUDownEvent") && Boolean.Parse(cpuInfo["CPUDownEvent"].ToString())) || (vgaInfo.ContainsKey("VGADownEvent") && Boolean.Parse(vgaInfo["VGADownEvent"].ToString())))
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["DownFrequency"]
                    };
                    issues.Add(issue);

                }
                //查询显卡驱动版本
                Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
                if (!driverUpdate["nvexist"])
                {
                    //显卡驱动遗失
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["VGAUndetect"]
                    };
                    issues.Add(issue);

                }
                if (driverUpdate["nvneedupdate"])
                {
                    WizardPage.Issue issue = new WizardPage.Issue()
                    {
                        type = WizardPage.IssueType.Normal.ToString(),
                        issueDesc = (string)langDict["VGADriverUpdate"]
                    };
                    issues.Add(issue);
                }

            }
            catch
            {
            }
            return issues;
        }
        public void prepareUploadZip()
        {
            try
            {
                // UploadDir beside the executable is the staging folder. It remains between calls
                // when no zip is made, so files staged earlier are included in a later zip.
                string filePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "UploadDir");

                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }

                // 复制dump
                string[] dumpFiles = Directory.GetFiles("C:\\Windows", "*.DMP");
                // A failure on one dump ends this loop and leaves the remaining dumps in place,
                // but the rest of the method still runs.
                try
                {
                    // Directory.GetFiles without a search option lists only the top level of
                    // C:\Windows.
                    foreach (string file in dumpFiles)
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Only dumps under 50 MiB (52,428,800 bytes) are taken; larger ones stay
                        // where they are.
                        if (fileInfo.Length < 50 * 1024 * 1024)
                        {
                            // For a path such as C:\Windows\Name.DMP the split gives "C:",
                            // "Windows" and "Name.DMP", so index 2 is the file name.
                            string[] fileName = file.Split('\\');
                            string destPath = string.Format(@"{0}\{1}", filePath, fileName[2]);
                            if (!File.Exists(destPath))
                            {
                                File.Copy(file, destPath);
                            }
                            // The source is deleted even when a file of the same name was already
                            // staged, so each dump is taken from C:\Windows once.
                            File.Delete(file);
                        }
                    }
                }
                catch
                {

                }
                // 针对log的处理
                string logFilePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "SysEvent.txt");
                string destFilePath = string.Format(@"{0}\SysEvent.txt", filePath);
                // The log is moved only when no staged copy exists; otherwise it stays beside the
                // executable.
                if (File.Exists(logFilePath) && !File.Exists(destFilePath))
                {
                    File.Copy(logFilePath, destFilePath);
                    File.Delete(logFilePath);
                }


                // copy EC.csv
                string ecFilePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "EC.csv");
                string destEcFilePath = string.Format(@"{0}\EC.csv", filePath);
                // EC.csv is copied, not moved, so it stays in the base directory where parseEC
                // reads it.
                if (File.Exists(ecFilePath))
                {
                    if (!File.Exists(destEcFilePath))
                    {
                        File.Copy(ecFilePath, destEcFilePath);
                    }
                }
                //打包上传文件
                string zipPath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "Upload.zip");
                // ZipFile.CreateFromDirectory throws IOException when the destination file already
                // exists, so an old archive is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                // The limit applies to the whole staging folder, including files left from earlier
                // calls; above 50 MiB no zip is made this time.
                if(DirSize(new DirectoryInfo(filePath)) < 50 * 1024 * 1024)
                {
                    // 打包
                    System.IO.Compression.ZipFile.CreateFromDirectory(filePath, zipPath);
                    // The staging folder is removed only once the zip holds its files; otherwise
                    // the dumps stay in it.
                    Directory.Delete(filePath, true);
                }

            }
            catch(Exception e)
            {
                // Errors are only written to the console, and the staging folder may keep whatever
                // was moved into it before the error.
                Console.WriteLine(e.ToString());
            }
        }

        // 按照ETL约定格式写入数据
        public Newtonsoft.Json.Linq.JObject prepareUploadJson(string testItem, List<WizardPage.Issue> issues)
        {
            // Builds the report in a fixed key order: TestItem, TestResult, DownloadLink, then the
            // issue sections, with FPS between LagIssue and ChargerIssue.
            Newtonsoft.Json.Linq.JObject jsonCreator = new Newtonsoft.Json.Linq.JObject();

            jsonCreator.Add("TestItem", testItem);

            Newtonsoft.Json.Linq.JArray issueList = new Newtonsoft.Json.Linq.JArray();

            // Only each issue's issueDesc goes into the report; its type and detail are left out.
            foreach (WizardPage.Issue issue in issues)
            {
                issueList.Add(issue.issueDesc);
            }
            //FPS
            Newtonsoft.Json.Linq.JObject FpsList = new Newtonsoft.Json.Linq.JObject();
            foreach (string key in fpsInfo.Keys)
            {
                // Each stored FPS JObject is turned into JSON text and parsed again into a new
                // JObject.
                FpsList.Add(key, Newtonsoft.Json.Linq.JObject.Parse(fpsInfo[key].ToString()));
            }

            // With no issues, TestResult is the localized TestResultOK string; otherwise it is the
            // array of descriptions, so its JSON type depends on the outcome.
            if (issueList.Count() == 0)
            {
                jsonCreator.Add("TestResult", (string)langDict["TestResultOK"]);
            }
            else
            {
                jsonCreator.Add("TestResult", issueList);
            }

            jsonCreator.Add("DownloadLink", ModelPreference.Instance.downloadLink);

            // Each section builder adds entries in order inside a try, so a missing key ends that
            // section with only the entries added before it.
            jsonCreator.Add("LagIssue", getLagObj());
            jsonCreator.Add("FPS", FpsList);
            jsonCreator.Add("ChargerIssue", getChargerObj());
            jsonCreator.Add("TempIssue", getTempObj());
            jsonCreator.Add("TPIssue", getTPObj());
            jsonCreator.Add("ScoreIssue", getScoreObj());
            jsonCreator.Add("WifiIssue", getWifiObj());


            return jsonCreator;
        }

        // LagIssue固定格式
        Newtonsoft.Json.Linq.JObject getLagObj()
        {
            // queryDriverInfo is called before the try, so an exception from it reaches the caller
            // of prepareUploadJson. The same holds in getTPObj, getWifiObj and getScoreObj.
            Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // CPUDownEvent comes from parseEC. When parseEC failed, this first lookup throws
                // and the section stays empty, including the keys that parseCpu and parseGpu did
                // write.
                child.Add("CPUDownFreq", cpuInfo["CPUDownEvent"].ToString());
                child.Add("GPUDownFreq", vgaInfo["VGADownEvent"].ToString());
                child.Add("CPUOverload", cpuInfo["CPUOverload"].ToString());
                child.Add("GPUOverload", vgaInfo["VGAOverload"].ToString());
                child.Add("CPUPStateHigh", cpuInfo["CPUDown"].ToString());
                child.Add("GPUPStateHigh", vgaInfo["VGADown"].ToString());

                child.Add("VGAExist", driverUpdate["nvexist"].ToString());
                child.Add("VGANeedUpdate", driverUpdate["nvneedupdate"].ToString());

            }
            catch
            {


            }
            return child;
        }

        // ChargerIssue固定格式
        Newtonsoft.Json.Linq.JObject getChargerObj()
        {
            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // The raw charger state from the last EC row, or an empty object when parseEC
                // never set it.
                child.Add("StatusCode", ecInfo["ChargerState"].ToString());


            }
            catch
            {

            }
            return child;
        }

        // TPIssue固定格式
        Newtonsoft.Json.Linq.JObject getTPObj()
        {
            Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();
            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // TPEnable comes first, so when it is missing the touchpad driver entries are left
                // out too.
                child.Add("TPEnable", ecInfo["TPStatus"].ToString());

                child.Add("TPExist", driverUpdate["touchpadexist"].ToString());
                child.Add("TPNeedUpdate", driverUpdate["touchpadneedupdate"].ToString());


            }
            catch
            {
            }
            return child;
        }

        // WifiIssue固定格式
        Newtonsoft.Json.Linq.JObject getWifiObj()
        {
            Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();

            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // WifiEnable comes first, so when it is missing the WLAN driver entries are left
                // out too.
                child.Add("WifiEnable", ecInfo["WifiStatus"].ToString());
                child.Add("WifiExist", driverUpdate["wlanexist"].ToString());
                child.Add("WifiNeedUpdate", driverUpdate["wlanneedupdate"].ToString());
            }
            catch
            {
            }
            return child;
        }

        Newtonsoft.Json.Linq.JObject getTempObj()
        {
            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                Newtonsoft.Json.Linq.JArray cpuTempList = new Newtonsoft.Json.Linq.JArray();
                // The casts need the exact List<float> type that parseEC and parseGpu store. The
                // values are copied one by one into new JArrays.
                List<float> cpuList = (List<float>)cpuInfo["CPUTempList"];

                for (int i = 0; i < cpuList.Count(); i++)
                {
                    cpuTempList.Add(cpuList[i]);
                }

                Newtonsoft.Json.Linq.JArray vgaTempList = new Newtonsoft.Json.Linq.JArray();
                List<float> vgaList = (List<float>)vgaInfo["VGATempList"];
                for (int i = 0; i < vgaList.Count(); i++)
                {
                    vgaTempList.Add(vgaList[i]);
                }

                // The temperatures go out as text. GPU values stay "-1" where parseGpu found none,
                // and CPU values are 0 for an empty EC file.
                child.Add("CpuStartT", cpuInfo["CPUStartTemp"].ToString());
                child.Add("CpuEndT", cpuInfo["CPUEndTemp"].ToString());
                child.Add("CpuMaxT", cpuInfo["CPUMaxTemp"].ToString());
                child.Add("CpuTempList", cpuTempList);
                child.Add("GpuStartT", vgaInfo["VGAStartTemp"].ToString());
                child.Add("GpuEndT", vgaInfo["VGAEndTemp"].ToString());
                child.Add("GpuMaxT", vgaInfo["VGAMaxTemp"].ToString());
                child.Add("GpuTempList", vgaTempList);

            }
            catch
            {

            }

            return child;
        }

        Newtonsoft.Json.Linq.JObject getScoreObj()
        {
            Dictionary<string, Boolean> driverUpdate = SoftwareInfoCollect.Instance.queryDriverInfo();

            Newtonsoft.Json.Linq.JObject child = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // SilenceMode and PowerSource exist only when the last EC row had those cells
                // filled. If SilenceMode is missing, the whole section is empty.
                child.Add("SilenceMode", ecInfo["SilenceMode"].ToString());
                child.Add("PowerSource", ecInfo["PowerSource"].ToString());
                child.Add("VGAExist", driverUpdate["nvexist"].ToString());
                child.Add("VGANeedUpdate", driverUpdate["nvneedupdate"].ToString());

            }
            catch
            {
            }
            return child;
        }

    }
}
