/*
 * Sends mail through the add-in's Secure Send, then checks what reaches the test server and what
 * is left in Outlook's folders. Compose fills the active inspector's item and attaches files. The
 * server's channel list and file downloads show the channel's name, contacts and uploaded content.
 * Folder reads the host store to find sent copies, drafts and deleted items. Tests start signed in
 * through StartSignedIn and use the server it set up, which one test disposes to make a send fail.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalveVo.Tests
{
    public class SendTests : TestBase
    {
        /// <summary>
        /// Types the fields, takes the active inspector's mail item and attaches each file on the
        /// UI thread; tests later look for the returned item in folders.
        /// </summary>
        private static MailItem Compose(OutlookHost.OutlookWindow window, string to, string subject, params string[] files)
        {
            Ui.Type(window, "toBox", to);
            Ui.Type(window, "subjectBox", subject);
            Ui.Type(window, "bodyBox", "Hello there");
            var mail = Ui.Invoke(() => (MailItem)window.App.ActiveInspector().CurrentItem);
            foreach (var file in files)
            {
                Ui.Invoke(() => mail.Attachments.Add(file));
            }
            return mail;
        }

        /// <summary>
        /// Each file gets its own random temporary directory, so the given name is kept and
        /// repeated names never clash.
        /// </summary>
        private static string TempFile(string name, string text)
        {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Lists every channel on the server; tests that expect exactly one call Single on it.
        /// </summary>
        private JArray Channels() => JArray.Parse(new WebClient().DownloadString(server.Url + "/channels/"));

        /// <summary>
        /// Reads the named folder's items from the host's store, reached through the session's
        /// MAPIOBJECT.
        /// </summary>
        private static System.Collections.Generic.List<object> Folder(OutlookHost.OutlookWindow window, string name) => ((Store)window.App.Session.MAPIOBJECT).Folder(name);

        [Fact]
        public void SendsTheMailAsAChannelAfterTheAddressIsCorrected()
        {
            var window = StartSignedIn("");
            // carol has no domain, so the send stops at the address correction form.
            var mail = Compose(window, "bob@x.example; carol", "Quarterly", TempFile("report.txt", "figures"));

            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            var correct = Ui.WaitForm("CorrectEmailForm");
            // carol@ is still invalid and only turns the box pink; the second try with a full
            // address lets the send go on.
            Ui.Type(correct, "emailbox", "carol@");
            Ui.Click(correct, "save_btn");
            Ui.WaitUntil(() => Ui.Find<TextBox>(correct, "emailbox").BackColor == System.Drawing.Color.Pink, "the invalid address to be marked");
            Ui.Type(correct, "emailbox", "carol@x.example");
            Ui.Click(correct, "save_btn");
            Assert.Equal("Your message was sent securely.", Ui.AnswerMessageBox("OK"));

            var channel = (JObject)Channels().Single();
            Assert.Equal("Quarterly", (string)channel["name"]);
            Assert.Contains("Hello there", (string)channel["message"]);
            // The contacts keep the order of the To line, with the corrected address in place.
            Assert.Equal(new[] { "bob@x.example", "carol@x.example" }, channel["contacts"].Select(c => (string)c));
            Assert.Equal("figures", new WebClient().DownloadString(server.Url + "/files/" + (string)channel["files"].Single() + "/"));
            // The Sent Items copy carries the corrected To line and the one attachment, and the
            // draft ends up in Deleted Items.
            var sent = Ui.Invoke(() => Folder(window, "Sent Items").OfType<Redemption.RDOMail>().Single());
            Assert.Equal("bob@x.example; carol@x.example", sent.To);
            Assert.Equal(1, sent.Attachments.Count);
            Assert.Contains(mail, Ui.Invoke(() => Folder(window, "Deleted Items")));
        }

        [Fact]
        public void CancelledOrRefusedSendsLeaveTheDraft()
        {
            var window = StartSignedIn("");
            var mail = Compose(window, "carol", "Quarterly");

            // Cancelling the correction from the second Secure Send button leaves the typed
            // recipient unchanged.
            Ui.Post(() => RibbonButton(window, "splitButton3__btn").PerformClick());
            var correct = Ui.WaitForm("CorrectEmailForm");
            Ui.Click(correct, "cancel_btn");
            Ui.WaitClosed(correct);
            Assert.Equal("carol", Ui.Invoke(() => mail.To));

            Ui.Type(window, "bccBox", "dave@x.example");
            Ui.Type(window, "toBox", "");
            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            // With only a Bcc, the no-recipients prompt is answered Yes and the Bcc prompt No, and
            // the draft stays for the next steps.
            Assert.StartsWith("Your message has no recipients", Ui.AnswerMessageBox("Yes"));
            Assert.StartsWith("Bcc is not supported", Ui.AnswerMessageBox("No"));

            Ui.Type(window, "bccBox", "");
            Ui.Type(window, "toBox", "bob@x.example");
            Ui.Type(window, "subjectBox", "");
            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            // An empty subject with a body and no attachments is refused with this message.
            Assert.Equal("Please include a subject and either a message or attachments.", Ui.AnswerMessageBox("OK"));

            Ui.Type(window, "subjectBox", "Quarterly");
            // With the server gone the send fails; the refusal is logged and the mail stays in
            // Drafts.
            server.Dispose();
            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            Assert.Equal("Your message could not be sent, please try again.", Ui.AnswerMessageBox("OK"));
            Assert.Contains("Secure send refused", Log());
            Assert.Contains(mail, Ui.Invoke(() => Folder(window, "Drafts")));
        }

        [Fact]
        public void RemovedAddressLinkFilesAndTheSendOptions()
        {
            // The server's answer to the sign-in check decides whether attachments are kept.
            var window = StartSignedIn("--save-attachments false", "/invokeoutlooksend=True", "/outlooksendto=archive@x.example");
            TFSettings.hideSentMessage = true;
            TFSettings.ccMe = true;
            // Uploads a file straight to the server with Basic credentials to get its id. The
            // .attach file then holds only that id as JSON, and the channel must list the id
            // itself.
            var client = new WebClient { Credentials = new NetworkCredential("a@b.example", "pw") };
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("a@b.example:pw"));
            string uploaded = (string)JObject.Parse(System.Text.Encoding.UTF8.GetString(client.UploadFile(server.Url + "/files/upload/", TempFile("big.bin", "large"))))["files"][0]["id"];
            Compose(window, "bob@x.example; carol", "Quarterly", TempFile("big.bin.attach", new JObject { ["fileid"] = uploaded }.ToString()));

            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            // Remove drops the address carol instead of correcting it.
            Ui.Click(Ui.WaitForm("CorrectEmailForm"), "remove_btn");
            // Waits for one channel and two Sent Items entries: the secure copy and the mail sent
            // through Outlook to the configured address.
            Ui.WaitUntil(() => Channels().Count == 1 && Folder(window, "Sent Items").Count == 2, "the send");

            var channel = (JObject)Channels().Single();
            Assert.Equal(new[] { "bob@x.example" }, channel["contacts"].Select(c => (string)c));
            Assert.Equal(new[] { uploaded }, channel["files"].Select(c => (string)c));
            Assert.True((bool)channel["ccMe"]);
            Assert.Equal(0, Ui.Invoke(() => Folder(window, "Sent Items").OfType<Redemption.RDOMail>().Single().Attachments.Count));
            Assert.Equal("archive@x.example", Ui.Invoke(() => Folder(window, "Sent Items").OfType<MailItem>().Single().To));
            Assert.Single(Ui.OpenForms());
        }
    
        [Fact]
        public void MetadataAssistantCleansTheAttachmentsBeforeUpload()
        {
            // invokema5 turns on the metadata step that runs on attachments before upload.
            var window = StartSignedIn("", "/invokema5=True");
            string docx = TempFile("memo.docx", "");
            // Builds the .docx as a zip with a document part and a core properties part; only the
            // document part may reach the server.
            using (var zip = ZipFile.Open(docx, ZipArchiveMode.Update))
            {
                zip.CreateEntry("word/document.xml");
                zip.CreateEntry("docProps/core.xml");
            }
            Compose(window, "bob@x.example", "Memo", docx);

            Ui.Post(() => RibbonButton(window, "splitButton1__btn").PerformClick());
            // The confirmation is answered without checking its text; the check is on the uploaded
            // file.
            Ui.AnswerMessageBox("OK");

            var file = new WebClient().DownloadData(server.Url + "/files/" + (string)Channels().Single()["files"].Single() + "/");
            using (var zip = new ZipArchive(new MemoryStream(file)))
            {
                Assert.Equal(new[] { "word/document.xml" }, zip.Entries.Select(e => e.FullName));
            }
        }
    }
}
