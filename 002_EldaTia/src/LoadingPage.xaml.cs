using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>A busy indicator with a hint text under it.</summary>
    public partial class LoadingPage : UserControl
    {
        public LoadingPage()
        {
            InitializeComponent();
        }

        public string Hint
        {
            get { return hintText.Text; }
            set { hintText.Text = value; }
        }
    }
}
