/*
 * Drives the add-in through its Outlook host to check sign-in. It covers the login form's field
 * checks and errors, storing and clearing credentials and server settings, and signing in before a
 * secure send, either automatically or after a prompt. It also covers single sign-on and the
 * server's minimum-version check. Each test starts a ServerProcess whose command-line options
 * shape its replies, then starts the host against that server's URL. It acts on controls by name
 * and checks TFSettings, the add-in's state and the server's event list. The helpers need a window
 * that StartOutlook has already returned.
 */
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace JalveVo.Tests
{
    public class AuthTests : TestBase
    {
        const string Demo = "--user demo@example.com:demo ";
        /// <summary>
        /// Message box text expected after every successful secure send in this class.
        /// </summary>
        const string Sent = "Your message was sent securely.";

        /// <summary>
        /// Clicks the ribbon's login button through Ui.Post and returns the authentication form
        /// that WaitForm then finds by its name.
        /// </summary>
        static Form OpenLogin(Form window)
        {
            Ui.Post(() => RibbonButton(window, "btnlogin").PerformClick());
            return Ui.WaitForm("AuthenticationForm");
        }

        /// <summary>
        /// Fills and submits the login form but does not wait for the outcome, so callers then wait
        /// for the form to close or for the error label to show.
        /// </summary>
        static void SignIn(Form form, string email, string password)
        {
            Ui.Type(form, "emailbox", email);
            Ui.Type(form, "passwordbox", password);
            Ui.Click(form, "login_btn");
        }

        /// <summary>
        /// Fills To, subject and body and posts a click on Secure Send; the result is read
        /// afterwards from a message box or an authentication form.
        /// </summary>
        static void SecureSend(Form window)
        {
            Ui.Type(window, "toBox", "bob@example.com");
            Ui.Type(window, "subjectBox", "Plans");
            Ui.Type(window, "bodyBox", "Hello");
            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
        }

        /// <summary>
        /// Joins the server's events into one string while holding the lock on the same list, so
        /// other code holding that lock cannot change the list during the join.
        /// </summary>
        static string Events(ServerProcess server)
        {
            lock (server.Events) return string.Join("\n", server.Events);
        }

        [Fact]
        public void LogInStoresTheCredentialsAndServerSettingsAndLogOutClearsThem()
        {
            // Both save options are off on the server, so the asserts below show that signing in
            // sets saveSentItems and saveSentAttachments to false and marks serverConfigured.
            using (var server = new ServerProcess(Demo + "--save-sent false --save-attachments false"))
            {
                var window = StartOutlook(server.Url);
                var form = OpenLogin(window);
                // The form opens prefilled with the URL the host was started with.
                Assert.Equal(server.Url, Ui.Invoke(() => Ui.Find<TextBox>(form, "serverurlbox").Text));
                // A trailing slash is added so the stored serverUrl can be told apart from the
                // prefilled value.
                Ui.Type(form, "serverurlbox", server.Url + "/");
                SignIn(form, "demo@example.com", "demo");
                Ui.WaitClosed(form);

                Assert.Equal("demo@example.com", TFSettings.userid);
                Assert.Equal(server.Url + "/", TFSettings.serverUrl);
                // The stored password must differ from the plain text, while getPassword gives the
                // plain text back.
                Assert.NotEqual("demo", TFSettings.password);
                Assert.Equal("demo", Globals.ThisAddIn.getPassword());
                Assert.False(TFSettings.saveSentItems);
                Assert.False(TFSettings.saveSentAttachments);
                Assert.True(TFSettings.serverConfigured);
                Assert.Equal("Log Out", Ui.Invoke(() => RibbonButton(window, "btnlogin").Text));

                // While the user is signed in, the same button logs out at once, with no form to
                // wait for.
                Ui.Invoke(() => RibbonButton(window, "btnlogin").PerformClick());
                Assert.Equal("", TFSettings.userid);
                Assert.Equal("", TFSettings.password);
                Assert.Equal("Log In", Ui.Invoke(() => RibbonButton(window, "btnlogin").Text));
            }
        }

        [Fact]
        public void IncompleteFieldsTurnPinkAndAWrongPasswordOrAnUnreachableServerShowsTheErrorAndStoresNothing()
        {
            using (var server = new ServerProcess(Demo))
            {
                var window = StartOutlook(server.Url);
                var form = OpenLogin(window);
                var boxes = new[] { "emailbox", "passwordbox", "serverurlbox" };
                // Each case spoils exactly one field: an email with no top-level part, an empty
                // password, or an empty server URL. Only the matching box may turn pink.
                foreach (var (email, password, url, pink) in new[] { ("demo@example", "demo", server.Url, "emailbox"),
                    ("demo@example.com", "", server.Url, "passwordbox"), ("demo@example.com", "demo", "", "serverurlbox") })
                {
                    Ui.Type(form, "serverurlbox", url);
                    SignIn(form, email, password);
                    // Collects every box with a pink background, so a case fails if any other box
                    // is marked too.
                    Assert.Equal(new[] { pink }, Ui.Invoke(() => boxes.Where(b => Ui.Find<TextBox>(form, b).BackColor == Color.Pink).ToArray()));
                }

                Ui.Type(form, "serverurlbox", server.Url);
                // A wrong password shows the error label, empties the password box, keeps the
                // email and stores no password.
                SignIn(form, "demo@example.com", "wrong");
                Ui.WaitUntil(() => Ui.Find<Label>(form, "auth_error_label").Visible, "the error label");
                Assert.Equal("", Ui.Invoke(() => Ui.Find<TextBox>(form, "passwordbox").Text));
                Assert.Equal("demo@example.com", Ui.Invoke(() => Ui.Find<TextBox>(form, "emailbox").Text));
                Assert.Equal("", Globals.ThisAddIn.getPassword());

                // This is the unreachable server. The button must be enabled again, no user id is
                // stored and serverUrl keeps the value from start-up.
                Ui.Type(form, "serverurlbox", "http://127.0.0.1:9");
                SignIn(form, "demo@example.com", "demo");
                Ui.WaitUntil(() => Ui.Find<Label>(form, "auth_error_label").Visible, "the error label");
                Assert.True(Ui.Invoke(() => Ui.Find<Button>(form, "login_btn").Enabled));
                Assert.Equal("", TFSettings.userid);
                Assert.Equal(server.Url, TFSettings.serverUrl);
                // Only the wrong-password attempt reached the server, so exactly one failed login
                // is recorded.
                Assert.Single(Regex.Matches(Events(server), "login failed"));
            }
        }

        [Fact]
        public void SecureSendSignsInWithTheSavedCredentialsOrAsksForThemFirst()
        {
            using (var server = new ServerProcess(Demo))
            {
                var window = StartOutlook(server.Url);
                // null sends with nothing saved, demo with the right saved password and wrong with
                // a bad one. ProtectConfiguration stores the password to try, and only demo skips
                // the authentication form.
                foreach (var saved in new[] { null, "demo", "wrong" })
                {
                    if (saved != null)
                    {
                        Globals.ThisAddIn.ProtectConfiguration(saved);
                    }
                    SecureSend(window);
                    if (saved != "demo")
                    {
                        SignIn(Ui.WaitForm("AuthenticationForm"), "demo@example.com", "demo");
                    }
                    Assert.Equal(Sent, Ui.AnswerMessageBox("OK"));
                }
                // Only the saved wrong password causes a failed login at the server, and channel
                // c3 is expected after the three sends.
                Assert.Single(Regex.Matches(Events(server), "login failed"));
                Assert.Contains("channel c3", Events(server));
            }
        }

        [Fact]
        public void SingleSignOnGoesThroughTheIdentityProviderOrTellsTheUserItFailed()
        {
            // The server accepts SAML only through identity provider corp. The host starts with
            // other, so the first send must fail with the single sign-on message.
            using (var server = new ServerProcess("--saml-idp corp --saml-user demo@example.com"))
            {
                var window = StartOutlook(server.Url, "/usesamlauthentication=True", "/samlidp=other");
                SecureSend(window);
                Assert.Equal("Unable to authenticate via single sign on. Please contact your administrator or technical support.", Ui.AnswerMessageBox("OK"));

                // Changing samlIdp to corp at run time lets the next send succeed, and no password
                // is stored.
                TFSettings.samlIdp = "corp";
                SecureSend(window);
                Assert.Equal(Sent, Ui.AnswerMessageBox("OK"));
                Assert.Equal("", TFSettings.password);
                Assert.Contains("saml session demo@example.com", Events(server));
                Assert.Contains("channel c1", Events(server));
            }
        }

        [Fact]
        public void AzureSignInThatFailsTellsTheUser()
        {
            // Both the server and the Azure instance point to the unreachable address; the
            // instance keeps the {0} placeholder the installed default also has.
            var window = StartOutlook("http://127.0.0.1:9", "/useaadauthentication=True", "/aadinstance=http://127.0.0.1:9/{0}");
            SecureSend(window);
            Assert.StartsWith("Unable to authticate via Azure single sign on.", Ui.AnswerMessageBox("OK"));
        }

        [Fact]
        public void AServerMinimumAboveTheAddInStopsBothJobsButAServerDownDoesNot()
        {
            // A minimum version above the add-in's makes start-up disable the add-in.
            using (var server = new ServerProcess("--min-version 1.0.0.1"))
            {
                var window = StartOutlook(server.Url);
                Assert.False(Globals.ThisAddIn.applicationEnabled);
                // Both Secure Send and Attach prompt for an upgrade. The log must show two
                // prompts, and after Cancel only the main window stays open.
                foreach (var id in new[] { "splitButton1__btn", "btnAttach" })
                {
                    Ui.Post(() => RibbonButton(window, id).PerformClick());
                    Assert.StartsWith("An upgrade is required", Ui.AnswerMessageBox("Cancel"));
                }
                Ui.WaitUntil(() => Regex.Matches(Log(), "prompted for required upgrade").Count == 2, "both prompts");
                Assert.Single(Ui.OpenForms());
            }

            // Starting with no server given leaves the add-in enabled, so a version check that
            // cannot reach a server does not disable it.
            StartOutlook();
            Assert.True(Globals.ThisAddIn.applicationEnabled);
        }
    }
}
