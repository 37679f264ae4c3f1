/*
 * Runs an external program to completion inside the Executor constructor, optionally under a local
 * account, and collects its standard output and error line by line through asynchronous callbacks
 * into two StringBuilders. After construction the object is only read: ReturnCode holds the exit
 * code, or NotStarted when the program failed to start or was killed after the timeout, in which
 * case Stdout is null and Stderr says why. SvcInstall and SvcUninstall wrap this to run
 * installutil from GetInstallUtil, turn the result into Success, and can print diagnostics or end
 * the whole process with a given exit code.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace SwitchUserAccount
{
    internal class Executor
    {
        /// <summary>
        /// Sentinel left in ReturnCode whenever no exit code was read, that is after a start
        /// failure or a timeout.
        /// </summary>
        internal readonly static int NotStarted = -100001;

        /// <summary>
        /// A null m_stdout means output was discarded; m_stderr stays non-null on every constructor
        /// path, which process_ErrorDataReceived relies on since it appends without a null check.
        /// </summary>
        private StringBuilder m_stdout, m_stderr;
        /// <summary>
        /// Set only by SvcInstall and SvcUninstall; an Executor built directly keeps false whatever
        /// the exit code.
        /// </summary>
        private bool m_success;

        private int m_returnCode = NotStarted;

        /// <summary>
        /// All work happens here and blocks for up to two minutes; callers read the outcome through
        /// the properties afterwards.
        /// </summary>
        internal Executor(string command, string args,
                string username = null, string password = null)
        {
            m_stdout = new StringBuilder(8192);
            m_stderr = new StringBuilder(8192);

            Process process = new Process();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = args;
            // Redirecting the standard streams and supplying credentials both require
            // UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            if (username != null)
            {
                // The domain is the local machine, so username names a local account; a null
                // password is sent as an empty SecureString.
                process.StartInfo.Domain = Environment.MachineName;
                process.StartInfo.UserName = username;
                System.Security.SecureString dest =
                        new System.Security.SecureString();
                string src = password == null ? "" : password;
                for (int i = 0; i < src.Length; ++i)
                {
                    char ch = src[i];
                    dest.AppendChar(ch);
                }
                process.StartInfo.Password = dest;
            }

            try
            {
                process.Start();
            }
            catch(Exception e)
            {
                // Output is marked absent and the start error goes to Stderr, leaving ReturnCode
                // at NotStarted.
                m_stdout = null;
                m_stderr.AppendLine("Process \"" + command + " "
                        + args + "\": " + e.Message);
                return;
            }
            process.OutputDataReceived += process_OutputDataReceived;
            process.ErrorDataReceived += process_ErrorDataReceived;
            // Reading both streams asynchronously keeps the child from blocking on a full pipe
            // while this thread waits for it to exit.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // After 120000 ms ReturnCode stays NotStarted, so SvcInstall and SvcUninstall report a
            // hung program the same way as one that never started.
            if (!process.WaitForExit(120000))
            {
                m_stdout = null;
                m_stderr.AppendLine("The process \"" + command + "\""
                        + " doesn't terminate as expected.");
                // Kill can throw if the process exited in the meantime; that is ignored because
                // the result is already marked as failed.
                try { process.Kill(); } catch {}
                process.CancelErrorRead();
                process.CancelOutputRead();
                process.Close();
                return;
            }

            // WaitForExit(int) returning true does not wait for the asynchronous reads; the call
            // without a timeout does, so no line still buffered in the callbacks is dropped.
            process.WaitForExit();
            process.CancelErrorRead();
            process.CancelOutputRead();
            // ExitCode has to be read before Close releases the process resources.
            m_returnCode = process.ExitCode;
            process.Close();
        }

        internal bool Success
        {
            get { return m_success; }
            private set { m_success = value; }
        }

        internal int ReturnCode
        {
            get { return m_returnCode; }
            private set { m_returnCode = value; }
        }

        /// <summary>
        /// The getter trims, so the newline each callback appends is dropped at the end; lines "a"
        /// and "b" read back as "a\nb".
        /// </summary>
        internal string Stdout
        {
            get
            {
                return m_stdout == null ? null : m_stdout.ToString().Trim();
            }
            private set
            {
                // Null discards the buffer; any other value replaces the content rather than
                // appending to it.
                if (value == null)
                {
                    m_stdout = null;
                    return;
                }
                if (m_stdout == null)
                    m_stdout = new StringBuilder(value.Length);
                m_stdout.Length = 0;
                m_stdout.Append(value);
            }
        }

        internal string Stderr
        {
            get
            {
                return m_stderr == null ? null : m_stderr.ToString().Trim();
            }
            private set
            {
                if (value == null)
                {
                    m_stderr = null;
                    return;
                }
                if (m_stderr == null)
                    m_stderr = new StringBuilder(value.Length);
                m_stderr.Length = 0;
                m_stderr.Append(value);
            }
        }

        /// <summary>
        /// When killOnError is set, every failure ends the current process with that value as exit
        /// code instead of returning.
        /// </summary>
        internal static Executor SvcInstall(string module, bool verbose,
            int? killOnError = null)
        {
            if (verbose)
                Console.WriteLine("Installing \"{0}\" as a Windows service...",
                        module);
            Executor result = new Executor(GetInstallUtil(),
                    "/LogFile= /LogToConsole=false /unattended \""
                    + module + "\"");
            if (result.ReturnCode == NotStarted)
            {
                if (verbose)
                    Console.WriteLine(result.Stderr);
                if (killOnError != null)
                    Environment.Exit((int)killOnError);
                return result;
            }
            // Any text on standard error counts as failure here even with exit code 0; Stderr is
            // never null after construction, so comparing with "" is enough.
            if (result.ReturnCode != 0 || result.Stderr != "")
            {
                if (verbose)
                {
                    Console.WriteLine(result.Stdout);
                    // Gives the user a message when installutil failed without writing anything to
                    // standard error.
                    if (result.Stderr == null || result.Stderr == "")
                        result.Stderr = module
                                + " has not been installed as a Windows service.";
                    Console.WriteLine(result.Stderr);
                }
                if (killOnError != null)
                    Environment.Exit((int)killOnError);
                result.Success = false;
            }
            else
                result.Success = true;
            return result;
        }

        /// <summary>
        /// Same flow as SvcInstall with /u, except that only the exit code decides failure and the
        /// explanation comes from Stdout.
        /// </summary>
        internal static Executor SvcUninstall(string module, bool verbose,
            int? killOnError = null)
        {
            if (verbose)
                Console.WriteLine("Uninstalling \"{0}\" as a service...", module);
            Executor result = new Executor(GetInstallUtil(),
                    "/u /LogFile= /LogToConsole=false /unattended \"" + module
                    + "\"");
            if (result.ReturnCode == NotStarted)
            {
                if (verbose)
                    Console.WriteLine(result.Stderr);
                if (killOnError != null)
                    Environment.Exit((int)killOnError);
                return result;
            }
            if (result.ReturnCode != 0)
            {
                if (verbose)
                {
                    if (result.Stdout == null || result.Stdout == "")
                        result.Stdout = module + " was not installed as a service.";
                    Console.WriteLine(result.Stdout);
                }
                if (killOnError != null)
                    Environment.Exit((int)killOnError);
            }
            // Also reached after a failure when killOnError is null, which yields false.
            result.Success = result.ReturnCode == 0;
            return result;
        }

        /// <summary>
        /// Builds %windir%\Microsoft.NET\Framework\v{Major}.{Minor}.{Build}\installutil.exe from
        /// the version of the runtime running this code; if the file is absent, the failed start
        /// lands in Stderr.
        /// </summary>
        static string GetInstallUtil()
        {
            return Environment.GetEnvironmentVariable("windir")
                    + "\\Microsoft.NET\\Framework\\"
                    + "v" + Environment.Version.Major + "."
                    + Environment.Version.Minor + "."
                    + Environment.Version.Build
                    + "\\installutil.exe";
        }

        /// <summary>
        /// Copying the field into a local makes the null check and the Append use the same builder
        /// even if the timeout branch sets m_stdout to null in between.
        /// </summary>
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // On a timeout m_stdout becomes null while lines may still arrive; they are dropped.
            StringBuilder stdout = m_stdout;
            if (e == null || e.Data == null || stdout == null)
                return;
            stdout.Append(e.Data + "\n");
        }

        /// <summary>
        /// A null Data marks the end of the stream and is skipped.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null || e.Data == null)
                return;
            m_stderr.Append(e.Data + "\n");
        }
    }
}
