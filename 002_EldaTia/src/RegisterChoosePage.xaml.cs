/*
 * Offers two registration routes inside a BasePopup. Loaded walks up to the enclosing popup. Each
 * click handler then swaps the popup's content for the next page: either the registration form or
 * the QQLoginPage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EldaTia
{
    /// <summary>
    /// RegisterChoosePage.xaml 的交互逻辑
    /// </summary>
    public partial class RegisterChoosePage : UserControl
    {
        private DependencyObject baseParent;
        public RegisterChoosePage()
        {
            InitializeComponent();
        }

        private void controlLoaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = System.Windows.LogicalTreeHelper.GetParent(baseParent);
            }
        }

        private void emailRegisterClick(object sender, MouseButtonEventArgs e)
        {
            RegisterInfoPage registerPage = new RegisterInfoPage();
            // The email route presets userType before the form opens. The QQ route sets it later,
            // and only after a successful authorization.
            RegUserPrefs.Instance.userType = UserType.torretro.ToString();
            ((BasePopup)baseParent).openOtherPage(registerPage, null, 880, 600);
        }

        private void qqRegisterClick(object sender, MouseButtonEventArgs e)
        {
            QQLoginPage qqLoginPage = new QQLoginPage();
            // The QQ page gets this margin and is opened 885 wide, against 880 for the form.
            qqLoginPage.Margin = new Thickness(2, 40, 2, 0);
            ((BasePopup)baseParent).openOtherPage(qqLoginPage, null, 885, 600);
        }
    }
}
