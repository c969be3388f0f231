using System.Windows;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>A message with a button that closes its popup: by default, that the server does not
    /// recognise this device, so the service is not offered.</summary>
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
