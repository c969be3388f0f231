/*
 * Tray menu with two buttons. One restores the main window to its normal state and puts it back in
 * the taskbar, and the other shuts down the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using MoWindowsCommonLib;
namespace EldaTia
{
    /// <summary>
    /// TrayPage.xaml 的交互逻辑
    /// </summary>
    public partial class TrayPage : UserControl
    {
        public TrayPage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.thiswindow.WindowState = WindowState.Normal;
            MainWindow.thiswindow.ShowInTaskbar = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
