/*
 * Runs the main window of a desktop support tool that collects hardware details on a background
 * thread, shows them in a list, and opens feature popups such as driver check, chat, wizard, FAQ,
 * settings and account pages. At startup the constructor shows either a register popup or a
 * loading popup and starts a DataCollectThread. The thread's completion callback is marshalled to
 * the UI thread, which fills the list, starts the driver and version checks, and clears the
 * loading popup. All popups share one overlay grid, PopupGrid, and closePopup empties it. A window
 * message hook brings the window forward when another instance signals it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MoWindowsCommonLib;
using System.Collections.Generic;
using System.Threading;
using GamingWizardSettings;
using Library;

namespace EldaTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MoWindow
    {
        /// <summary>
        /// P/Invoke declaration for the shell's change-notification function in Shell32.dll.
        /// </summary>
        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Static handle to the constructed window, exposed as a plain Window for other classes.
        /// </summary>
        public static Window thiswindow;
        /// <summary>
        /// The loading popup currently shown while hardware data is being collected.
        /// </summary>
        private BasePopup LoadingWindow;
        /// <summary>
        /// Backing field for Instance; every constructor run overwrites it with the newest window.
        /// </summary>
        private static MainWindow instance;
        /// <summary>
        /// Collector thread started by the constructor or show_hwinfo; it stays null only after the
        /// register path until collection starts, and showEventPage relies on that.
        /// </summary>
        private Thread dataThread;

        public MainWindow()
        {         
            InitializeComponent();
            instance = this;
            thiswindow = this;

            // Element 0 of GetCommandLineArgs is the executable path, so the first real argument
            // is index 1.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && args[1] == "register")
            {
                // Register path: no collection starts here; it starts when the register popup or a
                // page that replaced it is closed.
                showRegisterPage();
            }
            else
            {
                showLoadingPage();
                // The collector receives collectThreadDone as its completion callback, which later
                // drives prepareComputerInfo.
                DataCollectThread collector = new DataCollectThread(new CollectDoneCb(collectThreadDone));
                dataThread = new Thread(collector.threadProc);
                dataThread.Start();
            }

            // The message hook can only be added once the native window handle exists, hence the
            // SourceInitialized event.
            this.SourceInitialized += new EventHandler(MainWindow_SourceInitialized);
            this.MouseDown += new MouseButtonEventHandler(MainWindow_MouseDown);

            try
            {
                // Calls Delete on a wrapper built for this fixed uninstall key path; any exception
                // is ignored, so a missing key or denied access does not stop startup.
                Registry registry = new Registry("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{31EBEBF4-D3E1-4789-BA38-AC1B9A701472}");
                registry.Delete();
            }
            catch { }
        }

        /// <summary>
        /// Completion callback for DataCollectThread. It posts prepareComputerInfo to the
        /// dispatcher because that method touches controls, which only the UI thread may do.
        /// Background priority lets pending rendering and input run first.
        /// </summary>
        private void collectThreadDone()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                prepareComputerInfo();
            }), DispatcherPriority.Background, null);            
        }

        /// <summary>
        /// Runs on the UI thread after collection and turns the collected data into UI state. Its
        /// order matters: the list and icon are filled, the driver check starts, the overlay with
        /// the loading popup is cleared, and only then are the update and hardware-error popups
        /// added, so the clear does not remove them.
        /// </summary>
        private void prepareComputerInfo()
        {
            // A stored e-mail means a previous login, so only the label state is updated;
            // otherwise a guest login is requested with fixed credentials.
            if (RegUserPrefs.Instance.userEmail.Length > 0)
            {
                loginEvent();
            }
            else
            {
                UserDataAPI.Instance.userLogin("guest@demo.example", "GUEST_PASSWORD_PLACEHOLDER", true);
            }

            try
            {
                // If the key under Constant.prefKey is missing, OpenSubKey returns null and the
                // resulting exception is swallowed, so nothing is written.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constant.prefKey, true))
                {
                    key.SetValue("SerialNumber", HardwareInfoCollect.getSerialNum());
                    key.SetValue("Model", HardwareInfoCollect.getModel());
                }
            }
            catch { }

            List<string> pcSimple = HardwareInfoCollect.Instance.getPCSimpleInfo();
            if(!HardwareInfoCollect.isMULCANDevice)
            {
                // On non-flagged devices, entry 1 of the summary is replaced with the
                // RecognizeFail resource text.
                pcSimple[1] = (string)FindResource("RecognizeFail");
            }
            
            string[] mSimpleInfoLabelStringArray = (string[])FindResource("ComputerInfoArray");
            List<computerInfo> infoArray = new List<computerInfo>();
            // Pairs the first seven labels with the first seven values; both the resource array
            // and pcSimple must hold at least seven items, or the indexer throws here.
            for (int i = 0; i < 7; i++) {
                infoArray.Add(new computerInfo
                {
                    infoKey = mSimpleInfoLabelStringArray[i],
                    infoValue = pcSimple[i]
                });
            }

            infoList.ItemsSource = infoArray;
            string myModel = HardwareInfoCollect.getModel();
            try
            {
                if (HardwareInfoCollect.isMULCANDevice)
                {
                    // Loads "<base dir>\<model>.png" as the device icon.
                    nbIcon.Source = new BitmapImage(new Uri(String.Format("{0}\\{1}.png", AppDomain.CurrentDomain.BaseDirectory, myModel)));
                }
                else
                {
                    // Throwing into the empty catch skips icon loading for non-flagged devices; a
                    // missing image file ends up in the same catch.
                    throw new Exception();
                }
            }
            catch
            {
            }
            // The icon element is made visible whether or not an image was loaded.
            nbIcon.Visibility = Visibility.Visible;

            checkDriverList();

            // Removes the loading popup and any other popup on the overlay.
            PopupGrid.Children.Clear();
            PopupGrid.Visibility = Visibility.Collapsed;
            detailInfoBtn.Visibility = Visibility.Visible;

            // The user name gets a trailing space before it is formatted into the
            // UserComputerLabel resource.
            userLabel.Text = (String.Format((string)FindResource("UserComputerLabel"), HardwareInfoCollect.Instance.getUserName() + " "));
            userLabel.Visibility = System.Windows.Visibility.Visible;

            checkUpdate();

            //如果assistant hardware failed需要 show 告警
            if (!HardwareInfoCollect.bSysInfoRet)
            {
                // bSysInfoRet false adds an error popup on top of the now-cleared overlay.
                showHardwareErrorPage();
            }

            try
            {
                // Starts Tray.exe from the application folder only when no process named "Tray" is
                // running; start failures are ignored.
                if(Process.GetProcessesByName("Tray").Count() == 0)
                {
                    Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tray.exe"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the driver list on a worker thread and then shows the pending-update count. The
        /// count is kept in RegUserPrefs.driverWaitUpdate, which the hint reads.
        /// </summary>
        private void checkDriverList()
        {
            BackgroundWorker bw = new BackgroundWorker();

            bw.DoWork += ((sender, e) =>
            {
                try
                {
                    #region FIX_ASSISTANT_DID_NOT_CLEAR_WANING_WHEN_DRIVER_IS_INSTALLED
                    // All three conditions must hold; an empty serial number or model skips the
                    // fetch and leaves the stored count unchanged.
                    if (HardwareInfoCollect.isMULCANDevice && HardwareInfoCollect.getSerialNum() != "" && HardwareInfoCollect.getModel() != "")
                    #endregion FIX_ASSISTANT_DID_NOT_CLEAR_WANING_WHEN_DRIVER_IS_INSTALLED
                    {
                        // Zeroed before the fetch, so if the Driver constructor throws, the count
                        // stays 0 instead of keeping an old value.
                        RegUserPrefs.Instance.driverWaitUpdate = 0;
                        myDriverLists.List = new Driver(Constant.otaDomain, HardwareInfoCollect.getSerialNum(), HardwareInfoCollect.getModel());
                        // Example: a driver list with 3 items that need upgrading stores 3, and
                        // the hint reads WaitUpdateString formatted with 3.
                        RegUserPrefs.Instance.driverWaitUpdate = myDriverLists.List.NeedUpgradeItems().Count;
                    }
                }
                catch { }
            });

            // RunWorkerCompleted is raised on the UI thread because the worker was started from
            // it, so controls can be updated here.
            bw.RunWorkerCompleted += ((sender, e) =>
            {
                // Every 5 seconds the timer re-reads driverWaitUpdate, so later changes to it show
                // up in the hint; a count of 0 or less clears the text.
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(5000);
                timer.Tick += (s, args) =>
                {
                    waitUpdateHint.Text = RegUserPrefs.Instance.driverWaitUpdate > 0 ? String.Format((string)FindResource("WaitUpdateString"), RegUserPrefs.Instance.driverWaitUpdate) : "";
                };
                timer.Start();
                // Sets the hint once right away so it doesn't wait for the first tick.
                waitUpdateHint.Text = RegUserPrefs.Instance.driverWaitUpdate > 0 ? String.Format((string)FindResource("WaitUpdateString"), RegUserPrefs.Instance.driverWaitUpdate) : "";

            });

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Shows the update popup if a newer version is already recorded. When the next-check time
        /// has expired, it runs vercheck.exe with "-f" on a worker thread and checks the flag again
        /// once that finishes.
        /// </summary>
        private void checkUpdate()
        {
            if (RegUserPrefs.Instance.NewerVersionExist)
            {
                showUpdatePage();
            }

            if (RegUserPrefs.Instance.NextCheckTimeExpire)
            {
                BackgroundWorker vercheckWorker = new BackgroundWorker();
                vercheckWorker.DoWork += (sender, e) =>
                {
                    try
                    {
                        Process vercheck = new Process();
                        vercheck.StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vercheck.exe"), "-f");
                        vercheck.EnableRaisingEvents = true;

                        //set max wait to 10s

                        vercheck.Start();
                        // Blocks the worker for at most 10000 ms; after that the completion
                        // handler runs even if vercheck is still going.
                        vercheck.WaitForExit(10000);
                    }
                    catch { }
                };
                vercheckWorker.RunWorkerCompleted += (sender, e) =>
                {
                    // Reads the flag again because the run above may have changed it.
                    if (RegUserPrefs.Instance.NewerVersionExist)
                    {
                        showUpdatePage();
                    }
                };

                vercheckWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Flagged devices get the driver check page; others get the NotServe notice.
        /// </summary>
        private void showDriverPage(object sender, MouseButtonEventArgs e)
        {
            if (HardwareInfoCollect.isMULCANDevice)
            {
                DriverCheckPage driverPage = new DriverCheckPage();
                BasePopup popup = new BasePopup(840, 520);
                // Close handlers run in subscription order: closePopup clears the overlay, then
                // the hint is refreshed from the stored count, then the popup is marked closed on
                // myDriverLists.
                popup.closeEvent += closePopup;
                popup.closeEvent += ((s, args) =>
                {
                    waitUpdateHint.Text = RegUserPrefs.Instance.driverWaitUpdate > 0 ? String.Format((string)FindResource("WaitUpdateString"), RegUserPrefs.Instance.driverWaitUpdate) : "";
                });
                popup.closeEvent += ((s, args) =>
                {
                    myDriverLists.IsPopupClosed = true;
                });
                popup.setTitle((string)FindResource("DriverCheckTitle"));
                popup.addContentPage(driverPage);
                PopupGrid.Visibility = Visibility.Visible;
                PopupGrid.Children.Add(popup);
                // Marked open only after the popup is on the overlay; the third close handler sets
                // it back to true.
                myDriverLists.IsPopupClosed = false;
            }
            else
            {
                NotServe page = new NotServe();
                BasePopup popup = new BasePopup(480, 340);
                popup.setTitle((string)FindResource("DriverCheckTitle"));
                popup.closeEvent += closePopup;
                popup.addContentPage(page);
                PopupGrid.Visibility = Visibility.Visible;
                PopupGrid.Children.Add(popup);
            }
        }

        /// <summary>
        /// Shows hardware details in an 840x520 popup on the shared overlay.
        /// </summary>
        private void showDetailInfo(object sender, RoutedEventArgs e)
        {
            BasePopup popup = new BasePopup(840, 520);
            DetailInfoPage content = new DetailInfoPage();
            popup.closeEvent += closePopup;
            popup.setTitle((string)FindResource("HDInfoTitle"));
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Login popup; its openOtherPageEvent lets the page swap itself for another page through
        /// showEventPage.
        /// </summary>
        private void showLoginPage(object sender, RoutedEventArgs e)
        {
            BasePopup popup = new BasePopup(370, 470);
            LoginPage content = new LoginPage();
            popup.closeEvent += closePopup;
            popup.openOtherPageEvent += showEventPage;
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
        }

        private void showSettingPage(object sender, RoutedEventArgs e)
        {
            SettingPage content = new SettingPage();
            BasePopup popup = new BasePopup(480, 340);
            popup.closeEvent += closePopup;
            popup.setTitle((string)FindResource("SettngTitle"));
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Chat needs a flagged device and a non-empty userToken; without a token the login popup
        /// opens instead.
        /// </summary>
        private void showChatPage(object sender, MouseButtonEventArgs e)
        {
            if (HardwareInfoCollect.isMULCANDevice)
            {
                if (RegUserPrefs.Instance.userToken != "") {
                    OnlineChatPage page = new OnlineChatPage();
                    BasePopup popup = new BasePopup(660, 680);

                    popup.setTitle((string)FindResource("OnlineService"));
                    popup.closeEvent += closePopup;
                    popup.addContentPage(page);
                    PopupGrid.Visibility = Visibility.Visible;
                    PopupGrid.Children.Add(popup);
                } else {
                    showLoginPage( sender, e );
                }
            }
            else
            {
                NotServe page = new NotServe();
                BasePopup popup = new BasePopup(480, 340);
                popup.setTitle((string)FindResource("OnlineService"));
                popup.closeEvent += closePopup;
                popup.addContentPage(page);
                PopupGrid.Visibility = Visibility.Visible;
                PopupGrid.Children.Add(popup);
            }
        }

        /// <summary>
        /// Called from checkUpdate both right away and from the version-check completion handler.
        /// </summary>
        private void showUpdatePage()
        {
            UpdatePage content = new UpdatePage();
            BasePopup popup = new BasePopup(450, 250);
            popup.closeEvent += closePopup;
            popup.setTitle((string)FindResource("UpdateTitle"));
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
        }

        private void showAccountMangePage(object sender, MouseButtonEventArgs e)
        {
            AccountMangement content = new AccountMangement();
            BasePopup popup = new BasePopup(840, 630);
            popup.closeEvent += closePopup;
            popup.setTitle((string)FindResource("AccountManagement"));
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
        }

        /// <summary>
        /// Loads index.html from the application base directory into a WebBrowser; BaseDirectory
        /// already ends with a separator, so no slash is added.
        /// </summary>
        private void showFAQPage(object sender, MouseButtonEventArgs e)
        {
            WebBrowser browser = new WebBrowser();
            string currdir = AppDomain.CurrentDomain.BaseDirectory;
            string url = String.Format("{0}index.html", currdir);
            browser.Source = new Uri(url);
            browser.Width = 875;
            browser.Height = 570;
            BasePopup popup = new BasePopup(880, 630);
            popup.closeEvent += closePopup;
            popup.setTitle((string)FindResource("FAQ"));
            popup.addContentPage(browser); 
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup); 
        }

        /// <summary>
        /// Desktops get NotServe_Desktop, non-flagged laptops get NotServe, and flagged laptops get
        /// the wizard only with a non-empty userToken, otherwise the login popup.
        /// </summary>
        private void showWizardPage(object sender, MouseButtonEventArgs e)
        {
            if (!HardwareInfoCollect.isDesktop)
            {
                if (HardwareInfoCollect.isMULCANDevice)
                {
                    #region Could_open_wizard_if_logged
                    if (RegUserPrefs.Instance.userToken != "")
                    {
                        BasePopup popup = new BasePopup(510, 420);
                        WizardPage page = new WizardPage();

                        popup.closeEvent += closePopup;
                        popup.setTitle((string)FindResource("AssistWizard"));
                        popup.openOtherPageEvent += showEventPage;
                        popup.addContentPage(page);
                        PopupGrid.Visibility = Visibility.Visible;
                        PopupGrid.Children.Add(popup);
                    }
                    else
                    {
                        showLoginPage( sender, e );
                    }
                    #endregion Could_open_wizard_if_logged
                }
                else
                {
                    NotServe page = new NotServe();
                    BasePopup popup = new BasePopup(480, 340);
                    popup.setTitle((string)FindResource("AssistWizard"));
                    popup.closeEvent += closePopup;
                    popup.addContentPage(page);
                    PopupGrid.Visibility = Visibility.Visible;
                    PopupGrid.Children.Add(popup);
                }
            }
            else
            {
                NotServe_Desktop page = new NotServe_Desktop();
                BasePopup popup = new BasePopup(480, 340);
                popup.setTitle((string)FindResource("AssistWizard"));
                popup.closeEvent += closePopup;
                popup.addContentPage(page);
                PopupGrid.Visibility = Visibility.Visible;
                PopupGrid.Children.Add(popup);
            }
        }

        /// <summary>
        /// Restarts collection: it shows the loading popup, resets the list to the seven labels
        /// with empty values, and starts a new collector. Assigning dataThread here is what stops
        /// showEventPage from adding this handler again.
        /// </summary>
        void show_hwinfo(object sender, EventArgs e)
        {
            LoadingWindow = new BasePopup(370, 270);
            LoadingPage content = new LoadingPage();
            content.Hint = (string)FindResource("HDInfoWaitHint");
            LoadingWindow.closeEvent += closePopup;
            LoadingWindow.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(LoadingWindow);

            string[] mSimpleInfoLabelStringArray = (string[])FindResource("ComputerInfoArray");
            List<computerInfo> infoArray = new List<computerInfo>();
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[0],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[1],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[2],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[3],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[4],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[5],
                infoValue = ""
            });
            infoArray.Add(new computerInfo
            {
                infoKey = mSimpleInfoLabelStringArray[6],
                infoValue = ""
            });
            infoList.ItemsSource = infoArray;
            DataCollectThread collector = new DataCollectThread(new CollectDoneCb(collectThreadDone));
            dataThread = new Thread(collector.threadProc);
            dataThread.Start();
        }


        /// <summary>
        /// Builds a plain text popup with fixed strings instead of resource lookups.
        /// </summary>
        private void showHardwareErrorPage()
        {
            Grid grid = new Grid();
            TextBlock text = new TextBlock();
            text.Text = "底層硬體資訊檢測錯誤";
            text.Foreground = Brushes.White;
            text.FontSize = 20;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);

            BasePopup popup = new BasePopup(370, 270);
            popup.closeEvent += closePopup;
            popup.setTitle("檢測錯誤");
            popup.addContentPage(grid);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);

        }

        /// <summary>
        /// Used when started with "register". A "close" from this popup clears the overlay and then
        /// calls show_hwinfo, so data collection starts only after registration is dismissed.
        /// </summary>
        private void showRegisterPage()
        {
            BasePopup popup = new BasePopup(370, 470);
            LoginPage content = new LoginPage();

            popup.closeEvent += ((sender, e) =>
            {
                // The cast assumes closeEvent always passes a PageClose; other close types leave
                // the popup in place.
                if (((PageClose)e).type.Equals("close"))
                {
                    PopupGrid.Visibility = Visibility.Hidden;
                    PopupGrid.Children.Clear();
                    show_hwinfo(sender, e);
                }
            });
            popup.openOtherPageEvent += showEventPage;
            popup.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);
            PopupGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Replaces the popup that raised the event with a new popup described by the OpenOtherPage
        /// arguments. Title, content and metadata are applied only when not null. The new popup can
        /// chain further pages through this same handler.
        /// </summary>
        private void showEventPage(object sender, EventArgs e)
        {
            // The sender is the popup raising the event; it is removed so only the replacement is
            // shown.
            PopupGrid.Children.Remove((UserControl)sender);
            OpenOtherPage other = e as OpenOtherPage;
            // The as-cast yields null for any other event type, which would throw on the next
            // access.
            BasePopup popup = new BasePopup(other.pageWidth, other.pageHeight);

            if (other.pageTitle != null)
            {
                popup.setTitle(other.pageTitle);
            }
            if (other.openPage != null)
            {
                popup.addContentPage(other.openPage);
            }
            if (other.metaData != null)
            {
                popup.pageMetaData = other.metaData;
            }
            popup.closeEvent += closePopup;
            if (dataThread == null)
            {
                // A page that replaced the register popup still starts collection when closed.
                popup.closeEvent += show_hwinfo;
            }
            popup.openOtherPageEvent += showEventPage;
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(popup);

        }

        private void showLoadingPage()
        {
            LoadingWindow = new BasePopup(370, 270);
            LoadingPage content = new LoadingPage();
           
            content.Hint = (string)FindResource("HDInfoWaitHint");
            LoadingWindow.closeEvent += closePopup;
            LoadingWindow.addContentPage(content);
            PopupGrid.Visibility = Visibility.Visible;
            PopupGrid.Children.Add(LoadingWindow);
        }

        /// <summary>
        /// Disables the login button and shows the nickname label after a login.
        /// </summary>
        public void loginEvent()
        {
            loginBtn.IsEnabled = false;
            nicknameLabel.Visibility = Visibility.Visible;

            updateNickName();
        }
        public void logoutEvent()
        {
            loginBtn.IsEnabled = true;
            nicknameLabel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the nickname and appends the Uncheck resource in parentheses unless
        /// EmailCheckStatus is "ok". For example, nickname "A" with status "" shows "A (
        /// &lt;Uncheck text&gt; )".
        /// </summary>
        public void updateNickName()
        {
            nicknameLabel.Text = RegUserPrefs.Instance.userNickName;

            // Turns a null status into "" so the Equals call cannot throw.
            RegUserPrefs.Instance.EmailCheckStatus = RegUserPrefs.Instance.EmailCheckStatus ?? "";
            if (!RegUserPrefs.Instance.EmailCheckStatus.Equals("ok"))
            {
                nicknameLabel.Text = RegUserPrefs.Instance.userNickName + " ( " + (string)FindResource("Uncheck") + " )";
            }
        }

        /// <summary>
        /// Returns the last constructed window; a new one is created only if none has been
        /// constructed yet.
        /// </summary>
        public static MainWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainWindow();
                }

                return instance;
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (dataThread != null)
            {
                // The collector thread may still be running at close, so it is aborted before the
                // window closes.
                dataThread.Abort();
            }
            Close();
        }

        private void HideBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void TITLEBAR_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DragMove();
        }

        //Just to identify if already opened an instance
        #region hook for main instance when second instance it opened
        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr handle = (new System.Windows.Interop.WindowInteropHelper(this)).Handle;
            HwndSource mySource = HwndSource.FromHwnd(handle);
            mySource.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Handles the custom WM_SHOWME message from App.NativeMethods: it restores, shows and
        /// raises the window and marks the message handled. Every message returns zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == App.NativeMethods.WM_SHOWME)
            {
                WindowState = WindowState.Normal;
                Visibility = System.Windows.Visibility.Visible;
                // Topmost brings the window to the front; MainWindow_MouseDown turns it off once
                // the user clicks.
                Topmost = true;
                ShowInTaskbar = true;

                handled = true;
            }
            return IntPtr.Zero;
        }
        #endregion

        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Topmost = false;
        }

        /// <summary>
        /// Shared close handler. Only a PageClose of type "close" hides the overlay and removes
        /// every popup on it, not just the sender.
        /// </summary>
        private void closePopup(object sender, EventArgs e)
        {
            if (((PageClose)e).type.Equals("close"))
            {
                PopupGrid.Visibility = Visibility.Hidden;
                PopupGrid.Children.Clear();
            }
        }
    }


    /// <summary>
    /// One label/value row bound to infoList, filled from the ComputerInfoArray resource and the
    /// collected summary.
    /// </summary>
    public class computerInfo
    {
        public string infoKey { get; set; }
        public string infoValue { get; set; }
    }
}
