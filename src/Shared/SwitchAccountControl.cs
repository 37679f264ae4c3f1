using System;

namespace Shared
{

    // http://support.microsoft.com/kb/305144/
    // see also: http://support.microsoft.com/kb/243330/de
    enum AccountType
    {
        Unuseable,          // Invalid
        FreeUser,           // Useable for the the service, but not exactive owned
        ExactiveUser,       // The windows user prometheus is creating the service with
        LocalSystem,        // The builtin service account; this is the preferred account do run IST
        LocalService,       // Recommended also: this account has less rights then LocalSystem
        NetworkService      // Used to access the internet...
    }

    /// <summary>
    /// None means there was no backslash, and Dot means a "." prefix.
    /// </summary>
    enum DomainType { None, Dot, LocalMachine, NtAuthority, Builtin, Foreign, Unuseable }

    /// <summary>
    /// Values match the Win32 UF_* flags in usri1_flags and the ADSI UserFlags property. The mask
    /// members combine account-type bits to test several at once.
    /// </summary>
    [Flags]
    public enum UserFlags
    {
        UF_SCRIPT = 0x0001,
        UF_ACCOUNTDISABLE = 0x0002,
        UF_HOMEDIR_REQUIRED = 0x0008,
        UF_LOCKOUT = 0x0010,
        UF_PASSWD_NOTREQD = 0x0020,
        UF_PASSWD_CANT_CHANGE = 0x0040,
        UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080,
        UF_TEMP_DUPLICATE_ACCOUNT = 0x0100,
        UF_NORMAL_ACCOUNT = 0x0200,
        UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800,
        UF_WORKSTATION_TRUST_ACCOUNT = 0x1000,
        UF_SERVER_TRUST_ACCOUNT = 0x2000,
        UF_MACHINE_ACCOUNT_MASK = UF_INTERDOMAIN_TRUST_ACCOUNT | UF_WORKSTATION_TRUST_ACCOUNT | UF_SERVER_TRUST_ACCOUNT,
        UF_ACCOUNT_TYPE_MASK = UF_TEMP_DUPLICATE_ACCOUNT | UF_NORMAL_ACCOUNT | UF_MACHINE_ACCOUNT_MASK,
        UF_DONT_EXPIRE_PASSWD = 0x10000,
        UF_MNS_LOGON_ACCOUNT = 0x20000,
        UF_SMARTCARD_REQUIRED = 0x40000,
        UF_TRUSTED_FOR_DELEGATION = 0x80000,
        UF_NOT_DELEGATED = 0x100000,
        UF_USE_DES_KEY_ONLY = 0x200000,
        UF_DONT_REQUIRE_PREAUTH = 0x400000,
        UF_PASSWORD_EXPIRED = 0x800000,
        UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x1000000,
        UF_NO_AUTH_DATA_REQUIRED = 0x2000000,
        UF_PARTIAL_SECRETS_ACCOUNT = 0x4000000,
        UF_USE_AES_KEYS = 0x8000000
    }
}
