/*
 * Checks the ribbon the add-in puts on the host window. Every button must have its label, image
 * and visibility, and single sign-on hides login and logout. The installed language becomes the UI
 * culture. The options form saves or discards changes and locks the save settings the server
 * controls, and the logger filters lines by level. Buttons are found by control id through
 * RibbonButton and read on the UI thread with Ui.Invoke.
 */
using System.Globalization;
using System.Windows.Forms;
using Xunit;

namespace JalveVo.Tests
{
    public class RibbonTests : TestBase
    {
        [Fact]
        public void EveryButtonShowsItsLabelAndImage()
        {
            var window = StartOutlook();

            Assert.Equal("Secure Send", Ui.Invoke(() => RibbonButton(window, "splitButton1__btn").Text));
            Assert.Equal("Secure Send", Ui.Invoke(() => RibbonButton(window, "splitButton3__btn").Text));
            Assert.Equal("Attach Large File", Ui.Invoke(() => RibbonButton(window, "btnAttach2").Text));
            Assert.Equal("Options", Ui.Invoke(() => RibbonButton(window, "btnoptions2").Text));
            Assert.Equal("Help/About", Ui.Invoke(() => RibbonButton(window, "btnhelp").Text));
            Assert.Equal("Log In", Ui.Invoke(() => RibbonButton(window, "btnlogin").Text));
            Assert.Equal("Log Out", Ui.Invoke(() => RibbonButton(window, "btnLogout2").Text));
            // Every id must have an image and be visible; the id is passed as the failure message,
            // so a failure names the button.
            foreach (var id in new[] { "splitButton1__btn", "splitButton3__btn", "btnAttach", "btnAttach2", "btnoptions", "btnoptions2", "btnhelp", "btnlogin", "btnLogin", "btnLogout", "btnLogout2" })
            {
                Assert.True(Ui.Invoke(() => RibbonButton(window, id).Image != null && RibbonButton(window, id).Visible), id);
            }
        }

        [Fact]
        public void SingleSignOnHidesLoginAndLogoutAndTheLanguageBecomesTheCulture()
        {
            // Installs directly instead of using StartOutlook, so the host can be started inside
            // Ui.Invoke and the culture read on that thread.
            Install("/serverurl=http://127.0.0.1:9", "/usesamlauthentication=True", "/language=fr-FR");
            OutlookHost.OutlookWindow window = null;
            // The culture belongs to the thread the host runs the add-in on.
            Assert.Equal("fr-FR", Ui.Invoke(() =>
            {
                window = OutlookHost.Program.Start();
                window.Show();
                return CultureInfo.CurrentUICulture.Name;
            }));

            // With SAML sign-in all four login and logout ids are hidden, while Options stays
            // visible.
            foreach (var id in new[] { "btnlogin", "btnLogin", "btnLogout", "btnLogout2" })
            {
                Assert.False(Ui.Invoke(() => RibbonButton(window, id).Visible), id);
            }
            Assert.True(Ui.Invoke(() => RibbonButton(window, "btnoptions").Visible));
        }

        [Fact]
        public void OptionsAreSavedOrLeftAsTheyWere()
        {
            var window = StartOutlook();

            Ui.Post(() => RibbonButton(window, "btnoptions").PerformClick());
            var options = Ui.WaitForm("optionsform");
            // Checkbox edits run on the UI thread, and Save copies them into TFSettings.
            Ui.Invoke(() => Ui.Find<CheckBox>(options, "ccMe").Checked = true);
            Ui.Invoke(() => Ui.Find<CheckBox>(options, "saveSentItems").Checked = false);
            Ui.Click(options, "save_btn");
            Ui.WaitClosed(options);
            Assert.True(TFSettings.ccMe);
            Assert.False(TFSettings.saveSentItems);

            // Opening Options from the second button shows the saved value, and Cancel leaves
            // TFSettings as it was.
            Ui.Post(() => RibbonButton(window, "btnoptions2").PerformClick());
            options = Ui.WaitForm("optionsform");
            Assert.True(Ui.Find<CheckBox>(options, "ccMe").Checked);
            Ui.Invoke(() => Ui.Find<CheckBox>(options, "ccMe").Checked = false);
            Ui.Click(options, "cancel_btn");
            Ui.WaitClosed(options);
            Assert.True(TFSettings.ccMe);
        }

        [Fact]
        public void TheServersSaveSettingsCannotBeChangedInOptions()
        {
            var window = StartOutlook("http://127.0.0.1:9", "/client=default");
            // Marking the server as configured disables the two save checkboxes, while
            // hideSentMessage stays the user's choice.
            TFSettings.serverConfigured = true;

            Ui.Post(() => RibbonButton(window, "btnoptions").PerformClick());
            var options = Ui.WaitForm("optionsform");
            Assert.False(Ui.Invoke(() => Ui.Find<CheckBox>(options, "saveSentItems").Enabled));
            Assert.False(Ui.Invoke(() => Ui.Find<CheckBox>(options, "saveSentAttachments").Enabled));
            Assert.True(Ui.Invoke(() => Ui.Find<CheckBox>(options, "hideSentMessage").Enabled));
        }

        [Fact]
        public void LogLinesBelowTheConfiguredLevelAreLeftOut()
        {
            StartOutlook("http://127.0.0.1:9", "/client=default");
            // At level error the info line is dropped and the error line kept. Lowering the level
            // to debug lets the debug line through, so the level is read again on each write.
            TFSettings.loglevel = "error";
            Globals.ThisAddIn.logger.writelog("an info line", logger.loglevel.info);
            Globals.ThisAddIn.logger.writelog("an error line", logger.loglevel.error);
            TFSettings.loglevel = "debug";
            Globals.ThisAddIn.logger.writelog("a debug line", logger.loglevel.debug);

            string log = Log();
            // Starting against the unreachable address logs a failed version check, which the
            // preset's debug level keeps.
            Assert.Contains("Version check failed", log);
            Assert.DoesNotContain("an info line", log);
            Assert.Contains("[error] an error line", log);
            Assert.Contains("[debug] a debug line", log);
        }
    }
}
