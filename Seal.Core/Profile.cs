/*
 * Defines the user's profile as an immutable record whose changes always return new copies built
 * with `with`, so callers must keep the returned value. Keys[0] is the current pair, and every
 * other key stays for trust checks. Resolve turns selected contact ids into public bundles for
 * sending. TrustedOwner matches a sender against the user's own active keys first, then against
 * active, verified contacts. Payload holds one of three content kinds and checks that only that
 * kind's fields are filled.
 */
namespace Seal.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

public record Settings(string Theme, int Scale, int IdleMinutes);

public record Profile(int V, Pair[] Keys, Contact[] Contacts, Group[] Groups, Settings Settings)
{
    /// <summary>
    /// Assumes Keys is never empty; Create puts the pair at index 0 and Rename replaces only that
    /// slot, and JsonIgnore keeps this derived value out of the stored JSON.
    /// </summary>
    [JsonIgnore] public Pair Current => Keys[0];
    /// <summary>
    /// New profiles start at version 1 with theme "System", scale 100 and an idle time of 5
    /// minutes.
    /// </summary>
    public static Profile Create(Pair pair) => new(1, [pair], [], [], new("System", 100, 5));
    /// <summary>
    /// Validate runs before any copy, so an invalid owner throws and leaves the profile untouched;
    /// ToArray copies the array so the old record's Keys are not changed.
    /// </summary>
    public Profile Rename(Owner owner) { owner.Validate(); var keys = Keys.ToArray(); keys[0] = Current with { Public = Current.Public with { Owner = owner } }; return this with { Keys = keys }; }
    /// <summary>
    /// Also strips the id from every group's Members, so no group keeps a reference to a removed
    /// contact.
    /// </summary>
    public Profile Remove(Guid id) => this with { Contacts = [.. Contacts.Where(c => c.Id != id)], Groups = [.. Groups.Select(g => g with { Members = [.. g.Members.Where(m => m != id)] })] };
    public Bundle[] Resolve(IEnumerable<Guid> selection, bool includeSelf)
    {
        var result = new List<Bundle>();
        // Distinct makes a repeated id count once, and one unknown, inactive or unverified id
        // aborts the whole call; SingleOrDefault throws if two contacts share an id.
        foreach (var id in selection.Distinct()) { var contact = Contacts.SingleOrDefault(x => x.Id == id); if (contact is null || !contact.Active || !contact.Verified) throw new InvalidDataException("Проверьте ключи всех адресатов и их активность."); result.Add(contact.Public); }
        // Self is counted in the limit: 64 contacts plus self gives 65 and fails, and an empty
        // selection without self gives 0 and fails.
        if (includeSelf) result.Add(Current.Public); Wire.Check(result.Count is >= 1 and <= 64, "Выберите от 1 до 64 получателей."); return result.ToArray();
    }
    // An inactive or unverified pair must not make incoming data look trusted for display.
    public Owner? TrustedOwner(Bundle sender) => Keys.FirstOrDefault(k => k.Active && k.Public.HasSameKeys(sender))?.Public.Owner ?? Contacts.FirstOrDefault(c => c.Active && c.Verified && c.Public.HasSameKeys(sender))?.Owner;
    public bool Trusted(Bundle sender) => TrustedOwner(sender) is not null;
}
public record Payload(string Kind, string Text, string Resource, string Address, string Login, string Password, string Note, string FileName, byte[] Bytes)
{
    /// <summary>
    /// 10,485,760 bytes for files and 262,144 characters for text.
    /// </summary>
    public const int FileLimit = 10 * 1024 * 1024, TextLimit = 256 * 1024;
    public static Payload FromText(string text) => new("text", text, "", "", "", "", "", "", []);
    public static Payload FromFile(string name, byte[] bytes) => new("file", "", "", "", "", "", "", name, bytes);
    public static Payload Card(string resource, string address, string login, string password, string note) => new("credentials", "", resource, address, login, password, note, "", []);
    public void Validate()
    {
        var fields = new[] { Resource, Address, Login, Password, Note };
        Wire.Check(fields.Append(Text).All(s => !s.Contains('\0')), "Некорректный формат или версия данных.");
        // The limit counts characters across the text and all card fields together.
        Wire.Check(Text.Length + fields.Sum(s => s.Length) <= TextLimit, "Текст слишком длинный.");
        // Switching between content kinds must not keep another payload silently.
        if (Kind != "credentials") Wire.Check(fields.All(s => s.Length == 0), "Некорректный формат или версия данных.");
        if (Kind != "text") Wire.Check(Text.Length == 0, "Некорректный формат или версия данных.");
        if (Kind != "file") Wire.Check(FileName.Length == 0 && Bytes.Length == 0, "Некорректный формат или версия данных.");
        switch (Kind)
        {
            case "text": Wire.Check(Text.Length > 0, "Введите текст."); break;
            case "credentials": Wire.Check(fields.Any(s => s.Length != 0), "Заполните хотя бы одно поле."); break;
            case "file":
                Wire.Label(FileName, 255);
                // Only the part before the first dot is tested against reserved Windows device
                // names, so both "con.txt" and "COM1.tar.gz" are rejected.
                bool bad = Bytes.Length > FileLimit || FileName.Length <= 0 || FileName.EndsWith('.') || FileName.EndsWith(' ') || FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(FileName.Split('.')[0].TrimEnd(), @"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³]|CONIN\$|CONOUT\$)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                Wire.Check(!bad, "Недопустимый файл."); break; default: throw new InvalidDataException();
        }
    }
}
