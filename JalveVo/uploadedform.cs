/*
 * Builds a fixed-size dialog entirely in its constructor, with the count fixed into the label text
 * at creation.
 */
using System;
using System.Windows.Forms;

namespace JalveVo
{
    /// <summary>
    /// Tells the user how many files were uploaded; OK closes it.
    /// </summary>
    public class uploadedform : Form
    {
        private Label messagelabel;
        private Button ok_btn;

        public uploadedform(int count)
        {
            // The count is inserted as given, so 1 shows "1 file(s) uploaded and attached."
            this.messagelabel = new Label { Name = "messagelabel", Location = new System.Drawing.Point(12, 12), AutoSize = true, Text = string.Format("{0} file(s) uploaded and attached.", count) };
            this.ok_btn = new Button { Name = "ok_btn", Location = new System.Drawing.Point(197, 45), Size = new System.Drawing.Size(75, 25), Text = "OK" };
            this.ok_btn.Click += new EventHandler((sender, e) => Close());
            this.ClientSize = new System.Drawing.Size(284, 82);
            this.Controls.Add(this.messagelabel);
            this.Controls.Add(this.ok_btn);
            // AcceptButton lets Enter close it as well.
            this.AcceptButton = this.ok_btn;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "uploadedform";
            this.Text = "Upload complete";
        }
    }
}
