// Stand-in for Windows Installer running the setup's installer classes: loads the assembly and
// runs the Install of each [RunInstaller(true)] Installer with /key=value parameters in its
// Context, as the setup engine's custom action does (Mono's installutil does not pass them).
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace Setup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Setup.exe <installer assembly> [/key=value ...]");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(args[0]);
            foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (attribute == null || !attribute.RunInstaller)
                {
                    continue;
                }
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (string arg in args.Skip(1))
                {
                    string[] pair = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
                    installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
                }
                Console.WriteLine("Installing " + type.FullName);
                installer.Install(new Hashtable());
            }
            return 0;
        }
    }
}
