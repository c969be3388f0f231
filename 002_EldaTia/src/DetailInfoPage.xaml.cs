/*
 * Builds the rows of the hardware details list. Labels from ComputerInfoArray pair with
 * getPCSimpleInfo values by index, then one row per disk follows, then the OS and user rows.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace EldaTia
{
    /// <summary>The hardware details: the main window's list but its last row, the OS, then each disk, the OS with its architecture and the user.</summary>
    public partial class DetailInfoPage : UserControl
    {
        public DetailInfoPage()
        {
            InitializeComponent();
            string[] labels = (string[])FindResource("ComputerInfoArray");
            List<string> simple = HardwareInfoCollect.Instance.getPCSimpleInfo();
            List<computerInfo> items = new List<computerInfo>();
            // Stops before the last label, so the plain OS name is left out here and added again
            // below with its architecture.
            for (int i = 0; i < labels.Length - 1; i++)
            {
                items.Add(new computerInfo { infoKey = labels[i], infoValue = simple[i] });
            }
            foreach (List<string> disk in HardwareInfoCollect.Instance.queryHDDInfo())
            {
                // Each disk's eight WMI fields are joined into one row, e.g. "model / interface /
                // media type / … / status".
                items.Add(new computerInfo { infoKey = (string)FindResource("DetailInfoDisk"), infoValue = string.Join(" / ", disk) });
            }
            items.Add(new computerInfo { infoKey = labels[6], infoValue = HardwareInfoCollect.Instance.getOSName() + " " + HardwareInfoCollect.Instance.getOSArchitecture() });
            items.Add(new computerInfo { infoKey = (string)FindResource("DetailInfoUser"), infoValue = HardwareInfoCollect.Instance.getUserName() });
            infoList.ItemsSource = items;
        }
    }
}
