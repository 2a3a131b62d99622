/*
 * Encodes and decodes values as camel-case JSON under strict options, and offers checks that throw
 * InvalidDataException. Before deserializing, input is walked with a depth-limited reader that
 * caps the token count. ClipboardLease tracks a copied item by its sequence number and a deadline,
 * so a periodic caller clears it once, only if the clipboard still holds that item.
 */
using System.Text.Json;
namespace Seal.Core;
// Настройки формата: дубликаты свойств, неизвестные поля и null в ненулевых полях запрещены,
// глубина вложенности ограничена.
public static class Wire
{
    static readonly JsonSerializerOptions Options = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, AllowDuplicateProperties = false,
      UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
      RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, MaxDepth = 12 };
    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
    public static T Read<T>(ReadOnlySpan<byte> bytes)
    {
        var validator = new System.Text.Json.Utf8JsonReader(bytes, new() { MaxDepth = 12 });
        // Every token is counted, and Check throws after 100,000 before the serializer sees the
        // input.
        var nodes = 0; while (validator.Read()) Check(++nodes <= 100_000);  // чужой JSON не должен вызвать DoS бесконечной структурой
        return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException();
    }
    public static void Check(bool valid, string message = "Некорректный формат или версия данных.")
    { if (!valid) throw new InvalidDataException(message); }
    public static void Label(string value, int max = 160) => Check(value.Length <= max && !value.Any(c =>
        char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format),
        "Слишком длинное поле или недопустимые управляющие символы.");
}
public sealed class ClipboardLease
{
    private uint? sequence; private long deadline;
    public void Start(uint version, long now) { sequence = version; deadline = now + 30_000; }
    public void Cancel() => sequence = null;
    /// <summary>
    /// Setting the deadline to the minimum makes an active lease due at any now, while a cancelled
    /// one stays idle.
    /// </summary>
    public void RequestClear() => deadline = long.MinValue;
    public bool Due(long now) => sequence is not null && now >= deadline;
    public void ClearIfDue(long now, uint current, Func<bool> clear)
    {
        // If the clipboard's sequence differs from the one given to Start, the lease just ends.
        // When the clear fails, the lease stays due and is retried on the next call.
        if (Due(now) && (current != sequence || clear())) Cancel();
    }
}
