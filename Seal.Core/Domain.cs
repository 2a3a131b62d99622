/*
 * Domain records for owners, key bundles, stored key pairs, contacts and groups. Key comparison
 * relies on record equality, and replacing a bundle clears verification only when the keys change.
 */
namespace Seal.Core;
// Имя обязательно; длинные значения и управляющие символы отвергаются.
public record Owner(string Name, string Organization, string Email)
{
    public void Validate()
    {
        Wire.Check(!string.IsNullOrWhiteSpace(Name), "Укажите имя.");
        Wire.Label(Name); Wire.Label(Organization); Wire.Label(Email, 320);
    }
}
public record Jwk(string Kty, string Use, string Alg, string N, string E, string Kid);
public record Bundle(int V, Owner Owner, DateTime Created, Jwk Enc, Jwk Sig)
{
    /// <summary>
    /// Record equality compares every Jwk field by value, so an identical bundle re-imported later
    /// counts as the same keys.
    /// </summary>
    public bool HasSameKeys(Bundle other) => Enc == other.Enc && Sig == other.Sig;
}
public record Pair(Bundle Public, byte[] Encryption, byte[] Signing, bool Active);
// Контакт. Новые ключи сбрасывают отметку о сверке.
public record Contact(Guid Id, Owner Owner, string Note, Bundle Public,
    DateTime Added, DateTime Imported, bool Verified, bool Active)
{
    /// <summary>
    /// A new contact starts unverified and active, and both timestamps are taken from the current
    /// UTC time.
    /// </summary>
    public static Contact Import(Bundle bundle) => new(Guid.NewGuid(), bundle.Owner, "",
        bundle, DateTime.UtcNow, DateTime.UtcNow, false, true);
    public Contact Replace(Bundle bundle)
    {
        var updated = this with { Public = bundle, Imported = DateTime.UtcNow };
        // Besides clearing verification, changed keys also make the contact active again.
        return Public.HasSameKeys(bundle) ? updated : updated with { Verified = false, Active = true };
    }
}
public record Group(string Name, Guid[] Members);
