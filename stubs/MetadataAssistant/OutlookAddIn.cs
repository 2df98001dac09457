// Stands in for Metadata Assistant's Outlook COM add-in (ProgId MA5OutlookAddIn): cleans the
// metadata of a mail's attachments when asked through ItemSend.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.Outlook;

namespace MetadataAssistant
{
    public class OutlookAddIn
    {
        public bool IgnoreSendEvent { get; set; }

        /// <summary>
        /// Replaces each attachment of the Outlook MailItem with a cleaned copy, keeping file
        /// names, display names and order.
        /// </summary>
        public bool ItemSend(object mail)
        {
            Attachments attachments = ((MailItem)mail).Attachments;
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            List<string> cleaned = new List<string>();
            List<string> displayNames = new List<string>();
            for (int i = 1; i <= attachments.Count; i++)
            {
                Attachment attachment = attachments[i];
                string dir = Path.Combine(work, i.ToString());
                Directory.CreateDirectory(Path.Combine(dir, "clean"));
                string saved = Path.Combine(dir, attachment.FileName);
                string clean = Path.Combine(dir, "clean", attachment.FileName);
                attachment.SaveAsFile(saved);
                Metadata.Clean(saved, clean);
                cleaned.Add(clean);
                displayNames.Add(attachment.DisplayName);
            }

            while (attachments.Count > 0)
            {
                attachments.Remove(1);
            }
            for (int i = 0; i < cleaned.Count; i++)
            {
                attachments.Add(cleaned[i]).DisplayName = displayNames[i];
            }
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            return true;
        }
    }
}
