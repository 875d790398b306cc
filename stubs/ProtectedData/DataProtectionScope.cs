// Stand-in for System.Security.Cryptography.DataProtectionScope of the ProtectedData package
// (Windows DPAPI), used on non-Windows builds.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}
