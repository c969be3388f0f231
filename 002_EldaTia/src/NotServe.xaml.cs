using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>Shown instead of a service on a device the server does not recognise.</summary>
    public partial class NotServe : UserControl
    {
        public NotServe()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject baseParent = this;
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }
            ((BasePopup)baseParent).closeBtnClick(sender, e);
        }
    }
}
