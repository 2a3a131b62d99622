/*
 * Opens a sealed message for a profile by decrypting it and then checking who signed it. Decrypt
 * parses the envelope and checks the protected header against Algorithms. It rejects duplicate
 * recipient ids and checks Aad against Bind, then unwraps the content key with the profile's first
 * matching active key. Verify then checks the decrypted compact signature and the signed recipient
 * list. Key and plaintext buffers are zeroed in finally blocks, and the caller disposes Opened to
 * wipe the payload.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Seal.Core;

namespace Seal.Cryptography;

/// <summary> JSON-сообщения, зашифрованные AES-256-GCM с обёрткой ключа RSA-OAEP и PS256-подписью </summary>
public sealed class Messages
{
	/// <summary> Создаёт сервис </summary>
	public Messages(IProtection protection) => keys = new Keys(protection);

	/// <summary> Проверяет подпись и расшифровывает сообщение </summary>
	public Opened Decrypt(Profile profile, string message)
	{
		var e = Wire.Read<Envelope>(Codec.Unwrap(message, "MESSAGE", Codec.MessageLimit));
		// Header is a record, so this is a value comparison: every field must equal Algorithms.
		Wire.Check(e.Protected.Length < 512 && Wire.Read<Header>(Codec.Decode(e.Protected)) == Algorithms, "Неподдерживаемая версия или алгоритм.");
		Wire.Check(e.Recipients.Length is >= 1 and <= 64, "Некорректный формат или версия данных.");
		var ids = new List<string>();
		var matches = new List<(Pair, byte[])>();
		foreach (var item in e.Recipients)
		{
			if (item is null) throw new InvalidDataException();
			var id = item.Header.Kid;
			Codec.Decode(id, 32);
			// Ids keep envelope order, because Verify later compares them in sequence with the
			// signed recipient list.
			Wire.Check(!ids.Contains(id), "Некорректный формат или версия данных.");
			ids.Add(id);
			var wrapped = Codec.Decode(item.Wrapped, 384);
			var own = profile.Keys.FirstOrDefault(k => k.Active && k.Public.Enc.Kid == id);
			if (own is not null) matches.Add((own, wrapped));
		}

		// Aad is a hash over every recipient entry and also part of the GCM associated data, so
		// changing, reordering or dropping an entry fails here or at decryption.
		Wire.Check(e.Aad == Bind(e.Recipients), "Данные получателей изменены.");
		Wire.Check(matches.Count > 0, "В списке получателей нет вашего активного ключа.");
		var iv = Codec.Decode(e.Iv, 12);
		var tag = Codec.Decode(e.Tag, 16);
		Wire.Check(e.Ciphertext.Length <= 26_000_000, "Некорректный формат или версия данных.");
		var encrypted = Codec.Decode(e.Ciphertext);
		var decrypted = new byte[encrypted.Length];
		try
		{
			// When several active profile keys are listed, only the first match is tried.
			var (own, wrapped) = matches[0];
			using var privateKey = keys.Private(own, false);
			var key = privateKey.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
			// The key is wiped even when the length check or tag check throws; the associated data
			// binds the protected header and Aad to the ciphertext.
			try { Wire.Check(key.Length == 32, "Некорректный формат или версия данных."); using var aes = new AesGcm(key, 16); aes.Decrypt(iv, encrypted, tag, decrypted, System.Text.Encoding.ASCII.GetBytes(e.Protected + "." + e.Aad)); }
			finally { CryptographicOperations.ZeroMemory(key); }
			// InvalidDataException passes through unchanged; any other failure from Verify becomes
			// one generic signature error.
			try { return Verify(profile, ids, decrypted); }
			catch (Exception ex) when (ex is not InvalidDataException) { throw new InvalidDataException("Невозможно проверить подпись."); }
		}
		finally { CryptographicOperations.ZeroMemory(decrypted); }
	}

	static Opened Verify(Profile profile, List<string> ids, ReadOnlySpan<byte> compact)
	{
		var first = compact.IndexOf((byte)'.');
		var last = compact.LastIndexOf((byte)'.');
		// The last segment must be exactly 512 characters, which is 384 bytes in unpadded
		// base64url, the RSA signature size.
		Wire.Check(first > 0 && first < 512 && last > first + 1 && compact.Length - last == 513, "Невозможно проверить подпись.");
		var signed = Wire.Read<SignHeader>(Codec.Decode(System.Text.Encoding.ASCII.GetString(compact[..first])));
		Wire.Check(signed is not null && signed.Alg == Keys.Signing && signed.Typ == "seal-v1", "Невозможно проверить подпись.");
		var signature = Codec.Decode(System.Text.Encoding.ASCII.GetString(compact[(last + 1)..]), 384);
		var raw = compact[(first + 1)..last];
		// Only unpadded base64url characters are allowed in the payload.
		Wire.Check(!raw.ContainsAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_"u8), "Невозможно проверить подпись.");
		var body = Base64Url.DecodeFromUtf8(raw);
		Body? decoded = null;
		var done = false;
		try
		{
			decoded = Wire.Read<Body>(body);
			Wire.Check(decoded.V == 1 && decoded.Sender.Sig.Kid == signed.Kid, "Невозможно проверить подпись.");
			Keys.Validate(decoded.Sender);
			using var key = Keys.Open(decoded.Sender.Sig, true);
			// Подпись доказывает авторство только после успешной проверки RSA-PSS SHA-256
			Wire.Check(key.VerifyData(compact[..last], signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "Подпись недействительна.");
			Wire.Check(decoded.Recipients.SequenceEqual(ids), "Список получателей изменён.");
			decoded.Data.Validate();
			var result = new Opened(decoded.Sender, decoded.Data, profile.Trusted(decoded.Sender));
			// On any failure before this point, the finally block wipes the decoded payload; on
			// success the caller owns it.
			done = true;
			return result;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(body);
			if (!done && decoded is not null) CryptographicOperations.ZeroMemory(decoded.Data.Bytes);
		}
	}

	static readonly Header Algorithms = new(Keys.Encryption, "A256GCM", "seal-v1", "JWS");

	readonly Keys keys;

	/// <summary>
	/// Hashes each recipient's decoded kid, then its wrapped key, in list order, and encodes the
	/// digest with Codec.Url.
	/// </summary>
	internal static string Bind(Recipient[] recipients)
	{
		using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		foreach (var recipient in recipients)
		{
			sha.AppendData(Codec.Decode(recipient.Header.Kid, 32));
			sha.AppendData(Codec.Decode(recipient.Wrapped, 384));
		}

		return Codec.Url(sha.GetHashAndReset());
	}
}

internal record Body(int V, Bundle Sender, string[] Recipients, Payload Data);

/// <summary> Проверенное содержимое JSON-сообщения </summary>
public record Opened(Bundle Sender, Payload Data, bool Trusted) : IDisposable
{
	/// <summary>
	/// Callers must dispose to wipe the payload bytes.
	/// </summary>
	public void Dispose() => CryptographicOperations.ZeroMemory(Data.Bytes);
}
