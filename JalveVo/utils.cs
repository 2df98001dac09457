/*
 * Provides static helpers for the Outlook add-in: localized string lookup, reading the minimum and
 * latest version from the server, and running Metadata Assistant either through its loaded COM
 * add-in or through its command-line binary. The CLI helpers take the binary from
 * TFSettings.ma5BinPath and throw ApplicationException when it is unset or absent.
 * TFSettings.samlSHOWMB decides whether the child window is visible and whether tool output is
 * shown in a message box. Only getVersion awaits anything, so the other async methods run
 * synchronously on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Resources;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web;
using System.Net.Http.Formatting;
using System.Text;

namespace JalveVo
{
    class utils
    {
        /// <summary>
        /// Tries the add-in's own resources first and uses the shared strings table only if that
        /// lookup throws, not if it merely returns null; a null or empty result returns the key
        /// itself, so a missing key "Save" displays as "Save".
        /// </summary>
        static public async Task<String> _(String lookup)
        {
            ResourceManager rm = new ResourceManager(typeof(ThisAddIn));
            ResourceManager rms = strings.ResourceManager;
            string lret;
            try
            {
                lret = rm.GetString(lookup);
            }
            catch
            {
                lret = rms.GetString(lookup);
            }

            if (!String.IsNullOrEmpty(lret))
            {
                return lret;
            }

            return lookup;
        }

        /// <summary>
        /// The relative path starts with a slash, so it replaces any path in serverUrl and keeps
        /// only its scheme, host and port.
        /// </summary>
        static public async Task<AppVersion> getVersion()
        {
            HttpClient Client = HttpClientFactory.Create();
            Uri host = new Uri(TFSettings.serverUrl);
            HttpResponseMessage resp = await Client.GetAsync(new Uri(host, "/outlook/version/"));
            String respdata = await resp.Content.ReadAsStringAsync();
            // Parsed as dynamic JSON; minVersion and latestVersion are converted to the AppVersion
            // members' types on assignment.
            dynamic js = JsonConvert.DeserializeObject(respdata);
            return new AppVersion { MinVersion = js.minVersion, LatestVersion = js.latestVersion };

        }

        /// <summary>
        /// Searches Outlook's COM add-ins for ProgId MA5OutlookAddIn and calls its ItemSend on the
        /// mail item through late-bound reflection, since the add-in's type is not referenced at
        /// compile time.
        /// </summary>
        static public async Task<MailItem> callMetadataAssistant(Microsoft.Office.Interop.Outlook.MailItem mi)
        {
            object ma = null;
            foreach (Microsoft.Office.Core.COMAddIn ai in Globals.ThisAddIn.outlookApplication.COMAddIns)
            {
                if (ai.ProgId == "MA5OutlookAddIn")
                {
                    ma = ai.Object;
                    break;
                }
            }

            // A matching add-in whose Object is null falls to the same error path as no match.
            if (ma != null)
            {
                bool ret = (bool)ma.GetType().InvokeMember("ItemSend", System.Reflection.BindingFlags.InvokeMethod, null, ma, new object[] { mi });
                bool previgse = (bool)ma.GetType().InvokeMember("IgnoreSendEvent", System.Reflection.BindingFlags.GetProperty, null, ma, null);
                ma.GetType().InvokeMember("IgnoreSendEvent", System.Reflection.BindingFlags.SetProperty, null, ma, new object[] { previgse });
            }
            else
            {
                Globals.ThisAddIn.logger.writelog("Could not load Metadata Assistant", logger.loglevel.error);
                throw new ApplicationException("Could not load MA5");
            }

            return mi;
        }

        /// <summary>
        /// Runs the binary with /A once per file, one after another, and maps each file name to
        /// true when that run wrote nothing to standard error; the exit code and standard output do
        /// not affect the result.
        /// </summary>
        static public async Task<Dictionary<string, bool>> callMetadataAssistantAnalyzeCLI(string[] fns)
        {
            if (String.IsNullOrEmpty(TFSettings.ma5BinPath) || !File.Exists(TFSettings.ma5BinPath))
            {
                throw new ApplicationException("Could not load Metadata Assistant. Please verify it is installed.");
            }

            Dictionary<string, bool> retval = new Dictionary<string, bool>();

            foreach (string fn in fns)
            {
                using (Process pro = new Process())
                {
                    // Quoting keeps a path containing spaces as a single argument.
                    string[] margs = new string[] { "/A", '\"' + fn + '\"' };

                    pro.StartInfo.FileName = TFSettings.ma5BinPath;
                    pro.StartInfo.Arguments = String.Join(" ", margs);
                    pro.StartInfo.UseShellExecute = false;
                    pro.StartInfo.RedirectStandardOutput = true;
                    pro.StartInfo.RedirectStandardError = true;
                    if (!TFSettings.samlSHOWMB)
                    {
                        // The console window is hidden unless diagnostic message boxes are
                        // enabled.
                        pro.StartInfo.CreateNoWindow = true;
                    }
                    Globals.ThisAddIn.logger.writelog($"Calling MA5 CLI: {TFSettings.ma5BinPath} {String.Join(" ", margs)}", logger.loglevel.debug);
                    pro.Start();

                    // Stderr is read alongside stdout before waiting, so neither full pipe can
                    // block the child.
                    var errTask = pro.StandardError.ReadToEndAsync();
                    string output = pro.StandardOutput.ReadToEnd();
                    string err = errTask.Result;

                    pro.WaitForExit();

                    // If a file name appears twice in fns, Add throws ArgumentException after the
                    // second run has already finished.
                    retval.Add(fn, String.IsNullOrEmpty(err));
                }
            }

            if (TFSettings.samlSHOWMB)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, bool> kp in retval)
                {
                    sb.AppendLine(kp.Key + " : " + kp.Value.ToString());
                }
                MessageBox.Show(sb.ToString());
            }

            return retval;
        }

        /// <summary>
        /// Runs the binary with /C, the temp folder as output directory and a fresh GUID as
        /// file-name prefix, then returns the path where the copy is expected; it returns fn
        /// unchanged when the tool reports that no files were selected.
        /// </summary>
        static public async Task<string> callMetadataAssistantCLI(string fn)
        {
            if (String.IsNullOrEmpty(TFSettings.ma5BinPath) || !File.Exists(TFSettings.ma5BinPath))
            {
                throw new ApplicationException("Could not load Metadata Assistant. Please verify it is installed.");
            }

            // The trailing separator is trimmed because a backslash just before the closing quote
            // in /O:"..." would be read as an escaped quote by Windows argument parsing.
            string temppath = System.IO.Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            string prefix = System.Guid.NewGuid().ToString();

            using (Process pro = new Process())
            {
                string[] margs = new string[] { "/C", "/O:\"" + temppath + "\"", "/P:" + prefix, '\"' + fn + '\"' };

                pro.StartInfo.FileName = TFSettings.ma5BinPath;
                pro.StartInfo.Arguments = String.Join(" ", margs);
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardError = true;
                Globals.ThisAddIn.logger.writelog($"Calling MA5 CLI: {TFSettings.ma5BinPath} {String.Join(" ", margs)}", logger.loglevel.debug);
                if (!TFSettings.samlSHOWMB)
                {
                    pro.StartInfo.CreateNoWindow = true;
                }
                pro.Start();

                string output = pro.StandardOutput.ReadToEnd();
                // Both streams are combined so the message box and the "no files selected" check
                // see all output.
                output += pro.StandardError.ReadToEnd();
                if (!String.IsNullOrEmpty(output) && TFSettings.samlSHOWMB)
                {
                    MessageBox.Show(output);
                }

                pro.WaitForExit();

                if (output.Contains("Error: No files selected"))
                {
                    return fn;
                }
            }

            // For fn D:\docs\report.docx and temp folder C:\Temp this gives
            // C:\Temp\{guid}report.docx, with no separator between prefix and name; whether the
            // file exists is not checked.
            string clonedfn = Path.Combine(temppath, prefix + Path.GetFileName(fn));

            return clonedfn;
        }
    }
}
