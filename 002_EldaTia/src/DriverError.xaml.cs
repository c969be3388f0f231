using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>Tells that a driver needs a restart or a manual install to finish.</summary>
    public partial class DriverError : UserControl
    {
        public DriverError()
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
