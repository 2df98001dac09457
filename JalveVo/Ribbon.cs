/*
 * Supplies the Outlook ribbon callbacks for a secure-send add-in: ribbon XML from embedded
 * resources, button labels, icons and visibility, and the click handlers. The send handler reads
 * the open or inline mail item's sender, subject, body and SMTP recipients, lets the user fix
 * addresses that fail a configured pattern, and passes everything to MakeSamlSecureSendRequest.
 * The attach handler uploads chosen files through UploadRemote. UploadRemote either falls back to
 * the single-request Upload or asks getUploadUrl for target URLs and PUTs the file in parts.
 * Either way a small ".attach" metadata file is written and attached to the mail. Every server
 * call gets its HttpClient from getClient, which sets proxy, cookie and header options and then
 * authorizes through samlauth.samlize, azureauth.azurize or basicAuth depending on TFSettings
 * flags.
 */
namespace JalveVo {
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Outlook;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Net.Http.Handlers;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Web;
    using System.Windows.Forms;
    using Exception = System.Exception;
    

    [ComVisible(true)]
    public partial class Ribbon : IRibbonExtensibility
    {
        /// <summary>
        /// Property tag read through PropertyAccessor to get an SMTP address when an entry is not
        /// handled through an ExchangeUser; it is used for both senders and recipients.
        /// </summary>
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Set only by Ribbon_Load, so btnLogout_invalidate works only after Outlook has loaded the
        /// ribbon.
        /// </summary>
        IRibbonUI ribbon;
        /// <summary>
        /// True while splitButton1_Click is running past its checks; the finally block there clears
        /// it on every exit, including early returns and caught exceptions, so a repeated click
        /// during a send is ignored.
        /// </summary>
        private bool sending = false;

        /// <summary>
        /// Applies TFSettings.LanguageCode to both the current culture and the UI culture when it
        /// is set; a null or empty code leaves them unchanged, while a name .NET does not recognize
        /// makes the CultureInfo constructor throw.
        /// </summary>
        public Ribbon()
        {
            if (!String.IsNullOrEmpty(TFSettings.LanguageCode))
            {
                var cultureInfo = new System.Globalization.CultureInfo(TFSettings.LanguageCode);
                System.Globalization.CultureInfo.CurrentCulture = cultureInfo;
                System.Globalization.CultureInfo.CurrentUICulture = cultureInfo;
            }
        }

        /// <summary>
        /// Outlook asks once per ribbon type. Mail editors get the compose XML and the main window
        /// gets the explorer XML. Any other ribbon ID gets an empty string, meaning no custom UI.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            if (ribbonID == "Microsoft.Outlook.Mail.Compose")
            {
                // GetResourceText matches this name ignoring case and returns null, not an empty
                // string, when no resource matches.
                return GetResourceText("JalveVo.RibbonCompose.xml");
            }
            else if (ribbonID == "Microsoft.Outlook.Explorer")
            {
                return GetResourceText("JalveVo.RibbonExplorer.xml");
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps the IRibbonUI passed when the ribbon loads; InvalidateControl needs it later to
        /// refresh controls.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        /// <summary>
        /// Hides the four login/logout IDs whenever useAadAuthentication or useSamlAuthentication
        /// is on. The saved user id and password those buttons manage are used by basicAuth, which
        /// getClient calls only when neither flag is set. Every other control is visible.
        /// </summary>
        public bool getVisible(IRibbonControl control)
        {
            switch (control.Id)
            {
                // Both spellings are listed because switch compares strings case-sensitively, so
                // each must match an ID used in the ribbon XML.
                case "btnlogin":
                case "btnLogin":
                case "btnLogout":
                case "btnLogout2":
                    return !TFSettings.useAadAuthentication && !TFSettings.useSamlAuthentication;
            }
            return true;
        }

        /// <summary>
        /// Returns a new Bitmap copy of a project resource for each known control ID, and null for
        /// any other ID, which leaves that control without a custom image.
        /// </summary>
        public Bitmap GetImage(IRibbonControl sender)
        {
            switch (sender.Id)
            {
                case "splitButton1__btn":
                case "splitButton3__btn":
                    return new Bitmap(JalveVo.Properties.Resources.e_ribbon);
                case "btnlogin":
                case "btnLogin":
                case "btnLogout":
                case "btnLogout2":
                    return new Bitmap(JalveVo.Properties.Resources.password_btn);
                case "btnoptions":
                case "btnoptions2":
                    return new Bitmap(JalveVo.Properties.Resources.gear);
                case "btnhelp":
                    return new Bitmap(JalveVo.Properties.Resources.e_ribbon2);
                case "btnAttach":
                case "btnAttach2":
                    return new Bitmap(JalveVo.Properties.Resources.attach);
            }
            return null;
        }


        /// <summary>
        /// Makes Outlook query the btnlogin callbacks again so its label and image reflect a login
        /// or logout; it throws NullReferenceException if Ribbon_Load has not run yet.
        /// </summary>
        public void btnLogout_invalidate()
        {
            ribbon.InvalidateControl("btnlogin");
        }

        /// <summary>
        /// A non-blank TFSettings.userid counts as logged in, so the button offers "Log Out";
        /// otherwise it offers "Log In". Any exception from the translation lookup yields an empty
        /// label instead of failing the callback.
        /// </summary>
        public string btnlogin2_getLabel(IRibbonControl sender)
        {
            try
            {
                if (!(String.IsNullOrWhiteSpace(TFSettings.userid)))
                {
                    // .Result blocks until utils._ completes, because a ribbon callback must
                    // return its value synchronously.
                    return utils._("Log Out").Result;
                }
                return utils._("Log In").Result;
            }
            catch (Exception e) { return ""; }
        }

        /// <summary>
        /// Like the fixed getLabel callbacks below, this blocks on utils._ with .Result; unlike
        /// btnlogin2_getLabel it has no try/catch, so a failed lookup propagates out of the
        /// callback.
        /// </summary>
        public string btnlogin_getLabel(IRibbonControl sender)
        {
            return utils._("Log In").Result;
        }

        public string btnlogout_getLabel(IRibbonControl sender)
        {
            return utils._("Log Out").Result;
        }

        public string btnhelp_getLabel(IRibbonControl sender)
        {
            return utils._("Help/About").Result;
        }

        public string btnoptions_getLabel(IRibbonControl sender)
        {
            return utils._("Options").Result;
        }

        public string splitButton1_getLabel(IRibbonControl sender)
        {
            return utils._("Secure Send").Result;
        }

        public string btnLogout_getSuperTip(IRibbonControl sender)
        {
            return utils._("Clear your saved email and password.").Result;
        }

        public string btnAttach_getLabel(IRibbonControl sender)
        {
            return utils._("Attach Large File").Result;
        }

        /// <summary>
        /// Resolves the sender to an SMTP address. For "EX" senders SenderEmailAddress holds an
        /// Exchange address, so the AddressEntry is used instead: Exchange and remote Exchange
        /// users give the ExchangeUser's PrimarySmtpAddress, and other entry types read
        /// PR_SMTP_ADDRESS. Non-EX senders return SenderEmailAddress as is. A null Sender or
        /// ExchangeUser gives null, and the caller then falls back to the user name.
        /// </summary>
        private string GetSenderSMTPAddress(MailItem mail)
        {
            if (mail == null)
            {
                // A null mail item is a caller error, unlike a missing sender, which only yields
                // null.
                throw new ArgumentNullException();
            }

            if (mail.SenderEmailType == "EX")
            {
                Microsoft.Office.Interop.Outlook.AddressEntry sender = mail.Sender;
                if (sender != null)
                {
                    //Now we have an AddressEntry representing the Sender
                    if (sender.AddressEntryUserType ==
                        Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry
                        || sender.AddressEntryUserType ==
                        Microsoft.Office.Interop.Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                    {
                        //Use the ExchangeUser object Address Entry property to access Exchange specific properties including the PrimarySMTPAddress
                        Microsoft.Office.Interop.Outlook.ExchangeUser exchUser = sender.GetExchangeUser();
                        if (exchUser != null)
                        {
                            return exchUser.PrimarySmtpAddress;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        //Use the PropertyAccessor for the AddressEntry object for other Address Books including the Global Address Book, Outlook Address Book, and any other Address Book provider that is not Exchange specific.
                        return sender.
                            PropertyAccessor.
                            GetProperty(PR_SMTP_ADDRESS) as string;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return mail.SenderEmailAddress;
            }
        }
        /// <summary>
        /// async void because Outlook calls it as a fire-and-forget ribbon callback that nothing
        /// awaits, so every exception must be caught inside. Order: upgrade gate, mark sending,
        /// read the mail item, collect sender, subject, body and non-BCC recipients, repair invalid
        /// addresses, confirm the empty-recipient and BCC cases, validate subject/body/attachments,
        /// then build the string contents and hand them on.
        /// </summary>
        public async void splitButton1_Click(IRibbonControl sender)
        {
            // Checked before the upgrade gate and before sending is set, so a second click only
            // logs and leaves the running send's flag untouched.
            if (sending)
            {
                Globals.ThisAddIn.logger.writelog("User clicked send while send in progress. Exiting send.", logger.loglevel.debug);
                return;
            }
            // A disabled add-in only offers the download page; sending is never set on this path,
            // so there is nothing to reset.
            if (!Globals.ThisAddIn.applicationEnabled)
            {
                var Message = await utils._("An upgrade is required to continue using CyreVan Secure Send, click OK to download.");
                var Title = await utils._("Upgrade required");
                if (MessageBox.Show(Message, Title, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    Message = null;
                    Title = null;
                    System.Diagnostics.Process.Start("https://app.securesend.example/options/download/");
                }
                Globals.ThisAddIn.logger.writelog("User prompted for required upgrade.", logger.loglevel.debug);
                return;
            }
            // Set just before the try whose finally clears it, so every path after this line ends
            // with sending back to false.
            sending = true;
            Globals.ThisAddIn.logger.writelog("User clicked Secure Send.", logger.loglevel.debug);
            try
            {
                // Every failure from here to the hand-off is caught below and only logged. A
                // Redemption session is first pointed at Outlook's own MAPI session rather than
                // logging on separately, and is passed on with the collected data.
                try
                {
                    // Create a new RDOSession object
                    var session = Redemption.RedemptionLoader.new_RDOSession();

                    // Set its MAPI object to Outlook's MAPI object
                    session.MAPIOBJECT = Globals.ThisAddIn.outlookApplication.Session.MAPIOBJECT;

                    // The explorer variant (splitButton3__btn) works on the reply being composed
                    // inline in the reading pane; any other ID uses the item in the active
                    // inspector. A missing or non-mail item makes the cast or the following Save
                    // throw, and the catch below logs it.
                    bool inline = sender.Id == "splitButton3__btn";

                    // Get the mail item
                    MailItem mailItem;
                    if (inline)
                    {
                        mailItem = (MailItem)Globals.ThisAddIn.outlookApplication.ActiveExplorer().ActiveInlineResponse;
                    }
                    else
                    {
                        mailItem = (MailItem)Globals.ThisAddIn.outlookApplication.ActiveInspector().CurrentItem;
                    }

                    // Save the mail so everything is applied to it
                    mailItem.Save();

                    // Get the temporary directory from Environment
                    var tempPath = Path.GetTempPath();

                    // Throws UriFormatException for an empty or relative server URL, which the
                    // catch below logs before anything is sent.
                    var host = new Uri(TFSettings.serverUrl);

                    // Get the sender's address - This is its primary email address
                    string _from = this.GetSenderSMTPAddress(mailItem);

                    // If the sender's email could not be obtained, use the user's name by default
                    if (string.IsNullOrEmpty(_from))
                        _from = Globals.ThisAddIn.username;

                    // Get the email subject
                    var _channelName = mailItem.Subject;

                    // Get the message body
                    var _messageBody = String.Format("<p class=\"tf-message\">{0}</p>",mailItem.Body.Replace("\r\n", "<br/>"));
                    // The plain body was wrapped in a "tf-message" paragraph with CRLF turned into
                    // <br/>; for HTML mail that version is replaced here by HTMLBody, so the
                    // wrapped form is sent only for non-HTML formats.
                    if (mailItem.BodyFormat == OlBodyFormat.olFormatHTML)
                    {
                        _messageBody = mailItem.HTMLBody;
                    }

                    // Create the receipients list
                    var _contacts = new List<string>();

                    // Go through the recipients
                    foreach (Recipient recipient in mailItem.Recipients)
                    {
                        // BCC recipients are skipped entirely. Resolved Exchange entries use the
                        // ExchangeUser's PrimarySmtpAddress, falling back to the recipient's
                        // PR_SMTP_ADDRESS property. All others use Address, or Name when Address
                        // is null. An exception while reading a recipient is logged and its
                        // display Name is added instead, which then faces the regex check like any
                        // other entry.
                        try
                        {
                            // Recipient.Type is an int, so the enum is cast for the comparison.
                            if (recipient.Type != (int)OlMailRecipientType.olBCC)
                            {
                                if (recipient.Resolved && recipient.AddressEntry.Type == "EX")
                                {
                                    Globals.ThisAddIn.logger.writelog(string.Format("Address ({0}): {1}", recipient.AddressEntry.Type, recipient.Address), logger.loglevel.debug);
                                    var exchUser = recipient.AddressEntry.GetExchangeUser();
                                    if (exchUser != null)
                                    {
                                        Globals.ThisAddIn.logger.writelog("Email from PrimarySmtpAddress: " + exchUser.PrimarySmtpAddress, logger.loglevel.debug);
                                        _contacts.Add(exchUser.PrimarySmtpAddress);
                                    }
                                    else
                                    {
                                        var smtp = recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) as string;
                                        Globals.ThisAddIn.logger.writelog("Email from Recipient: " + smtp, logger.loglevel.debug);
                                        _contacts.Add(smtp);
                                        smtp = null;
                                    }
                                    exchUser = null;
                                }
                                else
                                {
                                    // An unresolved recipient may have no Address, in which case
                                    // the typed Name is kept and left for the pattern check below.
                                    _contacts.Add(recipient.Address ?? recipient.Name);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Globals.ThisAddIn.logger.writelog("Exception getting SMTP address: " + e.ToString(), logger.loglevel.error);
                            _contacts.Add(recipient.Name);
                        }
                    }

                    // Define regex for checking the addresses
                    var re = new Regex(TFSettings.email_valid_regex);

                    // The pattern from TFSettings.email_valid_regex is applied with IsMatch, which
                    // succeeds on a match anywhere in the string unless the pattern is anchored.
                    // The loop below works through the failing contacts one at a time, always
                    // taking the first.
                    var bad = _contacts.Where(c => !re.IsMatch(c)).ToList<string>();

                    var updated = false;

                    while (bad.Count() > 0)
                    {
                        var email = bad.First<string>();
                        var correctEmailForm =
                            new CorrectEmailForm(email)
                            {
                                StartPosition = FormStartPosition.CenterParent
                            };
                        correctEmailForm.ShowDialog();
                        if (correctEmailForm.Remove)
                        {
                            // List.Remove drops only the first equal entry, so a duplicated bad
                            // address is removed once here and stays in bad, giving one prompt per
                            // copy.
                            _contacts.Remove(email);
                            bad.Remove(email);
                            updated = true;
                            Globals.ThisAddIn.logger.writelog("User removed invalid address: " + email, logger.loglevel.debug);
                        }
                        else if (correctEmailForm.Cancel)
                        {
                            Globals.ThisAddIn.logger.writelog("User clicked cancel during address validation prompt.", logger.loglevel.debug);
                            return;    
                        }
                        else
                        {
                            _contacts.Remove(email);
                            // The corrected address goes to the end of the list, so recipient
                            // order can change when the recipients are rebuilt below.
                            _contacts.Add(correctEmailForm.CorrectedEmail);
                            bad = _contacts.Where(c => !re.IsMatch(c)).ToList();
                            updated = true;
                            Globals.ThisAddIn.logger.writelog(String.Format("User replaced invalid address \"{0}\" with \"{1}\"", email, correctEmailForm.CorrectedEmail), logger.loglevel.debug);
                        }
                    }

                    // Only when the list changed are the mail's recipients rewritten to match it.
                    // Removal always takes index 1 because Outlook collections are 1-based and
                    // shift down after each removal. Rebuilding from _contacts also drops BCC
                    // recipients, which were never collected.
                    if (updated)
                    {
                        while (mailItem.Recipients.Count > 0)
                        {
                            mailItem.Recipients.Remove(1);
                        }
                        foreach (var c in _contacts)
                        {
                            mailItem.Recipients.Add(c);
                        }
                        // Resolve all contacts
                        mailItem.Recipients.ResolveAll();
                    }

                    // An empty list, for example when every recipient was removed or all were BCC,
                    // is allowed only after the user confirms; No returns without sending.
                    if (_contacts.Count < 1)
                    {
                        var Message = await utils._("Your message has no recipients, so your CyreVan channel will only contain you. Is this okay?");
                        if (System.Windows.Forms.MessageBox.Show(Message, await utils._("CyreVan Outlook Add-In"), 
                            System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                            return;
                    }
                    // BCC is read from the mail's own field rather than from the collected list,
                    // because BCC recipients were skipped above.
                    if (!string.IsNullOrEmpty(mailItem.BCC))
                    {
                        var Message = await utils._("Bcc is not supported. Please ensure all recipients are listed in the 'To' or 'Cc' fields. Bcc addresses will be discarded. Send anyway?");
                        if (System.Windows.Forms.MessageBox.Show(Message, await utils._("CyreVan Outlook Add-In"),
                            System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                            return;
                    }

                    // Get the attachments
                    Attachments _attachments = mailItem.Attachments;

                    // Fail if the subject is missing, or if there is neither a body nor an attachment
                    if (string.IsNullOrWhiteSpace(mailItem.Body) && _attachments.Count < 1 || string.IsNullOrWhiteSpace(_channelName))
                    {
                        // Reached because && binds tighter than ||: the check fails when the
                        // subject is blank, or when the plain body is blank and there are no
                        // attachments. So a body with no subject fails, while a subject with
                        // attachments and no body passes.
                        var Message = await utils._("Please include a subject and either a message or attachments.");
                        System.Windows.Forms.MessageBox.Show(Message);
                        Message = null;

                        // Log error
                        Globals.ThisAddIn.logger.writelog(string.Format("Failed validation - {0}-Channel name, {1}-Body contents, {2}-Attachment count", !string.IsNullOrWhiteSpace(_channelName),!string.IsNullOrWhiteSpace(mailItem.Body), _attachments.Count), logger.loglevel.debug);

                        return;
                    }

                    // Create file post HTTP contents
                    var channelName = new StringContent(_channelName);
                    // StringContent sends each value as UTF-8 text; the contacts go as one
                    // comma-separated value.
                    var messageBody = new StringContent(_messageBody);
                    var contacts = new StringContent(string.Join(",", _contacts));

                    // Create an empty list of links
                    var links = new List<string>();

                    // A fresh GUID string is used as the multipart boundary, so it does not
                    // collide with text in the body.
                    var boundary = Guid.NewGuid().ToString();

                    var proxy = WebRequest.DefaultWebProxy;

                    // The result only decides an early return; either way control then leaves
                    // through the finally block that clears sending.
                    if (await MakeSamlSecureSendRequest(boundary, channelName, messageBody, contacts, mailItem, tempPath, links, proxy, host, _contacts, _messageBody, _channelName, session, _from, inline))
                        return;
                
                }
                catch (Exception exc)
                {
                    // Any failure above, including COM errors from Outlook and bad settings, is
                    // only logged; this handler shows the user no message for it.
                    Globals.ThisAddIn.logger.writelog("Ex: " + exc?.ToString(), logger.loglevel.error);
                }
            }
            finally
            {
                sending = false;
            }
        }

        // Respond to button click
        public void btnlogin_Click(IRibbonControl sender)
        {
            // Acts as a toggle: with no saved user id it shows the AuthenticationForm modally;
            // otherwise it logs out through btnLogout_Click.
            if (String.IsNullOrEmpty(TFSettings.userid))
            {
                AuthenticationForm _authform = new AuthenticationForm();
                _authform.StartPosition = FormStartPosition.CenterParent;
                _authform.ShowDialog();
            }
            else
            {
                btnLogout_Click(sender);
            }
        }

        /// <summary>
        /// Shows the options form modally, centred on its parent.
        /// </summary>
        public void btnoptions_Click(IRibbonControl sender)
        {
            optionsform _optionsform = new optionsform();
            _optionsform.StartPosition = FormStartPosition.CenterParent;
            _optionsform.ShowDialog();
        }

        public void btnhelp_Click(IRibbonControl sender)
        {
            System.Diagnostics.Process.Start("https://www.securesend.example/outlook-help/");
        }

        /// <summary>
        /// The form is created only to call forgetcreds and is never shown.
        /// </summary>
        public void btnLogout_Click(IRibbonControl sender)
        {
            AuthenticationForm _authform = new AuthenticationForm();
            _authform.forgetcreds();
        }

        /// <summary>
        /// Uses the same upgrade gate as the send handler. It picks the mail item, lets the user
        /// choose files and optionally runs metadata cleaning. It then shows a progress form and
        /// uploads each file with UploadRemote, attaching the returned ".attach" file through a
        /// Redemption SafeMailItem. Finally it reports success or lists the files that failed.
        /// </summary>
        public async void btnAttach_Click(IRibbonControl sender)
        {
            if (!Globals.ThisAddIn.applicationEnabled)
            {
                var Message = await utils._("An upgrade is required to continue using CyreVan Secure Send, click OK to download.");
                var Title = await utils._("Upgrade required");
                if (MessageBox.Show(Message, Title, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    Message = null;
                    Title = null;
                    System.Diagnostics.Process.Start("https://app.securesend.example/options/download/");
                }
                Globals.ThisAddIn.logger.writelog(await utils._("User prompted for required upgrade."), logger.loglevel.debug);
                return;
            }
            try
            {
                Globals.ThisAddIn.logger.writelog("User clicked Attach large file.", logger.loglevel.debug);

                // Get the current mail item (inline response or open inspector)
                MailItem mi;

                // btnAttach2 is the explorer button for an inline reply; the other ID uses the
                // inspector's current item. A failed cast is caught by the outer handler.
                if (sender.Id == "btnAttach2")
                {
                    mi = (MailItem)Globals.ThisAddIn.outlookApplication.ActiveExplorer().ActiveInlineResponse;
                }
                else
                {
                    mi = (MailItem)Globals.ThisAddIn.outlookApplication.ActiveInspector().CurrentItem;
                }

                // Several files can be chosen; cancelling the dialog skips all upload work.
                var ofd = new OpenFileDialog { Multiselect = true };

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    var host = new Uri(TFSettings.serverUrl);
                    var boundary = Guid.NewGuid().ToString();

                    var cleanRequest = false;
                    // With invokeMA5 on, metadataform decides. Cancel, or closing without choosing
                    // Clean or NoClean, aborts before anything is uploaded. Clean sends each file
                    // through utils.callMetadataAssistantCLI first. NoClean uploads the files as
                    // they are.
                    if (TFSettings.invokeMA5)
                    {
                        var form = new metadataform(ofd.FileNames);
                        form.ShowDialog();
                        if (form.Cancel || (!form.Clean && !form.NoClean))
                            return;
                        else if (form.Clean)
                            cleanRequest = true;
                        form = null;
                    }

                    // Pop up a progress dial
                    var _fileprogressform = new fileprogressform(0)
                    {
                        _totalFiles = ofd.FileNames.Length,
                        _filesUploaded = 0,
                        fileCts = new System.Threading.CancellationTokenSource()
                    };

                    // Shown modeless so the uploads can run while it is visible; Upload and
                    // UploadRemote update its counters and share its CancellationTokenSource.
                    _fileprogressform.Show();

                    // Create SafeMailItem
                    Redemption.SafeMailItem mapi_item = Redemption.RedemptionLoader.new_SafeMailItem();
                    // The SafeMailItem wraps the same MailItem, and attachments are later added
                    // through its Item.
                    mapi_item.Item = mi;

                    // Go through the files
                    var failures = new List<string>();

                    foreach (var fn in ofd.FileNames)
                    {
                        // Clean the metadata of the file first if the user asked for it
                        string rfn = fn;
                        // If cleaning throws, rfn keeps the original path and the unchanged file
                        // is uploaded.
                        if (TFSettings.invokeMA5 && cleanRequest)
                        {
                            try
                            {
                                // .Result blocks until the cleaning tool finishes, and the path it
                                // returns is what gets uploaded.
                                rfn = utils.callMetadataAssistantCLI(rfn).Result;
                            }
                            catch (Exception e)
                            {
                                if (TFSettings.samlSHOWMB)
                                    System.Windows.Forms.MessageBox.Show(e.ToString());
                                Globals.ThisAddIn.logger.writelog(string.Format("Exception while calling MA5 for attachment {0}: {1}", rfn, e.ToString()), logger.loglevel.error);
                            }
                        }

                        // Upload the file
                        string f;
                        try
                        {
                            // UploadRemote returns an empty string on the failures it handles, and
                            // this catch covers anything it lets through; both cases land in the
                            // failure list. On success f is the ".attach" JSON file holding the
                            // server's file id and hash, and that file, not the original, is
                            // attached to the mail.
                            f = await UploadRemote(mapi_item, host, boundary, _fileprogressform, rfn);
                        }
                        catch (Exception e)
                        {
                            // Log failure
                            Globals.ThisAddIn.logger.writelog("Exception during remote upload for attachment " + rfn + ": " + e.ToString(), logger.loglevel.error);
                            if (TFSettings.samlSHOWMB)
                                System.Windows.Forms.MessageBox.Show(e.ToString());

                            f = "";
                        }

                        // Attach the file only if successful in uploading
                        if (string.IsNullOrEmpty(f))
                        {
                            // don't create a link to something that wasn't uploaded
                            failures.Add(fn);
                        }
                        else
                            ((dynamic)mapi_item.Item).attachments.add(f);

                        rfn = null; f = null;
                    }

                    // The summary appears only when every file succeeded and hideUploadedMessage
                    // is off. It shows _filesUploaded, which Upload and UploadRemote increment
                    // when each upload starts rather than when it ends.
                    if (!TFSettings.hideUploadedMessage && failures.Count == 0)
                    {
                        _fileprogressform.Close();
                        var uploadedform = new uploadedform(_fileprogressform._filesUploaded)
                        {
                            StartPosition = FormStartPosition.CenterParent
                        };

                        uploadedform.ShowDialog();

                        uploadedform = null;
                    }

                    // Failed files are listed by their original paths, even when a cleaned copy
                    // was the one sent.
                    if (failures.Count > 0)
                    {
                        System.Windows.Forms.MessageBox.Show(await utils._("Files") + " " + String.Join(", ", failures) + " " + await utils._("could not be uploaded, please try again."));
                    }

                    // Reset the form and close it
                    _fileprogressform.Close();

                    host = null;
                    boundary = null;
                    _fileprogressform = null;
                    mapi_item = null;
                    failures = null;
                }
                mi = null;
                ofd = null;
            }
            catch (Exception e)
            {
                // Errors in the flow above are logged, and the raw exception is shown only when
                // samlSHOWMB is on.
                if (TFSettings.samlSHOWMB)
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                Globals.ThisAddIn.logger.writelog(string.Format("Exception while uploading attachments: {0}", e.ToString()), logger.loglevel.error);
            }
        }

        // Upload file directly and return the path of its metadata file
        private static async Task<string> Upload(Redemption.SafeMailItem mi, Uri host, string boundary, fileprogressform _fileprogressform, string fn)
        {
            // Sends the whole file in one multipart POST to /files/upload/ with a "file" part and
            // a "source" part. On a 2xx reply it writes the first entry of the reply's files
            // array, its id as fileid and its sha1 value as sha256hash, to "<name>.attach" in the
            // temp folder and returns that path. A non-success reply returns the empty initial
            // value, and any exception returns an empty string.
            var downloadMetaDataFilePath = "";
            try
            {
                using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Create MIME multipart form contents
                    using (var content = new MultipartFormDataContent(boundary))
                    {
                        // Increment the total number of files uploaded
                        _fileprogressform._filesUploaded++;

                        // Create HTTP client to CyreVan
                        var progress = new ProgressMessageHandler();
                        progress.HttpSendProgress += new EventHandler<HttpProgressEventArgs>(_fileprogressform.HttpSendProgress);
                        // getClient authorizes this client and puts the progress handler in its
                        // pipeline so HttpSendProgress updates the form. If authorization fails
                        // getClient returns null, the next line throws, and the generic catch
                        // returns an empty string.
                        var client = await getClient(host, progress);
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // Get the filename
                        var path = fn;
                        var name = Path.GetFileName(path);
                        var nameEncoded = System.Web.HttpUtility.UrlEncode(name, Encoding.UTF8);

                        // Add the HTTP file
                        try
                        {
                            // The quotes are added by hand so the Content-Disposition name and
                            // filename go out quoted; if adding with the raw name throws, the
                            // UTF-8 URL-encoded name is used instead.
                            content.Add(new StreamContent(fs), "\"file\"", '"' + name + '"');
                        }
                        catch (Exception)
                        {
                            content.Add(new StreamContent(fs), "\"file\"", '"' + nameEncoded + '"');
                        }

                        content.Add(new StringContent("outlook"), "\"source\"");

                        // Set the boundary parameter explicitly on the content type
                        content.Headers.Remove("Content-Type");
                        // Replaces the generated Content-Type so the header names this boundary
                        // directly, without quotes around it.
                        content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);

                        //Start the upload
                        if (_fileprogressform.fileCts == null) { _fileprogressform.fileCts = new System.Threading.CancellationTokenSource(); }
                        // The token source is recreated when the progress form has none, so
                        // PostAsync always gets a token; cancelling that source aborts the upload.
                        var result = await client.PostAsync(new Uri(host, "/files/upload/"), content, _fileprogressform.fileCts.Token);

                        var resultContent = await result.Content.ReadAsStringAsync();

                        if (result.IsSuccessStatusCode)
                        {
                            Globals.ThisAddIn.logger.writelog(String.Format("Sent file {0} to {1}", fn, host), logger.loglevel.info);
                            // Get results
                            dynamic j = Newtonsoft.Json.JsonConvert.DeserializeObject(resultContent);
                            // The reply is parsed dynamically, so a reply without a non-empty
                            // files array throws here and the method returns an empty string.
                            var metadata = Newtonsoft.Json.Linq.JObject.FromObject(new
                            {
                                fileid = j.files[0].id,
                                sha256hash = j.files[0].sha1
                            });
                            // Named only after the file, so a later upload of a file with the same
                            // name overwrites this metadata file; StreamWriter replaces any
                            // existing file.
                            downloadMetaDataFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), name + ".attach");

                            using (StreamWriter sw = new StreamWriter(downloadMetaDataFilePath))
                            {
                                sw.Write(metadata.ToString());
                            }
                        }

                        // Readies the progress form for the next file; the catch blocks below
                        // return without calling it.
                        _fileprogressform.reset();
                        progress = null;
                        client = null;
                        path = null;
                        name = null;
                        nameEncoded = null;
                        result = null;
                        resultContent = null;
                    } // using content
                } // using filestream
            }
            catch (IOException ioe)
            {
                // Missing or Deny permission to access file
                System.Windows.Forms.MessageBox.Show(fn + " " + await utils._("could not be uploaded because the file is locked. If") + " " + fn + " " + await utils._("is open in another application please close it and try again."));

                // Any IOException, including a missing file, gets the same locked-file message,
                // which is always shown, unlike other errors, which appear only with samlSHOWMB.
                Globals.ThisAddIn.logger.writelog(string.Format("Cannot open an attachment {0} for read: {1}", fn, ioe.ToString()), logger.loglevel.error);

                return "";
            }
            catch (Exception e)
            {
                // Log failure
                if (TFSettings.samlSHOWMB)
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                Globals.ThisAddIn.logger.writelog(string.Format("Exception while uploading attachment {0}: {1}", fn, e.ToString()), logger.loglevel.error);

                return "";
            }
            return downloadMetaDataFilePath;
        }

        //Upload
        private static async Task<string> UploadRemote(Redemption.SafeMailItem mi, Uri host, string boundary, fileprogressform _fileprogressform, string fn)
        {
            // Asks getUploadUrl where to send the file and delegates to Upload when the reply says
            // directUpload. Otherwise it reads the file in buffers and PUTs each one to the URL
            // the server supplied, getting a fresh URL per part for multipart uploads. It then
            // posts name, size, session and server fields to /outlook/browser_complete/ and writes
            // the first returned entry's id and hash to "<name>.attach". It returns that path, or
            // an empty string on any handled failure.
            string tempFile = null;
            try
            {
                using (var fs = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var name = Path.GetFileName(fn);
                    // A new GUID per file links the get_upload_url calls and the completion post
                    // as the "sesh" value.
                    string session_id = Guid.NewGuid().ToString();
                    int chunk_num = 1;

                    // This content is built up through the method and sent only at the end to
                    // /outlook/browser_complete/; it already carries "sesh", so clearing
                    // session_id later does not remove it.
                    var content = new MultipartFormDataContent()
                    {
                        { new StringContent("outlook"), "\"source\"" },
                        { new StringContent(session_id), "\"sesh\"" }
                    };

                    // This client is authorized and used for the server's own endpoints; the PUTs
                    // below go through a separate client without authorization.
                    var client = await getClient(host);

                    // The first request carries only size and session id, since empty key, upload
                    // id and part number are omitted. If the server refuses, getUploadUrl returns
                    // null, reading directUpload throws, and the generic catch returns an empty
                    // string.
                    GetUploadUrlResponse fileobj = await getUploadUrl(host, client, "", fn, fs.Length.ToString(), session_id, "", "");
                    string response;

                    // Upload reopens the file while this FileStream is still open; both open for
                    // reading with FileShare.Read, so the second open succeeds.
                    if (fileobj.directUpload == true)
                    {
                        return await Ribbon.Upload(mi, host, boundary, _fileprogressform, fn);
                    }
                    else
                    {
                        // Counted here for the part-based path; on the direct path Upload counts
                        // the file itself.
                        _fileprogressform._filesUploaded++;
                        _fileprogressform.FileSize = fs.Length;
                        string UploadId = null, Key = null;

                        // UploadId is still null here, so this clears session_id exactly when the
                        // reply is not multipart; any later getUploadUrl calls then send no
                        // "sesh".
                        if (string.IsNullOrEmpty(UploadId) && !fileobj.multipart) session_id = null;

                        // Headers from the reply go on the completion post here and on every PUT
                        // below.
                        if (fileobj.headers != null)
                            foreach (var pair in fileobj.headers)
                            {
                                content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                            }
                        // When the reply carries form fields, UploadId and Key are taken out for
                        // the per-part requests, and every field is copied into the completion
                        // post; a missing key leaves its variable null.
                        if (fileobj.fields != null)
                        {
                            fileobj.fields.TryGetValue("UploadId", out UploadId);
                            fileobj.fields.TryGetValue("Key", out Key);
                            foreach (var pair in fileobj.fields)
                            {
                                content.Add(new StringContent(pair.Value), '"' + pair.Key + '"');
                            }
                        }
                        // azs_name, when present, overrides any Key taken from fields, and these
                        // entries are copied into the completion post too.
                        if (fileobj.azs_blob_meta != null)
                        {
                            fileobj.azs_blob_meta.TryGetValue("azs_name", out Key);
                            foreach (var pair in fileobj.azs_blob_meta)
                            {
                                content.Add(new StringContent(pair.Value), '"' + pair.Key + '"');
                            }
                        }

                        var progress = new ProgressMessageHandler();
                        progress.HttpSendProgress += new EventHandler<HttpProgressEventArgs>(_fileprogressform.HttpSendProgress);
                        if (_fileprogressform.fileCts == null) { _fileprogressform.fileCts = new System.Threading.CancellationTokenSource(); }

                        // Built with authorize false, so requests to the server-supplied URL carry
                        // only the proxy and progress settings, not this add-in's credentials.
                        var httpClient = await getClient(host, progress, false);

                        // Example: a 25,000,000-byte file with chunk_size 10,000,000 gets a
                        // 10,000,000-byte buffer and three reads of 10,000,000, 10,000,000 and
                        // 5,000,000 bytes. With chunk_size 0, or one at least the file's size, one
                        // read and one PUT carry the whole file. An empty file makes no PUT at all
                        // and goes straight to the completion post.
                        int buffer_size = (int)fs.Length;
                        if (fileobj.chunk_size > 0 && fileobj.chunk_size < buffer_size) buffer_size = fileobj.chunk_size;

                        byte[] buf = new byte[buffer_size];

                        int bytesRead = 0;
                        while ((bytesRead = fs.Read(buf, 0, buffer_size)) != 0)
                        {
                            // For multipart uploads, or when an UploadId was returned, each part
                            // asks for its own URL with key, upload id and 1-based part number; in
                            // the example above parts 1, 2 and 3 each get one. Otherwise every
                            // buffer is PUT to the URL from the first reply.
                            if (!string.IsNullOrEmpty(UploadId) || fileobj.multipart)
                            {
                                fileobj = await getUploadUrl(host, client, Key, fn, fs.Length.ToString(), session_id, UploadId, chunk_num.ToString());
                            }

                            // The MemoryStream covers only the bytesRead bytes of the shared
                            // buffer. This works because each PUT is awaited before the next Read
                            // overwrites buf. Form progress comes from the handler on httpClient,
                            // not from the new Progress<double>.
                            var filedata = new ProgressibleStreamContent(new MemoryStream(buf, 0, bytesRead), new Progress<double>());
                            var putUrl = new Uri(fileobj.url);
                            if (fileobj.headers != null)
                                foreach (var pair in fileobj.headers)
                                {
                                    filedata.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                                }

                            // The first non-success status abandons the file with an empty result;
                            // parts already sent are left as they are.
                            var putResult = await httpClient.PutAsync(putUrl, filedata, _fileprogressform.fileCts.Token);
                            if (!putResult.IsSuccessStatusCode)
                            {
                                Globals.ThisAddIn.logger.writelog(string.Format("Encountered an error uploading {0}", fn), logger.loglevel.error);
                                return "";
                            }
                            else
                            {
                                // chunk_num advances only after a successful PUT, so part numbers
                                // stay contiguous.
                                chunk_num++;
                                Globals.ThisAddIn.logger.writelog(string.Format("Sent chunk {0} of {1}", fileobj.chunk_size, fn), logger.loglevel.info);
                            }
                        }

                        Globals.ThisAddIn.logger.writelog(String.Format("Sent file {0} to {1}", fn, host), logger.loglevel.info);

                        // After all parts, the completion post adds the file name and total length
                        // to the source, session and server fields already in it.
                        content.Add(new StringContent(name), '"' + "file_name" + '"');
                        content.Add(new StringContent(fs.Length.ToString()), '"' + "size" + '"');

                        // Sent with the authorized client but without the cancellation token. The
                        // reply is then parsed as a JSON array whatever the status; if it has no
                        // first entry, the dynamic access throws and the generic catch returns an
                        // empty string.
                        var tunnelcall = await client.PostAsync(new Uri(host, "/outlook/browser_complete/"), content);

                        response = await tunnelcall.Content.ReadAsStringAsync();

                        dynamic j = JsonConvert.DeserializeObject(response);
                        var metadata = JObject.FromObject(new
                        {
                            fileid = j[0].id,
                            sha256hash = j[0].sha1
                        });

                        // Uses the same naming as Upload: one "<name>.attach" per file name in the
                        // temp folder, overwritten by a later file with that name.
                        tempFile = Path.Combine(Path.GetTempPath(), name + ".attach");
                        using (StreamWriter sw = new StreamWriter(tempFile))
                        {
                            sw.Write(metadata.ToString());
                        }

                        _fileprogressform.reset();
                        fileobj = null;
                        session_id = null;
                        buf = null;
                        response = null;
                    } // if directUpload
                    // On the part-based path this returns the metadata path; the direct path has
                    // already returned above.
                    return tempFile;
                } // using filestream
            }
            catch (IOException e)
            {
                // As in Upload, every IOException gets the locked-file message, shown whatever
                // samlSHOWMB is set to.
                System.Windows.Forms.MessageBox.Show('"' + fn + '"' + " could not be uploaded because the file is locked. If it is open in another application please close it and try again.");
                Globals.ThisAddIn.logger.writelog(string.Format("Cannot open an attachment \"{0}\" for read: {1}", fn, e.ToString()), logger.loglevel.error);
                return "";
            }
            catch (Exception e)
            {
                if (TFSettings.samlSHOWMB)
                    System.Windows.Forms.MessageBox.Show(e.ToString());
                Globals.ThisAddIn.logger.writelog(string.Format("Exception while uploading attachment \"{0}\": {1}", fn, e.ToString()), logger.loglevel.error);
                return "";
            }
        }

        /// <summary>
        /// Posts the size plus whichever of key, session id, upload id and part number are
        /// non-empty to /outlook/get_upload_url/, and deserializes the reply into
        /// GetUploadUrlResponse. On a non-success status it logs the error body, shows it only when
        /// samlSHOWMB is on, and returns null. fn is used only in these messages.
        /// </summary>
        private static async Task<GetUploadUrlResponse> getUploadUrl(Uri host, HttpClient client, string key, string fn, string size, string session_id, string upload_id, string partNum)
        {
            var getUrlContent = new MultipartFormDataContent()
                {
                    { new StringContent(size), "\"size\"" },
                };
            if (!string.IsNullOrEmpty(key)) getUrlContent.Add(new StringContent(key), "\"key\"");
            if (!string.IsNullOrEmpty(session_id)) getUrlContent.Add(new StringContent(session_id), "\"sesh\"");
            if (!string.IsNullOrEmpty(upload_id)) getUrlContent.Add(new StringContent(upload_id), "\"upload_id\"");
            if (!string.IsNullOrEmpty(partNum)) getUrlContent.Add(new StringContent(partNum), "\"part_num\"");

            // Ask the server for the upload URL
            var getUrlResponse = await client.PostAsync(new Uri(host, "/outlook/get_upload_url/"), getUrlContent);

            string response;
            
            if (!getUrlResponse.IsSuccessStatusCode)
            {
                var errorJsonResponse = await getUrlResponse.Content.ReadAsStringAsync();
                if (TFSettings.samlSHOWMB)
                    System.Windows.Forms.MessageBox.Show(await utils._("Encountered an error uploading") + ' ' + '"' + fn + '"' + ' ' + errorJsonResponse);
                Globals.ThisAddIn.logger.writelog(String.Format("Encountered an error uploading to remote {0}\n{1}", fn, errorJsonResponse), logger.loglevel.error);
                return null;
            }
            else
            {
                response = await getUrlResponse.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<GetUploadUrlResponse>(response);
            }
        }

        /// <summary>
        /// Scans the assembly's manifest resource names and reads the first one that matches
        /// ignoring case; it returns null when none match.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader =
                        new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }



        // ------------------------------------------------------------
        //
        // Client creator

        // Basic authentication with the saved credentials
        private static async Task<HttpClient> basicAuth(HttpClient client)
        {
            // Tries the saved user id and password first; only if either is blank or authenticate
            // rejects them is the login form shown, after which the values are read again from
            // settings. The header is then built from whatever values exist, even if the form was
            // closed without logging in.
            var username = TFSettings.userid;
            var password = Globals.ThisAddIn.getPassword();
            var host = TFSettings.serverUrl;
            // The form instance is needed even when it is not shown, because its authenticate
            // method performs the credential check.
            AuthenticationForm _authform = new AuthenticationForm();

            // Try to authenticate
            var authResult = (!String.IsNullOrWhiteSpace(username)
                && !String.IsNullOrWhiteSpace(password)
                && _authform.authenticate(username, password).Result);

            // The && chain above skips authenticate entirely when either value is blank, and its
            // .Result blocks until the check finishes.
            if (!authResult)
            {
                _authform.StartPosition = FormStartPosition.CenterParent;
                _authform.ShowDialog();
                username = TFSettings.userid;
                password = Globals.ThisAddIn.getPassword();
                host = TFSettings.serverUrl;
            }

            // Basic credentials are "user:password" in Base64; for example "user:pw" becomes
            // "dXNlcjpwdw==". Encoding.Default is the system ANSI code page on .NET Framework, so
            // characters outside it may not survive the encoding.
            string encoded = System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(username + ":" + password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encoded);

            // Dispose object references connected to this method
            username = null;
            password = null;
            host = null;
            _authform = null;
            encoded = null;
            // End dispose object references

            return client;
        }

        // Create a new HttpClient and authorize it with the configured authentication
        static async Task<HttpClient> getClient(Uri host, ProgressMessageHandler progress = null, bool authorize = true)
        {
            // Pick up the system proxy settings
            System.Net.IWebProxy proxy = System.Net.WebRequest.DefaultWebProxy;

            // The system proxy is used only when it does not bypass the host, since GetProxy
            // returns the host itself for bypassed addresses, and a null host turns the proxy off.
            // Redirects are not followed, so the caller receives them as the response. The Windows
            // login is offered for integrated authentication. A per-client cookie container keeps
            // cookies the server sets for this client's later requests.
            var httphandler = new HttpClientHandler()
            {
                Proxy = proxy,
                UseProxy = host != null && host != proxy.GetProxy(host),
                AllowAutoRedirect = false,
                UseDefaultCredentials = true,
                CookieContainer = new CookieContainer(),
                UseCookies = true
            };

            HttpClient httpClient;
            // A given progress handler is placed in front of the HttpClientHandler, so
            // send-progress events fire for requests made through this client.
            if (progress == null)
            {
                httpClient = HttpClientFactory.Create(httphandler);
            }
            else
            {
                httpClient = HttpClientFactory.Create(httphandler, progress);
            }

            // Sixty minutes allows long uploads. MaxResponseContentBufferSize caps buffered
            // response bodies at 256,000 bytes, so a larger reply makes the request fail.
            httpClient.Timeout = TimeSpan.FromMinutes(60);
            httpClient.MaxResponseContentBufferSize = 256000;
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)");
            // Every request asks the server to close the connection, and with ExpectContinue off,
            // bodies are sent at once without waiting for a 100-continue reply.
            httpClient.DefaultRequestHeaders.Add("Connection", "Close");
            httpClient.DefaultRequestHeaders.ExpectContinue = false;

            // SAML is checked first, then useAadAuthentication, and otherwise basicAuth runs. An
            // SSO failure tells the user and returns null. On success the original httpClient is
            // returned, not the value samlize or azurize gave back. With authorize false none of
            // this runs.
            if (authorize)
            {
                if (TFSettings.useSamlAuthentication)
                {
                    HttpClient samlClient = null;
                    try
                    {
                        samlClient = await samlauth.samlize(httpClient);
                    }
                    catch (Exception e)
                    {
                        Globals.ThisAddIn.logger.writelog("Exception calling samlize: " + e.ToString(), logger.loglevel.error);
                    }
                    if (samlClient == null)
                    {
                        System.Windows.Forms.MessageBox.Show(await utils._("Unable to authenticate via single sign on. " +
                            "Please contact your administrator or technical support."));
                        return null;
                    }
                }
                else if (TFSettings.useAadAuthentication)
                {
                    HttpClient aadClient = null;
                    try
                    {
                        aadClient = await azureauth.azurize(httpClient);
                    }
                    catch (Exception e)
                    {
                        Globals.ThisAddIn.logger.writelog("Exception calling azurize: " + e.ToString(), logger.loglevel.error);
                    }
                    if (aadClient == null)
                    {
                        System.Windows.Forms.MessageBox.Show(await utils._("Unable to authticate via Azure single sign on." +
                            "  Please contact your administrator or technical support."));
                        return null;
                    }
                }
                else
                {
                    // Neither SAML nor Azure: use basic authentication
                    if (await basicAuth(httpClient) == null)
                    {
                        return null;
                    }
                }
            }

            return httpClient; 
        }
        // ------------------------------------------------------------
        
    }
}
