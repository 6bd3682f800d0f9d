/*
 * Reads fields from System.Text.Json elements so that a missing key, a non-object parent or a
 * wrong value kind gives an empty value instead of an exception. Every helper starts from Feld.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>Kurze Lesehilfen für JsonElement-Antworten: fehlende oder falsch getypte Felder
/// ergeben den Leerwert statt einer Ausnahme.</summary>
internal static class JsonLesen
{
    /// <summary>
    /// Returns default(JsonElement), whose ValueKind is Undefined, when e is not an object or lacks
    /// k. Chained lookups therefore also end in the empty value.
    /// </summary>
    public static JsonElement Feld(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) ? v : default;

    public static IEnumerable<JsonElement> Liste(JsonElement e, string k) =>
        Feld(e, k) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Numbers come back as their raw JSON text, so 42.5 gives "42.5". Null, booleans, arrays and
    /// objects give "".
    /// </summary>
    public static string Text(JsonElement e, string k) => Feld(e, k) switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString() ?? "",
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => "",
    };

    public static bool Wahr(JsonElement e, string k) => Feld(e, k).ValueKind == JsonValueKind.True;

    public static double Zahl(JsonElement e, string k) => Feld(e, k) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : 0;

    /// <summary>
    /// The double cast truncates toward zero, so 3.9 gives 3. Null only means the field is absent
    /// or not a number.
    /// </summary>
    public static int? GanzzahlOderNull(JsonElement e, string k) => Feld(e, k) is { ValueKind: JsonValueKind.Number } n ? (int)n.GetDouble() : null;

    /// <summary>
    /// A string without an offset is read as UTC. Empty or unparseable text gives null.
    /// </summary>
    public static DateTimeOffset? Zeit(JsonElement e, string k) =>
        DateTimeOffset.TryParse(Text(e, k), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>Meldung und Problem-Code eines Fehlers (Code leer, wenn der Server keinen nennt).</summary>
    public static (string Kurz, string Fehler) Fehler(Exception ex) =>
        ex is BfException b ? (b.Message, BfClient.ProblemCode(b)) : (ex.Message, "");
}
