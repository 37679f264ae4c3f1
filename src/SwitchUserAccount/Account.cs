/*
 * Holds two static helpers for account setup on the local machine. PrometheusRegistrySecurity
 * builds a RegistrySecurity that gives full control to the creator owner, Administrators and the
 * built-in service accounts, read-write access to Power Users, and key execution to authenticated
 * users. Each grant replaces any earlier rule for its SID. Account classifies an account name into
 * a DomainType and an AccountType, resolves it to a SAM name and a SecurityIdentifier, and reads,
 * sets or deletes local users through netapi32. Its static constructor first caches the localized
 * names of the well-known accounts and domains, so classification also accepts names in the system
 * language.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;



// Usefull sources for more reading: 
//
// https://support.microsoft.com/en-us/en-us/kb/320382#method_2
//
// http://www.activexperts.com/activmonitor/windowsmanagement/adminscripts/security/useraccounts/remoteuser/
//
// http://msdn.microsoft.com/en-us/library/windows/desktop/aa385767%28v=vs.85%29.aspx#networking
// https://msdn.microsoft.com/en-us/library/aa385427(v=vs.85).aspx
// 
// http://www.dotnetframeworktutorial.com/net-framework-win-api-registry-access-from-vbnet.aspx
// http://www.dotnetframeworktutorial.com/net-framework-win32-api-functions-and-data-types.aspx

namespace SwitchUserAccount
{
    public static class PrometheusRegistrySecurity
    {
        /// <summary>
        /// Created once by Default and then shared, so every caller of Default gets this same
        /// instance and sees any change made to it.
        /// </summary>
        static RegistrySecurity m_safeSecurity;

        /// <summary>
        /// Replaces all rules for sid with a single Allow rule that subkeys inherit.
        /// PurgeAccessRules first drops both the Allow and the Deny entries for that SID.
        /// </summary>
        static void Grant(RegistrySecurity security, SecurityIdentifier sid, RegistryRights right)
        {
            security.PurgeAccessRules(sid);

            RegistryAccessRule rule = new RegistryAccessRule(
                sid,
                right,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            security.RemoveAccessRuleAll(rule);
            security.AddAccessRule(rule);
        }

        static void Grant(RegistrySecurity security, WellKnownSidType sidType, RegistryRights right)
        {
            Grant(security, new SecurityIdentifier(sidType, null), right);
        }

        /// <summary>
        /// Each SID is granted separately, so the order of these calls does not matter; repeating a
        /// SID would overwrite its earlier rule.
        /// </summary>
        static void GrantSafeSet(RegistrySecurity security)
        {
            Grant(security, WellKnownSidType.CreatorOwnerSid,           RegistryRights.FullControl);
            Grant(security, WellKnownSidType.BuiltinAdministratorsSid,  RegistryRights.FullControl);
            Grant(security, WellKnownSidType.LocalSystemSid,            RegistryRights.FullControl);     // LocalSystem
            Grant(security, WellKnownSidType.NetworkServiceSid,         RegistryRights.FullControl);     // NetworkService
            Grant(security, WellKnownSidType.LocalServiceSid,           RegistryRights.FullControl);     // LocalService

            // We can't really force a service to run under the ServiceSid virtual account
            Grant(security, WellKnownSidType.ServiceSid,                RegistryRights.FullControl);     // WindowsServices group SID
            Grant(
                security,
                WellKnownSidType.BuiltinPowerUsersSid,
                RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
                RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.ReadPermissions);       // 3rd party program are added to the Power Users group by default to allow write access to HKLM:\Software\Microsoft\Windows\CurrentVersion\Run. We give them Read+Write access (but NOT Full Controll!)
        }

        /// <summary>
        /// Takes security by ref because a non-canonical ACL is swapped for a rebuilt copy, and the
        /// caller then gets that copy instead of its own object.
        /// </summary>
        public static void GrantStandardRights(ref RegistrySecurity security)
        {
            // ObjectSecurity refuses to modify access rules on an ACL that is not in canonical
            // order. The rules are therefore copied into a fresh object, where AddAccessRule files
            // each one in canonical order.
            if (!security.AreAccessRulesCanonical)
            {
                RegistrySecurity clone = new RegistrySecurity();
                // Owner, group and audit rules are carried over, so only the order of the access
                // rules changes.
                clone.SetOwner(security.GetOwner(typeof(SecurityIdentifier)));
                clone.SetGroup(security.GetGroup(typeof(SecurityIdentifier)));

                foreach (AuthorizationRule oldRule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                    clone.AddAccessRule((RegistryAccessRule)oldRule);
                foreach (AuthorizationRule oldRule in security.GetAuditRules(true, true, typeof(SecurityIdentifier)))
                    clone.AddAuditRule((RegistryAuditRule)oldRule);

                security = clone;
            }

            GrantSafeSet(security);

            // We can't really restrict this since it would break e.g. services who run under
            // the AUTHORITY\Authenticated user account. This is rather unlikely, but 
            // no programs should legitimately access them, so w/e...
            Grant(security, WellKnownSidType.AuthenticatedUserSid, RegistryRights.ExecuteKey);      // Authenticated users
            // We don't remove Administrator's and Everyon's access because that would cause problems with e.g. cleaners
        }

        /// <summary>
        /// Sets the primary group, not the owner, to the built-in Administrators SID; the owner is
        /// left as it was.
        /// </summary>
        public static void SetOwner(RegistrySecurity security)
        {
            SecurityIdentifier groupSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.SetGroup(groupSid);
        }

        /// <summary>
        /// On first read, an empty RegistrySecurity is already canonical, so GrantStandardRights
        /// makes no clone and m_safeSecurity keeps pointing at the same object.
        /// </summary>
        public static RegistrySecurity Default
        {
            get
            {
                if (m_safeSecurity == null)
                {
                    // See: 
                    // http://msdn.microsoft.com/en-us/library/windows/desktop/gg650677%28v=vs.85%29.aspx
                    // http://msdn.microsoft.com/en-us/library/windows/desktop/bb727008%28v=vs.85%29.aspx
                    m_safeSecurity = new RegistrySecurity();
                    GrantStandardRights(ref m_safeSecurity);
                }

                return m_safeSecurity;
            }
        }
    }

}


namespace Shared
{
    /// <summary>
    /// The five Localized fields are written only by the static constructor and are null when their
    /// lookup fails. In that case only the English spellings match in DetermineDomain and
    /// DetermineType.
    /// </summary>
    static class Account
    {
        readonly static string LocalizedBuiltinName = null;

        readonly static string LocalizedNtAuthorityName = null;

        readonly static string LocalizedLocalSystemName = null;

        readonly static string LocalizedLocalServiceName = null;

        readonly static string LocalizedNetworkServiceName = null;


        /// <summary>
        /// DetermineType recognizes this name, ignoring case, only with no domain, a dot, or the
        /// local machine as domain.
        /// </summary>
        internal const string ExactiveUserName = "ExactiveUser";

        internal const string ExactiveServiceName = "Exactive";


        /// <summary>
        /// Resolves each well-known SID once per process. Each lookup has its own try, so one
        /// failure clears only its own fields. LocalSystem is read with its domain so the authority
        /// name can be taken from it, while LocalService and NetworkService are read without it.
        /// </summary>
        static Account()
        {
            string host;
            SecurityIdentifier sid;


            // Get the localized domain and account name for the local system account (SID S-1-5-18)
            try
            {
                host = null;
                if (!TranslateFromSid("S-1-5-18", ref host, out sid, false) || host == null)
                {
                    LocalizedLocalSystemName = null;
                    LocalizedNtAuthorityName = null;
                }
                else
                {
                    // A result such as NT AUTHORITY\SYSTEM splits into the authority name and the
                    // account name. A result without a backslash makes splitted[1] throw, and the
                    // catch then clears both fields.
                    string[] splitted = host.Split('\\');
                    LocalizedNtAuthorityName = splitted[0];
                    LocalizedLocalSystemName = splitted[1];
                }
            }
            catch
            {
                LocalizedLocalSystemName = null;
                LocalizedNtAuthorityName = null;
            }


            // Get the localized account name for the local service account (SID S-1-5-19)
            try
            {
                host = null;
                if (!TranslateFromSid("S-1-5-19", ref host, out sid, true) || host == null)
                {
                    LocalizedLocalServiceName = null;
                }
                else
                {
                    LocalizedLocalServiceName = host;
                }
            }
            catch
            {
                LocalizedLocalServiceName = null;
            }


            // Get the localized account name for the network service account (SID S-1-5-20)
            try
            {
                host = null;
                if (!TranslateFromSid("S-1-5-20", ref host, out sid, true) || host == null)
                {
                    LocalizedNetworkServiceName = null;
                }
                else
                {
                    LocalizedNetworkServiceName = host;
                }
            }
            catch
            {
                LocalizedNetworkServiceName = null;
            }


            // Get the localized domain name for the builtin domain (SID S-1-5-32-544)
            try
            {
                host = null;
                if (!TranslateFromSid("S-1-5-32-544", ref host, out sid, false) || host == null)
                {
                    LocalizedBuiltinName = null;
                }
                else
                {
                    // Only the domain half is kept, for example BUILTIN from
                    // BUILTIN\Administrators; the group SID serves only to learn that name.
                    LocalizedBuiltinName = host.Split('\\')[0];
                }
            }
            catch
            {
                LocalizedBuiltinName = null;
            }
        }


        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint NetUserDel(string ServerName, string userName);
        /// <summary>
        /// A null server name targets the local machine. A missing user raises
        /// NoMatchingPrincipalException; any other nonzero status raises
        /// PrincipalOperationException carrying that status.
        /// </summary>
        internal static void DeleteLocalUser(string userName)
        {
            uint ret = NetUserDel(null, userName);
            if (ret == 0)       // Success
                return;

            switch (ret)
            {
                case 2221:      // Account not found
                    throw new NoMatchingPrincipalException("User \"" + userName + "\" not found.");
                
                default:        // Other error
                    throw new PrincipalOperationException("Cannot delete user account \"" + userName + "\".", (int)ret);
            }
        }


        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint NetUserGetInfo(string ServerName, string userName, int level, out IntPtr buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint NetUserSetInfo(string ServerName, string userName, int level, byte[] buffer, IntPtr errorIndexPtr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint NetApiBufferFree(IntPtr buffer);
        /// <summary>
        /// Reads level 1 user information and takes the flags out of the raw bytes. Returns false
        /// and zero flags when NetUserGetInfo fails, for example for an unknown user.
        /// </summary>
        internal static bool GetLocalUserFlags(string userName, out UserFlags flags)
        {
            const int USER_INFO_1 = 1;

            IntPtr buffer = IntPtr.Zero;
            if (NetUserGetInfo(null, userName, USER_INFO_1, out buffer) == 0)
            {
                // This is enough bytes to reach past the flags field: 32 in a 32-bit process and
                // 52 in a 64-bit one.
                byte[] val = new byte[(sizeof(int) * 3) + (IntPtr.Size * 5)];
                Marshal.Copy(buffer, val, 0, val.Length);
                // The bytes are copied out first, so the netapi buffer can be freed before they
                // are read.
                NetApiBufferFree(buffer);

                // The flags field follows four pointers and two DWORDs, so its offset is 24 in a
                // 32-bit process and 40 in a 64-bit one.
                flags = (UserFlags)BitConverter.ToInt32(val, (IntPtr.Size * 4) + (sizeof(int) * 2));
                return true;
            }

            flags = (UserFlags)0;
            return false;
        }

        /// <summary>
        /// Level 1008 carries only the flags DWORD, so every flag is replaced by flags; start from
        /// the value that GetLocalUserFlags returned. Returns true only when NetUserSetInfo returns
        /// 0.
        /// </summary>
        internal static bool SetLocalUserFlags(string userName, UserFlags flags)
        {
            const int USER_INFO_1008 = 1008;            // HACK: That has been documented as a write-only mask WTF?!?
            // http://msdn.microsoft.com/en-us/library/windows/desktop/aa370654%28v=vs.85%29.aspx
            // You may set a logon mask for up to 31 workstations affected by this change. If you want your mask to be homogenous throughout the network, your logon mask must be exactly 31 bits in length. In addition, when you use the NetUserSetInfo function with the USER_INFO_1008 structure, usri1008_flags is not returned by NetUserGetInfo.

            byte[] val = BitConverter.GetBytes((int)flags);
            if (NetUserSetInfo(null, userName, USER_INFO_1008, val, IntPtr.Zero) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Under User Account Control, a non-elevated token of an administrator reports false here.
        /// </summary>
        internal static bool IsElevated()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// On success samName receives DOMAIN\name, or only the part after the first backslash when
        /// removeDomain is set, for example LOCAL SERVICE from NT AUTHORITY\LOCAL SERVICE. On
        /// failure samName keeps its incoming value. sid is null only when the string does not
        /// parse, and stays set when only the translation fails.
        /// </summary>
        internal static bool TranslateFromSid(string sidString, ref string samName, out SecurityIdentifier sid, bool removeDomain)
        {
            try
            {
                sid = new SecurityIdentifier(sidString);
            }
            catch
            {
                sid = null;
                return false;
            }


            try
            {
                string account = sid.Translate(typeof(NTAccount)).Value;
                if (removeDomain && account.Contains('\\'))
                    account = account.Substring(account.IndexOf('\\') + 1);

                samName = account;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One part gives None with the whole string as the user, and more than two parts give
        /// Unuseable. With two parts, an empty domain or a half with surrounding blanks is
        /// Unuseable; " .\x" fails because the trimmed domain differs from the raw one. Otherwise
        /// the domain is matched in order against a dot, the machine name, NT AUTHORITY, and
        /// BUILTIN. Anything else is Foreign.
        /// </summary>
        internal static DomainType DetermineDomain(string accountName, out string domainName, out string userName)
        {
            string[] splits = accountName.Split('\\');

            if (splits.Length > 2)
            {
                domainName = null;
                userName = null;
                return DomainType.Unuseable;
            }

            if (splits.Length == 1)
            {
                domainName = null;
                userName = accountName;
                return DomainType.None;
            }

            domainName = splits[0].Trim();
            userName = splits[1].Trim();
            if (domainName == "" || domainName != splits[0] || userName != splits[1])
                return DomainType.Unuseable;

            if (domainName.Equals(".", StringComparison.Ordinal))
                return DomainType.Dot;

            if (domainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return DomainType.LocalMachine;

            // The English names must match case exactly, while the localized ones ignore case; a
            // null localized name never matches.
            if (domainName.Equals("NT AUTHORITY", StringComparison.Ordinal) || domainName.Equals(LocalizedNtAuthorityName, StringComparison.OrdinalIgnoreCase))
                return DomainType.NtAuthority;

            if (domainName.Equals("BUILTIN", StringComparison.Ordinal) || domainName.Equals(LocalizedBuiltinName, StringComparison.OrdinalIgnoreCase))
                return DomainType.Builtin;

            return DomainType.Foreign;
        }

        /// <summary>
        /// Service accounts are accepted with no domain, a local domain or NT AUTHORITY, spelled
        /// with or without a space, as System, or by their localized name. For example, NT
        /// AUTHORITY\Network Service gives NetworkService, while OTHERPC\System and BUILTIN\System
        /// fall through to FreeUser.
        /// </summary>
        internal static AccountType DetermineType(string accountName)
        {
            if (accountName == null)
                return AccountType.Unuseable;

            string domainName, userName;

            DomainType domainType = DetermineDomain(accountName, out domainName, out userName);

            if (domainType == DomainType.Unuseable)
                return AccountType.Unuseable;

            if (domainType == DomainType.LocalMachine || domainType == DomainType.Dot || domainType == DomainType.None)
            {
                if (ExactiveUserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                    return AccountType.ExactiveUser;
            }

            if (domainType == DomainType.Dot || domainType == DomainType.None || domainType == DomainType.LocalMachine || domainType == DomainType.NtAuthority)
            {
                if (userName.Equals("LocalSystem", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals("Local System", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals("System", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals(LocalizedLocalSystemName, StringComparison.InvariantCultureIgnoreCase))
                    return AccountType.LocalSystem;

                if (userName.Equals("LocalService", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals("Local Service", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals(LocalizedLocalServiceName, StringComparison.InvariantCultureIgnoreCase))
                    return AccountType.LocalService;

                if (userName.Equals("NetworkService", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals("Network Service", StringComparison.InvariantCultureIgnoreCase) ||
                    userName.Equals(LocalizedNetworkServiceName, StringComparison.InvariantCultureIgnoreCase))
                    return AccountType.NetworkService;
            }

            return AccountType.FreeUser;
        }

        /// <summary>
        /// For the three service types, puts the localized name without domain into samName and the
        /// well-known SID into sid. Any other type returns false with sid null and samName
        /// untouched.
        /// </summary>
        internal static bool TranslateKnownServiceNames(AccountType accountType, ref string samName, out SecurityIdentifier sid)
        {
            switch (accountType)
            {
                case AccountType.LocalSystem:
                    return TranslateFromSid("S-1-5-18", ref samName, out sid, true);

                case AccountType.LocalService:
                    return TranslateFromSid("S-1-5-19", ref samName, out sid, true);

                case AccountType.NetworkService:
                    return TranslateFromSid("S-1-5-20", ref samName, out sid, true);

                default:
                    sid = null;
                    return false;
            }
        }

        private static bool TranslateKnownServiceNames(ref string samName, out SecurityIdentifier sid)
        {
            return TranslateKnownServiceNames(DetermineType(samName), ref samName, out sid);
        }

        /// <summary>
        /// Service accounts under a local or NT AUTHORITY domain resolve to their well-known SIDs.
        /// Other names with a dot or machine domain are looked up as local accounts. Everything
        /// else, including names without a domain, goes through NTAccount with the full name. The
        /// last branch can return true while setting type to Unuseable, so callers must check both.
        /// </summary>
        internal static bool AnalyzeUserAccount(string acct, out string samName, out SecurityIdentifier sid, out AccountType type)
        {
            SecurityIdentifier unused;

            samName = null;
            sid = null;

            string domain, user;
            // A null name is split as an empty one; DetermineType below returns Unuseable for it.
            DomainType domainType = DetermineDomain(acct ?? "", out domain, out user);

            type = DetermineType(acct);

            if (type == AccountType.Unuseable)
                return false;


            if (domainType == DomainType.None || domainType == DomainType.Dot || domainType == DomainType.LocalMachine || domainType == DomainType.NtAuthority)
            {
                if (TranslateKnownServiceNames(type, ref user, out sid))
                {
                    samName = user;
                    return true;
                }
            }

            // This branch always returns true, even when the SID lookup fails and sid stays null;
            // samName is then the bare user part.
            if (domainType == DomainType.LocalMachine || domainType == DomainType.Dot)
            {
                try
                {
                    // As ex cause this revert to the current user account!
                    sid = (SecurityIdentifier)new NTAccount(user).Translate(typeof(SecurityIdentifier));
                    try
                    {
                        user = sid.Translate(typeof(NTAccount)).Value;

                        // Removes the MACHINE\ prefix that the reverse lookup adds for local
                        // accounts; a name from another domain keeps its prefix.
                        if (user.StartsWith(Environment.MachineName + "\\"))
                            user = user.Substring(user.IndexOf('\\') + 1);
                    }
                    catch { }
                }
                catch
                {
                    sid = null;
                }
                samName = user;
                return true;
            }

            try
            {
                NTAccount ntAccount = new NTAccount(acct);
                // samName starts as the name as given and is replaced by the DOMAIN\name form when
                // the reverse lookup succeeds.
                samName = ntAccount.Value;
                try
                {
                    sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));

                    bool worked = TranslateFromSid(sid.Value, ref samName, out unused, false);

                    if (worked)
                    {
                        string[] sidParts = sid.Value.Split('-');
                        // Accepts only SIDs that start with S-1-5, such as S-1-5-21-... for a
                        // local account. Any other SID keeps the true result but turns type into
                        // Unuseable.
                        if (sidParts.Length < 3 || sidParts[0] != "S" || sidParts[1] != "1" || sidParts[2] != "5")
                        {
                            // We only support service running under SID S-1-5-#(-#...)
                            // Examples：
                            //   NT-Virtualkonto:   "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
                            //   Gruppenvirtualkonto: "S-1-5-82-0"
                            //   Lokales Konto: "S-1-5-21-3637353176-2195942260-71781285-1006"
                            //   Win2003 Server built-in: "S-1-5-9" (SID of the domain)
                            // see also:
                            //  http://support.microsoft.com/kb/243330/de
                            //  http://technet.microsoft.com/de-de/library/dn781533.aspx
                            //  http://msdn.microsoft.com/en-us/library/windows/desktop/cc980032.aspx
                            //  http://msdn.microsoft.com/de-de/library/bb726994.aspx
                            //  http://technet.microsoft.com/de-de/library/cc780067%28v=ws.10%29.aspx
                            //  http://stackoverflow.com/questions/1240110/can-i-somehow-obtain-a-username-from-a-sid-of-a-virtual-machines-user
                            type = AccountType.Unuseable;
                        }
                    }
                    else
                    {
                        type = AccountType.Unuseable;
                    }

                    return worked;
                }
                catch { }
            }
            catch { }

            // Reached when NTAccount or its translation throws; samName may already hold the given
            // name at this point.
            type = AccountType.Unuseable;
            return false;
        }
    }
}
