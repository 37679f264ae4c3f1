// Stand-in for the two exceptions of System.DirectoryServices.AccountManagement that Account.cs
// throws.
namespace System.DirectoryServices.AccountManagement
{
    public class NoMatchingPrincipalException : Exception
    {
        public NoMatchingPrincipalException(string message) : base(message) { }
    }

    public class PrincipalOperationException : Exception
    {
        public PrincipalOperationException(string message, int errorCode) : base(message + " (" + errorCode + ")") { }
    }
}
