/*
 * Hosts a web browser on an OAuth authorization page and polls its document every 500 ms for a
 * status element. Once the status element appears, polling stops. On success the id, token, gender
 * and nickname are copied into RegUserPrefs. Then either the bind caller is notified, or a login
 * is attempted and its result decides whether the popup closes or moves on to registration. The
 * enclosing BasePopup, found on load, receives every close or page swap.
 */
using mshtml;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace EldaTia
{
    /// <summary>
    /// QQLoginPage.xaml 的交互逻辑
    /// </summary>
    public partial class QQLoginPage : UserControl
    {
        private bool isRegister = true;
        /// <summary>
        /// When true, a successful authorization only stores the data, closes the popup and raises
        /// callbackEvent, skipping the login call.
        /// </summary>
        private bool isBind = false;
        private DependencyObject baseParent;
        /// <summary>
        /// Raised with this page as sender and null arguments, only in bind mode.
        /// </summary>
        public EventHandler callbackEvent;
        public QQLoginPage()
        {
            InitializeComponent();
            // Navigation starts in the constructor, but polling begins only when windowLoaded
            // runs.
            webBrowser.Source = new Uri("https://graph.qq.com/oauth2.0/authorize?response_type=code&client_id=YOUR_QQ_APP_ID&redirect_uri=http://service.vendor.example/qq&scope=get_user_info");
        }

        public void setIsRegister(bool register)
        {
            isRegister = register;
        }
        public void setIsBind(bool bind)
        {
            isBind = bind;
        }
        private void windowLoaded(object sender, RoutedEventArgs e)
        {
            // With no network the error hint replaces the browser and no timer is started, so the
            // page stays inert and baseParent is never resolved.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ErrorHint.Visibility = Visibility.Visible;
                webBrowser.Visibility = Visibility.Hidden;
                return;
            }
            baseParent = this;
            // Precondition: the control must sit under a BasePopup in the logical tree, or the
            // walk reaches null and GetParent throws.
            while (!(baseParent is BasePopup))
            {
                baseParent = System.Windows.LogicalTreeHelper.GetParent(baseParent);
            }
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            // DispatcherTimer ticks on the UI thread, which lets the handler read the browser's
            // document directly.
            timer.Tick += new EventHandler((s, args) =>
            {
                try
                {
                    HTMLDocument doc = (HTMLDocument)webBrowser.Document;

                    IHTMLElement statusElement = doc.getElementById("status");
                    if (statusElement != null)
                    {
                        string status = statusElement.innerText;
                        Console.WriteLine("Test status : " + status);
                        // Stopping here means any exception from reading the other elements
                        // reaches the catch with the timer already disabled.
                        timer.Stop();
                        // The comparison is exact and case-sensitive, so any other text counts as
                        // a failed authorization.
                        if (status.Equals("true"))
                        {
                            RegUserPrefs.Instance.qqID = doc.getElementById("openid").innerText;
                            RegUserPrefs.Instance.qqToken = doc.getElementById("access_token").innerText;
                            // The gender is 0 only when the element's text equals the literal
                            // exactly; any other text gives 1.
                            RegUserPrefs.Instance.gender = doc.getElementById("gender").innerText.Equals("男") ? 0 : 1;
                            RegUserPrefs.Instance.userNickName = doc.getElementById("nickname").innerText;
                            RegUserPrefs.Instance.userType = UserType.qq.ToString();
                            if (isBind)//绑定页面调用
                            {
                                ((BasePopup)baseParent).closeBtnClick(null, null);
                                if (callbackEvent != null)
                                    callbackEvent(this, null);
                                return;
                            }
                            int result = UserDataAPI.Instance.qqLogin(RegUserPrefs.Instance.qqToken);
                            switch (result)
                            {
                                case 0://登录成功
                                    ((BasePopup)baseParent).closeBtnClick(null, null);
                                    MainWindow.Instance.loginEvent();
                                    break;
                                case 2://网络错误
                                    ((BasePopup)baseParent).closeBtnClick(null, null);
                                    UserDataAPI.Instance.showNetworkError();
                                    break;
                                case 5://账户未注册
                                    // The popup stays open and swaps to the registration form,
                                    // with RegUserPrefs already filled above and userType set to
                                    // qq.
                                    RegisterInfoPage registerPage = new RegisterInfoPage();
                                    ((BasePopup)baseParent).openOtherPage(registerPage, null, 880, 600);
                                    break;
                                default://其他错误
                                    ((BasePopup)baseParent).closeBtnClick(null, null);
                                    UserDataAPI.Instance.showError((string)FindResource("UserNotExist"));
                                    break;
                            }
                        }
                        else
                        {
                            ((BasePopup)baseParent).closeBtnClick(null, null);
                            UserDataAPI.Instance.showError((string)FindResource("UserNotExist"));
                        }
                    }
                }
                catch
                {
                    // While the timer is still running, errors are swallowed and the next tick
                    // tries again. One such error is a null Document before the page has loaded.
                    if (!timer.IsEnabled) // the login page had answered: fail visibly, not silently
                    {
                        ((BasePopup)baseParent).closeBtnClick(null, null);
                        UserDataAPI.Instance.showError((string)FindResource("UserNotExist"));
                    }
                }
            });
            timer.Start();
            // It is declared as null first so the lambda can refer to itself and unsubscribe.
            // Polling then ends when the control is unloaded.
            RoutedEventHandler stopTimer = null;
            stopTimer = (s, args) =>
            {
                timer.Stop();
                Unloaded -= stopTimer;
            };
            Unloaded += stopTimer;
        }
    }
}
