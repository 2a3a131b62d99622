/*
 * Converts bytes to and from unpadded base64url and armoured text blocks, and refuses any input
 * that does not re-encode to exactly the same text. Keys builds on this. Public halves are
 * described by base64url modulus and hash fields, bundles are armoured for export, and private
 * halves are stored only after passing through the protection service. Any key read back must be
 * 3072-bit and must describe itself exactly as its stored description does. ValidateProfile runs
 * these checks over own keys and contacts, then checks that groups name only known contact ids.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Seal.Core;

namespace Seal.Cryptography;
public static class Codec
{
	public const int MessageLimit = 40*1024*1024;
	public const int PublicLimit = 64*1024;
	internal static string Url(byte[] data)=>Convert.ToBase64String(data).TrimEnd('=').Replace('+','-').Replace('/','_');
	internal static byte[] Decode(string value,int size=-1)
	{
		// With a fixed size the text length is checked first: 32 bytes need 43 characters and 384
		// bytes need 512.
		if(size>=0)Wire.Check(value.Length==Base64Url.GetEncodedLength(size),"Некорректный формат или версия данных.");
		Wire.Check(value.Length>0&&value.All(Allowed),"Некорректный формат или версия данных.");
		byte[] b=Base64Url.DecodeFromChars(value.AsSpan());
		// Re-encoding must reproduce the input, so text that decodes to the same bytes but has
		// stray trailing bits is refused.
		Wire.Check((size<0||b.Length==size)&&Url(b)==value,"Некорректный формат или версия данных.");
		return b;
		static bool Allowed(char c)=>(char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_');
	}
	internal static string Wrap(byte[] bytes,string label)=>$"-----BEGIN SEAL {label}-----\r\n{Convert.ToBase64String(bytes,Base64FormattingOptions.InsertLineBreaks)}\r\n-----END SEAL {label}-----";
	internal static byte[] Unwrap(string text,string label,int limit)
	{
		// The limit applies to the raw text, before line endings are normalised.
		Wire.Check(text.Length<=limit,"Слишком большой блок данных.");
		text=text.TrimEnd('\r','\n').Replace("\r\n","\n");
		string begin="-----BEGIN SEAL "+label+"-----\n",end="\n-----END SEAL "+label+"-----";
		// The length condition requires a non-empty body between the two marker lines.
		Wire.Check(text.StartsWith(begin,StringComparison.Ordinal)&&text.EndsWith(end,StringComparison.Ordinal)&&text.Length > begin.Length + end.Length,"Проверьте начальную и конечную строки блока Seal.");
		string body=text.Remove(text.Length-end.Length,end.Length).Remove(0,begin.Length).Replace("\n","");
		// The round trip refuses base64 that decodes but is not in canonical form, such as text
		// with embedded spaces.
		byte[] bytes=Convert.FromBase64String(body);Wire.Check(Convert.ToBase64String(bytes)==body,"Некорректный формат или версия данных.");return bytes;
	}
}
public sealed class Keys(IProtection protection)
{
	private readonly IProtection protector=protection; internal const string Encryption="RSA-OAEP-256",Signing="PS256";
	public static string Export(Bundle bundle)=>Codec.Wrap(Wire.Encode(bundle),"PUBLIC KEY");
	public static Bundle Import(string input)
	{
		var b=Wire.Read<Bundle>(Codec.Unwrap(input,"PUBLIC KEY",Codec.PublicLimit));Validate(b);return b;
	}
	/// <summary>
	/// The 32-byte kid becomes 16 space-separated groups of four hex digits.
	/// </summary>
	public static string Fingerprint(Jwk key)=>string.Join(" ",Codec.Decode(key.Kid,32).Chunk(2).Select(chunk=>Convert.ToHexString(chunk)));
	private static Jwk Describe(RSA rsa,bool signing)
	{
		var parameters=rsa.ExportParameters(false);
		return new("RSA",signing?"sig":"enc",signing?Signing:Encryption,Codec.Url(parameters.Modulus!),Codec.Url(parameters.Exponent!),Codec.Url(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())));
	}
	internal static RSA Open(Jwk key,bool signing)
	{
		// A 43-character kid is the length of a 32-byte hash in unpadded base64url.
		bool wrongKey=key is null||key.Kty!="RSA"||key.E!="AQAB"||key.Kid.Length!=43||key.Use!=(signing?"sig":"enc")||key.Alg!=(signing?Signing:Encryption);
		Wire.Check(!wrongKey,"Некорректный формат или версия данных.");
		byte[] mod=Codec.Decode(key.N,384);
		// The 384-byte modulus must have its top bit set and be odd, so it really spans 3072 bits.
		Wire.Check(!(mod[0]<128||(mod[^1]&1)!=1),"Некорректный формат или версия данных.");
		var rsa=RSA.Create();
		// The rebuilt description, including the SHA-256 over the public key, must equal the
		// supplied one; the key is disposed if anything fails.
		try{rsa.ImportParameters(new RSAParameters{Modulus=mod,Exponent=[1,0,1]});Wire.Check(rsa.KeySize==3072&&Describe(rsa,signing)==key,"Отпечаток ключа не совпадает.");return rsa;}catch{rsa.Dispose();throw;}
	}
	public static void Validate(Bundle b)
	{
		Wire.Check((b.V==1&&b.Created.Kind==DateTimeKind.Utc&&b.Enc.Kid!=b.Sig.Kid),"Некорректный формат или версия данных.");
		b.Owner.Validate();
		// Keys are opened only to prove they are well formed and are disposed at once.
		using var encryption=Open(b.Enc,false);
		using var signing=Open(b.Sig,true);
	}
	private byte[] SealKey(RSA rsa)
	{
		byte[] bytes=rsa.ExportPkcs8PrivateKey();
		// The plain PKCS#8 copy is zeroed even when Protect throws.
		try{return protector.Protect(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);}
	}
	public Pair Generate(Owner owner)
	{
		owner.Validate();using var enc=RSA.Create(3072);using var sign=RSA.Create(3072);
		return new(new Bundle(1,owner,DateTime.UtcNow,Describe(enc,false),Describe(sign,true)),SealKey(enc),SealKey(sign),true);
	}
	internal RSA Private(Pair pair,bool signing)
	{
		var rsa=RSA.Create();
		try
		{
			byte[] source=protector.Unprotect(signing?pair.Signing:pair.Encryption);
			// Every byte must be consumed, and the key must match the public half recorded in the
			// bundle.
			try{rsa.ImportPkcs8PrivateKey(source,out int read);Wire.Check(read==source.Length&&rsa.KeySize==3072&&Describe(rsa,signing)==(signing?pair.Public.Sig:pair.Public.Enc),"Некорректный формат или версия данных.");}finally{CryptographicOperations.ZeroMemory(source);}return rsa;
		}catch{rsa.Dispose();throw;}
	}
	public void ValidateProfile(Profile profile)
	{
		Wire.Check(profile.V==1&&profile.Keys.Length is >=1 and <=32&&profile.Keys.All(p=>p is not null)&&profile.Current.Active&&profile.Contacts.Length<=1000&&profile.Groups.Length<=256&&profile.Settings is { Theme: "System"or "Light"or "Dark",Scale: >=80 and<=150,IdleMinutes: >=1 and<=30},"Некорректный формат или версия данных.");
		var ids=new HashSet<Guid>();
		var seen=new HashSet<string>();
		void Unique(Bundle candidate)
		{
			Validate(candidate);
			// One set covers own keys and contacts, so no kid may repeat anywhere in the profile.
			Wire.Check(seen.Add(candidate.Enc.Kid)&&seen.Add(candidate.Sig.Kid),"Этот ключ уже есть в профиле.");
		}
		foreach(var k in profile.Keys)
		{
			Unique(k.Public);
			// Opening both private keys proves that the protected data still unlocks and matches
			// its public half.
			using(Private(k,false)) using(Private(k,true)) {}
		}
		foreach(var c in profile.Contacts)
		{
			if(c is null)throw new InvalidDataException();
			Unique(c.Public);c.Owner.Validate();
			Wire.Check(ids.Add(c.Id)&&c.Id!=Guid.Empty&&c.Note.Length<=2048,"Некорректный формат или версия данных.");
		}
		var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach(var g in profile.Groups)
		{
			if(g is null)throw new InvalidDataException();
			Wire.Label(g.Name,160);
			// Names must be unique ignoring case, and members must be distinct ids of contacts
			// checked above.
			Wire.Check(!string.IsNullOrWhiteSpace(g.Name)&&names.Add(g.Name)&&g.Members.Distinct().Count()==g.Members.Length&&g.Members.All(ids.Contains),"Проверьте название и состав группы.");
		}
	}
}
