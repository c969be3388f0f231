/*
 * Runs a hidden notification window behind a system tray icon. The constructor builds the tray
 * menu and watches the program folder for the program's own executable being deleted. It also runs
 * an update check now and at most once more on a randomised timer, and starts a six-second timer
 * that connects to an MQTT broker. Each tick reads device details from the registry, falling back
 * to a network card address, then reconnects and subscribes to device, model and broadcast topics.
 * This stops after three successful connects or the first received message. Incoming JSON messages
 * pass a timestamp filter kept in the registry, then are shown in the window, opened in the
 * browser or shown in an embedded web view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Forms = System.Windows.Forms;
using System.Windows.Input;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GamingWizardSettings;
using System.Web;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace VelveVan
{
    public partial class MainWindow : Window
    {
        private Forms.NotifyIcon notifyIcon;
        private Forms.Timer mqttTimer;
        /// <summary>
        /// Counts only connects that got through every subscription; MqttTimer_Tick stops its timer
        /// once this reaches 3.
        /// </summary>
        private int times;
        private MqttClient Mqtt;
        /// <summary>
        /// The device id is used both in the client id and as a topic name. It comes from the
        /// registry or, failing that, a network card address.
        /// </summary>
        private static string NB_SN ="";
        private static string OTAver = "";
        private string NB_Model = "";
        private string UserEmail = "";
        /// <summary>
        /// Sets up the tray icon, watcher and timers, then hides itself; the window is only shown
        /// later for a received message.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // notifyIcon class is not part of the WPF. We need to add reference of Forms explicitly
            // Similarly we can also use other UI components of Windows Form.

            Forms.ContextMenu contextMenu = new Forms.ContextMenu();
            // The Launch item and a double-click on the icon share one handler; both item texts
            // are looked up in application resources by key.
            Forms.MenuItem item = new Forms.MenuItem();
            item.Click += notifyIcon_DoubleClick;
            item.Text = FindResource("Launch").ToString();
            contextMenu.MenuItems.Add(item);
            item = new Forms.MenuItem();
            item.Click += item_ExitClick;
            item.Text = FindResource("Exit").ToString();
            contextMenu.MenuItems.Add(item);

            notifyIcon = new Forms.NotifyIcon
            {
                ContextMenuStrip = new Forms.ContextMenuStrip(),
                Icon = Properties.Resources.mr_system_icon,
                Visible = true
            };
            notifyIcon.ContextMenu = contextMenu;
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
            this.Closing += MainWindow_Closing;
            // Fires when balloon is disappeared.
            notifyIcon.BalloonTipClosed += (sender, e) =>
            {
                // Once a balloon tip closes, the icon is hidden and disposed, so its tray entry
                // goes away.
                var thisIcon = (Forms.NotifyIcon)sender;
                thisIcon.Visible = false;
                thisIcon.Dispose();
            };

            // The watcher exists only so the process can end when its own executable is deleted
            // from this folder.
            FileSystemWatcher fsw = new FileSystemWatcher(System.AppDomain.CurrentDomain.BaseDirectory);
            fsw.Deleted += fsw_Deleted;
            fsw.EnableRaisingEvents = true;

            // Check for update
            CheckUpdate();

            DispatcherTimer CheckTimer = new DispatcherTimer();
            // Random.Next(600, 1200) yields 600 to 1199, times 1000 ms, so the next try comes
            // after roughly 10 to 20 minutes.
            CheckTimer.Interval = TimeSpan.FromMilliseconds(new Random().Next(600, 1200) * 1000);
            CheckTimer.Tick += (s, args) =>
            {
                // The timer repeats only while offline; after one check with the network up it
                // stops, so at most one extra check runs.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    CheckUpdate();
                    CheckTimer.Stop();
                }
                else
                {
                    CheckTimer.Interval = TimeSpan.FromMilliseconds(new Random().Next(600, 1200) * 1000);
                }
            };
            CheckTimer.Start();

            // Check for message
            mqttTimer = new Forms.Timer { Interval = 6000 };
            mqttTimer.Tick += MqttTimer_Tick;
            mqttTimer.Start();
            // Called directly so the first connect attempt does not wait six seconds for the first
            // tick.
            MqttTimer_Tick(null, null);

            Hide();
        }

        private void MqttTimer_Tick(object sender, EventArgs e)
        {
            if (times >= 3)
            {
                mqttTimer.Stop();
                return;
            }

            if (NetworkInterface.GetIsNetworkAvailable())
            {
                try
                {
                    // Details are reread on every tick. If the key cannot be opened, the exception
                    // is swallowed and the previous values stay.
                    using (var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                    {
                        NB_SN = reg.GetValue("SerialNumber") == null ? "" : reg.GetValue("SerialNumber").ToString();
                        NB_Model = reg.GetValue("Model") == null ? "" : reg.GetValue("Model").ToString();
                        UserEmail = reg.GetValue("UserEmail") == null ? "" : reg.GetValue("UserEmail").ToString();
                        OTAver = reg.GetValue("OTAVersion") == null ? "" : reg.GetValue("OTAVersion").ToString();
                    }
                }
                catch
                {
                }
                if (string.IsNullOrWhiteSpace(NB_SN))
                {
                    // Find a physically connected network interface
                    List<string> macs = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(sub_nic => sub_nic.OperationalStatus == OperationalStatus.Up
                            && (sub_nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || sub_nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                        .OrderBy(sub_nic => sub_nic.NetworkInterfaceType)
                        .Select(sub_nic => sub_nic.GetPhysicalAddress().ToString()).ToList();
                    // Only wired or Wi-Fi interfaces that are up count. Ordering by the enum puts
                    // Ethernet (6) before Wireless80211 (71), so a wired card wins. With none, the
                    // tick ends without connecting or counting.
                    if (macs.Count == 0)
                    {
                        return;
                    }
                    // PhysicalAddress.ToString gives hex digits without separators, e.g.
                    // 001A2B3C4D5E.
                    NB_SN = macs[0];
                }
                NB_SN = NB_SN.Replace(" ", "");
                // An empty model falls back to the Others topic.
                NB_Model = string.IsNullOrWhiteSpace(NB_Model) ? "Others" : NB_Model;
                if (Mqtt != null && Mqtt.IsConnected)
                {
                    Mqtt.Disconnect(); // one session at a time: a new one with the same id would drop it
                }
                // A fresh client without TLS is built each tick, with no certificate.
                Mqtt = new MqttClient(Constant.MqttServer, Constant.MqttServerPort, false, null);
                try
                {
                    Mqtt.MqttMsgPublishReceived += Mqtt_MqttMsgPublishReceived;
                    // The client id is the fixed prefix plus the device id, with empty
                    // credentials. cleanSession false lets the broker keep the session between
                    // connects, and keepAlive is 0.
                    Mqtt.Connect("TORRETRO_" + NB_SN, "", "", false, 0);
                    // All three subscriptions use QoS 1, so a message can arrive twice. The
                    // handler's timestamp check drops a repeat unless its timestamp is -1.
                    Mqtt.Subscribe(new string[] { NB_SN }, new byte[] { 1 }); // Subscribe device id
                    // Spaces in the model become underscores, e.g. Model A becomes topic Model_A.
                    Mqtt.Subscribe(new string[] { NB_Model.Replace(" ", "_") }, new byte[] { 1 }); // Subscribe machine model
                    Mqtt.Subscribe(new string[] { "AllNews" }, new byte[] { 1 }); // Subscrie newsletter
                    times++;
                }
                catch
                {
                    // Any connect or subscribe failure drops the client, and the next tick builds
                    // a new one.
                    Mqtt = null;
                }
            }
        }
        /// <summary>
        /// Raised on the MQTT client's thread, so all work is marshalled to the UI thread. Any
        /// failure, including malformed JSON, is swallowed and the message is dropped.
        /// </summary>
        private void Mqtt_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            this.Dispatcher.Invoke(() => {
                try
                {
                    // The first received message stops further reconnect ticks.
                    mqttTimer.Stop();
                    // The payload is HTML-decoded, then anything after the last closing brace is
                    // cut off: {...} followed by stray bytes keeps only {...}.
                    var jsonStr = HttpUtility.HtmlDecode(Encoding.UTF8.GetString(e.Message));
                    if (jsonStr.Length > jsonStr.LastIndexOf('}') + 1)
                    {
                        jsonStr = jsonStr.Remove(jsonStr.LastIndexOf('}') + 1);
                    }
                    json result = new JavaScriptSerializer().Deserialize<json>(jsonStr);
                    bool IsNewMessage = false;
                    using (var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                    {
                        if (reg != null)
                        {
                            int storedTimestamp = reg.GetValue("Timestamp") == null ? 0 : Convert.ToInt32(reg.GetValue("Timestamp"));
                            // The value perfectclear resets the stored timestamp to 0 and shows
                            // nothing, so any later positive timestamp counts as new.
                            if (result.Timestamp == "perfectclear")
                            {
                                reg.SetValue("Timestamp", 0);
                            }
                            else
                            {
                                // With 100 stored: 150 is shown and stored, while 100 or 90 is
                                // ignored. -1 is shown and not stored; a missing or blank
                                // timestamp also becomes -1. Non-numeric text is ignored. Without
                                // the registry key nothing is shown.
                                int msgTimestamp = -2;
                                IsNewMessage = int.TryParse(result.Timestamp, out msgTimestamp);
                                if (IsNewMessage)
                                {
                                    IsNewMessage = (msgTimestamp == -1 || msgTimestamp > storedTimestamp);
                                    if (msgTimestamp > storedTimestamp)
                                    {
                                        reg.SetValue("Timestamp", result.Timestamp);
                                    }
                                }
                            }
                        }
                    }

                    if (IsNewMessage)
                    {
                        Title.Content = result.Title;
                        if (!string.IsNullOrEmpty(result.Url))
                        {
                            // Device details are URL-encoded and appended. A URL that already has
                            // a query gets &DeviceSN=..., one without gets ?DeviceSN=....
                            string parameters = "DeviceSN=" + HttpUtility.UrlEncode(NB_SN) + "&Model=" + HttpUtility.UrlEncode(NB_Model) + "&UserID=" + HttpUtility.UrlEncode(UserEmail) + "&OTAver=" + HttpUtility.UrlEncode(OTAver);
                            result.Url = result.Url + (result.Url.Contains("?") ? "&" + parameters : "?" + parameters);
                        }
                        // Any other Type shows nothing; POP_URL and WebFrame act only on http or
                        // https URLs.
                        switch (result.Type)
                        {
                            case "Message":
                                // A Message shows text in a 400-high window. The link button
                                // appears only with a UrlTitle and keeps the URL in its Tag for
                                // UrlBtn_Click.
                                Message.Text = result.Message;
                                UrlBtn.Visibility = Visibility.Collapsed;
                                Web.Visibility = Visibility.Collapsed;
                                if (!string.IsNullOrEmpty(result.UrlTitle))
                                {
                                    UrlBtn.Visibility = Visibility.Visible;
                                    UrlBtn.Content = result.UrlTitle;
                                    UrlBtn.Tag = result.Url;
                                }
                                Height = 400;
                                Show();
                                break;
                            case "POP_URL":
                                if (IsWebUrl(result.Url))
                                {
                                    // Opens the URL through the shell without showing the window.
                                    Process.Start(result.Url);
                                }
                                break;
                            case "WebFrame":
                                if (IsWebUrl(result.Url))
                                {
                                    Message.Text = result.Message;
                                    // WebFrame shows the page in the embedded browser in a taller,
                                    // 600-high window.
                                    Web.Navigate(result.Url);
                                    Web.Visibility = Visibility.Visible;
                                    UrlBtn.Visibility = Visibility.Collapsed;
                                    Height = 600;
                                    Show();
                                }
                                break;
                        }
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Starts vercheck.exe -f from the program folder only when the registry NextCheckTime is
        /// earlier than now. A missing key or value, or an unparseable date, is swallowed and
        /// nothing runs.
        /// </summary>
        private void CheckUpdate()
        {
            try
            {
                if (DateTime.Parse(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constant.prefKey, true).GetValue("NextCheckTime").ToString()) < DateTime.Now)
                {
                    Process p = new Process
                    {
                        StartInfo = new ProcessStartInfo(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "vercheck.exe"), "-f"),
                        EnableRaisingEvents = true
                    };
                    // EnableRaisingEvents lets Exited fire, so the process object is disposed once
                    // the checker ends.
                    p.Exited += (s, args) => p.Dispose();
                    p.Start();
                }
            }
            catch
            {
            }

        }
        private void fsw_Deleted(object sender, FileSystemEventArgs e)
        {
            // Only the file name is compared. The tray icon is removed before exiting so it does
            // not stay in the tray.
            if (e.Name == Constant.AppKeyName + ".exe")
            {
                this.notifyIcon.Visible = false;
                this.notifyIcon.Dispose();
                notifyIcon = null;
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Not a normal cleanup code
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window ends the whole process, so the close button only hides it.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            Environment.Exit(0);
        }

        //Context menu handlers without WPF. You need to add reference of Forms assembly
        private void item_ExitClick(object sender, EventArgs e)
        {
            try
            {
                // Kills every process with the program's key name. A failure leaves the loop, and
                // this process still exits.
                Process[] processes = Process.GetProcessesByName(Constant.AppKeyName);
                foreach (Process process in processes)
                {
                    process.Kill();
                }
            }
            catch
            {
                ;
            }
            Environment.Exit(0);
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // A missing or failing Launcher.exe is ignored.
                Process.Start(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe"));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Shape of the JSON payload; JavaScriptSerializer fills properties by matching names.
        /// </summary>
        public class json
        {
            public string Type { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }
            public string UrlTitle { get; set; }
            public string Url { get; set; }
            /// <summary>
            /// Starts at -1 so a payload without Timestamp counts as new every time; the setter
            /// also maps null or blank to -1.
            /// </summary>
            private string _Timestamp = "-1";
            public string Timestamp
            {
                get
                {
                    return _Timestamp;
                }
                set
                {
                    _Timestamp = string.IsNullOrWhiteSpace(value) ? "-1" : value;
                }
            }
        }

        #region UI Related Function
        private void TITLEBAR_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        /// <summary>
        /// Hides rather than closes, because closing would run MainWindow_Closing and end the
        /// process.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void UrlBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the URL with device parameters, set only for Message payloads that
            // have a UrlTitle.
            string url = UrlBtn.Tag as string;
            if (IsWebUrl(url))
            {
                Process.Start(url);
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs. Relative text or schemes such as file return
        /// false, so message URLs reach Process.Start only as web links.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
        #endregion
    }
}
