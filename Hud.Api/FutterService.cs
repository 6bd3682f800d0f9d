/*
 * Each Tick fetches the own supply, then the pack store, and folds both into one new FutterData. A
 * 404 on the supply yields an unavailable state, while store failures blank only the store half.
 * The id actions go through Tu, which refreshes on success and returns error messages instead of
 * throwing.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hud.Api;

/// Eigene Futtervorræte plus das Gehege-Lager darunter.
public sealed class FutterService : PeriodicService
{
    public FutterService(BfClient api, Func<bool> auth) : base(api, auth, 10_000) { }

    public const int AnzeigeFaktor = 10;

    public FutterData State => _state;
    /// <summary>
    /// Each Tick swaps in a whole new immutable record, so readers never see a half-filled state.
    /// </summary>
    private volatile FutterData _state = FutterData.Empty;

    protected override async Task Tick(CancellationToken ct)
    {
        JsonElement vorrat;
        // Only a 404 is caught here; other failures escape Tick and leave the previous state in
        // place.
        try { vorrat = await Api.Bf<JsonElement>("/me/futterlager", ct: ct).ConfigureAwait(false); }
        catch (BfException ex) when (ex.Status == 404)
        {
            // /me/futterlager ist nicht da; der Zähler blendet aus.
            _state = FutterData.Empty with { NichtVerfuegbar = true, Loaded = true };
            return;
        }

        var items = Stuecke(vorrat, "items");
        var beschleunigung = N(vorrat, "aufnahmeSekunden");
        // Missing, zero or negative durations fall back to 10 seconds, and fruit to 3, as in
        // FutterData.Empty.
        if (beschleunigung <= 0f) beschleunigung = 10f;
        var beschleunigungFrucht = N(vorrat, "aufnahmeSekundenFrucht");
        if (beschleunigungFrucht <= 0f) beschleunigungFrucht = 3f;

        // Der Vorrat steht; das Lager braucht ein Gehege. Fehlt es, bleibt der Vorrat
        // dran und das Lager zeigt seinen Grund statt einer Liste.
        IReadOnlyList<FutterStueck> lager = Array.Empty<FutterStueck>();
        var belegt = 0f; var kapazitaet = 0f; var abstand = 0f; var imRevier = false; var hat = false;
        var grund = "";

        // If the request throws, nothing below is assigned and the store keeps its empty defaults;
        // a 403 sets grund to "keineRechte", and anything else leaves it "".
        try
        {
            var rudel = await Api.Bf<JsonElement>("/me/rudel/lager", ct: ct).ConfigureAwait(false);
            // Only a non-empty string under "rudel" counts as having a store.
            hat = rudel.TryGetProperty("rudel", out var rg) && rg.ValueKind == JsonValueKind.String
                  && (rg.GetString()?.Length ?? 0) > 0;
            lager = Stuecke(rudel, "items");
            belegt = N(rudel, "belegt");
            kapazitaet = N(rudel, "kapazitaet");
            // Only JSON true counts; a missing field or any other kind gives false.
            imRevier = rudel.TryGetProperty("imRevier", out var ir) && ir.ValueKind == JsonValueKind.True;
            grund = S(rudel, "grund");
            abstand = N(rudel, "abstandRevierM");
        }
        catch (BfException ex) when (ex.Status == 403)
        {
            // Keine Rechte am Lager — der eigene Vorrat bleibt.
            grund = "keineRechte";
        }
        catch { /* Lager nicht da / nicht erreichbar. Der Vorrat ist davon unberührt. */ }

        // FetchedAt is Unix milliseconds in UTC.
        _state = new FutterData(
            items,
            N(vorrat, "belegt"), N(vorrat, "tragkraft"),
            beschleunigung, beschleunigungFrucht,
            lager, belegt, kapazitaet, imRevier, grund, abstand,
            hat, NichtVerfuegbar: false, Loaded: true,
            FetchedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static IReadOnlyList<FutterStueck> Stuecke(JsonElement wurzel, string feld)
    {
        var tmp = new List<FutterStueck>();
        // A missing or non-array field gives an empty list, not an error.
        if (!wurzel.TryGetProperty(feld, out var items) || items.ValueKind != JsonValueKind.Array) return tmp;
        foreach (var e in items.EnumerateArray())
        {
            var klasse = S(e, "klasse");
            var name = S(e, "name");
            // An empty name falls back to klasse; stufe and restSekunden are read as float and
            // truncated, so 2.9 becomes 2.
            tmp.Add(new FutterStueck(
                S(e, "id"), S(e, "art"), klasse, name.Length > 0 ? name : klasse,
                N(e, "growth"), N(e, "gewicht"), (int)N(e, "stufe"), S(e, "stufeName"), (long)N(e, "restSekunden")));
        }
        return tmp;
    }

    /// <summary>
    /// S and N read missing or wrong-kind values as "" and 0.
    /// </summary>
    private static string S(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static float N(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;

    /// <summary>
    /// Resets to Empty, so Loaded is false again.
    /// </summary>
    public override void ClearState() => _state = FutterData.Empty;

    // ---------------------------------------------------------------- Aktionen

    private async Task<string?> Tu(Func<Task> fn)
    {
        // Null means success and triggers an immediate refresh; any exception becomes its message.
        try { await fn().ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// Was die nächste Aufnahme läge und was sie kosten wird.
    public async Task<AufnahmeVorschau> Vorschau(CancellationToken ct = default)
    {
        // Not wrapped in Tu, so errors propagate to the caller and no refresh follows.
        var e = await Api.Bf<JsonElement>("/me/futterlager/reichweite", ct: ct).ConfigureAwait(false);
        return new AufnahmeVorschau(S(e, "art"), S(e, "klasse"), S(e, "name"),
            N(e, "sekunden"), N(e, "abstandM"));
    }

    /// `art`: `"normal"` oder `"frucht"`.
    public Task<string?> Aufnehmen(string art)
        => Tu(() => Api.Bf<JsonElement>(art == "frucht" ? "/me/futterlager/frucht-aufnehmen" : "/me/futterlager/aufnehmen",
            HttpMethod.Post, new { }));

    /// <summary>
    /// Escaping keeps characters such as '/' inside one path segment.
    /// </summary>
    public Task<string?> Wegwerfen(string id)
        => Tu(() => Api.Bf<JsonElement>($"/me/futterlager/{Uri.EscapeDataString(id)}", HttpMethod.Delete));

    /// <summary>
    /// Einlagern POSTs to the same store path that Entnehmen sends DELETE to.
    /// </summary>
    public Task<string?> Einlagern(string id)
        => Tu(() => Api.Bf<JsonElement>($"/me/rudel/lager/{Uri.EscapeDataString(id)}", HttpMethod.Post, new { }));

    public Task<string?> Entnehmen(string id)
        => Tu(() => Api.Bf<JsonElement>($"/me/rudel/lager/{Uri.EscapeDataString(id)}", HttpMethod.Delete));

    /// Stufenfarben, Rang = Index.
    public static readonly string[] StufenFarben =
        { "#5a8a4a", "#8a9a4e", "#a2894c", "#a2643c", "#8a5a55" };
}
