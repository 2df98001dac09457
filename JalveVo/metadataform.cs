/*
 * Runs the Metadata Assistant analysis on the given files while it is being constructed and lists
 * one line per file. The caller shows the dialog and afterwards reads the flag its click set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace JalveVo
{
    /// <summary>
    /// Lists the chosen files with what Metadata Assistant finds in them and asks whether to clean
    /// them before upload. Each button sets only its own result; closing from the title bar leaves
    /// all three unset.
    /// </summary>
    public class metadataform : Form
    {
        public bool Clean { get; private set; }
        public bool NoClean { get; private set; }
        public bool Cancel { get; private set; }

        private ListBox filelist;
        private Button clean_btn;
        private Button noclean_btn;
        private Button cancel_btn;

        public metadataform(string[] files)
        {
            this.filelist = new ListBox { Name = "filelist", Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(460, 140) };
            this.clean_btn = new Button { Name = "clean_btn", Location = new System.Drawing.Point(12, 165), Size = new System.Drawing.Size(140, 28), Text = "Clean" };
            this.noclean_btn = new Button { Name = "noclean_btn", Location = new System.Drawing.Point(172, 165), Size = new System.Drawing.Size(140, 28), Text = "Don't clean" };
            this.cancel_btn = new Button { Name = "cancel_btn", Location = new System.Drawing.Point(332, 165), Size = new System.Drawing.Size(140, 28), Text = "Cancel" };
            this.clean_btn.Click += new EventHandler((sender, e) => { Clean = true; Close(); });
            this.noclean_btn.Click += new EventHandler((sender, e) => { NoClean = true; Close(); });
            this.cancel_btn.Click += new EventHandler((sender, e) => { Cancel = true; Close(); });
            this.ClientSize = new System.Drawing.Size(484, 205);
            this.Controls.AddRange(new Control[] { filelist, clean_btn, noclean_btn, cancel_btn });
            this.Name = "metadataform";
            this.Text = "Metadata Assistant";

            try
            {
                // Reading Result blocks the constructor, and so the thread creating the form,
                // until the analysis ends. A true value is shown as free of metadata and false as
                // containing it.
                foreach (KeyValuePair<string, bool> result in utils.callMetadataAssistantAnalyzeCLI(files).Result)
                {
                    // Only the file name is shown, so two paths ending in the same name give lines
                    // that look alike.
                    filelist.Items.Add(Path.GetFileName(result.Key) + ": " + (result.Value ? "no metadata found" : "contains metadata"));
                }
            }
            catch (Exception e)
            {
                // Result wraps failures in an AggregateException, and GetBaseException reaches the
                // inner error. Its message becomes a list line, so the dialog still opens with its
                // buttons, and the full exception is logged.
                filelist.Items.Add(e.GetBaseException().Message);
                Globals.ThisAddIn.logger.writelog("Metadata analysis failed: " + e.ToString(), logger.loglevel.error);
            }
        }
    }
}
