using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveVo.Tests
{
    /// <summary>
    /// One Windows Forms thread for all tests; tests act on its windows as a user would.
    /// </summary>
    static class Ui
    {
        private static Control marshal;

        static Ui()
        {
            // The thread must not touch this class's statics while its static constructor runs.
            var ready = new ManualResetEvent(false);
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            marshal = control;
        }

        public static T Invoke<T>(Func<T> f) => (T)marshal.Invoke(f);

        public static void Invoke(Action a) => marshal.Invoke(a);

        /// <summary>
        /// Starts an action that may open modal dialogs, without waiting for it.
        /// </summary>
        public static void Post(Action a) => marshal.BeginInvoke(a);

        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!Invoke(condition))
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("Timed out waiting for " + what + "; open: " + string.Join(", ", OpenForms().Select(f => f.GetType().Name + " '" + f.Text + "'")));
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Waits until the dialog's modal loop has ended too, so the next action cannot land inside it.
        /// </summary>
        public static void WaitClosed(Form form) => WaitUntil(() => !form.Visible && !form.Modal, form.Name + " to close");

        public static Form[] OpenForms() => Invoke(() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray());

        /// <summary>
        /// Waits for an open window whose type name or title matches.
        /// </summary>
        public static Form WaitForm(string typeOrTitle, int timeoutMs = 30000)
        {
            Form found = null;
            WaitUntil(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && (f.GetType().Name == typeOrTitle || f.Text == typeOrTitle))) != null, typeOrTitle, timeoutMs);
            return found;
        }

        public static T Find<T>(Form form, string name) where T : Control => Invoke(() => (T)form.Controls.Find(name, true).First());

        public static void Click(Form form, string nameOrText)
        {
            Post(() => form.Controls.Find(nameOrText, true).OfType<Button>().Concat(AllControls(form).OfType<Button>().Where(b => b.Text.Trim() == nameOrText)).First().PerformClick());
        }

        public static void Type(Form form, string name, string text) => Invoke(() => form.Controls.Find(name, true).First().Text = text);

        /// <summary>
        /// The text of a message box, and answers it with the given button.
        /// </summary>
        public static string AnswerMessageBox(string button, int timeoutMs = 30000)
        {
            Form box = WaitForm("MessageBoxForm", timeoutMs);
            string text = Invoke(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Click(box, button);
            WaitClosed(box);
            return text;
        }

        /// <summary>
        /// Picks files in Mono's open-file dialog: types their quoted paths into its file-name box and clicks Open.
        /// </summary>
        public static void OpenFiles(params string[] paths)
        {
            Form dialog = WaitForm("Open");
            Invoke(() => AllControls(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"" + string.Join("\" \"", paths) + "\"");
            Click(dialog, "Open");
        }

        public static IEnumerable<Control> AllControls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
    }

    /// <summary>
    /// The add-in's server stand-in, run as its own process on a free loopback port.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process process;
        public readonly List<string> Events = new List<string>();
        public string Url { get; }

        public ServerProcess(string arguments = "")
        {
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Paths.Repo, "stubs", "Server", "bin", "Debug", "net48", "Server.exe") + "\" --port 0 " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Events) Events.Add(e.Data); };
            process.BeginOutputReadLine();
            Ui.WaitUntil(() => { lock (Events) return Events.Count > 0; }, "the server to start");
            Url = Events[0].Substring(Events[0].IndexOf("http")).TrimEnd('/');
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    static class Paths
    {
        public static readonly string Repo = FindRepo();

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(Paths).Assembly.Location));
            while (!File.Exists(Path.Combine(dir.FullName, "JalveVo.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// Each test starts from no settings and leaves no window open.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        public const string MachineKey = "SOFTWARE\\WOW6432Node\\Microsoft\\Office\\Outlook\\Addins\\JalveVo";
        public const string UserKey = "Software\\JalveVo";

        protected TestBase()
        {
            Clear(Registry.CurrentUser, UserKey);
            Clear(Registry.LocalMachine, MachineKey);
        }

        /// <summary>
        /// Mono writes a key's file when it flushes it, which can race a delete of its folder.
        /// </summary>
        private static void Clear(RegistryKey root, string key)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    root.DeleteSubKeyTree(key, false);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Runs the setup step the way the installer stand-in runs it.
        /// </summary>
        protected static void Install(params string[] parameters)
        {
            Assert.Equal(0, global::Setup.Program.Main(new[] { typeof(pelneTor.tfInstaller).Assembly.Location }.Concat(parameters).ToArray()));
        }

        /// <summary>
        /// Sets the add-in up against the given server (or none listening) and starts Outlook's
        /// window as the Outlook stand-in does.
        /// </summary>
        protected static OutlookHost.OutlookWindow StartOutlook(string serverUrl = "http://127.0.0.1:9", params string[] parameters)
        {
            Install(new[] { "/serverurl=" + serverUrl }.Concat(parameters).ToArray());
            return Ui.Invoke(() =>
            {
                var window = OutlookHost.Program.Start();
                window.Show();
                return window;
            });
        }

        protected ServerProcess server;

        /// <summary>
        /// Starts the server stand-in with one user and Outlook with that user's credentials saved.
        /// </summary>
        protected OutlookHost.OutlookWindow StartSignedIn(string serverOptions, params string[] parameters)
        {
            server = new ServerProcess("--user a@b.example:pw " + serverOptions);
            var window = StartOutlook(server.Url, parameters);
            TFSettings.userid = "a@b.example";
            Globals.ThisAddIn.ProtectConfiguration("pw");
            return window;
        }

        protected static Button RibbonButton(Form window, string id) => Ui.Find<Button>(window, id);

        protected static string Log() => File.Exists(Globals.ThisAddIn.logger.logfile) ? File.ReadAllText(Globals.ThisAddIn.logger.logfile) : "";

        protected static object Machine(string name) => Registry.GetValue("HKEY_LOCAL_MACHINE\\" + MachineKey, name, null);

        public virtual void Dispose()
        {
            server?.Dispose();
            Ui.Invoke(() =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    form.Close();
                }
            });
        }
    }
}
