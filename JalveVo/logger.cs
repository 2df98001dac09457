using System;
using System.IO;

namespace JalveVo
{
    /// <summary>
    /// Appends dated lines to the add-in's log file under the user's local application data, for
    /// messages at or above the configured TFSettings.loglevel.
    /// </summary>
    public class logger
    {
        public enum loglevel { debug, info, error }

        public string logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TFSettings.appName, TFSettings.appName + ".log");

        public void writelog(string message, loglevel level)
        {
            loglevel configured;
            // An unknown configured level logs everything.
            if (Enum.TryParse(TFSettings.loglevel, true, out configured) && level < configured)
            {
                return;
            }
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logfile));
                File.AppendAllText(logfile, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
