using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Office.Core;

namespace JalveVo
{
    /// <summary>
    /// The add-in object the host creates: Outlook hands it the Application, starts it and asks it
    /// for its ribbon.
    /// </summary>
    public partial class ThisAddIn
    {
        public Microsoft.Office.Interop.Outlook.Application Application { get; set; }

        public Microsoft.Office.Interop.Outlook.Application outlookApplication;
        public logger logger;
        public string username;
        public string password;
        public bool applicationEnabled = true;
        public Ribbon _ribbon;

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Globals.ThisAddIn = this;
            outlookApplication = Application;
            logger = new logger();
            username = TFSettings.userid;
            password = getPassword();

            try
            {
                // Run off the caller's thread so the awaits inside cannot wait on a UI loop that
                // is blocked here.
                AppVersion version = Task.Run(() => utils.getVersion()).Result;
                applicationEnabled = Assembly.GetExecutingAssembly().GetName().Version >= new Version(version.MinVersion);
                logger.writelog(string.Format("Version check: minimum {0}, latest {1}, enabled {2}", version.MinVersion, version.LatestVersion, applicationEnabled), logger.loglevel.info);
            }
            catch (Exception ex)
            {
                logger.writelog("Version check failed: " + ex.ToString(), logger.loglevel.error);
            }
        }

        public IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            _ribbon = new Ribbon();
            return _ribbon;
        }

        /// <summary>
        /// Stores the password encrypted for the current user.
        /// </summary>
        public void ProtectConfiguration(string password)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            TFSettings.password = Convert.ToBase64String(data);
        }

        public string getPassword()
        {
            if (String.IsNullOrEmpty(TFSettings.password))
            {
                return "";
            }
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(TFSettings.password), null, DataProtectionScope.CurrentUser));
        }
    }

    public static partial class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
