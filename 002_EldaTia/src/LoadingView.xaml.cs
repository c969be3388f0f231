using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>The overlay a page shows over itself while it works, e.g. while a test uploads.</summary>
    public partial class LoadingView : UserControl
    {
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
