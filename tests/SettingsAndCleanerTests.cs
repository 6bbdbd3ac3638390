/*
 * Checks how UpdateSettings reads and rewrites update.cfg, deleting the file after each test, and
 * checks two RegistryCleaner behaviours against the registry.
 */
using System;
using System.IO;
using GeekUninstaller;
using Microsoft.Win32;
using Xunit;

namespace GeekUninstaller.Tests
{
    public class UpdateSettingsTests : IDisposable
    {
        private static readonly string SettingsPath = Path.Combine(AppVersion.AppDirectory, "update.cfg");

        public void Dispose()
        {
            File.Delete(SettingsPath);
        }

        [Fact]
        public void SkipVersion_IsWrittenAndRecognisedWhileOtherLinesStay()
        {
            // The file holds a comment line and a skip key written in mixed case.
            File.WriteAllLines(SettingsPath, new[] { "# 设置", "auto_check=0", "Skip_Version=1.5.0" });

            UpdateSettings.SkipVersion = "2.0.0";

            // Setting SkipVersion replaces the existing skip line in place with a lower-case key
            // and leaves the other lines unchanged.
            Assert.Equal(new[] { "# 设置", "auto_check=0", "skip_version=2.0.0" }, File.ReadAllLines(SettingsPath));
            // IsVersionSkipped trims its argument before comparing.
            Assert.True(UpdateSettings.IsVersionSkipped(" 2.0.0 "));
            Assert.False(UpdateSettings.IsVersionSkipped("2.0.1"));
            // The file's auto_check=0 is still read after the rewrite.
            Assert.False(UpdateSettings.AutoCheckOnStartup);
        }

        [Fact]
        public void NoSettingsFile_AutoCheckIsOnAndNothingSkipped()
        {
            File.Delete(SettingsPath);
            // With no file, the startup check is on, no check has happened today and no version is
            // skipped.
            Assert.True(UpdateSettings.AutoCheckOnStartup);
            Assert.False(UpdateSettings.AlreadyCheckedToday);
            Assert.False(UpdateSettings.IsVersionSkipped("1.0.1"));
        }
    }

    public class RegistryCleanerTests
    {
        [Fact]
        public void SearchResiduals_EmptyKeyword_FindsNothing()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrisaliaEmpty").SetValue("Name", "value");
            try
            {
                // An empty keyword is contained in every string, yet the search must return
                // nothing.
                Assert.Empty(RegistryCleaner.SearchResiduals(new[] { "" }));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\PrisaliaEmpty");
            }
        }

        [Fact]
        public void OpenInRegistryEditor_SetsLastKey()
        {
            // Opening a key in the editor stores it as LastKey under the current user's Regedit
            // applet key, which the test reads back.
            RegistryCleaner.OpenInRegistryEditor(@"HKEY_LOCAL_MACHINE\SOFTWARE\Prisalia");

            Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\Prisalia", Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit").GetValue("LastKey"));
        }
    }
}
