/*
 * Exports and restores a profile as one password-encrypted package. Export unseals every key pair
 * with the injected protection, encodes the profile, encrypts it with a cipher built from the
 * password and a fresh 32-byte salt, and wraps version, salt, nonce, tag and ciphertext. Restore
 * checks size and shape, decrypts, re-seals each key for this user, and runs the caller's
 * validation before returning. Every cleartext buffer is zeroed in a finally block.
 */
namespace Seal.Storage;
using System.Security.Cryptography;
using Seal.Core;

public sealed partial class Backup(IProtection protection) {
	public const int Limit = 24 * 1024 * 1024;
	public byte[] Export(Profile profile, ReadOnlySpan<char> password) {
		byte[] salt = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12);
		using var cipher = CreateCipher(password, salt);
		List<byte[]> clear = [];
		try {
			// Each unsealed buffer is recorded before use, so the finally block can wipe it even
			// if encoding fails partway.
			byte[] Open(byte[] value) { byte[] open = protection.Unprotect(value); clear.Add(open); return open; }
			byte[] content = Wire.Encode(
				profile with { Keys = [.. profile.Keys.Select(p => p with { Encryption = Open(p.Encryption), Signing = Open(p.Signing) })] }
			);
			clear.Add(content);
			// The tag is 16 bytes and the ciphertext matches the content length; Encrypt fills
			// both in place.
			var package = new Package(1, salt, nonce, new byte[16], new byte[content.Length]);
			// Restore must pass the same associated data, or decryption fails.
			cipher.Encrypt(nonce, content, package.Ciphertext, package.Tag, "sealbackup-v1"u8);
			byte[] bytes = Wire.Encode(package);
			Wire.Check(bytes.Length <= Limit, "Некорректный формат или версия данных.");
			return bytes;
		} finally { foreach (var value in clear) CryptographicOperations.ZeroMemory(value); }
	}
	public Profile Restore(byte[] bytes, ReadOnlySpan<char> password, Action<Profile> validate) {
		Wire.Check(bytes.Length <= Limit, "Некорректный формат или версия данных.");
		var package = Wire.Read<Package>(bytes);
		// The lengths must match what Export writes, and the ciphertext is capped at 16 MiB
		// (16777216).
		Wire.Check(package is { V: 1, Salt.Length: 32, Nonce.Length: 12, Tag.Length: 16, Ciphertext: not null and { Length: <= 16777216 } }, "Некорректный формат или версия данных.");
		using var cipher = CreateCipher(password, package.Salt);
		var clear = new byte[package.Ciphertext.Length];
		Profile? outer = null;
		try {
			// This throws when the tag does not verify, as with a wrong password or altered bytes.
			cipher.Decrypt(package.Nonce, package.Ciphertext, package.Tag, clear, "sealbackup-v1"u8);
			outer = Wire.Read<Profile>(clear);
			Wire.Check(outer is { V: 1, Keys.Length: >= 1 and <= 32 }, "Некорректный формат или версия данных.");
			Profile restored = outer with {
				Keys = [.. outer.Keys.Select(p => p with { Encryption = protection.Protect(p.Encryption), Signing = protection.Protect(p.Signing) })]
			};
			validate(restored);
			return restored;
		} finally {
			CryptographicOperations.ZeroMemory(clear);
			// Entries are null-checked because decoded data may hold null keys.
			if (outer is not null) foreach (var p in outer.Keys) { if (p is not null) { CryptographicOperations.ZeroMemory(p.Encryption); CryptographicOperations.ZeroMemory(p.Signing); } }
		}
	}
	private record Package(int V, byte[] Salt, byte[] Nonce, byte[] Tag, byte[] Ciphertext);
}
