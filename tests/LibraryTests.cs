/*
 * Checks the Library classes: Driver, built from the test server's list or read back with the
 * parameterless constructor, its per-item version checks against WMI data and Uninstall entries,
 * the Registry wrapper and SetupIni. The constructor writes a three-item list for model GW-X15: a
 * graphics driver offering 27.0, a touchpad driver, and a software item offering 2.0 under a new
 * GUID. Only the graphics device is present in the WMI data, at version 26.0, and the GUID gets an
 * Uninstall entry at version 1.0. Dispose deletes that entry and disposes the Ota object.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Library;
using Registry = Microsoft.Win32.Registry;
using Xunit;

namespace Tests
{
    public class LibraryTests : IDisposable
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly Ota ota = new Ota();
        /// <summary>
        /// A new GUID for each test instance keeps the Uninstall key of one test apart from any key
        /// left by an earlier run.
        /// </summary>
        private readonly string guid = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        public LibraryTests()
        {
            ota.Write("drivers.json", @"[{'id':1,'model':'GW-X15','os':'win10','os_type':'x64','driver_data':[
                {'id':11,'app_guid':'','device_id':'PCI\\VEN_10DE&DEV_2191','device_type':'vga','title':'A Graphics','version':'27.0','url':'http://x/get?id=11','filetype':'zip','command':'Setup.exe'},
                {'id':12,'app_guid':'','device_id':'ACPI\\ELAN0501','device_type':'touchpad','title':'B Touchpad','version':'24.0','url':'http://x/b.zip','filetype':'zip','command':'Setup.exe'},
                {'id':13,'app_guid':'" + guid + @"','device_id':'','device_type':'software','title':'C Center','version':'2.0','url':'http://x/c.exe','filetype':'exe','command':'c.exe'}]}]");
            // HardWareID continues past the list's device_id PCI\VEN_10DE&DEV_2191, yet the tests
            // expect this device to be found at 26.0. The touchpad's ACPI\ELAN0501 has no
            // instance, so that item counts as having no hardware.
            File.WriteAllText(ota.WmiPath, "[Win32_PnPSignedDriver]\nHardWareID=PCI\\VEN_10DE&DEV_2191&SUBSYS_1\nDeviceID=PCI\\VEN_10DE&DEV_2191&SUBSYS_1\\4&1\nDriverVersion=26.0\nIsSigned=True\n");
            Ota.SetLocalMachine(Uninstall + guid, "DisplayVersion", "1.0");
        }

        public void Dispose()
        {
            // Passing false avoids an error for tests that already deleted this key themselves.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + guid, false);
            ota.Dispose();
        }

        private Driver FromServer()
        {
            return new Driver("http://ota.gamingwizard.example", "GW2026A0001", "GW-X15");
        }

        [Fact]
        public void DriverFromServerListsWhatNeedsAnUpgrade()
        {
            Driver driver = FromServer();

            // Graphics: 26.0 is installed and 27.0 is offered, so it needs an upgrade. The
            // touchpad has no hardware and is left out. The software item has 1.0 installed and
            // 2.0 offered, so it needs an upgrade. That gives A and C, in list order.
            Assert.Equal(new[] { "A Graphics", "C Center" }, driver.NeedUpgradeItems().Select(x => x.title));
            Assert.Equal("26.0", driver.AllItems[0].version_system);
            // For an absent device, version_system holds the name of the DriverStatus value as
            // text.
            Assert.Equal(Driver.DriverStatus.NoHardware.ToString(), driver.AllItems[1].version_system);
            Assert.Equal("1.0", driver.AllItems[2].version_software);
            Assert.Equal(Driver.DriverStatus.待更新, driver.AllItems[0].status);
            // An address with no file name gets a made-up one, the same on every read.
            Assert.EndsWith(".zip", driver.AllItems[0].filename);
            Assert.Equal(driver.AllItems[0].filename, driver.AllItems[0].filename);
        }

        [Fact]
        public void CachedListIsReadBackWithTheInstalledVersions()
        {
            // The Driver built here is discarded; the test relies only on the list that the
            // parameterless constructor reads back afterwards.
            FromServer();
            Ota.SetLocalMachine(Uninstall + guid, "DisplayVersion", "2.0");

            Driver cached = new Driver();

            Assert.Equal(new[] { "A Graphics", "B Touchpad", "C Center" }, cached.AllItems.Select(x => x.title));
            // All three items come back, but installed versions are read again: the software item
            // now has 2.0, equal to the offered version, so only the graphics driver still needs
            // an upgrade.
            Assert.Equal(new[] { "A Graphics" }, cached.NeedUpgradeItems().Select(x => x.title));
        }

        [Fact]
        public void ModelTheServerDoesNotKnowIsABadRequest()
        {
            var error = Assert.Throws<WebException>(() => new Driver("http://ota.gamingwizard.example", "SN", "Unknown"));

            // The server answers an unknown model with 400, and it reaches the caller as a
            // WebException whose Response carries that status.
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void InstallCheckComparesTheInstalledVersion()
        {
            var items = FromServer().AllItems;
            // The installed versions are changed after the items were built, so 是否安裝成功 must read
            // them again when called. Items 0 and 2 now match the offered versions, and the
            // touchpad, still without hardware, gives 須重啟 with code 0x0006.
            File.WriteAllText(ota.WmiPath, File.ReadAllText(ota.WmiPath).Replace("26.0", "27.0"));
            Ota.SetLocalMachine(Uninstall + guid, "DisplayVersion", "2.0");

            Assert.Equal(Driver.DriverStatus.更新成功, items[0].是否安裝成功());
            Assert.Equal(Driver.DriverStatus.須重啟, items[1].是否安裝成功());
            Assert.Equal("0x0006", items[1].StatusCode);
            Assert.Equal(Driver.DriverStatus.更新成功, items[2].是否安裝成功());

            File.WriteAllText(ota.WmiPath, File.ReadAllText(ota.WmiPath).Replace("27.0", "26.5"));
            // With 26.5 installed, still below the offered 27.0, the result is 須重啟 with code
            // 0x0004, a different code from the missing device's.
            Assert.Equal(Driver.DriverStatus.須重啟, items[0].是否安裝成功());
            Assert.Equal("0x0004", items[0].StatusCode);

            // Once an item's status is 更新失敗, the check returns that status even though the
            // installed version matches.
            items[2].status = Driver.DriverStatus.更新失敗;
            Assert.Equal(Driver.DriverStatus.更新失敗, items[2].是否安裝成功());
        }

        [Fact]
        public void SoftwareVersionIsNoSoftwareWithoutAnUninstallEntry()
        {
            var item = FromServer().AllItems[2];
            Assert.Equal("1.0", item.確認軟體版本());

            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + guid);
            // Without the GUID's Uninstall key, the version check returns the text of
            // DriverStatus.NoSoftware instead of a version.
            Assert.Equal(Driver.DriverStatus.NoSoftware.ToString(), item.確認軟體版本());
        }

        [Fact]
        public void UninstallRunsTheUninstallCommand()
        {
            var items = FromServer().AllItems;
            string marker = Path.Combine(ota.Dir, "removed");
            string script = Path.Combine(ota.Dir, "uninstall.sh");
            File.WriteAllText(script, "#!/bin/sh\ntouch '" + marker + "'\n");
            // The uninstall command is a /bin/sh script that must be executable; the marker file
            // shows whether it was run.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            Ota.SetLocalMachine(Uninstall + guid, "InstallSource", ota.Dir + "/");
            // InstallSource ends with "/" and UninstallString is a bare file name; the marker
            // appearing shows that the script under the install directory was found and run.
            Ota.SetLocalMachine(Uninstall + guid, "UninstallString", "uninstall.sh");

            Assert.True(items[2].移除軟體());
            Assert.True(File.Exists(marker));
            // The graphics item has no app_guid, yet removal still reports true.
            Assert.True(items[0].移除軟體());

            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + guid);
            // Once the Uninstall key is gone, removing the software item reports false.
            Assert.False(items[2].移除軟體());
        }

        [Fact]
        public void RegistrySetsGetsAndDeletes()
        {
            string path = @"SOFTWARE\GamingWizardTest\" + guid;
            var created = new Library.Registry(path);
            // isnull is true because the key did not exist when opened; SetValue on this instance
            // still stores the value, as the reopened key shows.
            Assert.True(created.isnull);
            created.SetValue("Name", "Value");

            var opened = new Library.Registry(path);
            Assert.False(opened.isnull);
            Assert.Equal("Value", opened.GetValue("Name"));
            Assert.True(opened.DeleteValue("Name"));
            // After DeleteValue succeeds, reading the same name gives null.
            Assert.Null(opened.GetValue("Name"));
            opened.Dispose();

            Assert.True(new Library.Registry(path).Delete());
            Assert.Null(Registry.LocalMachine.OpenSubKey(path));

            // Delete reports true here although the line above already showed that the key is
            // gone.
            Assert.True(new Library.Registry(path, true).Delete());
            Assert.Null(Registry.LocalMachine.OpenSubKey(path));
        }

        [Fact]
        public void SetupIniReadsABomFile()
        {
            string path = Path.Combine(ota.Dir, "setup.ini");
            File.WriteAllText(path, "[Other]\nModel=X\n[Setup]\nModel=遊戲本\nVersion=V_1.2.0\n", new UTF8Encoding(true));
            var ini = new SetupIni(path);

            // UTF8Encoding(true) writes a byte order mark, and GetEncoding reports Encoding.UTF8
            // for it.
            Assert.Equal(Encoding.UTF8, SetupIni.GetEncoding(path));
            Assert.Equal("遊戲本", ini.GetValue("Setup", "Model"));
            Assert.Equal("V_1.2.0", ini.GetValue("Setup", "Version"));
            // A key that is not in the section gives the fixed text "TFTH" rather than null or an
            // empty string.
            Assert.Equal("TFTH", ini.GetValue("Setup", "Missing"));

            // No BOM, Windows line endings: a key is looked up in its own section only, by its
            // whole name.
            File.WriteAllText(path, "[Setup]\r\nSubModel=Y\r\nName=遊戲本\r\n[Other]\r\nModel=X\r\n", new UTF8Encoding(false));
            ini = new SetupIni(path);
            Assert.Equal("遊戲本", ini.GetValue("Setup", "Name"));
            Assert.Equal("TFTH", ini.GetValue("Setup", "Model"));
            Assert.Equal("X", ini.GetValue("Other", "Model"));
        }
    }
}
