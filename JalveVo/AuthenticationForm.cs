/*
 * A Windows Forms login dialog takes an email, a password and a server URL, checks them locally,
 * then asks the server to accept them with HTTP Basic authentication. On acceptance,
 * login_btn_Click saves the user id, URL and password through TFSettings and Globals.ThisAddIn,
 * refreshes the ribbon's logout button and closes; otherwise it unlocks the inputs and shows the
 * error label. The three-argument authenticate puts the URL into TFSettings.serverUrl, which the
 * two-argument overload reads, and puts the old URL back unless the login succeeds. The
 * two-argument overload also copies the saveSent and saveAttachments flags from the JSON reply
 * into TFSettings.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net;
using Microsoft.CSharp.RuntimeBinder;

namespace JalveVo
{
    public class AuthenticationForm : Form
    {
        private System.Windows.Forms.Label auth_error_label;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.Button login_btn;
        private System.Windows.Forms.TextBox passwordbox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox emailbox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.TextBox serverurlbox;
        private System.Windows.Forms.Label label3;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Delegates with a null caller, so the caller field stays null.
        /// </summary>
        public AuthenticationForm() : this(null)
        {
        }

        public AuthenticationForm(object caller)
        {
            InitializeComponent();
            // All three boxes share one handler, so Enter in any of them submits.
            passwordbox.KeyDown += new KeyEventHandler(this.passwordbox_KeyDown);
            emailbox.KeyDown += new KeyEventHandler(this.passwordbox_KeyDown);
            serverurlbox.KeyDown += new KeyEventHandler(this.passwordbox_KeyDown);
            // The as cast stores null when caller is not a Form.
            this.caller = caller as System.Windows.Forms.Form;
            serverurlbox.Text = TFSettings.serverUrl;
        }

        private void passwordbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Both arguments are null; the click handler reads neither.
                login_btn_Click(null, null);
            }
        }

        System.Windows.Forms.Form caller;

        private void AuthenticationForm_Load(object sender, EventArgs e)
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(this.GetType());
            int start;
            // TryParse leaves 0 when the resource string is missing or not a number, so a missing
            // entry gives an empty LinkArea(0, 0).
            int.TryParse(resources.GetString("linkLabel1.LinkArea.Start"), out start);
            int end;
            int.TryParse(resources.GetString("linkLabel1.LinkArea.Length"), out end);
            linkLabel1.LinkArea = new LinkArea(start, end);
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the page in the system's default browser.
            Process.Start("https://www.cyrevan.example/terms/");
        }

        private async void login_btn_Click(object sender, EventArgs e)
        {
            // Locking the inputs and the button stops a second submit while the server call is
            // awaited; the colors are reset to clear pink marks left by an earlier attempt.
            auth_error_label.Visible = false;
            emailbox.Enabled = false;
            emailbox.BackColor = SystemColors.Window;
            passwordbox.Enabled = false;
            passwordbox.BackColor = SystemColors.Window;
            serverurlbox.Enabled = false;
            serverurlbox.BackColor = SystemColors.Window;
            login_btn.Enabled = false;
            var username = emailbox.Text;
            var password = passwordbox.Text;
            var serverurl = serverurlbox.Text;

            Regex regex = new Regex(TFSettings.email_valid_regex);
            bool noerror = true;

            // The checks are not chained with else, so every bad field turns pink in one pass.
            if (String.IsNullOrEmpty(username) || !regex.IsMatch(username))
            {
                emailbox.BackColor = Color.Pink;
                noerror = false;
            }
            if (String.IsNullOrEmpty(password))
            {
                passwordbox.BackColor = Color.Pink;
                noerror = false;
            }
            if (String.IsNullOrEmpty(serverurl))
            {
                serverurlbox.BackColor = Color.Pink;
                noerror = false;
            }

            // On a local error the server is never contacted, and the pink marks stay until the
            // next click.
            if (!noerror)
            {
                emailbox.Enabled = true;
                passwordbox.Enabled = true;
                serverurlbox.Enabled = true;
                login_btn.Enabled = true;
                return;
            }

            bool auth_success = false;
            try
            {
                // Any exception leaves auth_success false, so it is handled like a rejected login.
                auth_success = await authenticate(username, password, serverurl);
            }
            catch (Exception ex)
            {
                // An unreachable server or a URL that is not absolute fails like a wrong password.
                Globals.ThisAddIn.logger.writelog("Login error: " + ex.Message, logger.loglevel.error);
            }

            if (auth_success)
            {
                // These settings are written only after the server accepted the credentials.
                TFSettings.userid = username;
                TFSettings.serverUrl = serverurl;
                Globals.ThisAddIn.ProtectConfiguration(password);

                Globals.ThisAddIn.username = username;
                Globals.ThisAddIn.password = password;
                Globals.ThisAddIn.logger.writelog("User ID and password updated afer successful login.", logger.loglevel.debug);
                Globals.ThisAddIn._ribbon.btnLogout_invalidate();

                Close();
            }
            else
            {
                emailbox.Enabled = true;
                passwordbox.Enabled = true;
                // Only the password is cleared; the email and URL are kept for another try.
                passwordbox.Text = "";
                serverurlbox.Enabled = true;
                login_btn.Enabled = true;
                auth_error_label.Visible = true;
            }
        }

        // We'll manage serverUrl from here too
        public async Task<bool> authenticate(string username, string password, string serverurl)
        {
            // The URL is set for the server check and put back unless the server accepts the
            // login; the caller stores the protected password only after acceptance.
            var previousUrl = TFSettings.serverUrl;
            TFSettings.serverUrl = serverurl;
            var success = false;
            try
            {
                // The assignment sits inside the return so that finally sees the result; if the
                // call throws, success stays false and the old URL is restored.
                return success = await authenticate(username, password);
            }
            finally
            {
                if (!success)
                {
                    TFSettings.serverUrl = previousUrl;
                }
            }
        }

        public async Task<bool> authenticate(string username, string password)
        {
            // The using declaration disposes the client when the method returns.
            using var client = HttpClientFactory.Create();

            var auth_value = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(String.Concat(username, ":", password)));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth_value);

            // Throws if the stored URL is not absolute; the form only checks that it is non-empty
            // and counts the exception as a failed login.
            var serverUrl = new Uri(TFSettings.serverUrl);

            using var response = await client.GetAsync(new Uri(serverUrl, "/outlook/checkauth/")).ConfigureAwait(continueOnCapturedContext: false);
            var resp_data = await response.Content.ReadAsStringAsync();
            // Only 200 counts as success; any other status, even another 2xx such as 204, is a
            // failed login.
            var success = response.StatusCode == HttpStatusCode.OK;

            if (success)
            {
                // If the body is not valid JSON, this throws to the caller. If it deserializes to
                // null, member access below throws RuntimeBinderException, which is swallowed and
                // leaves that flag unchanged.
                dynamic r = JsonConvert.DeserializeObject(resp_data);

                bool save_succeeded = false;
                try
                {
                    var saveSent = r.saveSent;
                    if (saveSent != null)
                    {
                        save_succeeded = true;
                        // A JSON boolean true prints as "True", so it sets the flag; the string
                        // "true" does not match and clears it.
                        TFSettings.saveSentItems = saveSent.ToString() == "True";
                    }
                    saveSent = null;
                }
                catch (RuntimeBinderException) 
                {
                }

                try
                {
                    var saveAttachments = r.saveAttachments;
                    if (saveAttachments != null)
                    {
                        save_succeeded = true;
                        TFSettings.saveSentAttachments = saveAttachments.ToString() == "True";
                    }
                    saveAttachments = null;
                }
                catch (RuntimeBinderException)
                {
                }

                // serverConfigured is only ever set to true here, never reset to false.
                if (save_succeeded)
                {
                    TFSettings.serverConfigured = save_succeeded;
                }
                r = null;
            }

            // Only the username and the result are logged, never the password.
            Globals.ThisAddIn.logger.writelog(string.Format("Authenticated: {0} - Success: {1}", username, success), logger.loglevel.debug);
            return success;
        }

        /// <summary>
        /// Clears the user id and password in both settings and globals, then refreshes the logout
        /// button; the server URL is kept.
        /// </summary>
        public void forgetcreds()
        {
            TFSettings.userid = "";
            TFSettings.password = "";
            Globals.ThisAddIn.username = "";
            Globals.ThisAddIn.password = "";
            Globals.ThisAddIn._ribbon.btnLogout_invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls; ApplyResources reads each control's text, position and size from
        /// the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthenticationForm));
            this.auth_error_label = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.login_btn = new System.Windows.Forms.Button();
            this.passwordbox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.emailbox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.serverurlbox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // auth_error_label
            // 
            resources.ApplyResources(this.auth_error_label, "auth_error_label");
            this.auth_error_label.ForeColor = System.Drawing.Color.Red;
            this.auth_error_label.Name = "auth_error_label";
            // 
            // linkLabel1
            // 
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.linkLabel1.UseCompatibleTextRendering = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // login_btn
            // 
            resources.ApplyResources(this.login_btn, "login_btn");
            this.login_btn.Name = "login_btn";
            this.login_btn.UseVisualStyleBackColor = true;
            this.login_btn.Click += new System.EventHandler(this.login_btn_Click);
            // 
            // passwordbox
            // 
            this.passwordbox.BackColor = System.Drawing.SystemColors.Window;
            resources.ApplyResources(this.passwordbox, "passwordbox");
            this.passwordbox.Name = "passwordbox";
            this.passwordbox.UseSystemPasswordChar = true;
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // emailbox
            // 
            resources.ApplyResources(this.emailbox, "emailbox");
            this.emailbox.Name = "emailbox";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // pictureBox2
            // 
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            // 
            // serverurlbox
            // 
            resources.ApplyResources(this.serverurlbox, "serverurlbox");
            this.serverurlbox.Name = "serverurlbox";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // AuthenticationForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label3);
            this.Controls.Add(this.serverurlbox);
            this.Controls.Add(this.auth_error_label);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.login_btn);
            this.Controls.Add(this.passwordbox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.emailbox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox2);
            this.Name = "AuthenticationForm";
            this.Load += new System.EventHandler(this.AuthenticationForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
