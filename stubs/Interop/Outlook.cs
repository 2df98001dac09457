// Stands in for Outlook's object model (Microsoft.Office.Interop.Outlook): an in-memory
// application with one mail store, its folders, and one mail being composed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3
    }

    public enum OlMailRecipientType
    {
        olOriginator = 0,
        olTo = 1,
        olCC = 2,
        olBCC = 3
    }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0,
        olExchangeRemoteUserAddressEntry = 5,
        olSmtpAddressEntry = 30
    }

    public enum OlItemType
    {
        olMailItem = 0
    }

    /// <summary>
    /// The mail store: folders by name, each a list of items, and the address of its user.
    /// </summary>
    public class Store
    {
        public string CurrentUserAddress { get; set; } = "me@outlook.example";

        public Dictionary<string, List<object>> Folders { get; } = new Dictionary<string, List<object>>
        {
            { "Drafts", new List<object>() },
            { "Sent Items", new List<object>() },
            { "Deleted Items", new List<object>() }
        };

        public List<object> Folder(string name)
        {
            return Folders[name];
        }

        /// <summary>
        /// Moves the item out of whatever folder holds it into the named one.
        /// </summary>
        public void File(object item, string folder)
        {
            foreach (List<object> items in Folders.Values)
            {
                items.Remove(item);
            }
            Folders[folder].Add(item);
        }

        public bool Contains(object item)
        {
            return Folders.Values.Any(items => items.Contains(item));
        }
    }

    public class Application
    {
        private readonly Store store = new Store();
        private readonly Explorer explorer;
        private readonly Inspector inspector;
        private MailItem compose;

        /// <summary>
        /// Raised when the mail being composed is replaced by a fresh one.
        /// </summary>
        public event Action<MailItem> ComposeItemChanged;

        public Application()
        {
            Session = new NameSpace(store);
            explorer = new Explorer(this);
            inspector = new Inspector(this);
            NewCompose();
        }

        public NameSpace Session { get; }

        public COMAddIns COMAddIns { get; } = new COMAddIns();

        public string CurrentUserAddress
        {
            get { return store.CurrentUserAddress; }
            set { store.CurrentUserAddress = value; }
        }

        internal MailItem Compose => compose;

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspector ActiveInspector()
        {
            return inspector;
        }

        public object CreateItem(OlItemType itemType)
        {
            // Ignores itemType and always makes a mail item, unlike Outlook, which creates an item
            // of the requested type.
            return new MailItem(store);
        }

        private void NewCompose()
        {
            compose = new MailItem(store);
            compose.Closed = OnComposeClosed;
            ComposeItemChanged?.Invoke(compose);
        }

        private void OnComposeClosed(MailItem mail)
        {
            if (mail == compose)
            {
                NewCompose();
            }
        }
    }

    public class NameSpace
    {
        private readonly Store store;

        internal NameSpace(Store store)
        {
            this.store = store;
        }

        /// <summary>
        /// Gives the stub's Store object, whereas in Outlook this is the session's MAPI IUnknown.
        /// </summary>
        public object MAPIOBJECT => store;
    }

    public class Explorer
    {
        private readonly Application app;

        internal Explorer(Application app)
        {
            this.app = app;
        }

        /// <summary>
        /// Always the item being composed, never null; in Outlook this is null when no inline reply
        /// is open.
        /// </summary>
        public object ActiveInlineResponse => app.Compose;
    }

    public class Inspector
    {
        private readonly Application app;

        internal Inspector(Application app)
        {
            this.app = app;
        }

        public object CurrentItem => app.Compose;
    }

    public class MailItem
    {
        private readonly Store store;
        private string subject = "";
        private string body = "";
        private string htmlBody = "";
        private OlBodyFormat bodyFormat = OlBodyFormat.olFormatPlain;

        /// <summary>
        /// Raised when a field, a recipient or an attachment changes.
        /// </summary>
        public event Action Changed;

        internal Action<MailItem> Closed;

        internal MailItem(Store store)
        {
            this.store = store;
            Recipients = new Recipients(OnChanged);
            Attachments = new Attachments(OnChanged);
        }

        public string Subject
        {
            get { return subject; }
            set { subject = value; OnChanged(); }
        }

        public string Body
        {
            get { return body; }
            set { body = value; OnChanged(); }
        }

        public string HTMLBody
        {
            get { return htmlBody; }
            set { htmlBody = value; OnChanged(); }
        }

        public OlBodyFormat BodyFormat
        {
            get { return bodyFormat; }
            set { bodyFormat = value; OnChanged(); }
        }

        public string To
        {
            get { return Recipients.Names(OlMailRecipientType.olTo); }
            set { Recipients.Replace(OlMailRecipientType.olTo, value); }
        }

        public string CC
        {
            get { return Recipients.Names(OlMailRecipientType.olCC); }
            set { Recipients.Replace(OlMailRecipientType.olCC, value); }
        }

        public string BCC
        {
            get { return Recipients.Names(OlMailRecipientType.olBCC); }
            set { Recipients.Replace(OlMailRecipientType.olBCC, value); }
        }

        public Recipients Recipients { get; }

        public Attachments Attachments { get; }

        /// <summary>
        /// Fixed to "SMTP", whereas Outlook gives "EX" for an Exchange sender.
        /// </summary>
        public string SenderEmailType => "SMTP";

        public string SenderEmailAddress => store.CurrentUserAddress;

        public AddressEntry Sender => new AddressEntry(store.CurrentUserAddress);

        public void Save()
        {
            if (!store.Contains(this))
            {
                store.File(this, "Drafts");
            }
            Console.WriteLine("Outlook saved: " + Describe());
        }

        public void Send()
        {
            // Only files the item in Sent Items and prints a line, so nothing is delivered, unlike
            // Outlook's Send.
            store.File(this, "Sent Items");
            Console.WriteLine("Outlook sent: " + Describe());
            Closed?.Invoke(this);
        }

        public void Delete()
        {
            store.File(this, "Deleted Items");
            Console.WriteLine("Outlook deleted: " + Describe());
            Closed?.Invoke(this);
        }

        private string Describe()
        {
            return "To=" + To + " Subject=" + Subject + " attachments=" + Attachments.Count;
        }

        private void OnChanged()
        {
            Changed?.Invoke();
        }
    }

    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> items = new List<Recipient>();
        private readonly Action changed;

        internal Recipients(Action changed)
        {
            this.changed = changed;
        }

        public int Count => items.Count;

        public Recipient Add(string name)
        {
            Recipient recipient = new Recipient(name, (int)OlMailRecipientType.olTo);
            items.Add(recipient);
            changed();
            return recipient;
        }

        /// <summary>
        /// Removes the recipient at a 1-based index.
        /// </summary>
        public void Remove(int index)
        {
            items.RemoveAt(index - 1);
            changed();
        }

        public bool ResolveAll()
        {
            // A recipient counts as resolved only if its name looked like an SMTP address when it
            // was added, whereas Outlook resolves names against its address books.
            return items.All(r => r.Resolved);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        internal string Names(OlMailRecipientType type)
        {
            return String.Join("; ", items.Where(r => r.Type == (int)type).Select(r => r.Name));
        }

        internal void Replace(OlMailRecipientType type, string list)
        {
            items.RemoveAll(r => r.Type == (int)type);
            foreach (string name in (list ?? "").Split(';', ','))
            {
                if (name.Trim().Length > 0)
                {
                    items.Add(new Recipient(name.Trim(), (int)type));
                }
            }
            changed();
        }
    }

    public class Recipient
    {
        private static readonly Regex SmtpPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        internal Recipient(string name, int type)
        {
            Name = name;
            Type = type;
            if (SmtpPattern.IsMatch(name))
            {
                Address = name;
                AddressEntry = new AddressEntry(name);
            }
        }

        public string Name { get; }

        /// <summary>
        /// The SMTP address once resolved, else null.
        /// </summary>
        public string Address { get; }

        public bool Resolved => Address != null;

        public int Type { get; }

        /// <summary>
        /// Null while unresolved.
        /// </summary>
        public AddressEntry AddressEntry { get; }

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(Address);
    }

    public class AddressEntry
    {
        internal AddressEntry(string address)
        {
            Address = address;
        }

        public string Type => "SMTP";

        public string Address { get; }

        public OlAddressEntryUserType AddressEntryUserType => OlAddressEntryUserType.olSmtpAddressEntry;

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(Address);

        /// <summary>
        /// Always null: there is no Exchange here.
        /// </summary>
        public ExchangeUser GetExchangeUser()
        {
            return null;
        }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class PropertyAccessor
    {
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        private readonly string smtpAddress;

        internal PropertyAccessor(string smtpAddress)
        {
            this.smtpAddress = smtpAddress;
        }

        public object GetProperty(string SchemaName)
        {
            if (SchemaName == PR_SMTP_ADDRESS && smtpAddress != null)
            {
                return smtpAddress;
            }
            // An unknown property raises ArgumentException here, where Outlook raises a
            // COMException.
            throw new ArgumentException("Property not found: " + SchemaName);
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> items = new List<Attachment>();
        private readonly Action changed;

        internal Attachments(Action changed)
        {
            this.changed = changed;
        }

        public int Count => items.Count;

        /// <summary>
        /// 1-based.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("At")]
        public Attachment this[int index] => items[index - 1];

        /// <summary>
        /// Attaches a copy of the file at the given path.
        /// </summary>
        public Attachment Add(object Source)
        {
            // The source must be a file path string, and anything else fails this cast; Outlook
            // also accepts an Outlook item.
            string path = (string)Source;
            Attachment attachment = new Attachment(Path.GetFileName(path), System.IO.File.ReadAllBytes(path));
            items.Add(attachment);
            changed();
            return attachment;
        }

        /// <summary>
        /// Removes the attachment at a 1-based index.
        /// </summary>
        public void Remove(int Index)
        {
            items.RemoveAt(Index - 1);
            changed();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly byte[] data;

        internal Attachment(string fileName, byte[] data)
        {
            FileName = fileName;
            DisplayName = fileName;
            this.data = data;
        }

        public string FileName { get; }

        public string DisplayName { get; set; }

        public void SaveAsFile(string Path)
        {
            System.IO.File.WriteAllBytes(Path, data);
        }
    }
}
