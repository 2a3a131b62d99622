/*
 * Records that give the JSON shape of a signed or encrypted envelope, with headers, per-recipient
 * wrapped keys and ciphertext fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Seal.Core;
namespace Seal.Cryptography;
internal record Header(string Alg,string Enc,string Typ,string Cty);
internal record SignHeader(string Alg,string Typ,string Kid);
internal record Reference(string Kid);
/// <summary>
/// Wrapped is read and written under the name encrypted_key.
/// </summary>
internal record Recipient(Reference Header,[property:JsonPropertyName("encrypted_key")]string Wrapped);
internal record Envelope(string Protected,Recipient[] Recipients,string Aad,string Iv,string Ciphertext,string Tag);
