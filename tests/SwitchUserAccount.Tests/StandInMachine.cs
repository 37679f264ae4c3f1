using System;
using System.Diagnostics;
using System.IO;

namespace SwitchUserAccount.Tests
{
    /// <summary>
    /// A temporary stand-in Windows machine: its own windir folder and Mono registry. The built
    /// program is run on it through mono, as a user starts it.
    /// </summary>
    sealed class StandInMachine : IDisposable
    {
        // bin/<Configuration>/net10.0 of this project; the program is built in the same
        // configuration.
        static readonly DirectoryInfo TestOutput = new DirectoryInfo(AppContext.BaseDirectory);

        internal static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(
            TestOutput.FullName, "..", "..", "..", "..", "..", "src", "SwitchUserAccount", "bin",
            TestOutput.Parent.Name, "net48"));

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

        internal (int Code, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(ProgramFolder, "SwitchUserAccount.exe"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["windir"] = Windir;
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");

            using (Process process = Process.Start(start))
            {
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
