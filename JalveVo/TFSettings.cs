/*
 * Every property get first runs the reinstall check and then the lookup chain, with nothing
 * cached, so each read opens the registry several times. The user's value wins over the machine
 * value. So anything saved once through a setter shadows later installer values until a change of
 * the reset counter wipes the user's key.
 */
using System;
using Microsoft.Win32;

namespace JalveVo
{
    /// <summary>
    /// The add-in's settings. A value is read from the user's own key first, then from the key the
    /// installer wrote, then from a default; writes go to the user's key. Booleans are stored as
    /// "True"/"False", as the installer writes them.
    /// </summary>
    public static class TFSettings
    {
        public const string appName = "JalveVo";

        private static readonly string userKey = "Software\\" + appName;
        /// <summary>
        /// Read only through LocalMachine, because ReadKey picks this path for any root other than
        /// CurrentUser. WOW6432Node is the 32-bit registry view on 64-bit Windows.
        /// </summary>
        private static readonly string machineKey = "SOFTWARE\\WOW6432Node\\Microsoft\\Office\\Outlook\\Addins\\" + appName;

        /// <summary>
        /// A new install bumps the installer's counter; the user's own values are then dropped so
        /// the new installer settings take effect.
        /// </summary>
        private static void ResetIfReinstalled()
        {
            string installed = ReadKey(Registry.LocalMachine, "settingsResetCounter");
            // Example: the installer wrote counter 3 and the user's key holds 2, or holds no
            // counter, which reads as null and so differs. The whole user key is deleted and 3 is
            // written back, so later reads find 3 on both sides and skip this. With no machine
            // counter nothing is ever reset.
            if (installed != null && installed != ReadKey(Registry.CurrentUser, "settingsResetCounter"))
            {
                // The false argument makes a missing user key no error.
                Registry.CurrentUser.DeleteSubKeyTree(userKey, false);
                Write("settingsResetCounter", installed);
            }
        }

        private static string ReadKey(RegistryKey root, string name)
        {
            using (RegistryKey key = root.OpenSubKey(root == Registry.CurrentUser ? userKey : machineKey))
            {
                // A missing key or value gives null, which lets Read fall through to the next
                // source; a non-string value is turned into text.
                return key?.GetValue(name)?.ToString();
            }
        }

        private static string Read(string name, string defaultValue = "")
        {
            ResetIfReinstalled();
            return ReadKey(Registry.CurrentUser, name) ?? ReadKey(Registry.LocalMachine, name) ?? defaultValue;
        }

        private static bool ReadBool(string name, bool defaultValue = false)
        {
            // Only the exact text "True" counts, so a stored "true" or "1" reads as false. The
            // default passes through the same comparison as its bool.ToString() text.
            return Read(name, defaultValue.ToString()) == "True";
        }

        private static void Write(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(userKey))
            {
                // Every value is stored as text, and bool.ToString() gives the "True"/"False" that
                // ReadBool expects.
                key.SetValue(name, value.ToString());
            }
        }

        public static string serverUrl { get => Read("serverUrl", "https://app.securesend.example"); set => Write("serverUrl", value); }
        public static string userid { get => Read("userid"); set => Write("userid", value); }
        public static string password { get => Read("password"); set => Write("password", value); }
        public static string email_valid_regex { get => Read("email_valid_regex", @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$"); set => Write("email_valid_regex", value); }
        public static string LanguageCode { get => Read("LanguageCode"); set => Write("LanguageCode", value); }
        public static string samlIdp { get => Read("samlIdp"); set => Write("samlIdp", value); }
        public static string ma5BinPath { get => Read("ma5BinPath"); set => Write("ma5BinPath", value); }
        public static string outlookSendTo { get => Read("outlookSendTo"); set => Write("outlookSendTo", value); }
        public static string loglevel { get => Read("loglevel", "info"); set => Write("loglevel", value); }
        /// <summary>
        /// The {0} is filled with Tenant when azureauth builds its authority.
        /// </summary>
        public static string AADInstance { get => Read("AADInstance", "https://login.microsoftonline.com/{0}"); set => Write("AADInstance", value); }
        public static string Tenant { get => Read("Tenant"); set => Write("Tenant", value); }
        public static string ClientId { get => Read("ClientId"); set => Write("ClientId", value); }
        public static string ResourceId { get => Read("ResourceId"); set => Write("ResourceId", value); }

        public static bool useSamlAuthentication { get => ReadBool("useSamlAuthentication"); set => Write("useSamlAuthentication", value); }
        public static bool useAadAuthentication { get => ReadBool("useAadAuthentication"); set => Write("useAadAuthentication", value); }
        public static bool hideSentMessage { get => ReadBool("hideSentMessage"); set => Write("hideSentMessage", value); }
        public static bool ccMe { get => ReadBool("ccMe"); set => Write("ccMe", value); }
        public static bool saveSentItems { get => ReadBool("saveSentItems", true); set => Write("saveSentItems", value); }
        public static bool saveSentAttachments { get => ReadBool("saveSentAttachments", true); set => Write("saveSentAttachments", value); }
        public static bool invokeMA5 { get => ReadBool("invokeMA5"); set => Write("invokeMA5", value); }
        public static bool invokeOutlookSend { get => ReadBool("invokeOutlookSend"); set => Write("invokeOutlookSend", value); }
        public static bool hideUploadedMessage { get => ReadBool("hideUploadedMessage"); set => Write("hideUploadedMessage", value); }
        public static bool serverConfigured { get => ReadBool("serverConfigured"); set => Write("serverConfigured", value); }
        public static bool samlSHOWMB { get => ReadBool("samlSHOWMB"); set => Write("samlSHOWMB", value); }
    }
}
