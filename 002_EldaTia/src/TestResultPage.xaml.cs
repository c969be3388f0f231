/*
 * Shows a test outcome inside a BasePopup, reading what to show from the popup's pageMetaData once
 * the control has loaded. The load handler finds the hosting popup and reads the item name and
 * issues. setLayout then picks a layout and wires the single action button either to close the
 * popup or to open the online service page. Temperature results are judged against an 85-degree
 * limit and drawn through TemperatureLineChart. Issue results become numbered IssueItem rows bound
 * to issueList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static EldaTia.WizardPage;

namespace EldaTia
{
    /// <summary>
    /// TestResultPage.xaml 的交互逻辑
    /// </summary>
    public partial class TestResultPage : UserControl
    {
        /// <summary>
        /// The enclosing BasePopup, set in controlLoaded. The button handlers cast it back to
        /// BasePopup, so they rely on loading having run first.
        /// </summary>
        private DependencyObject baseParent;
        private Dictionary<string, object> pageMetaData;
        private List<Issue> issues;
        private Dictionary<string, object> tempInfo;
        /// <summary>
        /// A keyboard hint image, created on the first positionClick and reused for every later
        /// toggle.
        /// </summary>
        private Image keyboardImg;

        public TestResultPage()
        {
            InitializeComponent();
        }

        private void controlLoaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            // Climbs the logical tree from this control to the nearest BasePopup ancestor, so the
            // page must be placed inside one.
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }

            pageMetaData = ((BasePopup)baseParent).pageMetaData;
            object temp = "";
            // Missing ItemName or Issues entries fall back to an empty label and an empty issue
            // list.
            TestItemLabel.Text = pageMetaData.TryGetValue("ItemName", out temp) ? (string)temp : "";
            issues = pageMetaData.TryGetValue("Issues", out temp) ? (List<Issue>)temp : new List<Issue>();

            setLayout();
        }

        /// <summary>
        /// Picks the layout by priority. A non-empty TempInfo wins over everything else. Next, no
        /// issues shows the plain result label. ItemID "2" lists issues with an online-service
        /// button, and any other item lists issues with a close button.
        /// </summary>
        private void setLayout()
        {
            object temp = null;
            tempInfo = pageMetaData.TryGetValue("TempInfo", out temp) ? (Dictionary<string, object>)temp : new Dictionary<string, object>();
            string itemID = pageMetaData.TryGetValue("ItemID", out temp) ? (string)temp : "";

            // When TempInfo has entries, it must hold CPUTempList and VGATempList as List<float>.
            // Data in both shows the chart, and an empty list in either shows the TestFail text.
            // Either way the issue branches below are skipped.
            if (tempInfo.Keys.Count() != 0)
            {
                if (((List<float>)tempInfo["CPUTempList"]).Count != 0 && ((List<float>)tempInfo["VGATempList"]).Count != 0) {
                    readTempData();
                    checkBtn.Click += closePage;
                    checkBtn.Content = this.FindResource("ResultCheck");
                    ListRegion.Visibility = Visibility.Collapsed;
                    TemperatureRegion.Visibility = Visibility.Visible;
                } else {
                    checkBtn.Click += openServicePage;
                    checkBtn.Content = this.FindResource("OnlineService");
                    issueList.Visibility = Visibility.Collapsed;
                    ResultOKLabel.Visibility = Visibility.Visible;
                    ResultOKLabel.Text = (string)this.FindResource("TestFail");
                    TemperatureRegion.Visibility = Visibility.Collapsed;
                    ListRegion.Visibility = Visibility.Visible;
                }
                return;
            }

            // The result label is shown here without its text being changed, unlike the failure
            // case above, which sets it to TestFail.
            if (issues == null || issues.Count == 0)
            {
                checkBtn.Click += openServicePage;
                checkBtn.Content = this.FindResource("OnlineService");
                issueList.Visibility = Visibility.Collapsed;
                ResultOKLabel.Visibility = Visibility.Visible;
                TemperatureRegion.Visibility = Visibility.Collapsed;
                ListRegion.Visibility = Visibility.Visible;
            }
            else if (itemID.Equals("2"))
            {
                checkBtn.Click += openServicePage;
                checkBtn.Content = this.FindResource("OnlineService");
                issueList.Visibility = Visibility.Visible;
                ResultOKLabel.Visibility = Visibility.Collapsed;
                TemperatureRegion.Visibility = Visibility.Collapsed;
                ListRegion.Visibility = Visibility.Visible;

                List<IssueItem> issueItemsTmp = new List<IssueItem>();
                // Rows are numbered from 1, so the third issue gets the index "3.".
                for (int i = 0; i < issues.Count; i++)
                {
                    Issue iss = issues[i];
                    // Issues whose type string equals IssueType.Normal hide the sub line, and
                    // every other type shows it.
                    Visibility subVisiable = iss.type.Equals(IssueType.Normal.ToString()) ? Visibility.Collapsed : Visibility.Visible;
                    issueItemsTmp.Add(new IssueItem() {
                        index = string.Format("{0}.", i + 1),
                        issueDesc = iss.issueDesc,
                        subLineVisiable = subVisiable,
                        issueDetail = iss.issueDetail
                    });
                }
                issueList.ItemsSource = issueItemsTmp;
            }
            else
            {
                checkBtn.Click += closePage;
                checkBtn.Content = this.FindResource("ResultCheck");
                issueList.Visibility = Visibility.Visible;
                ResultOKLabel.Visibility = Visibility.Collapsed;
                TemperatureRegion.Visibility = Visibility.Collapsed;
                ListRegion.Visibility = Visibility.Visible;

                List<IssueItem> issueItemsTmp = new List<IssueItem>();
                for (int i = 0; i < issues.Count; i++)
                {
                    Issue iss = issues[i];
                    Visibility subVisiable = iss.type.Equals(IssueType.Normal.ToString()) ? Visibility.Collapsed : Visibility.Visible;
                    issueItemsTmp.Add(new IssueItem()
                    {
                        index = string.Format("{0}.", i + 1),
                        issueDesc = iss.issueDesc,
                        subLineVisiable = subVisiable,
                        issueDetail = iss.issueDetail
                    });
                }
                issueList.ItemsSource = issueItemsTmp;
            }
        }

        /// <summary>
        /// Expects TempInfo to carry start, end and max readings for each chip, with the max values
        /// stored as strings that float.Parse accepts.
        /// </summary>
        private void readTempData()
        {
            float curMaxCPU = float.Parse((string)tempInfo["CPUMaxTemp"]);
            float curMaxVGA = float.Parse((string)tempInfo["VGAMaxTemp"]);

            // Both maxima must be at most 85 for TempOK. For example, CPU 84 with GPU 86 gives
            // TempAberrant.
            if (curMaxCPU <= 85f && curMaxVGA <= 85f)
            {
                resultText.Text = (string)this.FindResource("TempOK");
            }
            else
            {
                resultText.Text = (string)this.FindResource("TempAberrant");
            }

            // The CPUDesc and GPUDesc resources serve as format strings, filled with the start,
            // end and max readings in that order.
            cpuTempText.Text = string.Format((string)this.FindResource("CPUDesc"), tempInfo["CPUStartTemp"], tempInfo["CPUEndTemp"], tempInfo["CPUMaxTemp"]);
            gpuTempText.Text = string.Format((string)this.FindResource("GPUDesc"), tempInfo["VGAStartTemp"], tempInfo["VGAEndTemp"], tempInfo["VGAMaxTemp"]);

            float[] cpuData = ((List<float>)tempInfo["CPUTempList"]).ToArray();
            float[] vgaData = ((List<float>)tempInfo["VGATempList"]).ToArray();
            // Each list becomes one curve. Empty lists do not reach this point because setLayout
            // checked both.
            LineChart.reDrawing(cpuData, vgaData);
        }

        /// <summary>
        /// Closes the hosting popup through its own close handler, passing no sender or event args.
        /// </summary>
        private void closePage(object sender, RoutedEventArgs e)
        {
            ((BasePopup)baseParent).closeBtnClick(null, null);
        }

        /// <summary>
        /// Asks the hosting popup to open a new OnlineChatPage, titled with the OnlineService
        /// resource.
        /// </summary>
        private void openServicePage(object sender, RoutedEventArgs e)
        {
            OnlineChatPage page = new OnlineChatPage();
            ((BasePopup)baseParent).openOtherPage(page, (string)this.FindResource("OnlineService"), 660, 680, null);
        }

        private void positionClick(object sender, MouseButtonEventArgs e)
        {
            if (keyboardImg == null)
            {
                // The clicked TextBlock's top-left corner, in ListRegion coordinates, anchors the
                // image. The margin below offsets it by -160 and -120 from that point.
                Point temp = ((TextBlock)sender).TransformToAncestor(ListRegion).Transform(new Point(0, 0));

                keyboardImg = new Image();
                keyboardImg.Source = new BitmapImage(new Uri("pack://application:,,,/GamingWizard;component/image/pop_keyboard.png"));
                keyboardImg.Width = 193;
                keyboardImg.Height = 106;
                keyboardImg.Margin = new Thickness(temp.X - 160, temp.Y - 120, 0, 0);
                // Starts collapsed, so the toggle below makes the first click show it.
                keyboardImg.Visibility = Visibility.Collapsed;
                ListRegion.Children.Add(keyboardImg);
            }

            // Each click flips the visibility, so clicks alternate between showing and hiding the
            // same image.
            keyboardImg.Visibility = keyboardImg.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Row model bound to issueList. index holds the display number such as "1.".
        /// </summary>
        public class IssueItem
        {
            public string index { get; set; }
            public string issueDesc { get; set; }
            public string issueDetail { get; set; }
            public Visibility subLineVisiable { get; set; }
        }
    }
}
