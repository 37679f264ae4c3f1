// Stand-in for the framework's installutil.exe, called as
//   installutil [/u] /LogFile= /LogToConsole=false /unattended "<module>"
// It installs the module's service on the stand-in Windows machine ($windir/services/<name>),
// stopped, under the account that the registry names for the next installation (ExactiveUserName
// under HKLM\SOFTWARE\Brimerel Exactive; the software's own account ExactiveUser when it is
// missing), or with /u removes it. The service's name and display name come from the module's
// assembly metadata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;

using WindowsStandIns;

namespace InstallUtil
{
    static class Program
    {
        static int Main(string[] args)
        {
            bool uninstall = args.Contains("/u");
            string module = Path.GetFullPath(args[args.Length - 1]);

            Dictionary<string, string> metadata = Assembly.LoadFrom(module)
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value);
            string serviceName = metadata["ServiceName"];
            bool installed = MachineFiles.Read("services", serviceName) != null;

            if (uninstall)
            {
                if (!installed)
                {
                    Console.WriteLine("The service " + serviceName + " is not installed.");
                    return 1;
                }
                File.Delete(Path.Combine(MachineFiles.Folder("services"), serviceName));
                return 0;
            }

            if (installed)
            {
                Console.Error.WriteLine("The service " + serviceName + " already exists.");
                return 1;
            }
            MachineFiles.Write("services", serviceName, new Dictionary<string, string>
            {
                { "DisplayName", metadata["DisplayName"] },
                { "Path", "\"" + module + "\"" },
                { "ServiceAccountName", ".\\" + AccountName() },
                { "Status", "Stopped" },
            });
            return 0;
        }

        static string AccountName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Brimerel Exactive"))
            {
                string name = key == null ? null : key.GetValue("ExactiveUserName") as string;
                return string.IsNullOrEmpty(name) ? "ExactiveUser" : name;
            }
        }
    }
}
