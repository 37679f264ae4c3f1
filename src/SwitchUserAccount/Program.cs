/*
 * Switches the Windows account that an installed service runs under, or, when no service is
 * installed, changes the registry values that the next installation will use. Main builds a
 * Program, and Run parses the options and then calls the numbered step methods in a fixed order.
 * Each step returns false or a code, and that stops the run with that step's exit code. Steps 1 to
 * 7 collect the default local account, the installed service and the stored installation name and
 * password into fields, and they validate the new account, elevation and service control. With a
 * service installed, step 11 stops, uninstalls, rewrites the registry, reinstalls and restarts the
 * service, and it runs the executable's security commands; on failure it rolls back using the
 * registry values it read before changing them. Fields such as m_exactiveServiceController,
 * m_newUserSamName and m_allowRollback carry state from step to step, so the steps only work in
 * Run's order.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

using Microsoft.Win32;

using Shared;

namespace SwitchUserAccount
{
    /// <summary>
    /// Keeps the parsed options and the discovered state as instance fields so the step methods can
    /// share them; one instance serves one run.
    /// </summary>
    class Program
    {

        // ----------------------------- Constants


        private const string RegistryWindowsServiceInstallationAccountName = "ExactiveUserName";
        /// <summary>
        /// Names of the two registry values under PrometheusBasePath in HKLM that hold the account
        /// name and password used when the service is installed; a missing value makes the getters
        /// fall back to defaults.
        /// </summary>
        private const string RegistryWindowsServiceInstallationPassword = "ExactiveUserPassword";

        /// <summary>
        /// Subkey of HKEY_LOCAL_MACHINE. GetVariable opens it read-only and SetVariable creates it
        /// when needed.
        /// </summary>
        private const string PrometheusBasePath = @"SOFTWARE\Brimerel Exactive";


        // ----------------------------- Class fields

        private string         m_newUserAccountName     = null;
        /// <summary>
        /// Raw name and password from -newUser. Both stay null without that option, and the
        /// password also stays null for the fixed system accounts and the default account, which
        /// take none.
        /// </summary>
        private string         m_newUserAccountPassword = null;

        /// <summary>
        /// Name as resolved by Step5, and the one written to the registry instead of the raw input.
        /// It stays null when the default account is named but absent, and writing null deletes the
        /// stored name.
        /// </summary>
        private string         m_newUserSamName;
        /// <summary>
        /// Step6 turns this SID into bytes to look up privileges, so it must be set whenever
        /// m_newUserInfo is non-null and the account is not a fixed system account.
        /// </summary>
        private SecurityIdentifier m_newUserSid;

        /// <summary>
        /// Type decided in Step5; steps 6, 8, 11a, 11d and 11g branch on it.
        /// </summary>
        private AccountType    m_newUserType;

        /// <summary>
        /// Local user details of the new account; null means lookup failed, and Step6 then skips
        /// all its checks.
        /// </summary>
        private UserInfo       m_newUserInfo;

        /// <summary>
        /// Set by -deleteExactiveUser. Step1_and_Step2 clears it again when the default account
        /// does not exist, so later steps only delete an account that was found.
        /// </summary>
        private bool           m_deleteExactiveUser     = false;
        private bool           m_force                  = false;

        /// <summary>
        /// Whether a failed switch may restore the old settings. Step1_and_Step2 clears it when the
        /// service's real account or controller does not match the registry, so a rollback cannot
        /// install an account other than the one that was in use.
        /// </summary>
        private bool           m_allowRollback          = true;

        /// <summary>
        /// Both are captured once in Step1_and_Step2, and null means absent; the saved account
        /// flags are what Step11x writes back.
        /// </summary>
        private UserInfo       m_exactiveUser;
        private ServiceInfo    m_exactiveService;
        /// <summary>
        /// Full path of the service executable, derived from the service's command line; used for
        /// uninstall, install, the security calls and the version lookup.
        /// </summary>
        private string         m_exactiveServiceFileName;

        /// <summary>
        /// Step11c and the rollback close this controller and set it to null, and later steps
        /// create new ones, so it can be null between stages.
        /// </summary>
        private ServiceController m_exactiveServiceController;

        /// <summary>
        /// Set only when Step1_and_Step2 could analyze the service's account; Step7 uses it to
        /// block deleting the default account while the service runs under it.
        /// </summary>
        private AccountType    m_currentUserType;

        /// <summary>
        /// True only after Step11d disabled the default account; it tells Step11x to restore the
        /// saved flags.
        /// </summary>
        private bool           m_exactiveUserAccountFlagsModified = false;


        private InputOutput    m_io;



        // ----------------------------- Constructors, main

        private Program(InputOutput io)
        {
            this.m_io = io;
        }


        private Program() : this(new InputOutput())
        {
        }

        /// <summary>
        /// Prints help and ends the whole process with code 10000, so a call never returns;
        /// CheckArgs relies on this instead of returning an error.
        /// </summary>
        private void Usage()
        {
            string exeName = Path.GetFileNameWithoutExtension(
                Assembly.GetEntryAssembly().Location);

            m_io.WriteLine("Usage: {0} [-newUser <AccountName> [<AccountPassword>]] [-deleteExactiveUser] [-force]", exeName);
            m_io.WriteLine("<AccountName>   can be any local user name (it doesn't have to exist yet) or");
            m_io.WriteLine("                one of the fixed accounts LocalSystem, NetworkService or LocalService.");
            m_io.WriteLine("                LocalService is recommended regarding security, LocalSystem may be");
            m_io.WriteLine("                the better choice for dealing with files at non-standard places.");
            m_io.WriteLine("");
            m_io.WriteLine("                If in doubt, take LocalSystem.");
            m_io.WriteLine("");
            m_io.WriteLine("AccountPassword This needs to be given if neither a fixed system account nor the account");
            m_io.WriteLine("                ExactiveUser is selected as <AccountName>.");
            m_io.WriteLine("");
            m_io.WriteLine("Examples:");
            m_io.WriteLine("{0}", exeName);
            m_io.WriteLine("   Shows this help");
            m_io.WriteLine("{0} -newUser LocalSystem -force", exeName);
            m_io.WriteLine("   Will let the Windows service of Exactive Series software start under account LocalSystem.");
            m_io.WriteLine("   No questions will be asked.");
            m_io.WriteLine("   A possibly still existing account ExactiveUser will be disabled.");
            m_io.WriteLine("{0} -newUser LocalSystem -deleteExactiveUser", exeName);
            m_io.WriteLine("   Will let the Windows service of Exactive Series software start under account LocalSystem.");
            m_io.WriteLine("   A possibly still existing account ExactiveUser will be removed.");
            m_io.WriteLine("{0} -newUser ExactiveUser", exeName);
            m_io.WriteLine("   Will let the Windows service of Exactive Series software start under account ExactiveUser.");
            m_io.WriteLine("   As password, the standard password will be used.");
            m_io.WriteLine("{0} -newUser MyOrgAccount MySecret -deleteExactiveUser", exeName);
            m_io.WriteLine("   Will let the Windows service of Exactive Series software start under account MyOrgAccount.");
            m_io.WriteLine("   A possibly still existing account ExactiveUser will be removed.");
            m_io.WriteLine("   As password, \"MySecret\" will be used. The user account will be modified so that it is");
            m_io.WriteLine("   granted the privilege to start as service.");
            m_io.WriteLine("");
            m_io.WriteLine("Deleting an old ExactiveUser account shall be considered if the change to the new account");
            m_io.WriteLine("will be permanent. If the tool CheckExactiveAccount reports already a modified ExactiveUser,");
            m_io.WriteLine("the removal should be seriously considered.");

            Environment.Exit(10000);
        }

        /// <summary>
        /// Option names are matched case-sensitively, so "-Force" counts as unknown and shows the
        /// help. Malformed input always exits the process: help gives 10000, and a domain-qualified
        /// or unusable account name gives 5.
        /// </summary>
        private void CheckArgs(string[] args)
        {
            if (args.Length == 0)
            {
                Usage();
            }
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-newUser", StringComparison.InvariantCulture))
                {
                    // '-newUser' needs a parameter following
                    if (i + 1 == args.Length)
                    {
                        Usage();
                    }
                    // Skips the consumed account name so the loop does not read it again as an
                    // option.
                    i++;
                    m_newUserAccountName = args[i];

                    string dummy, dummy2;
                    DomainType domain = Account.DetermineDomain(m_newUserAccountName, out dummy, out dummy2);
                    AccountType type = Account.DetermineType(m_newUserAccountName);
                    // A name for which Account.DetermineDomain reports any domain is refused with
                    // code 5; when a domain text comes back, the message shows what to remove.
                    if (domain != DomainType.None)
                    {
                        m_io.WriteLine("Please, do not provide a user name with a domain part.");
                        if (dummy != null)
                        {
                            m_io.WriteLine("Remove \"{0}\\\" from \"{1}\" if this was intended.", dummy, m_newUserAccountName);
                        }
                        Environment.Exit(5);
                    }
                    // Fixed system accounts and the default account need no password, and continue
                    // moves on to the next argument; a free user name must be followed by its
                    // password.
                    switch (type)
                    {
                        case AccountType.ExactiveUser:
                        case AccountType.LocalSystem:
                        case AccountType.LocalService:
                        case AccountType.NetworkService:
                            continue;
                        case AccountType.FreeUser:
                            // free names need password
                            if (i + 1 == args.Length)
                            {
                                Usage();
                            }
                            i++;
                            m_newUserAccountPassword = args[i];

                            // The password is taken by position, so it is compared
                            // case-insensitively with the option names to catch a missing one:
                            // "-newUser bob -force" shows the help instead of using "-force" as
                            // the password.
                            if (m_newUserAccountPassword.Equals("-deleteExactiveUser", StringComparison.InvariantCultureIgnoreCase) ||
                                m_newUserAccountPassword.Equals("-newUser", StringComparison.InvariantCultureIgnoreCase) ||
                                m_newUserAccountPassword.Equals("-force", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Usage();
                            }
                            continue;
                        // Any other type from Account.DetermineType ends the process with code 5;
                        // the continue after Environment.Exit is not reached.
                        default:
                            m_io.WriteLine("The account name \"{0}\" cannot be used.", m_newUserAccountName);
                            Environment.Exit(5);
                            continue;
                    }
                }
                else if (args[i].Equals("-deleteExactiveUser", StringComparison.InvariantCulture))
                {
                    m_deleteExactiveUser = true;
                }
                else if (args[i].Equals("-force", StringComparison.InvariantCulture))
                {
                    m_force = true;
                }
                else
                {
                    // argument missing
                    Usage();
                }
            }
        }


        /// <summary>
        /// Returns the trimmed string value, or null when the key or value is missing. With
        /// nullOnEmpty, a blank value also becomes null: "  " trims to "" and then null. A
        /// non-string value makes the cast throw; with throwOnError false, that and any other error
        /// is swallowed and null is returned.
        /// </summary>
        private static string GetVariable(string name, bool nullOnEmpty, bool throwOnError)
        {
            string value = null;
            try
            {
                using (RegistryKey system = Registry.LocalMachine.OpenSubKey(PrometheusBasePath, false))
                {
                    if (system != null)
                    {
                        value = (string) system.GetValue(name, null, RegistryValueOptions.None);
                    }
                }
            }
            catch
            {
                if (throwOnError)
                {
                    // Rethrows with the original stack so callers such as Step8 and Step11a can
                    // report a registry read error and stop before changing anything.
                    throw;
                }
            }

            if (value != null)
            {
                value = value.Trim();
                if (nullOnEmpty && value.Length == 0)
                {
                    value = null;
                }
            }

            return value;
        }


        /// <summary>
        /// Creates the key with PrometheusRegistrySecurity.Default if needed. Null content deletes
        /// the value, and DeleteValue with false does not throw when the value is already gone, so
        /// removing it twice is harmless. Errors from CreateSubKey reach the caller.
        /// </summary>
        private static void SetVariable(string name, string content)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
                PrometheusBasePath,
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                PrometheusRegistrySecurity.Default))
            {
                if (key != null)
                {
                    if (content == null)
                    {
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, content, RegistryValueKind.String);
                    }
                }
            }
        }


        /// <summary>
        /// A missing or blank stored name yields the default account name when
        /// defaultToExactiveUser is true, otherwise null. With translateSid, a value starting
        /// "S-1-" is replaced by the name Account.TranslateFromSid returns if it succeeds;
        /// otherwise the stored text is returned. Step8 and Step11a pass false so that what they
        /// keep for rollback is the exact stored text.
        /// </summary>
        private static string GetWindowsServiceInstallationAccountName(
              bool throwOnError, bool defaultToExactiveUser, bool translateSid = true)
        {
            string name = GetVariable(RegistryWindowsServiceInstallationAccountName, true, throwOnError);
            if (string.IsNullOrEmpty(name))
            {
                return (defaultToExactiveUser ? "ExactiveUser" : name);
            }
            else if (translateSid)
            {
                string translation = name;
                SecurityIdentifier sid;
                bool ok =
                    name.StartsWith("S-1-", StringComparison.InvariantCultureIgnoreCase) &&
                    Account.TranslateFromSid(name, ref translation, out sid, true);

                if (ok)
                {
                    return translation;
                }
            }

            return name;
        }


        /// <summary>
        /// Removes a single domain prefix: "HOST\svc" splits into two tokens and "svc" is stored,
        /// while "a\b\c" gives three tokens and is stored unchanged. Null is passed through and
        /// deletes the value, which reads back as the default account.
        /// </summary>
        private static void SetWindowsServiceInstallationAccountName(string newName)
        {
            if (newName != null)
            {
                string[] tockens = newName.Split(new char[] {'\\'});
                if (tockens.Length == 2)
                {
                    // strip domain name
                    newName = tockens[1];
                }
            }
            SetVariable(RegistryWindowsServiceInstallationAccountName, newName);

        }


        /// <summary>
        /// With current false, this returns the fixed default password. With current true, it
        /// returns the stored password only when the configured account (the default when unset)
        /// equals the default account name case-insensitively and a non-blank password is stored;
        /// otherwise it also returns the default.
        /// </summary>
        private static string GetWindowsServiceInstallationAccountPassword(bool current, bool throwOnError)
        {
            if (current)
            {
                string accountName = GetWindowsServiceInstallationAccountName(throwOnError, true);


                if ("ExactiveUser".Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
                {
                    string pwd = GetVariable(RegistryWindowsServiceInstallationPassword, true, throwOnError);
                    if (!string.IsNullOrEmpty(pwd))
                    {
                        return pwd;
                    }
                }
            }

            return "<DEFAULT_SERVICE_PASSWORD>";
        }

        private static void SetWindowsServiceInstallationAccountPassword(string newValue)
        {
            // A value equal to the default, or null (Equals(null) is false, but SetVariable
            // deletes on null), removes the stored password, so an unset value and the default
            // read back alike.
            if (GetWindowsServiceInstallationAccountPassword(false, false).Equals(newValue))
            {
                newValue = null;
            }

            SetVariable(RegistryWindowsServiceInstallationPassword, newValue);
        }

        private bool AskYesNo(string step, string question)
        {
            // m_force is handed to the I/O object, which decides how a forced run answers.
            return m_io.QuestionYesNo(step, question, m_force);
        }
        

        /// <summary>
        /// Adds the disabled bit to the account's current flags and keeps the others. If the flags
        /// cannot be read, it returns false and the &amp;&amp; skips the write.
        /// </summary>
        private bool DisableExactiveUser()
        {
            UserFlags flags;
            return
                Account.GetLocalUserFlags("ExactiveUser", out flags) &&
                Account.SetLocalUserFlags("ExactiveUser", flags | UserFlags.UF_ACCOUNTDISABLE);
        }


        static void Main(string[] args)
        {
            // The value returned by Run becomes the process exit code.
            Environment.Exit(new Program().Run(args));
        }


        /// <summary>
        /// Exit codes tell where the run stopped: 3 to 10 for the numbered steps, 0 for success,
        /// and Step11's own codes otherwise.
        /// </summary>
        private int Run(string[] args)
        {
            // check command line
            CheckArgs(args);
            // Makes Ctrl+C arrive as input instead of ending the process, so a stop, uninstall and
            // reinstall sequence is not cut off halfway; failure to set this is ignored.
            try
            {
                Console.TreatControlCAsInput = true;
            }
            catch
            { }

            //
            // Step 1 and step 2: Obtain and display information about "current" status
            //
            Step1_and_Step2();


            //
            // Step 3: Check if something from Exactive Series software needs to be done
            //
            if (!Step3())
            {
                return 3;
            }


            //
            // Step 4: User shall be elevated. (Query ElevationPolicy?)
            //
            if (!Step4())
            {
                return 4;
            }

            //
            // Step 5: Further check of input name, maybe determine SID
            //
            if (!Step5())
            {
                return 5;
            }


            //
            // Step 6: New user account as well as current user account should be ok for service
            //         That's checked predominatly for a new user account
            //
            if (!Step6())
            {
                return 6;
            }

            //
            // Step 7: Check if Windows service can be controlled in the end
            //
            if (!Step7())
            {
                return 7;
            }


            //
            // Step 8: Apply modified service credentials to Registry (only if no Exactive Series service exists)
            //
            bool alreadyAskedStep9;
            if (!Step8(out alreadyAskedStep9))
            {
                return 8;
            }


            //
            // Step 9: Deleting of account ExactiveUser and claiming success
            //         (only if no Exactive Series service exists)
            bool success;
            // Step9 returns false to end the run, and its success flag picks 0 or 9. It returns
            // true only when a service exists and a new account was given, which leads on to steps
            // 10 and 11.
            if (!Step9(out success, alreadyAskedStep9))
            {
                return (success ? 0 : 9);
            }


            //
            // Step 10: Check if installed Exactive Series software version is compatible with
            //          service account changing (since 2.1 the service can be installed)
            //
            if (!Step10())
            {
                return 10;
            }


            return Step11();
        }


        // Step 1 and Step 2: Obtain and display information about "current" status

        private void Step1_and_Step2()
        {
            // get interesting information about ExactiveUser and the Exactive Windows service
            Shared.InfoAboutServiceAndUser.Get("ExactiveUser", "Exactive", out m_exactiveUser, out m_exactiveService);


            // analyze account "ExactiveUser"
            if (m_exactiveUser != null)
            {
                // The lookup above fills m_exactiveUser and m_exactiveService, which all later
                // steps read; here their state is only reported.
                m_io.WriteLine("The user account \"{0}\" exists on the current computer.{1}",
                    "ExactiveUser",
                    (m_exactiveUser.Flags & UserFlags.UF_ACCOUNTDISABLE) != 0 ? " However, the account is disabled." : "");
            }
            else
            {
                // An absent account cannot be deleted, so the request is dropped; Step3 may then
                // find nothing left to do.
                m_deleteExactiveUser = false;
                m_io.WriteLine("The user account \"{0}\" does not exist on the current computer.", "ExactiveUser");
            }
            m_io.OptionallyWriteLine();


            // analyze Exactive Windows service
            if (m_exactiveService != null)
            {
                // Show "current" status
                try
                {
                    // If the constructor throws, the field stays null and Step7 later stops the
                    // run; the Status read only checks that the controller answers.
                    m_exactiveServiceController = new ServiceController("Exactive");

                    // touch property "Status" to see if it works at all
                    if (m_exactiveServiceController.Status == ServiceControllerStatus.Stopped)
                    {
                    }
                }
                catch
                {
                    // if the service doesn't exist, we can continue without rollback functionality
                }

                // Turns the service path into the executable path. Example: "C:\X\bin\svc.exe"
                // -run loses only its leading quote to Trim and is then cut after the last ".exe",
                // giving C:\X\bin\svc.exe. The directory shown drops a trailing \bin, giving C:\X.
                // An error keeps whatever was computed so far.
                m_exactiveServiceFileName = m_exactiveService.Path.Trim(new char[] {'"'});
                string dir = null;
                try
                {
                    int i = m_exactiveServiceFileName.LastIndexOf(@".exe", StringComparison.InvariantCultureIgnoreCase);
                    if (i > 0)
                    {
                        m_exactiveServiceFileName = m_exactiveServiceFileName.Substring(0, i + 4);
                    }
                    m_exactiveServiceFileName = System.IO.Path.GetFullPath(m_exactiveServiceFileName);
                    dir = System.IO.Path.GetDirectoryName(m_exactiveServiceFileName);
                    if (dir.EndsWith(@"\bin", StringComparison.InvariantCultureIgnoreCase))
                    {
                        dir = dir.Substring(0, dir.Length - 4);
                    }
                }
                catch
                {
                }


                m_io.WriteLine("The Windows service of the Exactive Series software product (\"{0}\") is installed.",
                    m_exactiveService.DisplayName);

                m_io.WriteLine("The service is installed in {0}.", dir);
                string dummy;
                SecurityIdentifier dummy2;


                // Rollback is allowed only when the account the service really uses matches the
                // stored installation name (the default when unset), case-insensitively. A service
                // under "svcA" with "svcB" stored turns rollback off.
                if (Account.AnalyzeUserAccount(m_exactiveService.Account, out dummy, out dummy2, out m_currentUserType))
                {
                    // that's interesting for some information scenario, also for some "undo"
                    // idea is that a rollback should not accidentely assign a different
                    // account, but only roll back to what it was

                    m_io.WriteLine("The service is running under the account \"{0}\".", dummy);

                    if (!dummy.Equals(
                        GetWindowsServiceInstallationAccountName(false, true),
                        StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_allowRollback = false;
                    }
                }
                else if (m_exactiveServiceController == null)
                {
                    // Without an analyzable account or a controller there is nothing to roll back
                    // to.
                    m_allowRollback = false;
                    m_io.WriteLine("The service is running under the account \"{0}\", but validation shows errors.", m_exactiveService.Account);
                }
                else
                {
                    // no Rollback possible, but switching is possible, currently we are running under unsupported credentials
                    m_allowRollback = m_exactiveServiceController.Status != ServiceControllerStatus.Stopped;
                    // An unanalyzable account on a stopped service counts as an error and turns
                    // rollback off; on a running service the account is only shown.
                    if (m_allowRollback)
                    {
                        m_io.WriteLine("The service is running under the account \"{0}\".", m_exactiveService.Account);
                    }
                    else
                    {
                        m_io.WriteLine("The service is running under the account \"{0}\", but validation shows errors.", m_exactiveService.Account);
                    }
                }
            }
            else
            {
                m_io.WriteLine("No Windows service of the Exactive Series software product is installed.");
            }

            m_io.OptionallyWriteLine();
        }


        // Step 3: Check if something from Exactive Series software needs to be done

        private bool Step3()
        {
            // Only a new account or a deletion request lets the run go on. Because Step1_and_Step2
            // clears the deletion for an absent account, "-deleteExactiveUser" alone then ends
            // here with code 3.
            if (m_newUserAccountName == null && !m_deleteExactiveUser)
            {
                m_io.WriteLine("No action is demanded by command line interface, the program will end.");
                return false;
            }

            return true;
        }


        // Step 4: User shall be elevated. (Query ElevationPolicy?)

        private bool Step4()
        {
            // HKLM writes, user management and service control follow, so a process without
            // elevation stops with code 4.
            if (!Account.IsElevated())
            {
                m_io.WriteLine("Please, run this program as administrator.");
                return false;
            }

            return true;
        }


        // Step 5: Further check of input name, maybe determine SID

        private bool Step5()
        {
            ServiceInfo dummy;
            Shared.InfoAboutServiceAndUser.Get(m_newUserAccountName, null, out m_newUserInfo, out dummy);

            if (m_newUserInfo != null)
            {
                // user can be checked with current user context authority
                bool ok = true;
                if (ok)
                {
                    // An existing account is resolved to SAM name, SID and type; a failure or the
                    // Unuseable type ends the run with code 5.
                    ok = Account.AnalyzeUserAccount(m_newUserAccountName, out m_newUserSamName, out m_newUserSid, out m_newUserType);
                }

                if (!ok || m_newUserType == AccountType.Unuseable)
                {
                    m_io.WriteLine("The account \"{0}\" cannot be used.", m_newUserAccountName);
                    return false;
                }
            }
            else
            {
                // user cannot be checked with current user context, maybe wrong name given?
                m_newUserType = Account.DetermineType(m_newUserAccountName);
                // After a failed lookup only the name's form counts. Fixed system accounts get
                // their name and SID from Account.TranslateKnownServiceNames, and a free user must
                // already exist. Any other type, such as the absent default account, passes with
                // m_newUserSamName and m_newUserSid unset.
                switch (m_newUserType)
                {
                    case AccountType.LocalSystem:
                    case AccountType.LocalService:
                    case AccountType.NetworkService:
                        // already known old style service account type, we know how to handle intelligent names
                        Account.TranslateKnownServiceNames(m_newUserType, ref m_newUserSamName, out m_newUserSid);
                        break;

                    case AccountType.FreeUser:
                        // user name needs to exist, we cannot wait for it
                        m_io.WriteLine("The account \"{0}\" cannot be used because it does not exist.", m_newUserAccountName);
                        return false;
                }

            }

            return true;
        }


        // Step 6: New user account as well as current user account should be ok for service
        //         That's checked predominatly for a new user account

        private bool Step6()
        {
            // Every check needs the local user details, so an account that was not found passes
            // unchecked.
            if (m_newUserInfo != null)
            {
                //
                // has user/service account certain capabilities?
                //
                if ((m_newUserInfo.Flags & UserFlags.UF_LOCKOUT) != 0)
                {
                    // account is locked

                    m_io.WriteLine("The account \"{0}\" is currently locked out.", m_newUserAccountName);
                    return false;
                }
                // Any bit of the machine account mask marks a computer or trust account, and such
                // accounts are refused.
                if ((m_newUserInfo.Flags & UserFlags.UF_MACHINE_ACCOUNT_MASK) != 0)
                {
                    m_io.WriteLine("The account \"{0}\" is not an account designated for being used as Windows service account.",
                        m_newUserAccountName);
                    return false;
                }

                // The fixed system accounts need no password or logon right, so the remaining
                // checks apply to ordinary accounts, including the default one.
                if (m_newUserType != AccountType.LocalSystem &&
                    m_newUserType != AccountType.LocalService &&
                    m_newUserType != AccountType.NetworkService)
                {
                    // GetPrivileges takes the SID in binary form; the rights go into a
                    // case-insensitive set for the lookups below.
                    byte[] sidbytes = new byte[m_newUserSid.BinaryLength];
                    m_newUserSid.GetBinaryForm(sidbytes, 0);

                    HashSet<string> set = new HashSet<string>(
                        AccountRight.GetPrivileges(sidbytes),
                        StringComparer.InvariantCultureIgnoreCase);

                    if (set.Contains(AccountRight.SeDenyServiceLogonRight))
                    {
                        m_io.WriteLine("The account \"{0}\" is disabled to start as a Windows service.",
                            m_newUserAccountName);
                        return false;
                    }

                    // A disabled account is only reported here and does not stop the run.
                    if ((m_newUserInfo.Flags & UserFlags.UF_ACCOUNTDISABLE) != 0)
                    {
                        // account is disabled, but we may reenable it
                        m_io.WriteLine("The account \"{0}\" is currently disabled and will be enabled again.",
                            m_newUserAccountName);
                    }

                    // When interactive logon is allowed, the password is tested by running the
                    // command interpreter with "/c exit" as that user, using the given password
                    // or, for the default account, the stored or default one. A non-zero return
                    // code means logon failed. When that right is denied, no test is possible, so
                    // the user must confirm for free users, or when the stored password differs
                    // from the default.
                    if (!set.Contains(AccountRight.SeDenyInteractiveLogonRight))
                    {
                        //
                        // Can it be logged on?
                        //
                        Executor executor = new Executor(
                            Environment.GetEnvironmentVariable("ComSpec"), "/c exit",
                            m_newUserAccountName, m_newUserAccountPassword ?? GetWindowsServiceInstallationAccountPassword(true, false));

                        if (executor.ReturnCode != 0)
                        {
                            // account cannot be logged on with the given password

                            if (m_newUserType == AccountType.FreeUser)
                            {
                                // Only a free user's password came from the command line; for the
                                // default account the stored or default password was tried, hence
                                // the two messages.
                                m_io.WriteLine("Cannot logon account \"{0}\": Is the password correct?", m_newUserAccountName);
                            }
                            else
                            {
                                m_io.WriteLine("Cannot logon account \"{0}\": The standard password does not work.", m_newUserAccountName);
                                m_io.WriteLine("Please, switch to a different user account (maybe \"LocalSystem\") first,");
                                m_io.WriteLine("remove the Exactive account and then try again later.");
                            }
                            return false;
                        }
                    }
                    else if ((m_newUserType == AccountType.FreeUser) ||
                        GetWindowsServiceInstallationAccountPassword(true, false) != GetWindowsServiceInstallationAccountPassword(false, false))
                    {
                        // account cannot be logged on with the given password

                        return AskYesNo("6",
                            String.Format (
                                "It cannot be verified that the password matches the account name \"{0}\".{1}" +
                                "Continue anyway?", m_newUserAccountName, Environment.NewLine));
                    }
                }
            }

            return true;
        }


        // Step 7: Check if Windows service can be controlled in the end

        private bool Step7()
        {
            // A service that exists but has no controller cannot be stopped or restarted, so
            // nothing is changed and the run ends with 7.
            if (m_exactiveService != null && m_exactiveServiceController == null)
            {
                m_io.WriteLine("Cannot connect to service controller of \"{0}\".", m_exactiveService.DisplayName);
                return false;
            }


            // Deleting the default account without naming a new one is refused while the service
            // runs under it.
            if (m_newUserAccountName == null && m_currentUserType == AccountType.ExactiveUser && m_deleteExactiveUser)
            {
                m_io.WriteLine("Cannot delete the account \"{0}\" because it is used for running the Windows service.",
                    "ExactiveUser");
                return false;
            }

            return true;
        }


        // Step 8: Apply modified service credentials to Registry (only if no Exactive Series service exists)

        private bool Step8(out bool alreadyAskedStep9)
        {
            // Step8 acts only when no service is installed, and then only writes the values for
            // the next installation.
            alreadyAskedStep9 = false;


            // With a service installed, Step11d changes the registry later.
            if (m_exactiveService != null)
            {
                return true;
            }


            if (m_newUserAccountName != null)
            {
                string oldAccountName = null;
                try
                {
                    // The raw stored name, without SID translation or defaulting, is kept so a
                    // failed password write can put back the exact previous value.
                    oldAccountName = GetWindowsServiceInstallationAccountName(true, false, false);
                }
                catch
                {
                    m_io.WriteLine("Error accessing the Registry for reading the service account information.");
                    return false;
                }

                // Tells Step9 that the question below already covered deletion, so it is not asked
                // twice.
                alreadyAskedStep9 = true;
                string question;
                // Choosing the default account together with deletion is worded as re-creating
                // that account.
                if (m_newUserType == AccountType.ExactiveUser && m_deleteExactiveUser)
                {
                    question = string.Format("Shall the account \"{0}\" be re-created?", m_newUserAccountName);
                }
                else
                {
                    question = string.Format (
                        "Shall next installation happen with account \"{0}\" for Exactive Windows service{1}?",
                        m_newUserAccountName,
                        m_deleteExactiveUser ? "," + Environment.NewLine + "and shall the account \"ExactiveUser\" be deleted before" : "" );
                }

                if (!AskYesNo("8", question))
                {
                    return false;
                }

                try
                {
                    // Writes the resolved name; for an absent default account it is null and
                    // removes the value, which reads back as the default account.
                    SetWindowsServiceInstallationAccountName(m_newUserSamName);
                }
                catch
                {
                    m_io.WriteLine("Error accessing the Registry for writing the service account.");
                    return false;
                }

                try
                {
                    SetWindowsServiceInstallationAccountPassword(m_newUserAccountPassword);
                }
                catch
                {
                    // Name and password must change together, so a failed password write tries to
                    // restore the old name; if that also fails, the warning tells that the new
                    // name stayed.
                    try
                    {
                        SetWindowsServiceInstallationAccountName(oldAccountName);
                    }
                    catch
                    {
                        m_io.WriteLine("CAUTION: Cannot undo setting the service account name in the registry after failing to set the new password!");
                        return false;
                    }

                    m_io.WriteLine("Error accessing the Registry for writing the service account password.");
                    return false;
                }

                // Without deletion, a new account other than the default one leaves the default
                // account disabled; errors are ignored because the registry change already
                // succeeded.
                if(!m_deleteExactiveUser)
                {
                    if (m_newUserType != AccountType.ExactiveUser)
                    {
                        // Feature 6583: Disable account ExactiveUser
                        try
                        {
                            if (DisableExactiveUser())
                            {
                                m_io.WriteLine("The user account \"{0}\" has been disabled.", "ExactiveUser");
                                m_io.OptionallyWriteLine();
                            }
                        }
                        catch
                        {
                            // nothing really serious. Maybe not able to disable account due to missing rights for recognizing the account
                            // (ElevationPolicy)
                        }
                    }


                    // When the default account exists and is kept, the run ends here after
                    // reporting the change, and Run returns 8 without Step9's message. When it is
                    // absent, Step9 reports success instead.
                    if (m_exactiveUser != null)
                    {
                        m_io.WriteLine("Changes have been applied to the Registry to let the Windows software of Exactive Series software");
                        m_io.WriteLine("start under the account \"{0}\" if not changed during next installation of Exactive Series software.", m_newUserAccountName);

                        return false;
                    }
                }
            }

            return true;
        }


        // Step 9: Deleting of account ExactiveUser and claiming success (only if no Exactive Series service exists)

        private bool Step9(out bool success, bool alreadyAsked)
        {
            // The return value tells Run whether to go on, and success tells it which code to use
            // when stopping.
            success = false;


            // With a service and a new account, deletion belongs to Step11g, so the run continues.
            if (m_exactiveService != null && m_newUserAccountName != null)
            {
                return true;
            }

            // Reached when no service is installed, or when a service exists and only deletion was
            // asked; in that case Step7 has ensured the service does not run under the default
            // account.
            if (m_deleteExactiveUser)
            {
                // Skipped when Step8 already asked; declining ends the run with code 9.
                if (!alreadyAsked && !AskYesNo("9", string.Format("Shall the user \"{0}\" be deleted?", "ExactiveUser")))
                {
                    return false;
                }
                try
                {
                    Account.DeleteLocalUser("ExactiveUser");
                    m_io.WriteLine("User \"{0}\" deleted successfully.", "ExactiveUser");
                }
                catch (NoMatchingPrincipalException)
                {
                    // An account that vanished after step 1 ends with code 9, not success.
                    m_io.WriteLine("User \"{0}\" didn't exist.", "ExactiveUser");
                    return false;
                }
                catch
                {
                    m_io.WriteLine("Error deleting user \"{0}\".", "ExactiveUser");
                    return false;
                }
            }

            m_io.OptionallyWriteLine();
            m_io.WriteLine("Operation completed successfully.");
            success = true;
            // Returning false with success set makes Run return 0.
            return false;
        }


        // Step 10: Check if installed Exactive Series software version is compatible with
        //          service account changing (since 2.1 the service can be installed)

        private bool Step10()
        {
            Version version = new Version();
            try
            {
                // Reached only with an installed service; the version comes from the executable's
                // file version resource.
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(m_exactiveServiceFileName);
                version = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            }
            catch
            {
                m_io.WriteLine("Error determining the exact version of the current Exactive Series software.");
                return false;
            }

            if (version < new Version(2, 1))
            {
                m_io.WriteLine("The installed version of the Exactive Series software is too old.");
                m_io.WriteLine("Please uninstall, apply this tool again and install a new version of Exactive series software.");
                return false;
            }

            return true;
        }


        // Step 11: Actually change the service account after all checks and asks for confirmation

        private int Step11()
        {
            // Starts at 11 to mean "no failure yet", and each later stage runs only while it still
            // equals 11. Success ends as 0 from Step11g; a failure keeps that stage's code.
            int exit = 11;
            // Set once Step11d has run, because from then on the registry may hold the new
            // account; failures before that return directly without rollback.
            bool tryRollbackOnError = false;
            bool rollbackSuccess = false;

            // The registry values read in Step11a before any change, which are handed to the
            // rollback.
            string oldAccountName = null, oldPassword = null;

            if (!Step11a(out oldAccountName, out oldPassword))
            {
                return 111;
            }
            if (!Step11b())
            {
                return 112;
            }
            // Step11c restarts the service itself when uninstall fails, so code 113 needs no
            // rollback.
            if (!Step11c())
            {
                return 113;
            }

            if (exit == 11)
            {
                // Step11d returns 0 or a code from 1141 to 1146; 0 keeps exit at 11.
                int tmp = Step11d();
                if (tmp != 0)
                {
                    exit = tmp;
                }
                tryRollbackOnError = true;
            }
            if (exit == 11 && !Step11e())
            {
                exit = 115;
            }
            if (exit == 11 && !Step11f())
            {
                exit = 116;
            }

            if (exit == 11)
            {
                // Step11g returns 0 or a code from 1171 to 1178 and decides whether rollback still
                // makes sense, since a deleted account cannot be brought back.
                exit = Step11g(out tryRollbackOnError);
            }


            // Rollback happens only after a failure past Step11d, and only if Step1_and_Step2
            // allowed it. A disallowed or failed rollback adds 5000, so a start failure 116
            // becomes 5116.
            if (exit != 0 && tryRollbackOnError)
            {
                if (m_allowRollback)
                {
                    rollbackSuccess = Step11Rollback(oldAccountName, oldPassword);
                }
                if (rollbackSuccess)
                {
                    m_io.OptionallyWriteLine();
                    m_io.WriteLine("Rollback executed successfully.");
                }
                else
                {
                    m_io.OptionallyWriteLine();
                    m_io.WriteLine("The Exactive installation is probably not in the state as it was");
                    m_io.WriteLine("before calling this program. Please, uninstall and install again the Exactive Series software.");

                    exit += 5000;
                }
            }

            return exit;
        }


        // Step 11a: Give user one more chance to abort

        private bool Step11a ( out string oldAccountName, out string oldPassword)
        {
            // Both values are read with throwOnError, so a registry error ends the run before
            // anything changes.
            try
            {
                oldAccountName = GetWindowsServiceInstallationAccountName(true, false, false);
                // The stored password of any account, null when none is stored, so the rollback
                // puts back exactly what the registry held.
                oldPassword = GetVariable(RegistryWindowsServiceInstallationPassword, true, true);

                string msg;

                // Compares old and new account only to word the confirmation question.
                AccountType oldType = Account.DetermineType(oldAccountName);

                bool repeatInstallation = false;
                if (oldType == m_newUserType)
                {
                    repeatInstallation = true;

                    // The same type counts as a repeat, except for free users with different
                    // names: old "svcA" and new "svcB" are both free users but count as a switch.
                    if (oldType == AccountType.FreeUser && !oldAccountName.Equals(m_newUserSamName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // we are not repeating the same account name for Free User
                        repeatInstallation = false;
                    }
                }

                if (repeatInstallation)
                {
                    // Windows service shall be installed again with or maybe without deleting the old ExactiveUser

                    msg = "Shall the Windows service with the account \"" + m_newUserAccountName + "\" be installed again";
                    // With deletion, an old default account means that very account is deleted
                    // between uninstall and reinstall.
                    if (m_deleteExactiveUser)
                    {
                        if (oldType == AccountType.ExactiveUser)
                        {
                            msg += " and" + Environment.NewLine + "shall also that account be deleted in between (files persist)";
                        }
                        else
                        {
                            msg += " and" + Environment.NewLine + "shall also the account \"ExactiveUser\" be deleted in between (files persist)";
                        }
                    }
                }
                else
                {
                    // Windows service account shall be changed with or maybe without deleting the old ExactiveUser

                    msg = "Shall the Windows service account be switched from \"" + oldAccountName + "\" to \"" + m_newUserAccountName + "\"";
                    if (m_deleteExactiveUser)
                    {
                        if (m_newUserType == AccountType.ExactiveUser)
                        {
                            msg += " and" + Environment.NewLine + "also that account been deleted in between (files persist)";
                        }
                        else
                        {
                            msg += " and" + Environment.NewLine + "also the account \"ExactiveUser\" be deleted (files persist)";
                        }
                    }
                }


                // Declining returns false, and Step11 returns 111 with nothing changed.
                return AskYesNo("11a", msg + "?");
            }
            catch
            {
                m_io.WriteLine("Error accessing the Registry for reading the service account.");
            }

            // Out parameters need a value on every path; these nulls are only reached after a
            // registry error.
            oldAccountName = null;
            oldPassword = null;
            return false;
        }


        // Step 11b: Stopping the existing service

        private bool Step11b()
        {
            bool opOk = true;
            try
            {
                if (m_exactiveServiceController == null)
                {
                    m_exactiveServiceController = new ServiceController("Exactive");
                }

                // Stop, then wait up to one minute. WaitForStatus throws on timeout, which also
                // counts as failure, and the final Status check decides the result.
                m_exactiveServiceController.SafeStop();
            }
            catch
            {
                opOk = false;
            }
            if (opOk)
            {
                try
                {
                    m_exactiveServiceController.WaitForStatus(
                        ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));

                    opOk = (m_exactiveServiceController.Status == ServiceControllerStatus.Stopped);
                }
                catch
                {
                    opOk = false;
                }
            }

            if (!opOk)
            {
                m_io.WriteLine("Cannot stop the service \"{0}\".", m_exactiveService.DisplayName);
            }

            return opOk;
        }


        // Step 11c: Uninstalling the existing service

        private bool Step11c()
        {
            try
            {
                // On success the old controller is closed and dropped, so later stages create
                // fresh ones for the reinstalled service.
                Executor service = Executor.SvcUninstall(m_exactiveServiceFileName, false);
                if (service.Success)
                {
                    try
                    {
                        m_exactiveServiceController.Close();
                    }
                    catch { }

                    m_exactiveServiceController = null;
                    return true;
                }
            }
            catch { }

            // Starts the service again so it keeps running under its old account; errors of that
            // start are ignored.
            m_io.WriteLine("Cannot uninstall the service \"{0}\".", m_exactiveService.DisplayName);
            try
            {
                m_exactiveServiceController.SafeStart();
            }
            catch
            { }


            return false;
        }


        // Step 11d: Setting the new values into the Registry

        private int Step11d()
        {
            // Name first, then password: 1141 means the name write failed and the password was not
            // tried; 1142 means the name changed but the password did not.
            int result = 0;
            try
            {
                SetWindowsServiceInstallationAccountName(m_newUserSamName);

                try
                {
                    SetWindowsServiceInstallationAccountPassword(m_newUserAccountPassword);
                }
                catch
                {
                    result = 1142;
                }
            }
            catch
            {
                result = 1141;
            }

            if (result != 0)
            {
                m_io.WriteLine("Error accessing the Registry for writing the service account information.");

                return result;
            }


            string logFolder, instrumentFolder;


            // The default account is disabled only when another account takes over, it exists, it
            // was enabled at step 1 and it is not about to be deleted.
            // m_exactiveUserAccountFlagsModified records this for Step11x.
            if (m_newUserType != AccountType.ExactiveUser)
            {
                // Feature 6583: Disable account ExactiveUser
                if (m_exactiveUser != null && (m_exactiveUser.Flags & UserFlags.UF_ACCOUNTDISABLE) == 0 && !m_deleteExactiveUser)
                {
                    // we didn't touch account, but maybe service worked with it

                    // disable it
                    try
                    {
                        if (DisableExactiveUser())
                        {
                            m_io.WriteLine("The user account \"{0}\" has been disabled.", "ExactiveUser");
                            m_exactiveUserAccountFlagsModified = true;
                            m_io.OptionallyWriteLine();
                        }
                    }
                    catch
                    {
                        // nothing really serious. Maybe not able to disable account due to missing rights for recognizing the account
                        // (ElevationPolicy)
                    }
                }
            }


            // The four security calls of the executable run after the registry holds the new
            // account and before the reinstall; codes 1143 to 1146 show which one failed.
            if (!Step11g_iv())
            {
                return 1143;
            }

            if (!Step11g_v(out logFolder, out instrumentFolder))
            {
                return 1144;
            }

            if (!Step11g_vi(logFolder))
            {
                return 1145;
            }

            if (!Step11g_vii(instrumentFolder))
            {
                return 1146;
            }

            return 0;
        }


        // Step 11e: Installing the new service

        private bool Step11e()
        {
            try
            {
                // Reinstalling comes after Step11d, so the registry already holds the new account
                // when the executable installs itself; exceptions count as failure.
                if (Executor.SvcInstall(m_exactiveServiceFileName, false).Success)
                {
                    return true;
                }
            }
            catch { }

            m_io.WriteLine("Cannot install the service \"{0}\".", m_exactiveService.DisplayName);
            return false;
        }


        // Step 11f: Starting the new service

        private bool Step11f()
        {
            bool opOk = false;
            try
            {
                // Needs a new controller because Step11c dropped the old one; it waits up to two
                // minutes, and the final Status check decides.
                m_exactiveServiceController = new ServiceController("Exactive");
                m_exactiveServiceController.SafeStart();
                m_exactiveServiceController.WaitForStatus(
                    ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));

                opOk = (m_exactiveServiceController.Status == ServiceControllerStatus.Running);
            }
            catch { }

            if (!opOk)
            {
                m_io.WriteLine("Cannot start the service \"{0}\".", m_exactiveService.DisplayName);
            }

            return opOk;
        }


        // Step 11g: Delete old account, review security, return success or failure

        private int Step11g(out bool tryRollbackOnError)
        {
            int result = 0;
            // Rollback stays possible unless the default account was deleted while another account
            // takes over, or the final restart fails.
            tryRollbackOnError = true;

            // Only with deletion is the service stopped again, the account removed, security
            // reapplied and the service restarted; otherwise the service started in Step11f keeps
            // running.
            if (m_deleteExactiveUser)
            {
                if(!Step11g_i())
                {
                    return 1171;
                }

                if (!Step11g_ii())
                {
                    return 1172;
                }

                // A rollback to an old account that was deleted cannot work, unless the new
                // account is the default one itself.
                if (m_newUserType != AccountType.ExactiveUser)
                {
                    tryRollbackOnError = false;
                }

                // The same four security calls as in Step11d run again now that the account is
                // gone; codes 1174 to 1177 show which one failed.
                if (!Step11g_iv())
                {
                    return 1174;
                }

                string logFolder, instrumentFolder;
                if (!Step11g_v(out logFolder, out instrumentFolder))
                {
                    return 1175;
                }

                if (!Step11g_vi(logFolder))
                {
                    return 1176;
                }

                if (!Step11g_vii(instrumentFolder))
                {
                    return 1177;
                }

                // A failed restart asks for a reboot and returns 1178 without trying a rollback.
                if (!Step11g_viii())
                {
                    tryRollbackOnError = false;
                    return 1178;
                }
            }

            // Reached when every deletion stage passed or no deletion was asked.
            if (result == 0)
            {
                m_io.OptionallyWriteLine();
                m_io.WriteLine("Operation completed successfully.");
            }

            return 0;
        }


        // Step 11g_i: Stopping the service again

        private bool Step11g_i()
        {
            bool opOk = false;
            try
            {
                // Fresh controller and a one-minute wait; the final Status check decides.
                m_exactiveServiceController = new ServiceController("Exactive");
                m_exactiveServiceController.SafeStop();
                m_exactiveServiceController.WaitForStatus(
                    ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));

                opOk = (m_exactiveServiceController.Status == ServiceControllerStatus.Stopped);
            }
            catch { }

            if (!opOk)
            {
                m_io.WriteLine("Cannot stop the service \"{0}\".", m_exactiveService.DisplayName);
            }

            return opOk;
        }


        // Step 11g_ii: Removing user account

        private bool Step11g_ii()
        {
            // Any exception counts as failure (code 1172); unlike Step9, a missing account is not
            // told apart.
            try
            {
                Account.DeleteLocalUser("ExactiveUser");
                return true;
            }
            catch { }

            m_io.WriteLine("Cannot remove the user account \"{0}\"", "ExactiveUser");
            return false;
        }

        // Step 11g_iv: Security check

        private bool Step11g_iv()
        {
            try
            {
                // A call counts as successful only with exit code 0 and nothing on stderr; every
                // security call uses this same test.
                Executor svc = new Executor(m_exactiveServiceFileName, "-securityCheck");
                if (string.IsNullOrEmpty(svc.Stderr) && svc.ReturnCode == 0)
                {
                    return true;
                }
            }
            catch { }

            m_io.WriteLine("Cannot apply security settings to the Windows service \"{0}\".", m_exactiveService.DisplayName);
            return false;
        }


        // Step 11g_v: Request paths and run "-security=" for the bin folder

        private bool Step11g_v(out string logFolder, out string instrumentFolder)
        {
            logFolder = null;
            instrumentFolder = null;

            // The executable's own directory, without the \bin trimming used for display in
            // Step1_and_Step2.
            string binFolder = System.IO.Path.GetDirectoryName(m_exactiveServiceFileName);

            try
            {
                // The output holds lines of the form "Key: value"; only the first InstrumentPath
                // and LogPath lines count.
                Executor svc = new Executor(m_exactiveServiceFileName, "-instruments");
                if (!string.IsNullOrEmpty(svc.Stderr) || svc.ReturnCode != 0)
                {
                    m_io.WriteLine("Cannot query the Windows service \"{0}\" about instrument details.", m_exactiveService.DisplayName);
                    return false;
                }
                string[] tokens = (svc.Stdout ?? "").Split(new char[] { '\r', '\n' });
                foreach (string line in tokens)
                {
                    // Splitting at most once keeps colons inside the value: "LogPath: C:\Logs"
                    // gives "LogPath" and " C:\Logs", trimmed to C:\Logs. Lines without a colon
                    // are skipped, and a missing key leaves its folder null.
                    string[] fields = line.Split(new char[] { ':' }, 2);
                    if (fields.Length == 2)
                    {
                        if (fields[0].Trim().Equals("InstrumentPath", StringComparison.InvariantCultureIgnoreCase) && instrumentFolder == null)
                        {
                            instrumentFolder = fields[1].Trim();
                        }
                        if (fields[0].Trim().Equals("LogPath", StringComparison.InvariantCultureIgnoreCase) && logFolder == null)
                        {
                            logFolder = fields[1].Trim();
                        }
                    }
                }

                // The quotes wrap the whole argument so a folder with spaces stays one argument,
                // as in "-security=bin,C:\Program Files\X\bin".
                svc = new Executor(m_exactiveServiceFileName, "\"-security=bin," + binFolder + "\"");
                if (string.IsNullOrEmpty(svc.Stderr) && svc.ReturnCode == 0)
                {
                    return true;
                }
            }
            catch { }

            m_io.WriteLine("Cannot apply security settings to path \"{0}\".", binFolder);
            return false;
        }


        // Step 11g_vi: Run "-security=" for logs

        private bool Step11g_vi(string logFolder)
        {
            try
            {
                // Uses the folder found by Step11g_v; if no LogPath line came back, the folder is
                // null and the argument ends right after the comma.
                Executor svc = new Executor(m_exactiveServiceFileName, "\"-security=log," + logFolder + "\"");
                if (string.IsNullOrEmpty(svc.Stderr) && svc.ReturnCode == 0)
                {
                    return true;
                }
            }
            catch { }

            m_io.WriteLine("Cannot apply security settings to path \"{0}\".", logFolder);
            return false;
        }


        // Step 11g_vii: Run "-security=" for instrument folders

        private bool Step11g_vii(string instrumentFolder)
        {
            try
            {
                // Same pattern for the instrument folder from Step11g_v.
                Executor svc = new Executor(m_exactiveServiceFileName, "\"-security=instrument," + instrumentFolder + "\"");
                if (string.IsNullOrEmpty(svc.Stderr) && svc.ReturnCode == 0)
                {
                    return true;
                }
            }
            catch { }

            m_io.WriteLine("Cannot apply security settings to path \"{0}\".", instrumentFolder);
            return false;
        }


        // Step 11g_viii: start the Windows service again

        private bool Step11g_viii()
        {
            bool opOk = false;
            try
            {
                // Final restart after the account deletion; a failure here asks for a reboot, and
                // Step11g turns off rollback.
                m_exactiveServiceController = new ServiceController("Exactive");
                m_exactiveServiceController.SafeStart();
                m_exactiveServiceController.WaitForStatus(
                    ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));

                opOk = (m_exactiveServiceController.Status == ServiceControllerStatus.Running);
            }
            catch { }

            if (!opOk)
            {
                m_io.WriteLine("Cannot start the service \"{0}\", please reboot the computer.", m_exactiveService.DisplayName);
            }

            return opOk;
        }


        // Step 11Rollback: try to roll back all the stuff that has happened

        private bool Step11Rollback(string oldAccountName, string oldPassword)
        {
            // Each rollback stage runs whatever happened before; the message, stop and uninstall
            // stages never affect the result.
            Step11u();
            Step11v();
            Step11w();

            // Step 11x
            bool result = Step11x(oldAccountName, oldPassword);

            // Step 11y
            result = Step11y() && result;

            // Step 11z
            result = Step11z() && result;

            // Step11y and Step11z stand first in their && expressions, so they run even when
            // result is already false; swapped operands would skip them.
            return result;
        }


        // Step 11u: Message that Rollback is running

        private void Step11u()
        {
            m_io.OptionallyWriteLine();
            m_io.WriteLine("Rolling back...");
        }


        // Step 11v: Stop service if it has already been controlled

        private void Step11v()
        {
            // Only a controller still held is stopped and closed; each call has its own try, so
            // one failure does not skip the rest.
            if (m_exactiveServiceController != null)
            {
                try
                {
                    m_exactiveServiceController.SafeStop();
                }
                catch
                { }
                try
                {
                    m_exactiveServiceController.WaitForStatus(
                        ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                }
                catch
                { }
                try
                {
                    m_exactiveServiceController.Close();
                }
                catch
                { }
                m_exactiveServiceController = null;
            }
        }


        // Step 11w: Try uninstalling the service even if not sure that it has been installed

        private void Step11w()
        {
            try
            {
                // The service may not have been reinstalled before the failure, so an uninstall
                // error here is ignored.
                Executor.SvcUninstall(m_exactiveServiceFileName, false);
            }
            catch
            { }
        }


        // Step 11x: Put back old data to Registry and set ExactiveUser

        private bool Step11x(string oldAccountName, string oldPassword)
        {
            // Restores the name and password read in Step11a, trying both writes even if the first
            // fails; a null old password removes the value, matching a registry that had none.
            bool result = true;
            try
            {
                SetWindowsServiceInstallationAccountName(oldAccountName);
            }
            catch
            {
                result = false;
            }
            try
            {
                SetWindowsServiceInstallationAccountPassword(oldPassword);
            }
            catch
            {
                result = false;
            }
            try
            {
                if (m_exactiveUserAccountFlagsModified)
                {
                    // Writes back the flags captured in Step1_and_Step2, which undoes the disable
                    // done in Step11d; errors do not change the result.
                    Account.SetLocalUserFlags("ExactiveUser", m_exactiveUser.Flags.Value);
                }
            }
            catch { }

            return result;
        }


        // Step 11y: Apply old settings to service and redo security configuration

        private bool Step11y()
        {
            // Reruns the four security calls with the restored registry values and then reinstalls
            // the service; every call runs even after a failure, and any failure makes the result
            // false.
            bool result = true;
            if (!Step11g_iv())
            {
                result = false;
            }

            string logFolder, instrumentFolder;
            if (!Step11g_v(out logFolder, out instrumentFolder))
            {
                result = false;
            }

            if (!Step11g_vi(logFolder))
            {
                result = false;
            }

            if (!Step11g_vii(instrumentFolder))
            {
                result = false;
            }

            try
            {
                Executor svc = Executor.SvcInstall(m_exactiveServiceFileName, false);
                return result && svc.Success;
            }
            catch
            { }

            return false;
        }


        // Step 11z: Re-start Exactive service

        private bool Step11z()
        {
            // Starts the reinstalled service with a new controller and a one-minute wait; the
            // result is true only if it reports Running.
            try
            {
                m_exactiveServiceController = new ServiceController("Exactive");
                m_exactiveServiceController.SafeStart();
                m_exactiveServiceController.WaitForStatus(
                    ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));

                return (m_exactiveServiceController.Status == ServiceControllerStatus.Running);
            }
            catch
            { }

            return false;
        }
    }
}
