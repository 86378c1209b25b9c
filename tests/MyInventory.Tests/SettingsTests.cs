/*
 * Points XDG_CONFIG_HOME at a new temporary directory and saves a database name through the
 * Settings dialog's OK button. It then reloads the settings and checks the saved value and an
 * unset default. The finally block restores the variable and reloads, so later tests read the
 * usual configuration.
 */
using System;
using System.IO;
using Gtk;
using MyInventory.UI;
using Xunit;

namespace MyInventory.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ValueSavedWithOkIsReadAfterSettingsLoadAgain()
        {
            TestDatabase.Init();
            string home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // A GUID-named directory under the temp path means no earlier configuration is found
            // there.
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                Context.LoadSettings(new string[0]);
                var dialog = new MyInventory.UI.Settings();
                Ui.Field<Entry>(dialog, "DatabaseNameCtl").Text = "elsewhere";
                Ui.Field<Button>(dialog, "buttonOk").Click();
                dialog.Destroy();

                Context.LoadSettings(new string[0]);
                Assert.Equal("elsewhere", Context.GetSetting("Database", "Name", "myinventory"));
                // A key that was never saved returns the default passed in.
                Assert.Equal("./Icons", Context.GetSetting("Paths", "Icons", "./Icons"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                Context.LoadSettings(new string[0]);
            }
        }
    }
}
