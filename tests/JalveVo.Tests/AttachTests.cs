using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using Attachments = Microsoft.Office.Interop.Outlook.Attachments;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalveVo.Tests
{
    public class AttachTests : TestBase
    {
        /// <summary>
        /// A new GUID names the folder, so test instances don't share files, and Dispose removes it
        /// with its contents.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private OutlookHost.OutlookWindow window;

        private string NewFile(string name, int size)
        {
            var data = new byte[size];
            // Seeding Random with the size makes the contents repeatable: two files of the same
            // size get the same bytes.
            new Random(size).NextBytes(data);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Reads the mail of the active inspector anew on each use. Outlook collections start at 1,
        /// so the first link is Attachments[1].
        /// </summary>
        private Attachments Attachments => ((MailItem)window.App.ActiveInspector().CurrentItem).Attachments;

        private void Attach(string button, params string[] files)
        {
            // The click is posted rather than run here because it opens a modal file dialog, which
            // only OpenFiles closes afterwards.
            Ui.Post(() => RibbonButton(window, button).PerformClick());
            Ui.OpenFiles(files);
        }

        // The bytes the server holds for the link at index, whose id and hash are those it answered for the named file.
        private byte[] Stored(int index, string name = "")
        {
            // The link attachment is saved and parsed as JSON. Its fileid and sha256hash must
            // match a server line "upload <id> <name> ... sha1=<hash>". Callers pass the name with
            // a trailing space, so "report.bin " cannot match a file named "report.bin2". The
            // default "" accepts any name.
            string path = Path.Combine(dir, "link");
            Attachments[index].SaveAsFile(path);
            var link = JObject.Parse(File.ReadAllText(path));
            // The lock keeps the event list from changing while it is searched.
            lock (server.Events) Assert.Contains(server.Events, e => e.StartsWith("upload " + link["fileid"] + " " + name) && e.EndsWith("sha1=" + link["sha256hash"]));
            return new WebClient().DownloadData(server.Url + "/files/" + link["fileid"] + "/");
        }

        [Fact]
        public void DirectUploadAttachesLinksToTheSameBytes()
        {
            // With --direct, get_upload_url answers directUpload true, so both files go through
            // /files/upload/ in one request each.
            window = StartSignedIn("--direct");
            string[] files = { NewFile("report.bin", 3000), NewFile("notes.txt", 10) };

            Attach("btnAttach2", files);
            var uploaded = Ui.WaitForm("uploadedform");
            Assert.Equal("2 file(s) uploaded and attached.", Ui.Find<Label>(uploaded, "messagelabel").Text);
            Ui.Click(uploaded, "ok_btn");

            // Each link is named after its file with ".attach" added.
            Assert.Equal("report.bin.attach", Attachments[1].FileName);
            Assert.Equal(File.ReadAllBytes(files[0]), Stored(1, "report.bin "));
            Assert.Equal(File.ReadAllBytes(files[1]), Stored(2, "notes.txt "));
        }

        [Fact]
        public void RemoteUploadSendsAFileLargerThanOneChunkAsNumberedParts()
        {
            window = StartSignedIn("--chunk-size 1000");
            // Hiding the uploaded message means no uploadedform appears, which the assertion below
            // relies on.
            TFSettings.hideUploadedMessage = true;
            string[] files = { NewFile("one.bin", 500), NewFile("two.bin", 2000), NewFile("odd.bin", 2500) };

            Attach("btnAttach", files);
            Ui.WaitUntil(() => Attachments.Count == 3 && !Application.OpenForms.OfType<fileprogressform>().Any(f => f.Visible), "the links");

            Assert.DoesNotContain(Ui.OpenForms(), f => f is uploadedform);
            // With a 1000-byte chunk, one.bin (500) is a single upload k1. two.bin (2000 > 1000)
            // is chunked as k2 into 1000 + 1000. odd.bin (2500) becomes k3 as 1000 + 1000 + 500. A
            // file of exactly 1000 bytes would still be single, since the comparison is strict.
            lock (server.Events) Assert.Equal(new[] { "put k1 part 1 500 bytes", "put k2 part 1 1000 bytes", "put k2 part 2 1000 bytes",
                "put k3 part 1 1000 bytes", "put k3 part 2 1000 bytes", "put k3 part 3 500 bytes" }, server.Events.Where(e => e.StartsWith("put ")));
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(File.ReadAllBytes(files[i]), Stored(i + 1, Path.GetFileName(files[i]) + " "));
            }
        }

        [Fact]
        public void FilesTheServerRefusesOrThatAreLockedAreNamedAndGetNoLink()
        {
            // big.bin (3000) is over the 2000-byte limit, so get_upload_url refuses it with 413.
            // locked.bin is held open with FileShare.None, so the add-in cannot read it. The
            // locked file is reported on its own first, then both failures together.
            window = StartSignedIn("--chunk-size 1000 --max-file-size 2000");
            string ok = NewFile("ok.bin", 500), big = NewFile("big.bin", 3000), locked = NewFile("locked.bin", 100);

            using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Attach("btnAttach", ok, big, locked);
                Assert.StartsWith("\"" + locked + "\" could not be uploaded because the file is locked.", Ui.AnswerMessageBox("OK"));
                Assert.Equal("Files " + big + ", " + locked + " could not be uploaded, please try again.", Ui.AnswerMessageBox("OK"));
            }
            Assert.Equal(1, Attachments.Count);
            Assert.Equal("ok.bin.attach", Attachments[1].FileName);
        }

        [Fact]
        public void CancelStopsTheUploadOfTheFileBeingSent()
        {
            window = StartSignedIn("--chunk-size 1000");
            // At 1000 bytes per chunk the second file needs 3000 puts, which leaves time to cancel
            // while it is still uploading.
            string first = NewFile("first.bin", 100), second = NewFile("second.bin", 3000000);

            Attach("btnAttach", first, second);
            var progress = Ui.WaitForm("fileprogressform");
            Ui.WaitUntil(() => Ui.Find<Label>(progress, "statuslabel").Text == "Uploading file 2 of 2" && Ui.Find<ProgressBar>(progress, "progressbar").Value > 0, "the second file");
            Ui.Click(progress, "cancel_btn");

            Assert.Equal("Files " + second + " could not be uploaded, please try again.", Ui.AnswerMessageBox("OK"));
            Assert.Equal(1, Attachments.Count);
            Assert.Equal("first.bin.attach", Attachments[1].FileName);
            // Only stored files log "upload f<n>"; "upload start" lines don't match. A single
            // match means the cancelled file was never completed.
            lock (server.Events) Assert.Single(server.Events, e => e.StartsWith("upload f"));
        }

        [Fact]
        public void MetadataAssistantsFindingsAreListedAndCancelDontCleanOrCleanDecideWhatGoesUp()
        {
            // The extra arguments are passed as they stand, with the assistant's path taken from
            // the MetadataAssistant assembly.
            window = StartSignedIn("", "/invokema5=True", "/ma5binpath=" + typeof(MetadataAssistant.Program).Assembly.Location);
            TFSettings.hideUploadedMessage = true;
            string docx = Path.Combine(dir, "report.docx"), txt = NewFile("notes.txt", 10);
            // A minimal docx: a zip with empty entries. docProps/core.xml is where Office Open XML
            // keeps document properties, and cleaning is expected to drop it.
            using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
            {
                zip.CreateEntry("docProps/core.xml");
                zip.CreateEntry("word/document.xml");
            }

            // Attachments accumulate over the rounds. Cancel adds none, no-clean adds both files
            // (2 in all) and clean adds both again (4 in all).
            foreach (var (button, links) in new[] { ("cancel_btn", 0), ("noclean_btn", 2), ("clean_btn", 4) })
            {
                Attach("btnAttach", docx, txt);
                var form = Ui.WaitForm("metadataform");
                Assert.Equal(new[] { "report.docx: contains metadata", "notes.txt: no metadata found" }, Ui.Invoke(() => Ui.Find<ListBox>(form, "filelist").Items.Cast<string>().ToArray()));
                Ui.Click(form, button);
                Ui.WaitClosed(form);
                Ui.WaitUntil(() => Attachments.Count == links && !Application.OpenForms.OfType<fileprogressform>().Any(f => f.Visible), button);
            }

            // Four stored uploads: two from the no-clean round and two from the clean round, none
            // from cancel.
            lock (server.Events) Assert.Equal(4, server.Events.Count(e => e.StartsWith("upload f")));
            Assert.Equal(File.ReadAllBytes(docx), Stored(1, "report.docx "));
            // Link 3 is the docx from the clean round; only word/document.xml is left in it.
            Assert.Equal(new[] { "word/document.xml" }, new ZipArchive(new MemoryStream(Stored(3))).Entries.Select(e => e.FullName));
            Assert.Equal(File.ReadAllBytes(txt), Stored(4));
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
