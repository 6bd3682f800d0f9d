/*
 * Keeps a snapshot of the player's skin colors, pattern, variation and theme indices, gender,
 * saved templates and costs. Tick refreshes it every 15 s by reading /me and then
 * /me/skin/templates, and it replaces the whole SkinData in one assignment. The other methods post
 * to the skin and template endpoints and return null on success or the exception message on
 * failure. Most of them call RefreshNow so the snapshot catches up; a preview, Zuruecknehmen and
 * Zombie do not. The static helpers convert colors between linear and sRGB with gamma 2.2.
 */
using System.Text;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Lesen + Aendern der Skin-Farben + Skin-Vorlagen. Lesen alle 15s per /api/me + /api/me/skin/templates;
/// Aendern per POST /api/me/skin (Preview/Apply); Vorlagen speichern/anwenden/umbenennen/löschen.</summary>
public sealed class SkinService : PeriodicService
{
    /// <summary>
    /// Tick and ClearState only ever swap in a new SkinData and never change the old one, so a
    /// volatile read gives each reader one consistent snapshot without a lock.
    /// </summary>
    private volatile SkinData _state = SkinData.Empty;
    public SkinData State => _state;

    // Zonen in Anzeigereihenfolge (Wire-Name, Anzeige-Label).
    public static readonly (string Wire, string Uk)[] Zonen = new[]
    {
        ("bodyColor",        "Körper"),
        ("markingsColor",    "Zeichnung"),
        ("underbellyColor",  "Bauch"),
        ("flankColor",       "Flanke"),
        ("detailColor",      "Details"),
        ("eyesColor",        "Augen"),
        ("maleDisplayColor", "Prachtfarbe"),
        ("teethColor",       "Zähne"),
        ("mouthColor",       "Maul"),
        ("clawsColor",       "Krallen"),
    };

    public SkinService(BfClient api, Func<bool> auth) : base(api, auth, intervalMs: 15000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // Starting from the previous snapshot means a failed /me call keeps the last known colors,
        // indices and gender instead of blanking them.
        var vorher = _state;
        var farben = vorher.Aktuell;
        int pidx = vorher.PatternIndex, sv = vorher.SkinVariation, tv = vorher.ThemeIndex, pAnzahl = vorher.PatternAnzahl;
        string gender = vorher.Gender;

        // 1) /api/me: Farben + Skin + gender (Gender nur aus diesem Endpoint).
        try
        {
            var me = await Api.Bf<JsonElement>("/me", ct: ct).ConfigureAwait(false);
            if (me.TryGetProperty("gender", out var gjson) && gjson.ValueKind == JsonValueKind.String)
                gender = gjson.GetString() ?? "";
            if (me.TryGetProperty("skin", out var skin) && skin.ValueKind == JsonValueKind.Object)
            {
                if (skin.TryGetProperty("colors", out var cols) && cols.ValueKind == JsonValueKind.Object)
                {
                    // A fresh map is built each tick. Entries whose value is not an array are
                    // dropped, and non-numeric items inside an array become 0.5.
                    var d = new Dictionary<string, float[]>();
                    foreach (var m in cols.EnumerateObject())
                        if (m.Value.ValueKind == JsonValueKind.Array)
                            d[m.Name] = m.Value.EnumerateArray()
                                .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0.5f).ToArray();
                    farben = d;
                }
                // Unlike the colors, these fall to 0 rather than the previous value when the skin
                // object exists but lacks the key, because Ganz yields 0.
                pidx = Ganz(skin, "patternIndex");
                sv = Ganz(skin, "skinVariation");
                tv = Ganz(skin, "themeIndex");
                var pa = Ganz(skin, "patterns");
                // The pattern count keeps its old value when the reply gives 0 or omits it.
                if (pa > 0) pAnzahl = pa;
            }
        }
        catch { }
        // 2) /api/me/skin/templates: Vorlagen + Limit + Kosten-Block.
        var s = await Api.Bf<JsonElement>("/me/skin/templates", ct: ct).ConfigureAwait(false);
        // The template request sits outside the try, so if it throws, Tick exits before _state is
        // assigned and even fresh /me data is discarded.
        var vorlagen = new List<SkinVorlage>();
        if (s.TryGetProperty("templates", out var ts) && ts.ValueKind == JsonValueKind.Array)
            foreach (var t in ts.EnumerateArray())
            {
                var c = new Dictionary<string, float[]>();
                if (t.TryGetProperty("colors", out var cc) && cc.ValueKind == JsonValueKind.Object)
                    foreach (var m in cc.EnumerateObject())
                        if (m.Value.ValueKind == JsonValueKind.Array)
                            c[m.Name] = m.Value.EnumerateArray()
                                .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0.5f).ToArray();
                // ToString turns a numeric or string id into text alike. A missing id or a
                // non-string name becomes an empty string.
                vorlagen.Add(new SkinVorlage(t.TryGetProperty("id", out var i) ? i.ToString() : "",
                    t.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "", c));
            }
        // The costs start from the previous snapshot. Once a costs object is present, any key
        // missing from it becomes 0.
        long kostenFarbe = vorher.KostenFarbe, kostenApply = vorher.KostenTplApply, kostenSave = vorher.KostenTplSave;
        // costs-Block (fehlt er, bleiben die bisherigen Werte).
        if (s.TryGetProperty("costs", out var costs) && costs.ValueKind == JsonValueKind.Object)
        {
            kostenFarbe = Ganz(costs, "color");
            kostenApply = Ganz(costs, "tplApply");
            kostenSave = Ganz(costs, "tplSave");
        }
        // The free flag is set only for a JSON literal true, and limit is 0 when it is absent.
        _state = new SkinData(farben, pidx, sv, tv, pAnzahl, gender, vorlagen, Ganz(s, "limit"),
            s.TryGetProperty("free", out var fr) && fr.ValueKind == JsonValueKind.True,
            kostenFarbe, kostenApply, true, kostenSave);
    }
    /// <summary>
    /// Returns 0 when the key is missing or its value is not a JSON number.
    /// </summary>
    static int Ganz(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    public override void ClearState() => _state = SkinData.Empty;

    /// <summary>Farben-Set + Skin-Indizes anwenden. preview=true → nur Vorschau, sonst anwenden und neu laden.
    /// patternIndex/gender optional: null = aktuellen Wert beibehalten.</summary>
    public async Task<string?> Anwenden(IReadOnlyDictionary<string, float[]> farben, bool preview,
        int? patternIndex = null, string? gender = null)
    {
        try
        {
            // Each zone wire name maps straight to its color array, and the skin indices are added
            // as sibling keys.
            var payload = new Dictionary<string, object?>();
            foreach (var (z, v) in farben) payload[z] = v;
            payload["skinVariation"] = _state.SkinVariation;
            // Variation and theme always come from the current snapshot; only patternIndex can be
            // overridden by the caller.
            payload["patternIndex"] = patternIndex ?? _state.PatternIndex;
            // Null or any other gender string leaves the key out, so the server's gender stays as
            // it is.
            if (gender is "Male" or "Female") payload["gender"] = gender;
            payload["themeIndex"] = _state.ThemeIndex;   // Theme beim Anwenden mitfuehren
            if (preview) payload["preview"] = true;
            await Api.Bf<JsonElement>("/me/skin", HttpMethod.Post, payload).ConfigureAwait(false);
            // A preview does not refresh, so State keeps showing the applied colors rather than
            // the previewed ones.
            if (!preview) RefreshNow();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Restore: gespeicherten Skin auf dem Server wiederherstellen.</summary>
    public async Task<string?> Zuruecknehmen()
    {
        // There is no RefreshNow here, so restored colors show up only on the next periodic tick.
        try { await Api.Bf<JsonElement>("/me/skin", HttpMethod.Post, new { restore = true }).ConfigureAwait(false); return null; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Farben + aktuelle Skin-Indizes als Vorlage speichern.</summary>
    public async Task<string?> VorlageSpeichern(string name, IReadOnlyDictionary<string, float[]> farben)
    {
        try
        {
            // The saved skin indices are taken from the current snapshot, not from the caller, so
            // they match whatever was last read.
            await Api.Bf<JsonElement>("/me/skin/templates", HttpMethod.Post,
                new { name, colors = farben, skinVariation = _state.SkinVariation,
                      patternIndex = _state.PatternIndex, themeIndex = _state.ThemeIndex }).ConfigureAwait(false);
            RefreshNow();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }
    public async Task<string?> VorlageUmbenennen(string id, string name)
    {
        // The id is escaped so it stays a single path segment even if it contains a slash.
        try { await Api.Bf<JsonElement>("/me/skin/templates/" + Uri.EscapeDataString(id), HttpMethod.Patch, new { name }).ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception e) { return e.Message; }
    }
    public async Task<string?> VorlageLoeschen(string id)
    {
        try { await Api.Bf<JsonElement>("/me/skin/templates/" + Uri.EscapeDataString(id), HttpMethod.Delete).ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception e) { return e.Message; }
    }
    public async Task<string?> VorlageAnwenden(string id)
    {
        try { await Api.Bf<JsonElement>("/me/skin/templates/" + Uri.EscapeDataString(id) + "/apply", HttpMethod.Post).ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Zombie-Anfrage mit dem angegebenen Wert an den Server senden.</summary>
    public async Task<string?> Zombie(float wert)
    {
        try { await Api.Bf<JsonElement>("/me/zombie", HttpMethod.Post, new { wert }).ConfigureAwait(false); return null; }
        catch (Exception e) { return e.Message; }
    }

    // Farbumrechnung linear <-> sRGB ueber Gamma 2.2.
    public static (float R, float G, float B) LinZuSrgb(float[] lin)
    {
        // Inputs are clamped to 0..1 first. For example, 0.5 gives 0.5^(1/2.2) ≈ 0.73.
        static float G(float v) => MathF.Pow(System.Math.Clamp(v, 0f, 1f), 1f / 2.2f);
        // An array with fewer than three channels yields mid-gray; channels beyond the third are
        // ignored.
        return lin.Length < 3 ? (0.5f, 0.5f, 0.5f) : (G(lin[0]), G(lin[1]), G(lin[2]));
    }
    public static float[] SrgbZuLin(float r, float g, float b)
    {
        // This is the inverse curve, so 0.5 gives 0.5^2.2 ≈ 0.22; values outside 0..1 saturate.
        static float L(float v) => MathF.Pow(System.Math.Clamp(v, 0f, 1f), 2.2f);
        return new[] { L(r), L(g), L(b) };
    }
}
