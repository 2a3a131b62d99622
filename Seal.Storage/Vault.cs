/*
 * Keeps the sealed profile file under an exclusive lock file. Load must succeed before Save.
 * Revision holds the SHA-256 of the sealed bytes last read or written. Save refuses to overwrite
 * the file when the on-disk hash differs, and it writes through a temporary file.
 */
namespace Seal.Storage;
using Seal.Core;
using System;
using System.IO;
using System.Security.Cryptography;

public sealed class Vault : IDisposable {
	public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seal");
	private readonly Protection local = new();
	private readonly FileStream lease;
	private readonly string path;
	private const int Limit = 16 * 1024 * 1024;
	/// <summary>
	/// A null revision means no profile file has been read or written yet.
	/// </summary>
	private byte[]? revision;
	private bool ready;
	public Vault(string folder) {
		Directory.CreateDirectory(folder);
		path = Path.Combine(folder, "profile.sealkey");
		// FileShare.None makes a second Vault on the same folder fail to open. DeleteOnClose
		// removes the lock file on Dispose.
		lease = new FileStream(Path.Combine(folder, "profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
	}
	public Profile? Load(Action<Profile> validate) {
		ready = false;
		byte[] bytes;
		try { bytes = BoundedFile.Read(path, Limit); }
		catch (FileNotFoundException) when (revision is null) { ready = true; return null; }
		byte[] clear = local.Unprotect(bytes);
		try {
			var profile = Wire.Read<Profile>(clear);
			validate(profile);
			revision = SHA256.HashData(bytes);
			ready = true;
			return profile;
		} finally { CryptographicOperations.ZeroMemory(clear); }
	}
	public void Save(Profile next, Action<Profile> validate) {
		Wire.Check(ready && lease.CanWrite, "Контейнер не был открыт.");
		validate(next); byte[] clear = Wire.Encode(next);
		byte[] protectedBytes;
		try { protectedBytes = local.Protect(clear); }
		finally { CryptographicOperations.ZeroMemory(clear); }
		Wire.Check(protectedBytes.Length <= Limit, "Превышен размер профиля.");
		// The sealed bytes are unsealed and decoded once before anything touches the disk.
		byte[] check = local.Unprotect(protectedBytes);
		try { Wire.Read<Profile>(check); }
		finally { CryptographicOperations.ZeroMemory(check); }
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(protectedBytes); output.Flush(true); }
			// File.Move throws if a profile appeared since the load. Otherwise the on-disk hash
			// must still match the revision before the swap.
			if (revision is null) File.Move(temp, path); else { Wire.Check(revision.AsSpan().SequenceEqual(SHA256.HashData(BoundedFile.Read(path, Limit))), "Профиль на диске изменился. Запись отменена."); File.Replace(temp, path, null); }
			// Later saves compare against the bytes just written.
			revision = SHA256.HashData(protectedBytes);
		} finally { if (File.Exists(temp)) File.Delete(temp); }
	}
	public void Dispose() => lease.Dispose();
}
