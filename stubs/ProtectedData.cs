/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists on Windows
 * only. Built into Seal.Storage in place of the package when the build is not on Windows, with just
 * what Protection calls. The sealing is done by ASP.NET Core Data Protection, whose key ring lives
 * in the current user's profile, so only that account can unseal the bytes.
 */
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
  private static readonly IDataProtector Protector =
    DataProtectionProvider.Create("Seal").CreateProtector("ProtectedData");

  public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
    Protector.Protect(userData);

  public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
    Protector.Unprotect(encryptedData);
}
