/*
 * Looks up one local user and one service by name in a single pass over the WinNT directory entry
 * of the local computer, and returns what it finds as UserInfo and ServiceInfo. For the user it
 * also reads the flags and SID, and walks the group list to mark membership in the built-in
 * Administrators group by its SID. Two typed helpers read a single-valued property and turn an
 * absent, multi-valued or mistyped value into a fallback instead of throwing. Errors at every
 * level are swallowed, so either output can remain null.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;

using System.Security;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace Shared
{
    static class InfoAboutServiceAndUser
    {
        const string AdminsSidValue = "S-1-5-32-544";       // The builtin administrators group, see: http://support.microsoft.com/kb/243330/de

        /// <summary>
        /// User and service are tested independently on every child, ignoring case, so one pass can
        /// fill both. An output stays null when no child matches its name.
        /// </summary>
        internal static void Get(string userName, string serviceName, out UserInfo exactiveUser, out ServiceInfo exactiveService)
        {
            exactiveUser = null;
            exactiveService = null;

            try
            {
                using (DirectoryEntry de = new DirectoryEntry(String.Format("WinNT://{0},computer", Environment.MachineName)))
                {
                    try
                    {
                        foreach (DirectoryEntry child in de.Children)
                        {
                            try
                            {
                                if ("User".Equals(child.SchemaClassName, StringComparison.InvariantCultureIgnoreCase) &&
                                    child.Name.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    exactiveUser = new UserInfo();
                                    exactiveUser.Name = child.Name;
                                    // GetPropertyValue yields 0 for a missing property and null
                                    // only when the value is not a boxed int. Both cases end as 0
                                    // here, so Flags is never null on this path.
                                    exactiveUser.Flags = (UserFlags)(GetPropertyValue<int>(child, "UserFlags") ?? 0);
                                    exactiveUser.Sid = GetProperty<byte[]>(child, "ObjectSid");

                                    // Invokes the ADSI Groups method. Each item it yields is a COM
                                    // object that gets wrapped in its own DirectoryEntry.
                                    object groups = child.Invoke("Groups");
                                    if (groups != null)
                                    {
                                        foreach (object group in ((System.Collections.IEnumerable)groups))
                                        {
                                            using (DirectoryEntry groupEntry = new DirectoryEntry(group))
                                            {
                                                byte[] sid = GetProperty<byte[]>(groupEntry, "ObjectSid");
                                                // Compares by SID string rather than by group name,
                                                // so a localized name for the Administrators group
                                                // still matches. The loop stops at the first match.
                                                if (sid != null && AdminsSidValue.Equals(new SecurityIdentifier(sid, 0).Value, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    exactiveUser.InAdminsGroup = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if ("Service".Equals(child.SchemaClassName, StringComparison.InvariantCultureIgnoreCase) &&
                                    child.Name.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    exactiveService = new ServiceInfo();
                                    exactiveService.Name = GetProperty<string>(child, "Name");
                                    exactiveService.DisplayName = GetProperty<string>(child, "DisplayName");
                                    exactiveService.Path = GetProperty<string>(child, "Path");
                                    exactiveService.Account = GetProperty<string>(child, "ServiceAccountName");
                                }
                            }
                            catch { }
                            // The dispose sits after the per-child catch, so an exception on one
                            // entry neither skips the dispose nor ends the enumeration.
                            child.Dispose();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the property is absent, holds zero or several values, or is not a T.
        /// </summary>
        private static T GetProperty<T>(DirectoryEntry de, string name) where T : class
        {
            if (!de.Properties.Contains(name))
                return null;

            PropertyValueCollection col = de.Properties[name];
            if (col.Count != 1)
                return null;

            return col.Value as T;
        }

        /// <summary>
        /// Unlike GetProperty, an absent or multi-valued property gives default(T), for example 0
        /// for int. Null means only that the stored value could not be unboxed to exactly T.
        /// </summary>
        private static T? GetPropertyValue<T>(DirectoryEntry de, string name) where T : struct
        {
            if (!de.Properties.Contains(name))
                return new T();

            PropertyValueCollection col = de.Properties[name];
            if (col.Count != 1)
                return new T();

            object colVal = col.Value;
            try
            {
                return (T)colVal;
            }
            catch
            {
                return null;
            }
        }
    }

    class ServiceInfo { internal string Name { get; set; } internal string DisplayName { get; set; } internal string Path { get; set; } internal string Account { get; set; } }
    class UserInfo { internal string Name { get; set; } internal UserFlags? Flags { get; set; } internal byte[] Sid { get; set; } internal bool InAdminsGroup { get; set; } }
}
