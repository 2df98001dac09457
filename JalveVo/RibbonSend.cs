namespace JalveVo {
    using Microsoft.Office.Interop.Outlook;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    public partial class Ribbon
    {
        /// <summary>
        /// Uploads the mail's attachments, posts the channel to the server and, once the server
        /// accepts it, files the sent copy, sends the Outlook copy and discards the draft. Returns
        /// true once the message is sent; on a failure the user is told and the draft is left.
        /// </summary>
        private async Task<bool> MakeSamlSecureSendRequest(string boundary, StringContent channelName, StringContent messageBody, StringContent contacts, MailItem mailItem, string tempPath, List<string> links, IWebProxy proxy, Uri host, List<string> _contacts, string _messageBody, string _channelName, Redemption.RDOSession session, string _from, bool inline)
        {
            if (TFSettings.invokeMA5)
            {
                await utils.callMetadataAssistant(mailItem);
            }

            // Each attachment is saved to the temp folder and uploaded; a link file left by Attach
            // Large File already names an uploaded file, so its id is used as it is.
            var savedFiles = new List<string>();
            var mapi_item = Redemption.RedemptionLoader.new_SafeMailItem();
            mapi_item.Item = mailItem;
            var _fileprogressform = new fileprogressform(mailItem.Attachments.Count) { fileCts = new System.Threading.CancellationTokenSource() };
            try
            {
                foreach (Attachment attachment in mailItem.Attachments)
                {
                    var path = Path.Combine(tempPath, attachment.FileName);
                    attachment.SaveAsFile(path);
                    savedFiles.Add(path);

                    var linkFile = path;
                    if (!path.EndsWith(".attach", StringComparison.OrdinalIgnoreCase))
                    {
                        _fileprogressform.Show();
                        linkFile = await UploadRemote(mapi_item, host, boundary, _fileprogressform, path);
                    }
                    if (string.IsNullOrEmpty(linkFile))
                    {
                        Globals.ThisAddIn.logger.writelog("Secure send stopped: could not upload " + attachment.FileName, logger.loglevel.error);
                        MessageBox.Show(await utils._("Files") + " " + attachment.FileName + " " + await utils._("could not be uploaded, please try again."));
                        return false;
                    }
                    links.Add((string)JObject.Parse(File.ReadAllText(linkFile))["fileid"]);
                }
            }
            finally
            {
                _fileprogressform.Close();
            }

            var content = new MultipartFormDataContent(boundary)
            {
                { channelName, "\"name\"" },
                { messageBody, "\"message\"" },
                { contacts, "\"contacts\"" },
                { new StringContent(TFSettings.ccMe.ToString()), "\"ccMe\"" }
            };
            foreach (var link in links)
            {
                content.Add(new StringContent(link), "\"links\"");
            }

            // A server that cannot be reached or a sign-in that fails is a refused send too.
            HttpResponseMessage result = null;
            string resultContent;
            try
            {
                var client = await getClient(host);
                if (client == null)
                {
                    // getClient has told the user why the sign-in failed.
                    Globals.ThisAddIn.logger.writelog("Secure send stopped: not signed in.", logger.loglevel.error);
                    return false;
                }
                result = await client.PostAsync(new Uri(host, "/outlook/send/"), content);
                resultContent = await result.Content.ReadAsStringAsync();
            }
            catch (System.Exception e)
            {
                resultContent = e.GetBaseException().Message;
            }
            if (result == null || !result.IsSuccessStatusCode)
            {
                Globals.ThisAddIn.logger.writelog(string.Format("Secure send refused: {0} {1}", result?.StatusCode, resultContent), logger.loglevel.error);
                MessageBox.Show(await utils._("Your message could not be sent, please try again."), await utils._("CyreVan Outlook Add-In"));
                return false;
            }
            Globals.ThisAddIn.logger.writelog(string.Format("Secure send of \"{0}\" to {1} accepted: {2}", _channelName, string.Join(",", _contacts), resultContent), logger.loglevel.info);

            if (TFSettings.saveSentItems)
            {
                var sentCopy = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderSentMail).Items.Add("IPM.Note");
                sentCopy.Sent = true;
                sentCopy.SenderEmailAddress = _from;
                sentCopy.To = string.Join("; ", _contacts);
                sentCopy.Subject = _channelName;
                sentCopy.HTMLBody = _messageBody;
                if (TFSettings.saveSentAttachments)
                {
                    foreach (var path in savedFiles)
                    {
                        sentCopy.Attachments.Add(path);
                    }
                }
                sentCopy.Save();
            }

            if (TFSettings.invokeOutlookSend && !string.IsNullOrEmpty(TFSettings.outlookSendTo))
            {
                var outlookCopy = (MailItem)Globals.ThisAddIn.outlookApplication.CreateItem(OlItemType.olMailItem);
                outlookCopy.To = TFSettings.outlookSendTo;
                outlookCopy.Subject = _channelName;
                outlookCopy.HTMLBody = _messageBody;
                foreach (var path in savedFiles)
                {
                    outlookCopy.Attachments.Add(path);
                }
                outlookCopy.Send();
            }

            // The draft is discarded the same way whether it was open in its own window or inline.
            mailItem.Delete();

            if (!TFSettings.hideSentMessage)
            {
                MessageBox.Show(await utils._("Your message was sent securely."), await utils._("CyreVan Outlook Add-In"));
            }
            return true;
        }
    }
}
