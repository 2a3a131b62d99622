/*
 * The other part of Backup: builds the AES-GCM cipher (16-byte tag) for a package from the password
 * and its 32-byte salt. The 32-byte key comes from PBKDF2-HMAC-SHA256 and is zeroed once the cipher
 * holds it.
 */
namespace Seal.Storage;
using System.Security.Cryptography;

public sealed partial class Backup {
	private static AesGcm CreateCipher(ReadOnlySpan<char> password, byte[] salt) {
		byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
		try { return new AesGcm(key, 16); } finally { CryptographicOperations.ZeroMemory(key); }
	}
}
