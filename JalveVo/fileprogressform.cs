/*
 * The caller sets the file counter, the cancellation source and the size field on this upload
 * dialog. Progress events from the HTTP handler are moved onto the UI thread before they touch the
 * label and bar.
 */
using System;
using System.Net.Http.Handlers;
using System.Threading;
using System.Windows.Forms;

namespace JalveVo
{
    /// <summary>
    /// Shows which file of how many is being uploaded and how far it has gone; Cancel stops the
    /// upload through fileCts.
    /// </summary>
    public class fileprogressform : Form
    {
        public int _totalFiles;
        public int _filesUploaded;
        public CancellationTokenSource fileCts;
        public long FileSize;

        private Label statuslabel;
        private ProgressBar progressbar;
        private Button cancel_btn;

        public fileprogressform(int totalFiles)
        {
            _totalFiles = totalFiles;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.statuslabel = new Label { Name = "statuslabel", Location = new System.Drawing.Point(12, 12), AutoSize = true };
            this.progressbar = new ProgressBar { Name = "progressbar", Location = new System.Drawing.Point(12, 40), Size = new System.Drawing.Size(360, 23) };
            this.cancel_btn = new Button { Name = "cancel_btn", Location = new System.Drawing.Point(297, 75), Size = new System.Drawing.Size(75, 25), Text = "Cancel" };
            this.cancel_btn.Click += new EventHandler(this.cancel_btn_Click);
            this.ClientSize = new System.Drawing.Size(384, 112);
            this.Controls.Add(this.statuslabel);
            this.Controls.Add(this.progressbar);
            this.Controls.Add(this.cancel_btn);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "fileprogressform";
            this.Text = "Uploading";
        }

        private void cancel_btn_Click(object sender, EventArgs e)
        {
            // Does nothing while no cancellation source has been assigned.
            fileCts?.Cancel();
        }

        /// <summary>
        /// Progress of the current request; may be raised on a worker thread.
        /// </summary>
        public void HttpSendProgress(object sender, HttpProgressEventArgs e)
        {
            if (InvokeRequired)
            {
                // Controls may be touched only on their own thread, so the call is queued there
                // and this invocation returns at once.
                BeginInvoke(new Action(() => HttpSendProgress(sender, e)));
                return;
            }
            statuslabel.Text = string.Format("Uploading file {0} of {1}", _filesUploaded, _totalFiles);
            // The bar's default range is 0 to 100, and setting Value outside it throws, hence the
            // clamp.
            progressbar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
        }

        public void reset()
        {
            progressbar.Value = 0;
            FileSize = 0;
        }
    }
}
