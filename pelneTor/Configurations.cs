/*
 * Holds the installer's named presets as typed Client objects, and the raw parameters as
 * CliParameters, whose every field, booleans included, is a string. Client's field names match
 * TFSettings properties one for one. CliParameters also carries LanguageCode, which presets have
 * no field for.
 */
using System.Collections.Generic;

namespace pelneTor
{
    /// <summary>
    /// Named presets the installer can be given with /client=NAME instead of single parameters.
    /// </summary>
    public static class Configurations
    {
        /// <summary>
        /// No comparer is given, so preset names are matched case-sensitively: "Default" would not
        /// find "default".
        /// </summary>
        public static Dictionary<string, Client> Clients = new Dictionary<string, Client>
        {
            // The same values the installer's parameter branch writes when given none.
            ["default"] = new Client
            {
                useSamlAuthentication = false,
                serverUrl = "https://app.securesend.example",
                samlIdp = null,
                hideSentMessage = false,
                ccMe = false,
                saveSentItems = true,
                saveSentAttachments = true,
                invokeMA5 = false,
                ma5BinPath = null,
                invokeOutlookSend = false,
                outlookSendTo = null,
                hideUploadedMessage = false,
                serverConfigured = false,
                samlSHOWMB = false,
                loglevel = "debug",
                useAadAuthentication = false,
                AADInstance = "https://login.microsoftonline.com/{0}",
                Tenant = null,
                ClientId = null,
                ResourceId = null
            }
        };
    }

    /// <summary>
    /// One preset's settings.
    /// </summary>
    public class Client
    {
        public bool useSamlAuthentication;
        public string serverUrl;
        public string samlIdp;
        public bool hideSentMessage;
        public bool ccMe;
        public bool saveSentItems;
        public bool saveSentAttachments;
        public bool invokeMA5;
        public string ma5BinPath;
        public bool invokeOutlookSend;
        public string outlookSendTo;
        public bool hideUploadedMessage;
        /// <summary>
        /// Under the TFSettings setting of this name, optionsform disables its two save boxes.
        /// </summary>
        public bool serverConfigured;
        public bool samlSHOWMB;
        /// <summary>
        /// The default preset sets "debug", while TFSettings falls back to "info" when nothing is
        /// stored.
        /// </summary>
        public string loglevel;
        public bool useAadAuthentication;
        /// <summary>
        /// Holds a {0} placeholder that azureauth fills with Tenant.
        /// </summary>
        public string AADInstance;
        public string Tenant;
        public string ClientId;
        public string ResourceId;
    }

    /// <summary>
    /// The settings as the installer writes them, booleans as "True"/"False".
    /// </summary>
    public class CliParameters
    {
        /// <summary>
        /// Booleans must be exactly "True" or "False", because TFSettings.ReadBool reads any other
        /// stored text, such as "true", as false.
        /// </summary>
        public string useSamlAuthentication;
        public string serverUrl;
        public string samlIdp;
        public string hideSentMessage;
        public string ccMe;
        public string saveSentItems;
        public string saveSentAttachments;
        public string invokeMA5;
        public string ma5BinPath;
        public string invokeOutlookSend;
        public string outlookSendTo;
        public string hideUploadedMessage;
        public string serverConfigured;
        public string samlSHOWMB;
        public string loglevel;
        public string useAadAuthentication;
        public string AADInstance;
        public string Tenant;
        public string ClientId;
        public string ResourceId;
        /// <summary>
        /// Client has no counterpart to this field.
        /// </summary>
        public string LanguageCode;
    }
}
