/*
 * Runs one wizard test. A test button starts the hardware logger and switches to the test panel.
 * Finish runs runTest on a BackgroundWorker, which stops the logger, builds the report, collects
 * the item's issues, uploads the zip and the log, and passes the result to TestResultPage in a new
 * popup. Item 6 opens ScoreTestPage instead, and Cancel or unloading the page stops the logger.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>
    /// The assistant wizard. Each test item logs the hardware while the user reproduces the problem,
    /// then builds the report, uploads it and opens the result page. The score test has its own page.
    /// </summary>
    public partial class WizardPage : UserControl
    {
        /// <summary>
        /// One problem a test found; runTest puts the list under "Issues" and uploads it.
        /// </summary>
        public class Issue
        {
            public string type { get; set; }
            public string issueDesc { get; set; }
            public string issueDetail { get; set; }
        }

        public enum IssueType
        {
            Normal,
            TPHotkey,
            WifiHotkey
        }

        /// <summary>
        /// The hosting BasePopup, found on load; every handler below casts it.
        /// </summary>
        private DependencyObject baseParent;
        private string itemID;
        private string itemName;

        public WizardPage()
        {
            InitializeComponent();
        }

        private void controlLoaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }
        }

        private void itemClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the item id as a string and its Content the name; both feed
            // metaData and the switch in runTest.
            itemID = (string)((Button)sender).Tag;
            itemName = (string)((Button)sender).Content;
            // Item 6 starts no logger, because the score page runs its own test.
            if (itemID.Equals("6"))
            {
                ScoreTestPage scorePage = new ScoreTestPage();
                ((BasePopup)baseParent).openOtherPage(scorePage, (string)FindResource("AssistWizard"), 510, 420, metaData());
                return;
            }
            // startAnalysis first stops any logger still running, then starts a new one.
            LogTool.Instance.startAnalysis();
            testName.Text = itemName;
            itemPanel.Visibility = Visibility.Collapsed;
            testPanel.Visibility = Visibility.Visible;
        }

        private void finishClick(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot start a second run. It is not enabled again here,
            // because the page is then replaced or closed.
            finishBtn.IsEnabled = false;
            Loading.Visibility = Visibility.Visible;
            var worker = new BackgroundWorker();
            // runTest runs off the UI thread. Its dictionary becomes Result, and any exception it
            // throws becomes Error.
            worker.DoWork += (_sender, _e) => _e.Result = runTest();
            // Raised on the UI thread that called RunWorkerAsync, so the popup can be changed
            // here.
            worker.RunWorkerCompleted += (_sender, _e) =>
            {
                Loading.Visibility = Visibility.Collapsed;
                // On failure the popup closes first and the exception message is shown instead of
                // a result page.
                if (_e.Error != null)
                {
                    ((BasePopup)baseParent).closeBtnClick(null, null);
                    UserDataAPI.Instance.showError(_e.Error.Message);
                    return;
                }
                ((BasePopup)baseParent).openOtherPage(new TestResultPage(), (string)FindResource("AssistWizard"), 510, 560, (Dictionary<string, object>)_e.Result);
            };
            worker.RunWorkerAsync();
        }

        private void cancelClick(object sender, RoutedEventArgs e)
        {
            LogTool.Instance.stopAnalysis();
            ((BasePopup)baseParent).closeBtnClick(null, null);
        }

        private void viewUnloaded(object sender, RoutedEventArgs e)
        {
            // Unloading stops the logger too, so it stops writing once the page is gone, e.g. when
            // the window replaces the popup; a second stop does nothing.
            LogTool.Instance.stopAnalysis();
        }

        private Dictionary<string, object> metaData()
        {
            // ItemName and ItemID travel on to every following page.
            return new Dictionary<string, object>() { { "ItemName", itemName }, { "ItemID", itemID } };
        }

        /// <summary>Stops the logger, reads the item's result from the logs and uploads it.</summary>
        private Dictionary<string, object> runTest()
        {
            // The logger is stopped before the report reads the files it wrote.
            LogTool.Instance.stopAnalysis();
            Thread.Sleep(500);
            TestDataProcessor report = TestDataProcessor.Instance;
            report.createTestReport();
            Dictionary<string, object> result = metaData();
            List<Issue> issues = new List<Issue>();
            // Ids 0–5 map to one check each. Id 4 gives temperatures instead of issues, so its
            // Issues list stays empty, and an unknown id also leaves it empty.
            switch (itemID)
            {
                case "0":
                    issues = report.getLagIssue();
                    break;
                case "1":
                    issues = report.getTPIssue();
                    break;
                case "2":
                    // A charger fault cannot be fixed at home: TestResultPage offers online service.
                    issues = report.getChargerIssue();
                    break;
                case "3":
                    issues = report.getWifiIssue();
                    break;
                case "4":
                    result["TempInfo"] = report.getTempInfo();
                    break;
                case "5":
                    issues = report.getSystemIssue();
                    break;
            }
            result["Issues"] = issues;

            // Upload.zip is looked for in the program folder after this call; when it is absent,
            // only the JSON log is uploaded.
            report.prepareUploadZip();
            string zipFilePath = string.Format(@"{0}\{1}", System.AppDomain.CurrentDomain.BaseDirectory, "Upload.zip");
            if (File.Exists(zipFilePath))
            {
                UserDataAPI.Instance.uploadZipFile(zipFilePath);
            }
            // The log is uploaded whether or not a zip was found.
            UserDataAPI.Instance.uploadLog(report.prepareUploadJson(itemName, issues));
            return result;
        }
    }
}
