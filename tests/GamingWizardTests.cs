/*
 * Checks the client classes of GamingWizard against fixed data. It covers user and model
 * preferences stored in the registry, hardware details taken from WMI queries, driver update flags
 * that combine WMI devices with a driver list from the test server, and installed software read
 * from Uninstall keys. xUnit builds a new instance for each test, so each test gets its own Ota
 * object and a GamingWizardClient key under HKEY_CURRENT_USER that starts out deleted. Dispose
 * deletes the key again and disposes the Ota object.
 */
using System;
using System.IO;
using System.Linq;
using EldaTia;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>The classes of GamingWizard.exe that run without WPF.</summary>
    public class GamingWizardTests : IDisposable
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly Ota ota = new Ota();

        public GamingWizardTests()
        {
            // Passing false skips the error when the key is absent; the deletion keeps values from
            // an earlier test out of the defaults asserted below, such as modelID -1.
            Registry.CurrentUser.DeleteSubKeyTree("GamingWizardClient", false);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.ini"), ota.WmiPath);
            // The leading newline keeps the first bracket on its own line even if the copied file
            // has no final newline. The two added instances give a second graphics adapter and a
            // second disk, which is why the expected values join two names with " / " and
            // queryHDDInfo returns two rows.
            File.AppendAllText(ota.WmiPath, "\n[Win32_VideoController]\nName=Intel UHD Graphics 630\n[Win32_DiskDrive]\nModel=WDC WD10SPZX\nSize=1000202273280\n");
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("GamingWizardClient", false);
            ota.Dispose();
        }

        [Fact]
        public void UserPrefsAreSavedLoadedAndCleared()
        {
            var prefs = new RegUserPrefs();
            prefs.userEmail = "player@example.com";
            prefs.userPassword = "secret1";
            prefs.userID = 42;
            prefs.gender = 1;
            prefs.userType = UserType.qq.ToString();
            prefs.Save();

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("GamingWizardClient"))
            {
                // The raw UserPassword value must differ from the plain text, yet a new
                // RegUserPrefs reads "secret1" back, so saving and loading convert the password in
                // opposite directions.
                Assert.NotEqual("secret1", key.GetValue("UserPassword"));
                // Save writes CheckStatus as "UnChecked" even though this test sets no such field.
                Assert.Equal("UnChecked", key.GetValue("CheckStatus"));
            }
            var loaded = new RegUserPrefs();
            Assert.Equal("player@example.com", loaded.userEmail);
            Assert.Equal("secret1", loaded.userPassword);
            Assert.Equal(42, loaded.userID);
            Assert.Equal(1, loaded.gender);
            Assert.Equal("qq", loaded.userType);
            Assert.False(loaded.NewerVersionExist);

            // After clear, a new instance reads empty strings for email and password and -1 for
            // userID.
            loaded.clear();
            var cleared = new RegUserPrefs();
            Assert.Equal("", cleared.userEmail);
            Assert.Equal("", cleared.userPassword);
            Assert.Equal(-1, cleared.userID);
        }

        [Fact]
        public void ModelPreferenceIsSavedAndLoaded()
        {
            var pref = new ModelPreference();
            Assert.Equal(-1, pref.modelID);
            pref.modelID = 7;
            pref.tpFnKey = "Fn+F1";
            // 1200.5 is exactly representable as a float, so the exact Assert.Equal below holds
            // only if the saved value parses back without loss.
            pref.cpuScoreLow = 1200.5f;
            pref.downloadLink = "http://x/log.zip";
            pref.Save();

            var loaded = new ModelPreference();
            Assert.Equal(7, loaded.modelID);
            Assert.Equal("Fn+F1", loaded.tpFnKey);
            Assert.Equal(1200.5f, loaded.cpuScoreLow);
            Assert.Equal("http://x/log.zip", loaded.downloadLink);
        }

        [Fact]
        public void HardwareInfoIsReadFromWmi()
        {
            var info = HardwareInfoCollect.Instance.getPCSimpleInfo();

            // The seven entries are model, serial number, CPU, graphics adapters, memory, disks
            // and OS. Several instances of one class are joined with " / " in the order they
            // appear in the data, so the appended adapter and disk come second.
            Assert.Equal(new[] { "GW-X15", "GW2026A0001", "Intel(R) Core(TM) i7-9750H CPU @ 2.60GHz",
                "NVIDIA GeForce GTX 1660 Ti / Intel UHD Graphics 630", "16 GB",
                "Samsung SSD 970 EVO 512GB / WDC WD10SPZX", "Microsoft Windows 10 Pro" }, info);
            Assert.Equal("GamingWizard", HardwareInfoCollect.getManufacture());
            Assert.Equal("64-bit", HardwareInfoCollect.Instance.getOSArchitecture());
            Assert.False(HardwareInfoCollect.isDesktop);

            var disks = HardwareInfoCollect.Instance.queryHDDInfo();
            Assert.Equal(new[] { "Samsung SSD 970 EVO 512GB", "SCSI", "Fixed hard disk media", "3", "512105932800", "S466NX0M123456", "2B2QEXE7", "OK" }, disks[0]);
            // The appended disk has only Model and Size, so its other six fields are empty strings
            // rather than null.
            Assert.Equal(new[] { "WDC WD10SPZX", "", "", "", "1000202273280", "", "", "" }, disks[1]);
        }

        [Fact]
        public void HardwareInfoIsEmptyWithoutWmiData()
        {
            // An empty data file leaves every WMI query without instances: the serial number reads
            // as "", the model counts as missing and the disk list is empty.
            File.WriteAllText(ota.WmiPath, "");

            Assert.Equal("", HardwareInfoCollect.getSerialNum());
            Assert.False(HardwareInfoCollect.isProductModelExist());
            Assert.Empty(HardwareInfoCollect.Instance.queryHDDInfo());
        }

        [Fact]
        public void DriverInfoComesFromWmiAndTheDriverList()
        {
            ota.Write("drivers.json", @"[{'id':1,'model':'GW-X15','os':'win10','os_type':'x64','driver_data':[
                {'id':11,'app_guid':'','device_id':'PCI\\VEN_10DE&DEV_2191','device_type':'vga','title':'Graphics','version':'27.0','url':'http://x/a.zip','filetype':'zip','command':'Setup.exe'},
                {'id':12,'app_guid':'','device_id':'PCI\\VEN_8086&DEV_A370','device_type':'wlan','title':'Wireless','version':'20.70.0.5','url':'http://x/b.zip','filetype':'zip','command':'Setup.exe'}]}]");
            // With no driver list, only presence is reported: the graphics and wireless devices
            // are found in WMI, and no needupdate flag is set.
            myDriverLists.List = null;
            var before = SoftwareInfoCollect.Instance.queryDriverInfo();
            myDriverLists.List = new Library.Driver("http://ota.gamingwizard.example", "GW2026A0001", "GW-X15");
            var after = SoftwareInfoCollect.Instance.queryDriverInfo();
            // myDriverLists.List is static and shared by every test in the process, so it is reset
            // to null before the asserts can fail.
            myDriverLists.List = null;

            Assert.True(before["nvexist"] && before["wlanexist"]);
            Assert.False(before["touchpadexist"] || before["nvneedupdate"]);
            Assert.True(after["nvneedupdate"]);
            Assert.False(after["wlanneedupdate"] || after["touchpadneedupdate"]);
        }

        [Fact]
        public void SoftwareListComesFromTheUninstallKeys()
        {
            string named = Uninstall + "GamingWizardTestApp", unnamed = Uninstall + "GamingWizardTestHidden";
            Ota.SetLocalMachine(named, "DisplayName", "Test App");
            Ota.SetLocalMachine(named, "DisplayVersion", "3.1");
            // This key has a version but no DisplayName; the Assert.All below checks that such
            // entries are left out, since every listed row must have a nonempty name.
            Ota.SetLocalMachine(unnamed, "DisplayVersion", "1.0");
            try
            {
                var software = SoftwareInfoCollect.Instance.querySoftwareInfo();

                Assert.Equal(new[] { "Test App", "3.1" }, software.Single(x => x[0] == "Test App"));
                Assert.All(software, x => Assert.NotEqual("", x[0]));
            }
            finally
            {
                // These keys are under HKEY_LOCAL_MACHINE, which Dispose does not touch, so they
                // are removed here even when an assert fails.
                Registry.LocalMachine.DeleteSubKeyTree(named);
                Registry.LocalMachine.DeleteSubKeyTree(unnamed);
            }
        }
    }
}
