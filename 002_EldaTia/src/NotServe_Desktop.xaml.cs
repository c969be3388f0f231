/*
 * Shows a message inside a BasePopup: on load it walks up to the enclosing popup and appends that
 * popup's title to the message label, and its button closes the popup through that same reference.
 */
using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>
    /// NotServe_Desktop.xaml 的交互逻辑
    /// </summary>
    public partial class NotServe_Desktop : UserControl
    {
        private DependencyObject baseParent;
        public NotServe_Desktop()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Depends on UserControl_Loaded having run first, because before that baseParent is still
        /// null.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ((BasePopup)baseParent).closeBtnClick(sender, e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = System.Windows.LogicalTreeHelper.GetParent(baseParent);
            }

            message.Content += ((BasePopup)baseParent).getTitle();

        }
    }
}
