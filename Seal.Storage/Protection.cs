/*
 * Seals and unseals bytes with Windows DPAPI for the current user, so only that account can unseal
 * them.
 */
namespace Seal.Storage;
using Seal.Core;
using System.Security.Cryptography;

public sealed class Protection : IProtection {
	public byte[] Protect(byte[] bytes) => ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
	public byte[] Unprotect(byte[] bytes) => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
}
