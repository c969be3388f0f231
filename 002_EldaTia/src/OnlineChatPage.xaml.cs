/*
 * Hosts an embedded web chat in a WPF user control and feeds it details about the machine. On
 * construction a background worker gathers driver, disk, OS and software entries and posts them to
 * the OTA server with the user's token, model and serial. Its completion handler either shows an
 * error or points the browser at one of two chat URLs, chosen by the user's group. A one-second
 * timer waits for the browser to have a source, silences script errors, starts the close watcher
 * and, on the chat page, strips page elements and starts a 1.5-second poll that injects the user
 * info message. The close watcher closes the enclosing popup once the browser's source becomes
 * null.
 */
namespace EldaTia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using System.Windows.Threading;
    using GamingWizardSettings;
    using Library;
    using Microsoft.CSharp.RuntimeBinder;
    using mshtml;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class OnlineChatPage : UserControl
    {
        /// <summary>
        /// Created only in the worker's success path and started by the first timer tick that sees
        /// a browser source. It is null until then, which is why the Unloaded handler checks it.
        /// </summary>
        private DispatcherTimer CheckClose;
        /// <summary>
        /// Model sent with the driver upload; replaced by "unknow" when HardwareInfoCollect reports
        /// no product model.
        /// </summary>
        private string ProductModel;
        private string SerialNumber;
        /// <summary>
        /// Set after the first header-based send, so that send happens once per page instance; the
        /// pcinfo trigger ignores this flag.
        /// </summary>
        private bool PersonalInfoSent;

        public OnlineChatPage()
        {
            InitializeComponent();

            try
            {
                // Writes the browser emulation value for this app's executable through both
                // Registry constructor forms; any failure is swallowed so the page still loads.
                new Library.Registry(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION\").SetValue((GamingWizardSettings.Constant.AppKeyName + ".exe"), @"11001", Microsoft.Win32.RegistryValueKind.DWord);
                new Library.Registry(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION\", true).SetValue((GamingWizardSettings.Constant.AppKeyName + ".exe"), @"11001", Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }

            this.ProductModel = HardwareInfoCollect.getModel();
            this.SerialNumber = HardwareInfoCollect.getSerialNum();

            if (!HardwareInfoCollect.isProductModelExist())
            {
                this.ProductModel = "unknow";
            }

            // The upload runs on a worker thread. Its completed handler runs back on the UI thread
            // and is the only place that sets the browser source, so the chat opens only after the
            // upload finishes or fails.
            var DriverCheckWorker = new BackgroundWorker();
            DriverCheckWorker.DoWork += DriverCheckWorker_DoWork;
            DriverCheckWorker.RunWorkerCompleted += DriverCheckWorker_RunWorkerCompleted;
            DriverCheckWorker.RunWorkerAsync();

            // first is captured by the tick closure and becomes false after the first tick that
            // sees a source, so the one-time steps below run only once.
            bool first = true;
            var MyTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1000) };
            
            MyTimer.Tick += (ss, argss) =>
            {
                // Ticks do nothing until the worker's completion sets Source. CheckClose is
                // therefore already created when it is started below, because both are set in the
                // same UI-thread handler.
                if (this.webBrowser.Source == null)
                {
                    return;
                }

                if (first)
                {
                    // Done once the browser has a source; HideScriptErrors returns without effect
                    // if the underlying COM object is not available yet.
                    HideScriptErrors(webBrowser, true);
                    CheckClose.Start();
                }

                // Only the chat page gets trimmed and polled, and the 1.5-second poll is started
                // only if this holds on the very first tick with a source.
                if (this.webBrowser.Source.AbsolutePath.Contains("chatbox"))
                {
                    RemoveElement("top_close");
                    RemoveElement("adLeftBotm");
                    RemoveElement("logo");
                    RemoveElement("adLeftBotm");
                    RemoveElement("live800");

                    // Repeats the removals and watches the chat state. It stops itself once the
                    // source is cleared or the control is no longer loaded, which the Unloaded
                    // handler does not cover.
                    var timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(1500);
                    timer.Tick += (s, args) => {
                        try
                        {
                            if (this.webBrowser.Source == null || !this.IsLoaded)
                            {
                                timer.Stop();
                                return;
                            }

                            RemoveElement("adLeftBotm");
                            RemoveElement("top_close");

                            // Throws if headerBox is missing; the outer catch then skips this
                            // tick, and the poll retries 1.5 s later.
                            string headerBoxStr = ((mshtml.HTMLDocument)webBrowser.Document).getElementById("headerBox").innerText;
                            mshtml.IHTMLElement content = ((mshtml.HTMLDocument)webBrowser.Document).getElementById("feedContent");
                            // An empty header together with no feedContent element means the chat
                            // did not come up, so the page is reloaded from its current source.
                            if (headerBoxStr == "" || headerBoxStr == null)
                            {
                                if (content == null)
                                {
                                    this.webBrowser.Navigate(this.webBrowser.Source);
                                }
                            }
                            else
                            {
                                // Sends automatically once the header text no longer contains
                                // "..."; PersonalInfoSent limits this to a single send.
                                if (!headerBoxStr.Contains("...") && !this.PersonalInfoSent)
                                {
                                    this.SendUserInfo();
                                    this.PersonalInfoSent = true;
                                }

                                try
                                {
                                    // Whenever the last paragraph's text is exactly pcinfo, the
                                    // message is sent again on every tick while that remains the
                                    // last paragraph. An empty paragraph list makes Last throw,
                                    // and that is caught.
                                    if (((mshtml.HTMLDocument)webBrowser.Document).getElementsByTagName("p").Cast<mshtml.IHTMLElement>().Last().innerText == "pcinfo")
                                    {
                                        this.SendUserInfo();
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    };

                    if (first)
                    {
                        timer.Start();
                    }
                }

                first = false;
            };

            MyTimer.Start();
            // The inner poll timer is not stopped here; it stops itself on its next tick through
            // the IsLoaded check.
            this.Unloaded += (s, args) =>
            {
                MyTimer.Stop();
                if (CheckClose != null)
                {
                    CheckClose.Stop();
                }
            };
        }

        void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
        }


        /// <summary>
        /// Builds the message from the hello resource, filling in serial number, machine type and
        /// email as {0}, {1} and {2}, then appends the user's group in parentheses. It writes this
        /// into a frame body and into the inputbox element, then clicks enter. A missing frame or
        /// element throws to the caller, and the poll's catch absorbs it.
        /// </summary>
        private void SendUserInfo()
        {
            string PCinfoMsg = String.Format(
                this.FindResource("hello").ToString()
                , HardwareInfoCollect.getSerialNum()
                , HardwareInfoCollect.getMachineType()
                , RegUserPrefs.Instance.userEmail
                );

            var doc = this.webBrowser.Document as mshtml.HTMLDocument;
            dynamic frames = doc.parentWindow.frames;
            IHTMLDocument2 frameDoc;

            object frameIndex = 0;
            // Frame 0 is used unless its body already holds 10 or more characters of HTML, in
            // which case frame 1 is used; for example, a body of 4 characters keeps frame 0.
            frameDoc = ((IHTMLWindow2)frames.item(ref frameIndex)).document as IHTMLDocument2;

            if (frameDoc.body.innerHTML != null && frameDoc.body.innerHTML.Length >= 10)
            {
                frameIndex = 1;
                frameDoc = ((IHTMLWindow2)frames.item(ref frameIndex)).document as IHTMLDocument2;
            }
            frameDoc.body.innerHTML = PCinfoMsg + "(會員等級:" + RegUserPrefs.Instance.group + ")。";

            doc.getElementById("inputbox").innerHTML = PCinfoMsg + "(會員等級:" + RegUserPrefs.Instance.group + ")。";
            ((mshtml.HTMLDocument)webBrowser.Document).getElementById("enter").click();
        }

        /// <summary>
        /// Removes the element with the given id from the chat document. A missing id makes the
        /// lookup yield null, and the resulting exception is swallowed, so repeated calls for the
        /// same id do nothing.
        /// </summary>
        void RemoveElement(string id)
        {
            try
            {
                mshtml.IHTMLDOMNode node = ((mshtml.HTMLDocument)webBrowser.Document).getElementById(id) as mshtml.IHTMLDOMNode;
                node.parentNode.removeChild(node);

                dynamic l = node.parentNode.attributes;
                l("Hidden", "Hidden");
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread after the upload. On success it switches from the waiting view to
        /// the chat view, builds the query, picks a URL and creates the close watcher; on failure
        /// it shows a message in the warning panel.
        /// </summary>
        void DriverCheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                this.Chating.Visibility = Visibility.Visible;
                this.Waiting.Visibility = Visibility.Hidden;

                // The query string is URL-encoded twice, so it survives one decoding step intact.
                // For example, "a b" becomes "a+b" and then "a%2bb". The access token stays out of
                // it: the chat service needs no credential of the user.
                string memo = HttpUtility.UrlEncode(
                                HttpUtility.UrlEncode(
                                    String.Format(
                                        "userId={0}&name={1}&memo={2}",
                                        HardwareInfoCollect.getModel()
                                        , RegUserPrefs.Instance.userNickName
                                        , "solrero:" + RegUserPrefs.Instance.userEmail + ":" + HardwareInfoCollect.getSerialNum()
                                    )
                                    , Encoding.UTF8
                                )
                            );

                // Called with the stored token before RegUserPrefs.Instance.group is read below;
                // its return value is not used here.
                UserDataAPI.Instance.getUserInfo(RegUserPrefs.Instance.userToken);

                // The group comparison ignores case, so "Normal_User" also gets chatUrl2. Every
                // other group, including an empty one, gets chatUrl1.
                if (RegUserPrefs.Instance.group.ToLower() == "normal_user")
                {
                    this.webBrowser.Source = new Uri(GamingWizardSettings.Constant.chatUrl2 + memo);
                }
                else
                {
                    this.webBrowser.Source = new Uri(GamingWizardSettings.Constant.chatUrl1 + memo);
                }

                // Created only once per page instance; the 500 ms watcher is started by the first
                // tick of the one-second timer.
                if (CheckClose == null)
                {
                    this.CheckClose = new DispatcherTimer();
                    this.CheckClose.Interval = TimeSpan.FromMilliseconds(500);
                    this.CheckClose.Tick += (s, args) => {
                        // A null source is the signal to close: the watcher stops, climbs the
                        // logical tree to the enclosing BasePopup, closes it and clears the main
                        // window's popup grid. The page must sit under a BasePopup, because the
                        // loop has no other exit.
                        if (this.webBrowser.Source == null)
                        {
                            this.CheckClose.Stop();
                            DependencyObject parent = this;
                            while (!(parent is BasePopup))
                            {
                                parent = LogicalTreeHelper.GetParent(parent);
                            }
                            ((BasePopup)parent).closeBtnClick(null, null);
                            MainWindow.Instance.PopupGrid.Children.Clear();
                        }
                    };
                }
            }
            else
            {
                try {
                    // Messages that mention the OTA domain are replaced with the localized
                    // NetworkFail text. Other WebException messages, including the localized ones
                    // thrown by DoWork, are shown as they are. Any other exception type fails the
                    // cast and lands in the catch, which also shows NetworkFail.
                    if (((System.Net.WebException)e.Error).Message.Contains(GamingWizardSettings.Constant.otaDomain))
                    {
                        errormsg.Text = this.FindResource("NetworkFail").ToString();
                    }
                    else
                    {
                        errormsg.Text = ((System.Net.WebException)e.Error).Message;
                    }
                }
                catch
                {
                    errormsg.Text = this.FindResource("NetworkFail").ToString();
                }
                warning.Visibility = Visibility.Visible;
                spin.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Uses reflection to read the WebBrowser's non-public _axIWebBrowser2 field and sets
        /// Silent on that COM object through late binding, which controls script error dialogs. It
        /// returns without effect if the field or its value is absent.
        /// </summary>
        public void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }

        /// <summary>
        /// Runs on the worker thread, so resource lookups go through Dispatcher.Invoke. Exceptions
        /// thrown here reach RunWorkerCompleted as e.Error.
        /// </summary>
        void DriverCheckWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                throw new WebException(Dispatcher.Invoke(() => this.FindResource("NetworkFail")).ToString());
            }

            using (WebClient client = new WebClient())
            {
                NameValueCollection postData = new NameValueCollection();
                postData["access_token"] = RegUserPrefs.Instance.userToken;
                postData["model"] = this.ProductModel;
                postData["os"] = Library.Driver.os;
                postData["os_type"] = Library.Driver.os_type;
                postData["serial_num"] = this.SerialNumber;
                // Local time with a 24-hour clock and zero-padded fields.
                postData["upload_at"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                Library.Driver driverList = new Library.Driver();
                // When the local driver list is empty, it is fetched from the OTA server for this
                // serial and model. If that fails, the empty list is kept and the upload still
                // proceeds.
                if (driverList.AllItems.Count == 0)
                {
                    try
                    {
                        driverList = new Library.Driver(Constant.otaDomain, postData["serial_num"], postData["model"]);
                    }
                    catch { }
                }

                try
                {
                    // Adds this app from its uninstall registry entry unless an item with the same
                    // title is already listed. A missing DisplayName throws and skips the step; a
                    // missing Version falls back to "unknow".
                    string AppName = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Constant.AppKeyName).GetValue("DisplayName").ToString();
                    
                    if (driverList.AllItems.Where(x => x.title == AppName).Count() == 0)
                    {
                        var d = new Driver.DriverItem(new Driver.DriverBaseData()
                        {
                            device_type = "software",
                            title = AppName
                        });

                        try
                        {
                            d.version_software = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Constant.AppKeyName).GetValue("Version").ToString();
                        }
                        catch
                        {
                            d.version_software = "unknow";
                        }
                    
                        driverList.AllItems.Add(d);
                    }
                }
                catch { }

                try
                {
                    // Each HDD record needs at least eight columns: columns 0, 4 and 5 form the
                    // title and columns 6 and 7 the version, joined with slashes. A short record
                    // throws, which ends the loop but keeps the items already added.
                    List<List<string>> hddList = HardwareInfoCollect.Instance.queryHDDInfo();
                    foreach (var hddRecord in hddList)
                    {
                        var d = new Driver.DriverItem(new Driver.DriverBaseData()
                        {
                            device_type = "hdd",
                            title = String.Format("{0}/{1}/{2}", hddRecord[0], hddRecord[4], hddRecord[5])
                        });
                        d.version_system = String.Format("{0}/{1}", hddRecord[6], hddRecord[7]);
                        driverList.AllItems.Add(d);
                    }
                }
                catch { }

                // The OS entry is added first, so it stays even if the software query then fails.
                // Software records use column 0 as the title and column 1 as the version.
                try
                {
                    List<List<string>> softwareList;
                    var d = new Driver.DriverItem(new Driver.DriverBaseData()
                    {
                        device_type = "others",
                        title = HardwareInfoCollect.Instance.getOSName()
                    });
                    d.version_system = HardwareInfoCollect.Instance.getOSArchitecture();
                    driverList.AllItems.Add(d);

                    softwareList = SoftwareInfoCollect.Instance.querySoftwareInfo();
                    foreach (var softwareRecord in softwareList)
                    {
                        d = new Driver.DriverItem(new Driver.DriverBaseData()
                        {
                            device_type = "others",
                            title = String.Format("{0}", softwareRecord[0])
                        });
                        d.version_system = softwareRecord[1];
                        driverList.AllItems.Add(d);
                    }
                }
                catch { }

                try
                {
                    // If serialization fails, driver_data is left out of the form.
                    postData["driver_data"] = new JavaScriptSerializer().Serialize(driverList.AllItems);
                }
                catch { }

                try
                {
                    // The response body is decoded but discarded; only failures affect what
                    // happens next.
                    Encoding.UTF8.GetString(client.UploadValues(Constant.otaDomain + "/api/user_driver", "POST", postData));
                }
                catch (System.Net.WebException we)
                {
                    // A 401 clears the stored prefs, logs out on the UI thread and throws the
                    // localized Unauthorized text so the completion handler shows it. Any other
                    // WebException is swallowed, so the chat still opens after a failed upload.
                    if ((we.Response as System.Net.HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        try
                        {
                            RegUserPrefs.Instance.clear();
                            Dispatcher.Invoke(() => MainWindow.Instance.logoutEvent());
                        }
                        catch { }

                        throw new WebException(Dispatcher.Invoke(() => this.FindResource("Unauthorized")).ToString());
                    }
                }
            }
        }
    }
}
