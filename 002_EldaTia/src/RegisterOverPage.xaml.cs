/*
 * Popup page that, once loaded, walks up the logical tree to its enclosing BasePopup and shows
 * that popup's "Email" metadata in emailLabel; its check button closes the same popup.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EldaTia
{
    public partial class RegisterOverPage : UserControl
    {
        DependencyObject baseParent;

        public RegisterOverPage()
        {
            this.InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.baseParent = this;
            // baseParent is kept so checkBtnClick can call the same popup's close handler.
            while (!(this.baseParent is BasePopup))
            {
                this.baseParent = LogicalTreeHelper.GetParent(this.baseParent);
            }
            this.emailLabel.Text = (string)((BasePopup)this.baseParent).pageMetaData["Email"];
        }
        private void checkBtnClick(object sender, RoutedEventArgs e)
        {
            ((BasePopup)this.baseParent).closeBtnClick(sender, e);
        }
    }
}
