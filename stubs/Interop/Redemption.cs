// Stands in for the Redemption library (namespace Redemption): a MAPI session over Outlook's
// store, its folders and messages, and SafeMailItem, which exposes an Outlook item late-bound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public enum rdoDefaultFolders
    {
        olFolderSentMail = 5
    }

    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession()
        {
            return new RDOSession();
        }

        public static SafeMailItem new_SafeMailItem()
        {
            return new SafeMailItem();
        }
    }

    public class RDOSession
    {
        /// <summary>
        /// Outlook's Session.MAPIOBJECT, which is the store.
        /// </summary>
        public object MAPIOBJECT { get; set; }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders folderType)
        {
            return new RDOFolder((Store)MAPIOBJECT, "Sent Items");
        }
    }

    public class RDOFolder
    {
        internal RDOFolder(Store store, string name)
        {
            Items = new RDOItems(store, name);
        }

        public RDOItems Items { get; }
    }

    public class RDOItems
    {
        private readonly Store store;
        private readonly string folder;

        internal RDOItems(Store store, string folder)
        {
            this.store = store;
            this.folder = folder;
        }

        public RDOMail Add(string messageClass)
        {
            return new RDOMail(store, folder) { MessageClass = messageClass };
        }
    }

    public class RDOMail
    {
        private readonly Store store;
        private readonly string folder;

        internal RDOMail(Store store, string folder)
        {
            this.store = store;
            this.folder = folder;
        }

        public string MessageClass { get; set; }
        public string Subject { get; set; } = "";
        public string HTMLBody { get; set; } = "";
        public string To { get; set; } = "";
        public string SenderEmailAddress { get; set; } = "";
        public bool Sent { get; set; }
        public Attachments Attachments { get; } = new Attachments(() => { });

        /// <summary>
        /// Files the message in its folder (once) and prints it.
        /// </summary>
        public void Save()
        {
            if (!store.Folder(folder).Contains(this))
            {
                store.File(this, folder);
            }
            Console.WriteLine(folder + ": From=" + SenderEmailAddress + " To=" + To + " Subject=" + Subject + " attachments=" + Attachments.Count);
        }
    }

    public class SafeMailItem
    {
        private object item;

        /// <summary>
        /// Set to an Outlook MailItem; read back as a late-bound object whose members are
        /// found ignoring case, as through COM.
        /// </summary>
        public object Item
        {
            get { return LateBound.Wrap(item); }
            set { item = value is LateBound lateBound ? lateBound.Target : value; }
        }
    }

    /// <summary>
    /// Reaches the wrapped object's properties and methods by name ignoring case, the way a
    /// COM object answers late-bound calls; objects it returns are wrapped the same way.
    /// </summary>
    public class LateBound : DynamicObject
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

        private LateBound(object target)
        {
            Target = target;
        }

        public object Target { get; }

        internal static object Wrap(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value is LateBound)
            {
                return value;
            }
            return new LateBound(value);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            PropertyInfo property = Target.GetType().GetProperty(binder.Name, Members);
            result = property == null ? null : Wrap(property.GetValue(Target));
            return property != null;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            PropertyInfo property = Target.GetType().GetProperty(binder.Name, Members);
            property?.SetValue(Target, Unwrap(value));
            return property != null;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            MethodInfo method = Target.GetType().GetMethods()
                .FirstOrDefault(m => String.Equals(m.Name, binder.Name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
            result = method == null ? null : Wrap(method.Invoke(Target, args.Select(Unwrap).ToArray()));
            return method != null;
        }

        private static object Unwrap(object value)
        {
            return value is LateBound lateBound ? lateBound.Target : value;
        }
    }
}
