/*
 * Fetches the insta-grow options with a GET through BfClient.Bf and turns the loosely typed JSON
 * into an InstaGrowAngebot. Missing or wrongly typed fields become empty strings, false or 0
 * through S, B and Zahl rather than throwing. Any exception, including one from the request,
 * becomes the Fehler text with a null Angebot; on success Fehler is null.
 */
using System.Text.Json;

namespace Hud.Api;
/// <summary>Ein Mutations-Eintrag – Wert, Anzeigename, Beschreibung, nur weiblich.</summary>
public sealed record Mutation(string Value, string Label, string Beschreibung, bool NurWeiblich);

/// <summary>Was /tokens/insta-grow/options findet.</summary>
public sealed record InstaGrowAngebot(string Dino, string Gender, float Grow, float Target, int Selectable, bool IsPrime, IReadOnlyList<string> Base, IReadOnlyList<Mutation> Catalog);

/// <summary>Insta-Grow-Optionen.</summary>
public static class InstaGrow
{
    /// <summary>Liest die Optionen (GET, ohne Nebenwirkung).</summary>
    public static async Task<(string? Fehler, InstaGrowAngebot? Angebot)> Optionen(BfClient api)
    {
        try
        {
            // If the response is not a JSON object, the TryGetProperty calls below throw; the
            // catch then returns that message instead of an offer.
            var o = await api.Bf<JsonElement>("/tokens/insta-grow/options").ConfigureAwait(false);
            var @base = new List<string>();
            if (o.TryGetProperty("base", out var baseEl) && baseEl.ValueKind == JsonValueKind.Array)
                foreach (var b in baseEl.EnumerateArray())
                    @base.Add(b.ValueKind == JsonValueKind.String ? b.GetString() : null);   // ein Eintrag je Stammmutation; unbesetzt = null
            while (@base.Count < 4) @base.Add(null);   // auf mindestens vier Einträge aufgefüllt
            var catalog = new List<Mutation>();
            if (o.TryGetProperty("catalog", out var cat) && cat.ValueKind == JsonValueKind.Array)
                foreach (var c in cat.EnumerateArray())
                {
                    // A plain string entry is used as both value and label, with an empty
                    // description and no female-only restriction.
                    if (c.ValueKind == JsonValueKind.String)
                    {
                        var s = c.GetString() ?? "";
                        catalog.Add(new Mutation(s, s, "", false));
                    }
                    else if (c.ValueKind == JsonValueKind.Object)
                    {
                        // The value falls back from value to id to name; an entry with none of
                        // these set is dropped.
                        var v = S(c, "value"); if (v.Length == 0) v = S(c, "id"); if (v.Length == 0) v = S(c, "name");
                        if (v.Length == 0) continue;
                        // Without a label, the value doubles as the display name.
                        var l = S(c, "label"); if (l.Length == 0) l = v;
                        catalog.Add(new Mutation(v, l, S(c, "description"), B(c, "femaleOnly")));
                    }
                }
            // The float is truncated, so 2.9 becomes 2; a missing, zero or negative count falls
            // back to 3 on the next line.
            int sel = (int)Zahl(o, "selectable");
            return (null, new InstaGrowAngebot(S(o, "dino"), S(o, "gender"), Zahl(o, "grow"), Zahl(o, "target"), sel > 0 ? sel : 3, B(o, "isPrime"), @base, catalog));
        }
        catch (Exception ex) { return (ex.Message, null); }
    }

    /// <summary>
    /// Returns an empty string for a missing key, a non-string value or a JSON null, so callers
    /// never see null.
    /// </summary>
    internal static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a literal JSON true counts; the string "true" or the number 1 yields false.
    /// </summary>
    internal static bool B(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    private static float Zahl(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
}
