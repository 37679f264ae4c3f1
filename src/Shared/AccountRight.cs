/*
 * Reads and grants Windows user rights for an account SID through the local Local Security
 * Authority policy. SetPrivileges pins the SID byte array once and passes its address to
 * SetPrivilege for each right name. SetPrivilege opens a policy handle, adds that one right and
 * closes the handle again. GetPrivileges pins the SID, opens the policy for lookup, and walks the
 * array of counted strings that LsaEnumerateAccountRights returns. It frees that buffer and the
 * handle in nested finally blocks. Each native call returns an NTSTATUS, and zero means success.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;

using System.Collections.Generic;


namespace Shared
{
    static class AccountRight
    {
        /// <summary>
        /// These right names go to SetPrivilege unchanged, so LSA must know them by exactly these
        /// strings.
        /// </summary>
        internal const string SeDenyServiceLogonRight = "SeDenyServiceLogonRight";

        internal const string SeDenyInteractiveLogonRight = "SeDenyInteractiveLogonRight";

        /// <summary>
        /// Length and MaximumLength are byte counts, not character counts, and the text at Buffer
        /// need not end in a null, so readers must rely on Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }


        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public uint Length;
            public IntPtr RootHandle;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }



        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, uint DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaEnumerateAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, out IntPtr UserRights, out uint CountOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaFreeMemory(IntPtr Buffer);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaNtStatusToWinError(uint ntStatus);


        /// <summary>
        /// Pinning keeps the address of sid fixed while native code reads it, and finally unpins it
        /// even if adding a right throws. An empty privileges array pins and unpins once and adds
        /// nothing.
        /// </summary>
        internal static void SetPrivileges(byte[] sid, string[] privileges)
        {
            GCHandle h = GCHandle.Alloc(sid, GCHandleType.Pinned);
            try
            {
                foreach (string privilege in privileges)
                    SetPrivilege(h.AddrOfPinnedObject(), privilege);
            }
            finally
            {
                h.Free();
            }
        }

        /// <summary>
        /// Returns an empty array when the policy cannot be opened, when enumeration fails, when
        /// the account holds no rights, or when anything throws, because the outer catch swallows
        /// every exception.
        /// </summary>
        internal static string[] GetPrivileges(byte[] sid)
        {
            string[] retVal = new string[0];
            try
            {
                GCHandle h = GCHandle.Alloc(sid, GCHandleType.Pinned);
                try
                {
                    LSA_UNICODE_STRING lsaString;
                    lsaString = new LSA_UNICODE_STRING();

                    LSA_OBJECT_ATTRIBUTES objAttributes;
                    objAttributes = new LSA_OBJECT_ATTRIBUTES();
                    // Length must hold the struct size, which is 24 bytes in a 32-bit process and
                    // 48 in a 64-bit one.
                    objAttributes.Length = (uint)Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));

                    uint access = (uint)0x00000800;   // POLICY_LOOKUP_NAMES = 0x00000800, 
                    IntPtr policyHandle = IntPtr.Zero;
                    if (LsaOpenPolicy(ref lsaString, ref objAttributes, access, out policyHandle) == 0)
                    {
                        try
                        {
                            IntPtr rights;
                            uint count;
                            uint ret2 = LsaEnumerateAccountRights(policyHandle, h.AddrOfPinnedObject(), out rights, out count);

                            try
                            {
                                if ((ret2 == 0) && (count > 0))
                                {
                                    List<string> privileges = new List<string>();
                                    IntPtr t = rights;
                                    // Steps through the native array by the managed struct size,
                                    // which is 8 bytes per entry in a 32-bit process and 16 in a
                                    // 64-bit one.
                                    for (uint i = 0; i < count; ++i)
                                    {
                                        LSA_UNICODE_STRING st = (LSA_UNICODE_STRING)Marshal.PtrToStructure(t, typeof(LSA_UNICODE_STRING));
                                        // Length is in bytes, so halving it gives the character
                                        // count: a 46-byte entry yields the 23 characters of
                                        // SeDenyServiceLogonRight.
                                        privileges.Add(Marshal.PtrToStringUni(st.Buffer, st.Length / 2));
                                        t = (IntPtr)((long)t + Marshal.SizeOf(typeof(LSA_UNICODE_STRING)));
                                    }
                                    retVal = privileges.ToArray();
                                }
                            }
                            finally
                            {
                                // The buffer belongs to LSA and must be released through
                                // LsaFreeMemory.
                                if (rights != IntPtr.Zero)
                                    LsaFreeMemory(rights);
                            }
                        }
                        finally
                        {
                            LsaClose(policyHandle);
                        }
                    }
                }
                finally
                {
                    h.Free();
                }
            }
            catch
            { }
            return retVal;
        }

        /// <summary>
        /// The caller keeps the SID memory at sid pinned. If LsaOpenPolicy fails, the method just
        /// returns and nothing is added.
        /// </summary>
        internal static void SetPrivilege(IntPtr sid, string privilege)
        {
            LSA_UNICODE_STRING lsaString;
            lsaString = new LSA_UNICODE_STRING();

            LSA_OBJECT_ATTRIBUTES objAttributes;
            objAttributes = new LSA_OBJECT_ATTRIBUTES();
            objAttributes.Length = (uint)Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));

            uint access = 0x80000000 | 0x40000000; // GENERIC_READ | GENERIC_WRITE
            IntPtr policyHandle = IntPtr.Zero;
            if (LsaOpenPolicy(ref lsaString, ref objAttributes, access, out policyHandle) == 0)
            {
                try
                {
                    LSA_UNICODE_STRING[] lsaPrivs = new LSA_UNICODE_STRING[1];
                    lsaPrivs[0] = new LSA_UNICODE_STRING();
                    // The right name is copied to unmanaged memory because the struct carries only
                    // a pointer to it.
                    lsaPrivs[0].Buffer = Marshal.StringToHGlobalUni(privilege);
                    // For SeDenyServiceLogonRight, 23 characters give a Length of 46.
                    // MaximumLength is 48 to count the null that StringToHGlobalUni appends.
                    lsaPrivs[0].Length = (ushort)((privilege.Length) * 2);
                    lsaPrivs[0].MaximumLength = (ushort)(lsaPrivs[0].Length + 2);
                    LsaAddAccountRights(policyHandle, sid, lsaPrivs, 1);
                    Marshal.FreeHGlobal(lsaPrivs[0].Buffer);
                }
                finally
                {
                    LsaClose(policyHandle);
                }
            }
        }
    }
}
