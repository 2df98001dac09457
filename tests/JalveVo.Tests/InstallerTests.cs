/*
 * Runs the installer with command-line parameters and checks the machine-level values it writes,
 * and that TFSettings in the add-in reads them. A client preset supplies a fixed set of values,
 * while explicit parameters replace only the values they name. Each install raises
 * settingsResetCounter, and after a reinstall the settings the user changed are gone.
 */
using Xunit;

namespace JalveVo.Tests
{
    public class InstallerTests : TestBase
    {
        [Fact]
        public void PresetWritesItsValuesAndNoLanguage()
        {
            // The preset's values are written and the language parameter is dropped, leaving
            // LanguageCode unset.
            Install("/client=default", "/language=fr");

            Assert.Equal("https://app.securesend.example", Machine("serverUrl"));
            Assert.Equal("False", Machine("useSamlAuthentication"));
            Assert.Equal("True", Machine("saveSentItems"));
            Assert.Equal("debug", Machine("loglevel"));
            Assert.Equal("https://login.microsoftonline.com/{0}", Machine("AADInstance"));
            Assert.Null(Machine("LanguageCode"));
            Assert.Equal(1, Machine("settingsResetCounter"));
        }

        [Fact]
        public void ParametersAreWrittenBlankOnesKeptAndTheCounterGoesUp()
        {
            Install("/serverurl=http://127.0.0.1:8123", "/language=fr", "/samlidp=corp", "/usesamlauthentication=True");
            // The second install names only the server URL; the other earlier values stay and the
            // counter goes from 1 to 2.
            Install("/serverurl=http://127.0.0.1:8124");

            Assert.Equal("http://127.0.0.1:8124", Machine("serverUrl"));
            Assert.Equal("fr", Machine("LanguageCode"));
            Assert.Equal("corp", Machine("samlIdp"));
            Assert.Equal("True", Machine("useSamlAuthentication"));
            Assert.Equal("False", Machine("ccMe"));
            Assert.Equal(2, Machine("settingsResetCounter"));
        }

        [Fact]
        public void TheAddInReadsTheInstalledSettingsAndAReinstallClearsTheUsersOwn()
        {
            Install("/serverurl=http://127.0.0.1:8123", "/usesamlauthentication=True");
            Assert.Equal("http://127.0.0.1:8123", TFSettings.serverUrl);
            Assert.True(TFSettings.useSamlAuthentication);
            Assert.True(TFSettings.saveSentAttachments);

            // TFSettings shows the user's changes until the next install replaces them with the
            // installed values.
            TFSettings.serverUrl = "http://127.0.0.1:9000";
            TFSettings.ccMe = true;
            Assert.Equal("http://127.0.0.1:9000", TFSettings.serverUrl);

            Install("/serverurl=http://127.0.0.1:8125");
            Assert.Equal("http://127.0.0.1:8125", TFSettings.serverUrl);
            Assert.False(TFSettings.ccMe);
        }
    }
}
