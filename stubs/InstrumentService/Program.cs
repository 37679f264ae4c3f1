// Stand-in for the instrument service's own program (file version 2.1), with the switches that
// SwitchUserAccount runs it with. Its instrument and log folders are $windir/Instruments and
// $windir/Logs of the stand-in Windows machine. installutil learns the service's name and display
// name from the metadata below.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyMetadata("ServiceName", "Exactive")]
[assembly: AssemblyMetadata("DisplayName", "Exactive Service")]

namespace InstrumentService
{
    static class Program
    {
        static int Main(string[] args)
        {
            string windir = Environment.GetEnvironmentVariable("windir") ?? "";
            string command = args.Length == 1 ? args[0] : "";

            if (command == "-securityCheck")
                return 0;

            if (command == "-instruments")
            {
                Console.WriteLine("InstrumentPath: " + Path.Combine(windir, "Instruments"));
                Console.WriteLine("LogPath: " + Path.Combine(windir, "Logs"));
                return 0;
            }

            // "-security=<kind>,<folder>" grants the service's account its rights on the folder.
            if (command.StartsWith("-security=") && command.Contains(","))
            {
                string folder = command.Substring(command.IndexOf(',') + 1);
                if (Directory.Exists(folder))
                    return 0;
                Console.Error.WriteLine("The folder \"" + folder + "\" does not exist.");
                return 1;
            }

            Console.Error.WriteLine("Unknown command line \"" + string.Join(" ", args) + "\".");
            return 1;
        }
    }
}
