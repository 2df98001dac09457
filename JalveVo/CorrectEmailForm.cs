/*
 * Lets the user edit an email address and reports one of three outcomes through properties: a
 * validated corrected address, a remove request, or a cancel. Each button closes the form after
 * setting only its own property.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalveVo
{
    public partial class CorrectEmailForm : Form
    {
        public CorrectEmailForm(string _email)
        {
            InitializeComponent();
            this.emailbox.Text = _email;
            emailbox.KeyDown += new KeyEventHandler(emailbox_KeyDown);
        }

        /// <summary>
        /// Set only when Save finds the text valid; otherwise it stays null.
        /// </summary>
        public string CorrectedEmail { get; private set; }

        public bool Remove { get; private set; }

        public bool Cancel { get; private set; }

        private void CorrectEmailForm_Load(object sender, EventArgs e)
        {

        }
        private void save_btn_Click(object sender, EventArgs e)
        {
            String email = this.emailbox.Text;
            Regex emailRegex = new Regex(TFSettings.email_valid_regex);
            // Empty or non-matching text turns the box pink and leaves the form open for another
            // try.
            if (String.IsNullOrEmpty(email) || !emailRegex.IsMatch(email))
            {
                emailbox.BackColor = Color.Pink;
            }
            else
            {
                CorrectedEmail = email;
                Close();
            }
        }

        private void remove_btn_Click(object sender, EventArgs e)
        {
            Remove = true;
            Close();
        }

        private void cancel_btn_Click(object sender, EventArgs e)
        {
            Cancel = true;
            Close();
        }

        private void emailbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter runs the same validation as Save; the null arguments are harmless because
                // save_btn_Click never reads them.
                save_btn_Click(null, null);
            }
        }
    }
}
