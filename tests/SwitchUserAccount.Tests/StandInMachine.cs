using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SwitchUserAccount.Tests
{
    /// <summary>
    /// A temporary stand-in Windows machine: its own windir folder and Mono registry. The built
    /// program is run on it through mono, as a user starts it.
    /// </summary>
    sealed class StandInMachine : IDisposable
    {
        // bin/<Configuration>/net10.0 of this project; the program and the stand-ins are built in
        // the same configuration.
        static readonly DirectoryInfo TestOutput = new DirectoryInfo(AppContext.BaseDirectory);

        static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(TestOutput.FullName, "..", "..", "..", "..", ".."));

        static readonly string ProgramFile = BuildOutput("src/SwitchUserAccount", "SwitchUserAccount.exe");

        internal StandInMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "sua-" + Guid.NewGuid().ToString("N"));
            Windir = Path.Combine(Root, "windir");
            Directory.CreateDirectory(Windir);
        }

        internal string Root { get; }

        internal string Windir { get; }

        /// <summary>
        /// Linux keeps only the low byte of an exit code, so 10000 arrives as 16.
        /// </summary>
        internal static int ExitCode(int code) => code & 0xFF;

        internal const int NormalAccount = 0x201;      // UF_SCRIPT | UF_NORMAL_ACCOUNT

        internal const int AccountDisable = 0x2;       // UF_ACCOUNTDISABLE

        internal string ExactiveUserFile => Path.Combine(Windir, "users", "ExactiveUser");

        internal string ServiceFile => Path.Combine(Windir, "services", "Exactive");

        internal void AddExactiveUser(int userFlags)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExactiveUserFile));
            File.WriteAllText(ExactiveUserFile,
                "UserFlags=" + userFlags + "\nObjectSid=S-1-5-21-1004336348-1177238915-682003330-1001\n");
        }

        internal void AddService(string account, string status)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
            File.WriteAllText(ServiceFile, "DisplayName=Exactive Service\nPath=\"" + Windir
                + "/Exactive/bin/InstrumentService.exe\"\nServiceAccountName=" + account + "\nStatus=" + status + "\n");
        }

        /// <summary>
        /// Puts installutil and the service's program in place, with the service's instrument and
        /// log folders, and installs the service as the software's setup does.
        /// </summary>
        internal void InstallService()
        {
            string installUtil = Path.Combine(Windir, "Microsoft.NET", "Framework", "v4.0.30319", "installutil.exe");
            string module = Path.Combine(Windir, "Exactive", "bin", "InstrumentService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installUtil));
            Directory.CreateDirectory(Path.GetDirectoryName(module));
            Directory.CreateDirectory(Path.Combine(Windir, "Instruments"));
            Directory.CreateDirectory(Path.Combine(Windir, "Logs"));
            File.Copy(BuildOutput("stubs/installutil", "installutil.exe"), installUtil);
            File.Copy(BuildOutput("stubs/InstrumentService", "InstrumentService.exe"), module);

            var run = Execute("mono", new[] { installUtil, "/LogFile=", "/LogToConsole=false", "/unattended", module });
            Assert.True(run.Code == 0, run.Output);
        }

        /// <summary>
        /// One field of a record of the machine, or null when the record or the field is missing.
        /// </summary>
        internal static string Field(string file, string key)
        {
            if (!File.Exists(file))
                return null;
            foreach (string line in File.ReadAllLines(file))
                if (line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            return null;
        }

        /// <summary>
        /// Mono keeps the values of a registry key in values.xml in the key's folder.
        /// </summary>
        string ExactiveRegistryFile => Path.Combine(Root, "registry", "LocalMachine", "software", "brimerel exactive", "values.xml");

        internal string ExactiveRegistryValues()
        {
            return File.Exists(ExactiveRegistryFile) ? File.ReadAllText(ExactiveRegistryFile) : "";
        }

        /// <summary>
        /// Records a local account and its password for the service, as a switch to that account does.
        /// </summary>
        internal void RecordServiceAccount(string name, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExactiveRegistryFile));
            File.WriteAllText(ExactiveRegistryFile, "<values>\n<value name=\"ExactiveUserName\"\ntype=\"string\">" + name
                + "</value>\n<value name=\"ExactiveUserPassword\"\ntype=\"string\">" + password + "</value>\n</values>\n");
        }

        internal (int Code, string Output) Run(params string[] args)
        {
            return Execute("mono", new[] { ProgramFile }.Concat(args));
        }

        /// <summary>
        /// Runs the program as the user nobody, who is no administrator, from a copy of its build
        /// output inside the machine's folder, which nobody can read wherever the checkout is.
        /// </summary>
        internal (int Code, string Output) RunAsUser(params string[] args)
        {
            string program = Path.Combine(Root, "program");
            Directory.CreateDirectory(program);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ProgramFile)))
                File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
            return Execute("setpriv", new[] { "--reuid=nobody", "--regid=nogroup", "--clear-groups", "mono",
                Path.Combine(program, Path.GetFileName(ProgramFile)) }.Concat(args));
        }

        /// <summary>
        /// Runs the program in a pseudo-terminal, where it reads the keys as typed.
        /// </summary>
        internal (int Code, string Output) RunInTerminal(string keys, params string[] args)
        {
            string command = string.Join(" ", new[] { "mono", ProgramFile }.Concat(args).Select(arg => "'" + arg + "'"));
            return Execute("script", new[] { "-qec", command, "/dev/null" }, keys);
        }

        static string BuildOutput(string project, string file)
        {
            return Path.Combine(RepositoryRoot, project, "bin", TestOutput.Parent.Name, "net48", file);
        }

        (int Code, string Output) Execute(string command, IEnumerable<string> args, string input = "")
        {
            ProcessStartInfo start = new ProcessStartInfo(command)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["windir"] = Windir;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            start.Environment["TERM"] = "xterm";

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var stderr = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + stderr.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
