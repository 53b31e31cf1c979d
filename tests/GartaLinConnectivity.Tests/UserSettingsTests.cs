/*
 * Round-trips settings through UserSettings.xml in the three application-data folders. Values
 * saved by one SettingsManager are read by a new one, each under the scope it was added with, and
 * a removal persists after another save. The finally block deletes the file from each folder, so
 * no run sees an earlier run's values.
 */
using System.IO;
using System.Windows.Forms;
using Agilent.GartaLin.Connectivity;
using Xunit;

namespace GartaLinConnectivity.Tests
{
    public class UserSettingsTests
    {
        [Fact]
        public void SavedSettingsAreLoadedByTheNextManagerPerScope()
        {
            // These are the folders that may hold a UserSettings.xml per scope, kept for the
            // cleanup below.
            string[] files = { Application.CommonAppDataPath, Application.LocalUserAppDataPath, Application.UserAppDataPath };
            try
            {
                var first = new SettingsManager();
                first.UserSettings.AddSetting("Tests.Local", "42", SettingsScope.LocalUserAppData);
                first.UserSettings.AddSetting("Tests.Common", "7", SettingsScope.CommonAppData);
                // SetValue names no scope, yet the next manager reads 8 from CommonAppData for
                // this setting.
                first.UserSettings.SetValue("Tests.Common", "8");
                first.UserSettings.SaveSettings();

                // A new manager has to read from disk, so the asserts below check what
                // SaveSettings wrote.
                var second = new SettingsManager().UserSettings;
                Assert.Equal("42", second.GetValue("Tests.Local"));
                // A setting is found only in the scope it was added under, not in UserAppData.
                Assert.False(second.FindSetting("Tests.Local", SettingsScope.UserAppData));
                Assert.Equal("8", second.GetValue("Tests.Common", SettingsScope.CommonAppData));

                second.RemoveSetting("Tests.Local");
                second.SaveSettings();
                // A third manager confirms that the removal was written by the second save.
                Assert.False(new SettingsManager().UserSettings.FindSetting("Tests.Local"));
            }
            finally
            {
                foreach (string dir in files)
                    File.Delete(Path.Combine(dir, "UserSettings.xml"));
            }
        }
    }
}
