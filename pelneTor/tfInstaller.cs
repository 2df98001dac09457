/*
 * Writes the settings for an Outlook add-in into the registry as an install-time step. Install
 * first runs the base installer. It then builds one set of string settings, either from a named
 * client profile in Configurations.Clients or from individual installer parameters. Next it bumps
 * a reset counter under the add-in's key in the 32-bit (WOW6432Node) view of HKLM. Finally it
 * writes each setting that is not blank, so a blank one leaves any existing registry value as it
 * was. Any exception inside that work is shown in a message box and goes no further.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using JalveVo;
using System.Collections;
using System.Windows.Forms;

namespace pelneTor
{
    /// <summary>
    /// RunInstaller(true) marks this class so installer tools such as InstallUtil create it and
    /// call its Install override.
    /// </summary>
    [RunInstaller(true)]
    public class tfInstaller : Installer
    {
        /// <summary>
        /// Set up in InitializeComponent and released in Dispose.
        /// </summary>
        private IContainer components;

        public tfInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registry writes happen only after base.Install has completed, and they all go under a
        /// single key built from TFSettings.appName.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            try
            {
                // StringDictionary keys are case-insensitive and a missing key gives null, so the
                // lowercase lookups below match any casing, and an absent parameter simply yields
                // a null setting.
                StringDictionary myParameters = this.Context.Parameters;
                Dictionary<String, Client> clients = Configurations.Clients;

                CliParameters parameters = null;
                // The profile path is taken only when "client" is non-empty and names an existing
                // entry. An unknown name falls through to the per-parameter path instead of
                // failing.
                if (!string.IsNullOrEmpty(myParameters["client"]) && clients.ContainsKey(myParameters["client"]))
                {
                    
                    Client client = clients[myParameters["client"]];
                    // Each bool is turned into the strings "True" or "False", matching the string
                    // form the parameter path produces. LanguageCode is null here, so this path
                    // never writes a language value.
                    parameters = new CliParameters()
                    {
                        useSamlAuthentication = client.useSamlAuthentication ? "True" : "False",
                        serverUrl = client.serverUrl,
                        samlIdp = client.samlIdp,
                        hideSentMessage = client.hideSentMessage ? "True" : "False",
                        ccMe = client.ccMe ? "True" : "False",
                        saveSentItems = client.saveSentItems ? "True" : "False",
                        saveSentAttachments = client.saveSentAttachments ? "True" : "False",
                        invokeMA5 = client.invokeMA5 ? "True" : "False",
                        ma5BinPath = client.ma5BinPath,
                        invokeOutlookSend = client.invokeOutlookSend ? "True" : "False",
                        outlookSendTo = client.outlookSendTo,
                        hideUploadedMessage = client.hideUploadedMessage ? "True" : "False",
                        serverConfigured = client.serverConfigured ? "True" : "False",
                        samlSHOWMB = client.samlSHOWMB ? "True" : "False",
                        loglevel = client.loglevel,
                        useAadAuthentication = client.useAadAuthentication ? "True" : "False",
                        AADInstance = client.AADInstance,
                        Tenant = client.Tenant,
                        ClientId = client.ClientId,
                        ResourceId = client.ResourceId,
                        LanguageCode = null
                    };
                } else {

                    //check aad instance
                    string aadinstance = myParameters["aadinstance"];
                    // A missing or whitespace-only aadinstance gets a default template whose {0}
                    // placeholder is stored unformatted. AADInstance is therefore never blank on
                    // this path.
                    if (string.IsNullOrWhiteSpace(aadinstance))
                    {
                        aadinstance = "https://login.microsoftonline.com/{0}";
                    }

                    // Several flags and loglevel are fixed values here, while the remaining
                    // settings come straight from parameters and may be null. For example,
                    // omitting /tenant leaves Tenant null, so no Tenant value is written.
                    parameters = new CliParameters()
                    {
                        useSamlAuthentication = myParameters["usesamlauthentication"],
                        serverUrl = myParameters["serverurl"],
                        samlIdp = myParameters["samlidp"],
                        hideSentMessage = "False",
                        ccMe = "False",
                        saveSentItems = "True",
                        saveSentAttachments = "True",
                        invokeMA5 = myParameters["invokema5"],
                        ma5BinPath = myParameters["ma5binpath"],
                        invokeOutlookSend = myParameters["invokeoutlooksend"],
                        outlookSendTo = myParameters["outlooksendto"],
                        hideUploadedMessage = "False",
                        serverConfigured = "False",
                        samlSHOWMB = "False",
                        loglevel = "debug",
                        useAadAuthentication = myParameters["useaadauthentication"],
                        AADInstance = aadinstance,
                        Tenant = myParameters["tenant"],
                        ClientId = myParameters["clientid"],
                        ResourceId = myParameters["resourceid"],
                        LanguageCode = myParameters["language"]
                    };
                }
                // Registry.SetValue creates this key if it does not exist yet, so the writes below
                // need no separate create step.
                string reg = string.Format("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Office\\Outlook\\Addins\\{0}", TFSettings.appName);
                
                // Reads the current counter with 0 as the fallback (also when the key does not exist
                // yet, where the lookup gives null) and writes it back one higher
                // as a DWORD, so each install run bumps it by one; for example, a stored 3 becomes
                // 4.
                int settingsResetCounter = (int) (Registry.GetValue(reg, "settingsResetCounter", 0) ?? 0);
                Registry.SetValue(reg, "settingsResetCounter", settingsResetCounter+1);

                // Every write in this sequence passes a string, so each value is stored as REG_SZ.
                // The null-or-whitespace guard means a blank setting never overwrites or clears a
                // value left by an earlier install.
                if (!string.IsNullOrWhiteSpace(parameters.useSamlAuthentication))
                {
                    Registry.SetValue(reg, "useSamlAuthentication", parameters.useSamlAuthentication);
                }

                // serverUrl is the only setting that is always written. A blank value is replaced
                // by the fixed default URL rather than skipped.
                if (!string.IsNullOrWhiteSpace(parameters.serverUrl))
                {
                    Registry.SetValue(reg, "serverUrl", parameters.serverUrl);
                } else
                {
                    Registry.SetValue(reg, "serverUrl", "https://app.securesend.example");
                }

                if (!string.IsNullOrWhiteSpace(parameters.samlIdp))
                {
                    Registry.SetValue(reg, "samlIdp", parameters.samlIdp);
                }

                // hideSentMessage, ccMe, saveSentItems, saveSentAttachments, hideUploadedMessage,
                // serverConfigured and samlSHOWMB are never blank on either path, so their guards
                // always pass.
                if (!string.IsNullOrWhiteSpace(parameters.hideSentMessage))
                {
                    Registry.SetValue(reg, "hideSentMessage", parameters.hideSentMessage);
                }
                if (!string.IsNullOrWhiteSpace(parameters.ccMe))
                {
                    Registry.SetValue(reg, "ccMe", parameters.ccMe);
                }

                if (!string.IsNullOrWhiteSpace(parameters.saveSentItems))
                {
                    Registry.SetValue(reg, "saveSentItems", parameters.saveSentItems);
                }

                if (!string.IsNullOrWhiteSpace(parameters.saveSentAttachments))
                {
                    Registry.SetValue(reg, "saveSentAttachments", parameters.saveSentAttachments);
                }

                // On the profile path this flag is always "True" or "False"; on the parameter path
                // it is written only if invokema5 was supplied.
                if (!string.IsNullOrWhiteSpace(parameters.invokeMA5))
                {
                    Registry.SetValue(reg, "invokeMA5", parameters.invokeMA5);
                }

                if (!string.IsNullOrWhiteSpace(parameters.ma5BinPath))
                {
                    Registry.SetValue(reg, "ma5BinPath", parameters.ma5BinPath);
                }

                if (!string.IsNullOrWhiteSpace(parameters.invokeOutlookSend))
                {
                    Registry.SetValue(reg, "invokeOutlookSend", parameters.invokeOutlookSend);
                }
                if (!string.IsNullOrWhiteSpace(parameters.outlookSendTo))
                {
                    Registry.SetValue(reg, "outlookSendTo", parameters.outlookSendTo);
                }

                if (!string.IsNullOrWhiteSpace(parameters.hideUploadedMessage))
                {
                    Registry.SetValue(reg, "hideUploadedMessage", parameters.hideUploadedMessage);
                }

                if (!string.IsNullOrWhiteSpace(parameters.serverConfigured))
                {
                    Registry.SetValue(reg, "serverConfigured", parameters.serverConfigured);
                }
                if (!string.IsNullOrWhiteSpace(parameters.samlSHOWMB))
                {
                    Registry.SetValue(reg, "samlSHOWMB", parameters.samlSHOWMB);
                }
                // loglevel is always "debug" on the parameter path, but on the profile path it
                // comes from the client entry and may be blank.
                if (!string.IsNullOrWhiteSpace(parameters.loglevel))
                {
                    Registry.SetValue(reg, "loglevel", parameters.loglevel);
                }

                if (!string.IsNullOrWhiteSpace(parameters.useAadAuthentication))
                {
                    Registry.SetValue(reg, "useAadAuthentication", parameters.useAadAuthentication);
                }

                // On the parameter path this guard always passes because of the default template
                // chosen above.
                if (!string.IsNullOrWhiteSpace(parameters.AADInstance))
                {
                    Registry.SetValue(reg, "AADInstance", parameters.AADInstance);
                }                

                if (!string.IsNullOrWhiteSpace(parameters.Tenant))
                {
                    Registry.SetValue(reg, "Tenant", parameters.Tenant);
                }

                if (!string.IsNullOrWhiteSpace(parameters.ClientId))
                {
                    Registry.SetValue(reg, "ClientId", parameters.ClientId);
                }

                if (!string.IsNullOrWhiteSpace(parameters.ResourceId))
                {
                    Registry.SetValue(reg, "ResourceId", parameters.ResourceId);
                }

                // Only the parameter path can set LanguageCode, from the "language" parameter.
                if (!string.IsNullOrWhiteSpace(parameters.LanguageCode))
                {
                    Registry.SetValue(reg, "LanguageCode", parameters.LanguageCode);
                }
            } catch(Exception ex)
            {
                // The full exception text, including the stack trace, is shown to the user.
                // Because the exception is caught here, Install returns normally, and settings
                // already written before the failure stay in the registry.
                MessageBox.Show(ex.ToString());
            }
        } //End Public override void install

        /// <summary>
        /// The container is disposed only on an explicit Dispose call (disposing true) and only if
        /// InitializeComponent created it. Base cleanup runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()

        {
            components = new Container();
        }

        #endregion
    } //End class tfInstaller
} //End namespace pelneTor
