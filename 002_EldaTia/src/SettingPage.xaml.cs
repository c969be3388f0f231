using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Library;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GamingWizardSettings;
namespace EldaTia
{
    /// <summary>
    /// SettingPage.xaml 的互動邏輯
    /// </summary>
    public partial class SettingPage : UserControl
    {
        /// <summary>
        /// Opened writable because combo_SelectionChanged writes CheckInterval back through this
        /// key.
        /// </summary>
        RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Constant.prefKey, true);
        Library.Registry startup = new Library.Registry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        public SettingPage()
        {
            InitializeComponent();

            version.Content = RegUserPrefs.Instance.OTAVersion;
            // Stored intervals 7, 30 and 999 map to combo indexes 0, 1 and 2, mirroring
            // combo_SelectionChanged. Any other value leaves nothing selected. Setting
            // SelectedIndex here raises SelectionChanged, which writes the same value back.
            // The value is read from reg, which this page writes, not from the start-up copy.
            switch (int.Parse(reg.GetValue("CheckInterval", "7").ToString()))
            {
                case 7:
                    combo.SelectedIndex = 0;
                    break;
                case 30:
                    combo.SelectedIndex = 1;
                    break;
                case 999:
                    combo.SelectedIndex = 2;
                    break;
                default:
                    break;
            }
            try
            {
                // An empty or missing Run value counts as off. Any failure reading it disables
                // the checkbox instead.
                autolaunch.IsChecked = (startup.GetValue(Constant.AppKeyName) ?? "").ToString() != "";
            }
            catch
            {
                autolaunch.IsEnabled = false;
                autolaunch.ToolTip = "ERROR";
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Also handles Unchecked. Setting IsChecked in the constructor raises these events
            // too.
            if(startup == null)
                return;
            if (((CheckBox)sender).IsChecked == true)
            {
                startup.SetValue(Constant.AppKeyName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tray.exe"));
            }
            else
            {
                // Turning autostart off writes an empty string rather than deleting the value,
                // which the constructor reads as off.
                startup.SetValue(Constant.AppKeyName, "");
            }
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (combo.SelectedIndex)
            {
                case 0:
                    reg.SetValue("CheckInterval", "7");
                    break;
                case 1:
                    reg.SetValue("CheckInterval", "30");
                    break;
                case 2:
                    reg.SetValue("CheckInterval", "999");
                    break;
                default:
                    break;
            }
        }
    }
}
