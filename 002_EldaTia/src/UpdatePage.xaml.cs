/*
 * Confirms or dismisses an update. Update starts update.exe from the running assembly's directory
 * with the "-f" argument, then closes the main window. If that fails, it shows the exception
 * message with the path it tried. Cancel walks up to the hosting BasePopup and closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace EldaTia
{
    /// <summary>
    /// UpdatePage.xaml 的交互逻辑
    /// </summary>
    public partial class UpdatePage : UserControl
    {
        public UpdatePage()
        {
            InitializeComponent();
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory + "\\update.exe", "-f"));
                // Reached only when Process.Start returned without throwing, so the window stays
                // open after a failed launch.
                App.Current.MainWindow.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + new System.IO.FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory + "\\update.exe");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject baseParent = this;
            // Climbs the logical tree to the nearest BasePopup, so the page must be hosted in one.
            while (!(baseParent is BasePopup))
            {
                baseParent = LogicalTreeHelper.GetParent(baseParent);
            }
            ((BasePopup)baseParent).closeBtnClick(null, null);
        }
    }
}
