using System;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class VercheckTests : IDisposable
    {
        private readonly Ota ota = new Ota();

        public VercheckTests()
        {
            // Gives every run the same Windows 10 Pro caption through the WMI data file that Ota
            // points the program to.
            System.IO.File.WriteAllText(ota.WmiPath, "[Win32_OperatingSystem]\nCaption=Microsoft Windows 10 Pro\n");
            ServerVersion("V_1.3.0");
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("GamingWizardClient", false);
            ota.Dispose();
        }

        private void ServerVersion(string version)
        {
            // Ota.Write turns the single quotes into double quotes, so this becomes a JSON array
            // holding one agent.
            ota.Write("agents.json", "[{'uuid':'u','version':'" + version + "','release_date':'2026-11-30','os':'win10','os_type':'x64','url':'http://x/setup.exe'}]");
        }

        private void Prefs(string version, DateTime nextCheck)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("GamingWizardClient");
            key.SetValue("OTAVersion", version);
            key.SetValue("NextCheckTime", nextCheck);
            key.SetValue("CheckInterval", "30");
            // The value "unset" lets a test tell that no check ran, because a check writes True or
            // False.
            key.SetValue("NewerVersionExist", "unset");
            key.Close();
        }

        private string Result()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("GamingWizardClient"))
            {
                return key.GetValue("NewerVersionExist").ToString();
            }
        }

        [Fact]
        public void ForcedCheckWritesNewerVersionAndNextCheckTime()
        {
            Prefs("V_1.2.0", DateTime.Now.AddDays(3));

            ota.Run("vercheck.exe", "-f");

            Assert.Equal("True", Result());
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("GamingWizardClient"))
            {
                DateTime next = DateTime.Parse(key.GetValue("NextCheckTime").ToString());
                // With CheckInterval 30, the next check is expected 30 days after the run; the
                // five-minute slack covers the run's own duration.
                Assert.InRange(next, DateTime.Now.AddDays(30).AddMinutes(-5), DateTime.Now.AddDays(30));
            }
        }

        [Fact]
        public void CheckRunsOnlyWhenDueOrForced()
        {
            Prefs("V_1.2.0", DateTime.Now.AddDays(3));
            // Without -f and with the due time three days ahead, the key is expected to stay
            // untouched.
            ota.Run("vercheck.exe", "");
            Assert.Equal("unset", Result());

            Prefs("V_1.2.0", DateTime.Now.AddDays(-1));
            ota.Run("vercheck.exe", "");
            Assert.Equal("True", Result());
        }

        [Fact]
        public void OlderOrSameServerVersionIsNotNewer()
        {
            ServerVersion("V_1.1.9");
            Prefs("V_1.2.0", DateTime.Now);
            ota.Run("vercheck.exe", "-f");
            Assert.Equal("False", Result());
        }

        [Fact]
        public void VersionWithoutUnderscoreCountsAnyDifference()
        {
            // "ERROR" has no underscore, so any difference from V_1.3.0 is expected to count as
            // newer; equal values count as not newer.
            Prefs("ERROR", DateTime.Now);
            ota.Run("vercheck.exe", "-f");
            Assert.Equal("True", Result());

            ServerVersion("ERROR");
            ota.Run("vercheck.exe", "-f");
            Assert.Equal("False", Result());
        }
    }
}
