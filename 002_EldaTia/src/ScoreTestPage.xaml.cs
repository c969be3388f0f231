/*
 * Collects a CPU score and a GPU score typed by the user while a background analysis runs. It then
 * stops the analysis, builds a report, uploads it and moves on to the result page. On load, a
 * worker starts LogTool's analysis, and the page walks up the logical tree to the enclosing
 * BasePopup. That popup's shared metaData dictionary carries the scores and item name to the next
 * page. Pressing the check button records the scores; a second worker stops the analysis, computes
 * issues and uploads the log, and uploadDone either opens the result page or closes with an error.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Timers;
using System.Threading;
using Library;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EldaTia
{
    /// <summary>
    /// ScoreTestPage.xaml 的互動邏輯
    /// </summary>
    public partial class ScoreTestPage : UserControl
    {
        /// <summary>
        /// Nearest BasePopup ancestor, found in viewLoaded; closeWindow and toResultPage cast and
        /// call through it.
        /// </summary>
        private DependencyObject baseParent;
        private Dictionary<string, object> metaData;
        private List<WizardPage.Issue> issues;

        public ScoreTestPage()
        {
            InitializeComponent();
        }

        #region View Event

        private void viewLoaded(object sender, RoutedEventArgs e)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += startAnalysisTool;
            worker.RunWorkerAsync();

            baseParent = this;
            // Climbs one logical parent at a time until a BasePopup is reached, so the page must
            // be hosted inside one.
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }

            // This is the popup's own dictionary, so values written here are seen by the popup and
            // handed to the result page.
            metaData = (baseParent as BasePopup).pageMetaData;
            issues = new List<WizardPage.Issue>();
        }

        private void startAnalysisTool(object sender, DoWorkEventArgs e)
        {
            LogTool.Instance.startAnalysis();
        }

        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
        }

        private void KeyDownTextBox(object sender, KeyEventArgs e)
        {
            Key key = e.Key;
            // Digits, number-pad digits and Back pass. Every other key is swallowed, including
            // the decimal point and Delete.
            if ((key >= Key.D0 && key <= Key.D9) ||
                (key >= Key.NumPad0 && key <= Key.NumPad9) ||
                (key == Key.Back))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void checkBtnValid()
        {
            // Both boxes must be non-empty for the button to be enabled; KeyDownTextBox limits
            // typed keys to digits and Back.
            if (cpuBlock.Text.Equals("") || gpuBlock.Text.Equals(""))
            {
                checkBtn.IsEnabled = false;
            }
            else
            {
                checkBtn.IsEnabled = true;
            }
        }

        private void closeWindow()
        {
            (baseParent as BasePopup).closeBtnClick(null, null);
        }

        private void toResultPage()
        {
            TestResultPage resultPage = new TestResultPage();
            (baseParent as BasePopup).openOtherPage(resultPage,
                                                    ((string)FindResource("AssistWizard")),
                                                    510,
                                                    560,
                                                    metaData);
        }
        #endregion

        #region Button Event

        private void checkClick(object sender, RoutedEventArgs e)
        {
            // Disabled while the worker runs so the upload cannot be started a second time.
            checkBtn.IsEnabled = false;
            Loading.Visibility = System.Windows.Visibility.Visible;
            metaData["CPUScore"] = cpuBlock.Text;
            metaData["GPUScore"] = gpuBlock.Text;

            // Example: ItemName "Game" with scores 1200 and 800 becomes "Game( CPU:1200, GPU:800
            // )".
            metaData["ItemName"] = string.Format("{0}( CPU:{1}, GPU:{2} )", metaData["ItemName"], metaData["CPUScore"], metaData["GPUScore"]);

            var worker = new BackgroundWorker();
            worker.DoWork += finishTestWorker;
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(uploadDone);
            worker.RunWorkerAsync();
        }

        private void finishTestWorker( object sender, DoWorkEventArgs e )
        {
            
            LogTool.Instance.stopAnalysis();
            // Runs on the worker thread, so this pause does not block the UI.
            Thread.Sleep(500);
            prepareMetaData();
            // prepareMetaData has just replaced issues with the score issues, and that list is
            // what gets stored here.
            metaData["Issues"] = issues;
            uploadAnalysis();
        }

        private void prepareMetaData()
        {
            TestDataProcessor.Instance.createTestReport();
            // float.Parse throws on empty or non-numeric text; on the worker thread that exception
            // reaches uploadDone as e.Error.
            issues = TestDataProcessor.Instance.getScoreIssue(float.Parse(metaData["CPUScore"].ToString()), float.Parse(metaData["GPUScore"].ToString()));
        }

        private void cancelClick(object sender, RoutedEventArgs e)
        {
            LogTool.Instance.stopAnalysis();
            closeWindow();
        }
        #endregion

        private void inputChanged(object sender, TextChangedEventArgs e)
        {
            checkBtnValid();
        }

        private void viewUnloaded(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("TEST CLOSE");
            // cancelClick and finishTestWorker also call stopAnalysis, so it can run more than
            // once for one page.
            LogTool.Instance.stopAnalysis();
        }

        private void uploadAnalysis()
        {
            TestDataProcessor.Instance.prepareUploadZip();
            // The zip is expected in the application base directory; if it is absent only the JSON
            // log is uploaded.
            string zipFilePath = string.Format(@"{0}\{1}", AppDomain.CurrentDomain.BaseDirectory, "Upload.zip");
            if (File.Exists(zipFilePath))
            {
                UserDataAPI.Instance.uploadZipFile(zipFilePath);
            }
            JObject jsonData = TestDataProcessor.Instance.prepareUploadJson(metaData["ItemName"].ToString(), issues);

            JObject inputData = new JObject();
            inputData.Add("CpuScore", metaData["CPUScore"].ToString());
            inputData.Add("GpuScore", metaData["GPUScore"].ToString());

            // Adds the typed scores as strings under InputScore, next to what prepareUploadJson
            // built.
            jsonData.Add("InputScore", inputData);

            UserDataAPI.Instance.uploadLog(jsonData);
        }
        /// <summary>
        /// RunWorkerCompleted is raised on the UI thread that started the worker, so controls can
        /// be touched here. It runs even if the worker threw; then the error is shown instead of
        /// the result.
        /// </summary>
        private void uploadDone(object sender, RunWorkerCompletedEventArgs e)
        {
            Loading.Visibility = Visibility.Collapsed;
            if (e.Error != null)
            {
                closeWindow();
                UserDataAPI.Instance.showError(e.Error.Message);
                return;
            }
            toResultPage();
        }
    }
}
