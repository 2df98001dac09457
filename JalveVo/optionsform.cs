/*
 * Loads five checkboxes from TFSettings when constructed and writes all five back at once on Save
 * or Enter. Escape or Cancel closes the form without writing anything.
 */
using System;
using System.Windows.Forms;

namespace JalveVo
{
    /// <summary>
    /// The user's options. The two save boxes are the server's to decide once it has sent them,
    /// so they are disabled then. Save stores the boxes; Cancel leaves the settings as they were.
    /// </summary>
    public class optionsform : Form
    {
        private CheckBox hideSentMessage;
        private CheckBox ccMe;
        private CheckBox saveSentItems;
        private CheckBox saveSentAttachments;
        private CheckBox hideUploadedMessage;
        private Button save_btn;
        private Button cancel_btn;

        public optionsform()
        {
            hideSentMessage = Box("hideSentMessage", "Don't tell me when a message was sent", 12, TFSettings.hideSentMessage);
            ccMe = Box("ccMe", "Copy me on messages I send", 40, TFSettings.ccMe);
            saveSentItems = Box("saveSentItems", "Save sent messages in Sent Items", 68, TFSettings.saveSentItems);
            saveSentAttachments = Box("saveSentAttachments", "Save attachments with sent messages", 96, TFSettings.saveSentAttachments);
            hideUploadedMessage = Box("hideUploadedMessage", "Don't tell me when files were uploaded", 124, TFSettings.hideUploadedMessage);
            // Read once at construction, so a change to serverConfigured while the dialog is open
            // does not toggle these boxes.
            saveSentItems.Enabled = saveSentAttachments.Enabled = !TFSettings.serverConfigured;

            save_btn = new Button { Name = "save_btn", Text = "Save", Location = new System.Drawing.Point(216, 160), Size = new System.Drawing.Size(75, 25) };
            cancel_btn = new Button { Name = "cancel_btn", Text = "Cancel", Location = new System.Drawing.Point(297, 160), Size = new System.Drawing.Size(75, 25) };
            save_btn.Click += new EventHandler(this.save_btn_Click);
            cancel_btn.Click += new EventHandler((sender, e) => Close());
            Controls.Add(save_btn);
            Controls.Add(cancel_btn);
            AcceptButton = save_btn;
            CancelButton = cancel_btn;
            ClientSize = new System.Drawing.Size(384, 197);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "optionsform";
            Text = "Options";
        }

        /// <summary>
        /// Adds the box to the form at left 12 and the given top. Callers space rows 28 pixels
        /// apart, from 12 to 124, above the buttons at 160.
        /// </summary>
        private CheckBox Box(string name, string text, int top, bool value)
        {
            var box = new CheckBox { Name = name, Text = text, Checked = value, AutoSize = true, Location = new System.Drawing.Point(12, top) };
            Controls.Add(box);
            return box;
        }

        private void save_btn_Click(object sender, EventArgs e)
        {
            TFSettings.hideSentMessage = hideSentMessage.Checked;
            TFSettings.ccMe = ccMe.Checked;
            // Disabled boxes are written as well, with the values they were loaded with. Setters
            // write the user's key, so a value that came from the installer's key is copied there
            // and then wins over later installer values until a reinstall reset.
            TFSettings.saveSentItems = saveSentItems.Checked;
            TFSettings.saveSentAttachments = saveSentAttachments.Checked;
            TFSettings.hideUploadedMessage = hideUploadedMessage.Checked;
            Globals.ThisAddIn.logger.writelog("Options saved.", logger.loglevel.debug);
            Close();
        }
    }
}
