/*
 * The login page inside a BasePopup. When loaded it finds its popup, then sends login, password
 * reset and registration requests through UserDataAPI and turns the numeric result codes into
 * messages. A successful login tells the main window and closes the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EldaTia
{
    /// <summary>
    /// Login by e-mail and password, the forgotten password mail, and the way to registration.
    /// </summary>
    public partial class LoginPage : UserControl
    {
        private DependencyObject baseParent;

        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Walks the logical tree up to the hosting BasePopup, which every click handler below
        /// casts. It has to run before any click.
        /// </summary>
        private void controlLoaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }
        }

        private void loginClick(object sender, RoutedEventArgs e)
        {
            // With an empty field nothing is sent and nothing is shown.
            if (emailBox.Text.Equals("") || passwordBox.Password.Equals(""))
            {
                return;
            }
            // userLogin saves the account to the preferences when it succeeds.
            switch (UserDataAPI.Instance.userLogin(emailBox.Text, passwordBox.Password))
            {
                // 0 is success: the main window is told before the popup closes.
                case 0:
                    MainWindow.Instance.loginEvent();
                    ((BasePopup)baseParent).closeBtnClick(null, null);
                    break;
                // 2 is a network failure, 4 wrong account data and 5 an unknown user; any other
                // code shows nothing.
                case 2:
                    UserDataAPI.Instance.showNetworkError();
                    break;
                case 4:
                    UserDataAPI.Instance.showUserInfoError();
                    break;
                case 5:
                    UserDataAPI.Instance.showError((string)FindResource("UserNotExist"));
                    break;
            }
        }

        private void forgotClick(object sender, MouseButtonEventArgs e)
        {
            if (emailBox.Text.Equals(""))
            {
                return;
            }
            // Uses the same codes as login, without 4: 0 means the mail was sent.
            switch (UserDataAPI.Instance.resetPassword(emailBox.Text))
            {
                case 0:
                    UserDataAPI.Instance.showSuccess();
                    break;
                case 2:
                    UserDataAPI.Instance.showNetworkError();
                    break;
                case 5:
                    UserDataAPI.Instance.showError((string)FindResource("UserNotExist"));
                    break;
            }
        }

        /// <summary>
        /// Replaces this popup with the registration choice in a 370 × 470 popup with no title.
        /// </summary>
        private void registerClick(object sender, MouseButtonEventArgs e)
        {
            ((BasePopup)baseParent).openOtherPage(new RegisterChoosePage(), null, 370, 470);
        }
    }
}
