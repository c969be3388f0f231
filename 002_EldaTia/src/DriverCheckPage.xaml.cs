/*
 * Shows the driver-update page. It gets a Driver list, either cached in myDriverLists.List or
 * fetched on a BackgroundWorker, and fills driverlistbox with the items that need upgrading.
 * Upgrades run one at a time from UpgradeQueue, whose head is the item being processed: RunUpgrade
 * downloads the head's file with a WebClient, the download-completed handler starts an install
 * BackgroundWorker, and the install-completed handler removes the head and calls RunUpgrade again.
 * Handlers mostly change only each item's status. A 500 ms DispatcherTimer reads those statuses
 * and redraws the labels, buttons, counters and top grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GamingWizardSettings;
using Library;
using Process = System.Diagnostics.Process;

namespace EldaTia
{
    public partial class DriverCheckPage : UserControl
    {
        // 下載佇列
        private List<int> UpgradeQueue;

        // 驅動清單
        private Driver DriverList;

        // 下載工作執行緒
        private WebClient DriverDownloadWorker;
        /// <summary>
        /// Set by RunUpgrade for the queue head and read by the download and install callbacks;
        /// each RunUpgrade call overwrites them, so the queue is processed strictly one item after
        /// another.
        /// </summary>
        private Driver.DriverItem target;
        private ListBoxItem targetItem;
        /// <summary>
        /// Template and presenter of the head item's container, kept so the download handlers can
        /// FindName its ProgressLabel and Status labels.
        /// </summary>
        private DataTemplate myDataTemplate;
        private ContentPresenter myContentPresenter;
        /// <summary>
        /// Folder where the install worker looks for target.command: the download folder, or the
        /// extract folder for zip items; the install-completed handler also opens it in Explorer on
        /// failure.
        /// </summary>
        private string ExcutePath;

        public DriverCheckPage()
        {
            // Must run before RunCheck, which switches named panels such as Checking.
            this.InitializeComponent();
            // 執行驅動清單檢查
            this.RunCheck();
            // RunCheck only fills the list box, so the queue can be created afterwards; it must
            // exist before any upgrade button can be clicked.
            UpgradeQueue = new List<int>();

            // Polling on the UI thread lets worker-thread code change only DriverItem.status while
            // this tick turns statuses into visible labels and counters.
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);

            //update the status of every item each time the timer ticks
            dispatcherTimer.Tick += new EventHandler((s, args) =>
            {
                // Running totals, reset each tick. For items with statuses 更新成功, 須重啟 and 下載中 they
                // end at finished 1, needReboot 1 and unfinished 1.
                int unfinished = 0;
                int finished = 0;
                int fail = 0;
                int needReboot = 0;
                for (int i = 0; i < this.driverlistbox.Items.Count; i++)
                {
                    // Any exception while locating an item's visual parts skips that item for this
                    // tick; the next tick tries again.
                    try
                    {
                        //find the listItem
                        ListBoxItem containerItem = (ListBoxItem)driverlistbox.ItemContainerGenerator.ContainerFromIndex(i);
                        ContentPresenter presenter = this.FindVisualChild<ContentPresenter>(containerItem);
                        DataTemplate template = presenter.ContentTemplate;
                        bool itemInProgress = false;
                        // Any status other than 待更新 replaces the item's upgrade button with a
                        // status label.
                        if (((Driver.DriverItem)this.driverlistbox.Items[i]).status != Driver.DriverStatus.待更新)
                        {
                            string status = "";
                            switch (((Driver.DriverItem)this.driverlistbox.Items[i]).status)
                            {
                                // 須重啟 counts toward reboots, and both 更新失敗 and 取消更新 count as
                                // failures. 等待中, 下載中 and 安裝中 count as unfinished and in progress.
                                case Driver.DriverStatus.須重啟:
                                    needReboot++;
                                    status = FindResource("NeedReboot").ToString();
                                    break;
                                case Driver.DriverStatus.更新成功:
                                    finished++;
                                    status = FindResource("InstallSuccess").ToString();
                                    break;
                                case Driver.DriverStatus.更新失敗:
                                    fail++;
                                    status = FindResource("InstallFail").ToString();
                                    break;
                                case Driver.DriverStatus.取消更新:
                                    fail++;
                                    status = FindResource("Cancel").ToString();
                                    break;
                                case Driver.DriverStatus.等待中:
                                    unfinished++;
                                    status = FindResource("Pending").ToString();
                                    itemInProgress = true;
                                    break;
                                case Driver.DriverStatus.下載中:
                                    unfinished++;
                                    status = FindResource("Downloading").ToString();
                                    itemInProgress = true;
                                    // Cancelling only stops the WebClient download through
                                    // UpgradeALLCancel, so the cancel button is enabled while
                                    // downloading and disabled once installation starts.
                                    CancelUpdate.IsEnabled = true;
                                    break;
                                case Driver.DriverStatus.安裝中:
                                    unfinished++;
                                    status = FindResource("Installing").ToString();
                                    itemInProgress = true;
                                    CancelUpdate.IsEnabled = false;
                                    break;
                                // An unlisted status leaves status empty, so the item's label and
                                // button are left as they were.
                                default:
                                    break;
                            }
                            // StatusCode is set by the install worker for reboot, failure and
                            // removal cases; the label stays hidden until an item carries one.
                            if (!string.IsNullOrEmpty(((Driver.DriverItem)driverlistbox.Items[i])
                                .StatusCode))
                            {
                                ((Label)template.FindName("StatusCode", presenter)).Visibility = System.Windows.Visibility.Visible;
                                ((Label)template.FindName("StatusCode", presenter)).Content = ("状态码:" +  ((Driver.DriverItem)driverlistbox.Items[i])
                                    .StatusCode);
                            }
                            // The label is only shown for statuses the switch recognised.
                            if (status != "")
                            {
                                var label = ((Label)template.FindName("Status", presenter));
                                label.Content = status;
                                label.Visibility = System.Windows.Visibility.Visible;
                                ((Button)template.FindName("Upgrade", presenter)).Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                        else if (((Driver.DriverItem)this.driverlistbox.Items[i]).status == Driver.DriverStatus.待更新)
                        {
                            // A 待更新 item still counts as unfinished, so the page cannot switch to
                            // the done grid while any item waits for the user. The upgrade button
                            // comes back, for example after a cancel resets 等待中 to 待更新.
                            unfinished++;
                            ((Button)template.FindName("Upgrade", presenter)).Visibility = System.Windows.Visibility.Visible;
                            ((Label)template.FindName("Status", presenter)).Visibility = System.Windows.Visibility.Collapsed;
                        }
                        //自動更新筆數
                        RegUserPrefs.Instance.driverWaitUpdate = driverlistbox.Items.Count - finished;
                        // The counters are written after every item, so after the last item of the
                        // tick they hold the full totals.
                        RebootCount.Content = needReboot;
                        FailCount.Content = fail;
                        SuccessCount.Content = finished;
                        // This runs with running totals. If the first item is finished,
                        // UpgradeOKTopGrid can be selected and then replaced by UpgradingTopGrid
                        // when a later in-progress item is reached in the same tick.
                        if (unfinished == 0)
                        {
                            this.SwitchTopGrid(this.UpgradeOKTopGrid);
                        }
                        // itemInProgress refers only to the current item.
                        if (itemInProgress)
                        {
                            this.SwitchTopGrid(this.UpgradingTopGrid);
                        }
                    }
                    catch
                    {
                    }
                }
            });
            dispatcherTimer.Start();
        }

        /// <summary>
        /// 執行驅動清單檢查
        /// </summary>
        private void RunCheck()
        {
            // The Checking panel stays visible until the completion handler picks AllOK or
            // NeedUpgrade, or shows the error.
            this.SwitchPage(this.Checking);
            // A cached list is reused so reopening the page does not query the service again; the
            // retry handler clears the cache to force a new query.
            DriverList = myDriverLists.List;
            if (DriverList == null)
            {
                // With no cached list, the query runs on a worker thread; its completion handler
                // runs after it with the worker's result.
                BackgroundWorker DriverCheckWorker = new BackgroundWorker();
                DriverCheckWorker.DoWork += new DoWorkEventHandler(this.DriverCheckWorker_DoWork);
                DriverCheckWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.DriverCheckWorker_RunWorkerCompleted);
                DriverCheckWorker.RunWorkerAsync();
                return;
            }
            // The handler can take null arguments here because, with a non-null DriverList, both
            // of its branches return before e is read.
            this.DriverCheckWorker_RunWorkerCompleted(null, null);
        }

        /// <summary>
        /// 切換特定驅動檢查狀態的頁面
        /// </summary>
        /// <param name="StackPanel">切換至此頁面，預設為Checking有 AllOk || NeedUpgrade</param>
        private void SwitchPage(StackPanel StackPanel)
        {
            // All three panels are hidden first so exactly one is left visible; Hidden keeps their
            // layout space.
            this.AllOK.Visibility = System.Windows.Visibility.Hidden;
            this.NeedUpgrade.Visibility = System.Windows.Visibility.Hidden;
            this.Checking.Visibility = System.Windows.Visibility.Hidden;
            StackPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// 連結到THTFDriverCheckService來進行檢查
        /// </summary>
        private void DriverCheckWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reset first so a failed query leaves DriverList null, which sends the completion
            // handler to its error branch.
            DriverList = null;
            try
            {
                // Builds the list from the service at otaDomain using this machine's serial number
                // and model; network failures surface as WebException.
                DriverList = new Driver(GamingWizardSettings.Constant.otaDomain, HardwareInfoCollect.getSerialNum(), HardwareInfoCollect.getModel());

                // Caching happens only after a successful query, so failures are never cached.
                myDriverLists.List = DriverList;
                
            }
            catch (WebException e1)
            {
                // Each WebException is rethrown with a localized message, which BackgroundWorker
                // hands to the completion handler as e.Error. FindResource is reached through
                // Dispatcher.Invoke because this code runs off the UI thread.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    throw new WebException(Dispatcher.Invoke(() => FindResource("NetworkFail")).ToString());
                }
                // No HTTP response at all (connection or DNS failure) is reported as a network
                // failure too.
                if (e1.Response == null)
                {
                    throw new WebException(Dispatcher.Invoke(() => FindResource("NetworkFail")).ToString());
                }
                HttpWebResponse response = e1.Response as HttpWebResponse;
                // HTTP 400 is reported as an unsupported model, with the model name formatted into
                // the NotSupported text; any other status is a network failure.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new WebException(string.Format(Dispatcher.Invoke(() => FindResource("NotSupported")).ToString(), HardwareInfoCollect.getModel()));
                }
                else
                {
                    throw new WebException(Dispatcher.Invoke(() => FindResource("NetworkFail")).ToString());
                }
            }
        }

        /// <summary>
        /// 檢查完成後的切換畫面(有沒有需要更新)
        /// </summary>
        private void DriverCheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clearing first keeps a retry from adding the same items twice.
            this.driverlistbox.Items.Clear();
            if (DriverList != null && DriverList.NeedUpgradeItems().Count == 0)
            {
                this.SwitchPage(this.AllOK);
                return;
            }
            if (DriverList != null && DriverList.NeedUpgradeItems().Count > 0)
            {
                // The stored count starts equal to the number of items needing upgrades; the timer
                // later lowers it as items finish.
                RegUserPrefs.Instance.driverWaitUpdate = DriverList.NeedUpgradeItems().Count;
                this.Count.Content = DriverList.NeedUpgradeItems().Count;
                this.SwitchPage(this.NeedUpgrade);
                foreach (var item in DriverList.NeedUpgradeItems())
                {
                    driverlistbox.Items.Add(item);
                    driverlistbox.ScrollIntoView(item);
                }
                // Items[0] exists because this branch requires at least one item.
                driverlistbox.ScrollIntoView(driverlistbox.Items[0]);
                return;
            }
            // Reached only when DriverList is null, that is after a failed background query, so e
            // comes from the worker and e.Error holds DoWork's message.
            if (e.Error != null)
            {
                errorLabel.Content = (e.Error.Message);
            }
            else
            {
                errorLabel.Content = ("ERROR");
            }
            // The error is shown on the Checking panel, with the spinner swapped for the warning.
            warning.Visibility = System.Windows.Visibility.Visible;
            spin.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// 點重試即清除驅動清單並重新檢查
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Dropping the cache makes RunCheck query the service again instead of reusing the old
            // list.
            myDriverLists.List = null;
            RunCheck();
        }

        private void UpgradeThis_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its DriverItem, so its list index is what gets
            // queued.
            int num = this.driverlistbox.Items.IndexOf(((Button)sender).DataContext);
            this.UpgradeQueue.Add(num);
            // If the queue was empty, this item becomes the head and starts at once (RunUpgrade
            // sets 下載中). Otherwise it is marked 等待中 and runs when it reaches the head.
            if (this.UpgradeQueue.Count == 1)
            {
                this.RunUpgrade();
                return;
            }
            ((Driver.DriverItem)this.driverlistbox.Items[num]).status = Driver.DriverStatus.等待中;
        }
        private void RunUpgrade()
        {
            // The upgrading grid is shown even for an empty queue; the next timer tick then picks
            // the right grid.
            this.SwitchTopGrid(this.UpgradingTopGrid);
            if (this.UpgradeQueue.Count == 0)
            {
                return;
            }
            // The queue stores list indexes, so the head index is turned back into its ListBoxItem
            // to reach the template's labels.
            targetItem = (ListBoxItem)driverlistbox.ItemContainerGenerator.ContainerFromIndex(this.UpgradeQueue[0]);
            myContentPresenter = this.FindVisualChild<ContentPresenter>(targetItem);
            myDataTemplate = myContentPresenter.ContentTemplate;
            target = ((Driver.DriverItem)this.targetItem.DataContext);
            target.status = Driver.DriverStatus.下載中;
            // The same folder is rebuilt by the install worker, which expects the downloaded file
            // there under target.filename.
            string downloadDir = Path.Combine(Path.GetTempPath(), GamingWizardSettings.Constant.AppKeyName, "DriverUpdate");
            Directory.CreateDirectory(downloadDir);
            // A filename that is empty or resolves outside the download folder fails this item
            // without downloading, and the queue moves on to the next one.
            string downloadPath = ResolveUnder(downloadDir, target.filename);
            if (downloadPath == null)
            {
                target.status = Driver.DriverStatus.更新失敗;
                this.UpgradeQueue.RemoveAt(0);
                if (this.UpgradeQueue.Count > 0)
                {
                    this.RunUpgrade();
                }
                return;
            }
            // A new WebClient per item; the field keeps the current one so UpgradeALLCancel can
            // cancel it.
            this.DriverDownloadWorker = new WebClient();
            this.DriverDownloadWorker.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.webClient_DownloadProgressChanged);
            this.DriverDownloadWorker.DownloadFileCompleted += new AsyncCompletedEventHandler(this.webClient_DownloadFileCompleted);
            this.DriverDownloadWorker.DownloadFileAsync(new Uri(target.url), downloadPath);
        }

        /// <summary>
        /// 取得位於baseDir之內的完整路徑，超出baseDir則回傳null
        /// </summary>
        private static string ResolveUnder(string baseDir, string relativePath)
        {
            // An empty name resolves to nothing, so callers treat it like an escaping path.
            if (string.IsNullOrEmpty(relativePath))
            {
                return null;
            }
            try
            {
                // The root gets exactly one trailing separator, so the prefix test cannot match a
                // sibling folder. For example, C:\T\DriverUpdate2\x does not start with
                // C:\T\DriverUpdate\.
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Path.Combine(root, relativePath));
                // Relative parts are resolved before the test. "a\b.exe" becomes
                // C:\T\DriverUpdate\a\b.exe and is returned, while "..\b.exe" becomes C:\T\b.exe
                // and gives null. The length test rejects names such as "." that resolve to the
                // root itself.
                if (full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return full;
                }
            }
            catch (Exception)
            {
            }
            // Paths that GetFullPath rejects also end up here as null.
            return null;
        }

        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ((Label)myDataTemplate.FindName("ProgressLabel", myContentPresenter)).Visibility = System.Windows.Visibility.Visible;
            ((Label)myDataTemplate.FindName("ProgressLabel", myContentPresenter)).Content = (e.ProgressPercentage + "%");

            // When the popup-closed flag is set, the whole queue is cancelled from inside the
            // progress callback, which also stops this download.
            if (myDriverLists.IsPopupClosed)
            {
                this.UpgradeALLCancel(sender, null);
            }
        }
        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((Label)myDataTemplate.FindName("ProgressLabel", myContentPresenter)).Visibility = System.Windows.Visibility.Hidden;
            // On success the head stays in the queue until installation finishes; the
            // install-completed handler removes it.
            if (!e.Cancelled && e.Error == null)
            {
                this.target.status = Driver.DriverStatus.安裝中;
                BackgroundWorker DriverInstallWorker = new BackgroundWorker();
                DriverInstallWorker.DoWork += new DoWorkEventHandler(this.DriverInstallWorker_DoWork);
                DriverInstallWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.DriverInstallWorker_RunWorkerCompleted);
                DriverInstallWorker.RunWorkerAsync();
                return;
            }
            // The default outcome is failure, and a cancellation overrides it.
            target.status = Driver.DriverStatus.更新失敗;
            if (e.Cancelled)
            {
                target.status = Driver.DriverStatus.取消更新;
            }
            else
            {
                ((Label)myDataTemplate.FindName("Status", myContentPresenter)).Content = FindResource("InstallFail").ToString();
            }
            // After UpgradeALLCancel the queue is already empty, so RemoveAt throws here and the
            // exception is ignored.
            try
            {
                this.UpgradeQueue.RemoveAt(0);
            }
            catch
            {

            }
            if (this.UpgradeQueue.Count > 0)
            {
                this.RunUpgrade();
            }
        }

        /// <summary>
        /// 驅動程式安裝
        /// </summary>
        /// 如果下載檔案為zip則解壓縮再進入檔案執行檔
        private void DriverInstallWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // ExcutePath is reset to the download folder on every run, so a previous zip item's
            // extract folder is never reused.
            string downloadDir = ExcutePath = Path.Combine(Path.GetTempPath(), GamingWizardSettings.Constant.AppKeyName, "DriverUpdate");
            if (target.filetype == "zip")
            {
                // The extract folder is named by the part of the filename before its first dot:
                // "pkg.v2.zip" extracts into DriverUpdate\pkg.
                string extractDir = ResolveUnder(ExcutePath, target.filename.Split('.')[0]);
                string archivePath = ResolveUnder(ExcutePath, target.filename);
                if (extractDir == null || archivePath == null)
                {
                    target.status = Driver.DriverStatus.更新失敗;
                    throw new Exception("檔案名稱無效");
                }
                try
                {
                    // Any earlier extraction is removed so ExtractToDirectory does not meet
                    // existing files; a missing folder throws and is ignored.
                    Directory.Delete(extractDir, true);
                }catch
                {

                }
                
                Directory.CreateDirectory(extractDir);
                try
                {
                    // An extraction failure marks the item failed and rethrows, so it reaches the
                    // completion handler as e.Error.
                    ZipFile.ExtractToDirectory(archivePath, extractDir);
                }
                catch
                {
                    target.status = Driver.DriverStatus.更新失敗;
                    throw;
                }
                    
                ExcutePath = extractDir;
            }
            // The installer must resolve inside ExcutePath and exist; otherwise the else branch
            // opens the folder for a manual install.
            string commandPath = ResolveUnder(ExcutePath, target.command);
            if (commandPath != null && File.Exists(commandPath))
            {
                // For touchpad and software items whose version check reports installed software,
                // the old software is removed before installing.
                if (target.device_type == "touchpad" || target.device_type == "software")
                {
                    if (target.確認軟體版本() != Driver.DriverStatus.NoSoftware.ToString())
                    {
                        //已存在軟體 先移除舊版
                        MessageBox.Show("即将移除现有软件后再进行安装");
                        // It stays false if removal throws, so an exception is handled like a
                        // failed removal.
                        bool removeResult = false;
                        try
                        {
                            removeResult = target.移除軟體();
                        }
                        catch (Exception e1)
                        {
                            MessageBox.Show(e1.Message);
                        }
                        // If removal fails, Programs and Features is opened and installation stops
                        // with code 0x0008 and a reboot status.
                        if (!removeResult)
                        {
                            //打開控制台程式新增移除程式頁面
                            Process.Start(new ProcessStartInfo("control")
                            {
                                UseShellExecute = true,
                                Arguments = " appwiz.cpl,,0"
                            });
                            target.StatusCode = "0x0008";
                            //需要完成刪除舊驅動程式
                            target.status = Driver.DriverStatus.須重啟;
                            return;
                        }
                        // 是觸控板則停止後續安裝，需要完成重啟才能繼續新版安裝
                        if (target.device_type == "touchpad")
                        {
                            //自動更新軟體需要在登入檔設定RunOnce項目後重開機
                            Registry registry = new Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
                            registry.SetValue(target.id + "", commandPath);
                            target.status = Driver.DriverStatus.須重啟;
                            if (removeResult)
                            {
                                target.StatusCode = "0x0007";
                            }
                            return;
                        }
                    }
                }
                // The installer runs synchronously on this worker thread, with its path quoted for
                // spaces; its exit code picks the outcome below.
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo("\"" + commandPath + "\"", target.command_arg);
                process.EnableRaisingEvents = true;
                process.Start();
                process.WaitForExit();
                // Exit code 0 means success; the extract folder and the archive are then deleted.
                // A null path from ResolveUnder makes Delete throw, which is ignored.
                if (process.ExitCode == 0)
                {
                    target.status = Driver.DriverStatus.更新成功;
                    //安裝成功則清空解壓縮的檔案夾
                    try
                    {
                        Directory.Delete(ResolveUnder(downloadDir, target.filename.Split('.')[0]), true);
                    }catch
                    {
                        
                    }
                    try
                    {
                        File.Delete(ResolveUnder(downloadDir, target.filename));
                    }
                    catch
                    {

                    }
                    return;
                }
                // These three exit codes are recorded as needing a reboot, with code 0x0003.
                if (process.ExitCode == 3010 || process.ExitCode == 1 || process.ExitCode == 1603)
                {
                    target.status = Driver.DriverStatus.須重啟;
                    target.StatusCode = "0x0003";
                    return;
                }
                // Exit codes 1602 and 2 are recorded as cancelled.
                if ((process.ExitCode == 1602 || process.ExitCode == 2))
                {
                    target.status = Driver.DriverStatus.取消更新;
                    return;
                }
                // Any other exit code, 5 for example, schedules the installer through RunOnce and
                // marks a reboot with code 0x0001.
                Registry registry1 = new Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
                registry1.SetValue(target.id + "", commandPath);
                target.status = Driver.DriverStatus.須重啟;
                target.StatusCode = "0x0001";
                return;
            }
            else
            {
                //無安裝檔 直接打開檔案夾手動安裝
                target.status = Driver.DriverStatus.更新失敗;
                // Throwing after the status is set passes the message to the completion handler as
                // e.Error.
                target.StatusCode = "0x0002";
                Process.Start("explorer.exe", ExcutePath);
                throw new Exception("找不到檔案，手動安裝");
            }
        }

        /// <summary>
        /// 驅動程式安裝完成後
        /// 失敗:打開檔案夾；需要重開機:彈出提示
        /// 之後移除佇列最上方並繼續下一個
        /// </summary>
        private void DriverInstallWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When 是否安裝成功 reports 更新失敗, the working folder is opened so the user can install by
            // hand.
            if (target.是否安裝成功() == Driver.DriverStatus.更新失敗)
            {
                Process.Start("explorer.exe", ExcutePath);
            }

            // A reboot-needed item shows a DriverError popup titled with the driver's name;
            // closePopup removes it again.
            if (target.status == Driver.DriverStatus.須重啟)
            {
                DriverError DriverErrorPage = new DriverError();
                BasePopup popupBasePage = new BasePopup(500, 280);
                popupBasePage.closeEvent += closePopup;
                popupBasePage.setTitle(target.title);
                popupBasePage.addContentPage(DriverErrorPage);
                MainWindow.Instance.PopupGrid.Visibility = System.Windows.Visibility.Visible;
                MainWindow.Instance.PopupGrid.Children.Add(popupBasePage);
            }

            // Only now is the finished head removed, which lets the next queued item start.
            this.UpgradeQueue.RemoveAt(0);
            if (this.UpgradeQueue.Count > 0)
            {
                this.RunUpgrade();
            }
            if (this.UpgradeQueue.Count == 0)
            {
                this.SwitchTopGrid(this.UpgradeOKTopGrid);
            }
        }
        private void closePopup(Object sender, EventArgs e)
        {
            // The popup is removed only for a "close" event; sender is the popup itself.
            if (((PageClose)e).type.Equals("close"))
            {
                MainWindow.Instance.PopupGrid.Children.Remove((UserControl)sender);
            }
        }

        /// <summary>
        /// 尋找obj的child
        /// </summary>
        /// <typeparam name="childItem">被顯示的目標物件類型? ex: ListBox, Button, Label...</typeparam>
        /// <param name="obj">傳入的物件</param>
        /// <returns></returns>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Depth-first search that returns the first descendant of the requested type, checking
            // each child before that child's own subtree; it returns null if none is found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                childItem childOfChild = FindVisualChild<childItem>(child);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            return null;
        }
        private void UpgradeALL(object sender, RoutedEventArgs e)
        {
            // Every 待更新 item is queued in list order. The first stays 待更新 until RunUpgrade sets
            // 下載中, and the rest become 等待中. For example, statuses [待更新, 更新成功, 待更新] give queue [0,
            // 2], with item 2 set to 等待中.
            bool queuedOne = false;
            for (int i = 0; i < this.driverlistbox.Items.Count; i++)
            {
                if (((Driver.DriverItem)this.driverlistbox.Items[i]).status == Driver.DriverStatus.待更新)
                {
                    this.UpgradeQueue.Add(i);
                    if (queuedOne)
                    {
                        ((Driver.DriverItem)this.driverlistbox.Items[i]).status = Driver.DriverStatus.等待中;
                    }
                    queuedOne = true;
                }
            }
            this.RunUpgrade();
        }
        private void UpgradeALLCancel(object sender, RoutedEventArgs e)
        {
            // Waiting items go back to 待更新 so the timer shows their upgrade buttons again.
            for (int i = 0; i < this.driverlistbox.Items.Count; i++)
            {
                if (((Driver.DriverItem)this.driverlistbox.Items[i]).status == Driver.DriverStatus.等待中)
                {
                    ((Driver.DriverItem)this.driverlistbox.Items[i]).status = Driver.DriverStatus.待更新;
                }
            }
            this.UpgradeQueue.Clear();
            // Cancelling makes the download-completed handler run with Cancelled set, which marks
            // the current item 取消更新.
            this.DriverDownloadWorker.CancelAsync();
            this.SwitchTopGrid(this.UpgradeOKTopGrid);
        }
        private void Reboot(object sender, RoutedEventArgs e)
        {
            // After confirmation, shutdown is scheduled to restart the machine in three seconds
            // and the application exits at once.
            if (MessageBox.Show("确定重新启动?", "重新启动", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                Process.Start("shutdown", "/r /t 3");
                System.Windows.Application.Current.Shutdown();
            }
        }
        private void SwitchTopGrid(Grid target)
        {
            // All three top grids are hidden first, so only the target is left visible.
            this.UpgradeTopPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.UpgradingTopGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.UpgradeOKTopGrid.Visibility = System.Windows.Visibility.Collapsed;
            if (target == this.UpgradeOKTopGrid)
            {
                // RebootCount is the timer's needReboot total. The button becomes a disabled
                // OneClickUpdate label when it is 0 and an enabled Reboot button otherwise.
                if (this.RebootCount.Content.ToString() == "0")
                {
                    this.Rebootbtn.Content = FindResource("OneClickUpdate");
                    this.Rebootbtn.IsEnabled = false;
                }
                else
                {
                    this.Rebootbtn.Content = FindResource("Reboot");
                    this.Rebootbtn.IsEnabled = true;
                }
            }
            target.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
