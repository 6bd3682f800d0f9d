/*
 * Polls the player's pack every thirty seconds and builds one RudelData snapshot per tick from a
 * main request plus several side requests; it also offers action and lookup methods against the
 * same API. Tick reads /me/rudel first. A 404 marks the feature unavailable; otherwise ranks and
 * feuds are fetched only when a pack exists, while invitations and quests are fetched in every
 * case. Each side request has its own try/catch, so one failure empties only its part of the
 * snapshot. Write actions go through Tu, which turns exceptions into an error string and triggers
 * an immediate refresh on success; lookups return empty lists on failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Hud.Api;

/// <summary>Das Rudel des Abrufenden, alle dreißig Sekunden: Mitglieder, Kasse, Ränge, Fehden,
/// Einladungen und Quests. Dazu die Aktionen: einladen, entfernen, einstufen, spenden, eine
/// Blacklist verhängen, Fehden und Quests.</summary>
public sealed class RudelService : PeriodicService
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys such as "moeglicheRechte" entries bind to
    /// the PascalCase properties of RudelRang and RechtD.
    /// </summary>
    private static readonly JsonSerializerOptions Opt =
        new() { PropertyNameCaseInsensitive = true };

    public RudelData State => _state;
    /// <summary>
    /// Tick builds the whole object first and assigns it once, so State readers on other threads
    /// see either the previous snapshot or the new one, never a half-filled one. It stays Empty
    /// until the first tick completes or after ClearState.
    /// </summary>
    private volatile RudelData _state = RudelData.Empty;

    /// <summary>
    /// The 30_000 passed to the base is the polling period behind the thirty-second cycle.
    /// </summary>
    public RudelService(BfClient api, Func<bool> auth)
        : base(api, auth, 30_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        JsonElement d;
        try
        {
            // Only a 404 BfException is caught here; any other failure of the main request leaves
            // Tick before _state is assigned, so the previous snapshot stays visible.
            d = await Api.Bf<JsonElement>("/me/rudel", ct: ct).ConfigureAwait(false);
        }
        catch (BfException e) when (e.Status == 404)
        {
            // All data is emptied and only the unavailable and loaded flags are set, so the rest
            // of Tick is skipped.
            _state = RudelData.Empty with { NichtVerfuegbar = true, Loaded = true };
            return;
        }
        // A missing, null or non-object "rudel" counts as having no pack: name fields stay null,
        // kader 0, the member list empty, and ranks and feuds are not requested.
        var hatRudel = d.TryGetProperty("rudel", out var rudel) && rudel.ValueKind == JsonValueKind.Object;

        var mitglieder = new List<RudelMitgliedD>();
        string? name = null, spezies = null, klasse = null;
        var kader = 0;
        if (hatRudel)
        {
            name = S(rudel, "name");
            spezies = S(rudel, "spezies");
            klasse = S(rudel, "klasse");
            // The number is read as float and truncated, so 3.9 becomes 3 and a missing value
            // becomes 0.
            kader = (int)N(rudel, "kader");
            if (rudel.TryGetProperty("mitglieder", out var M) && M.ValueKind == JsonValueKind.Array)
                foreach (var m in M.EnumerateArray())
                    mitglieder.Add(new RudelMitgliedD(
                        S(m, "steamId"), S(m, "name"), S(m, "rang"), (int)N(m, "stufe"),
                        B(m, "online"), AdminPawn.OhnePawn(S(m, "dino")), B(m, "aufSpezies")));
        }

        var knochen = 0L;
        var rueck = false;
        // Without a "kasse" object the balance stays 0 and the arrears flag false.
        if (d.TryGetProperty("kasse", out var kasse) && kasse.ValueKind == JsonValueKind.Object)
        {
            knochen = (long)N(kasse, "knochen");
            rueck = B(kasse, "rueckstand");
        }

        // «ich»: Online-Status + Dino; `aufSpezies` gilt, solange es nicht ausdrücklich false ist.
        var lage = SpeziesLage.Frei;
        // Without an "ich" object, lage keeps the SpeziesLage.Frei default.
        if (d.TryGetProperty("ich", out var ich) && ich.ValueKind == JsonValueKind.Object)
        {
            var istOnline = B(ich, "online");
            var dino = S(ich, "dino");
            // Absent, true, null or even a string all yield true; only a literal JSON false yields
            // false.
            var aufSpezies = !ich.TryGetProperty("aufSpezies", out var aufS) || aufS.ValueKind != JsonValueKind.False;
            lage = new SpeziesLage(istOnline, dino, aufSpezies);
        }

        // These defaults are what the snapshot carries when there is no pack or when a side
        // request fails.
        IReadOnlyList<RudelRang> raenge = [];
        RudelRang? meinRang = null;
        IReadOnlyList<FehdeD> fehden = [];
        IReadOnlyList<EinladungD> meine = [];
        IReadOnlyList<EinladungD> deine = [];
        IReadOnlyList<QuestD> quests = [], eigene = [];
        var revier = "";
        if (hatRudel)
        {
            // Rangliste + «mein Rang»; Fehler verschluckt.
            try
            {
                var r = await Api.Bf<JsonElement>("/me/rudel/raenge", ct: ct).ConfigureAwait(false);
                if (r.TryGetProperty("raenge", out var R) && R.ValueKind == JsonValueKind.Array)
                    raenge = JsonSerializer.Deserialize<List<RudelRang>>(R, Opt) ?? [];
                if (r.TryGetProperty("meinRang", out var m) && m.ValueKind == JsonValueKind.Object)
                    meinRang = JsonSerializer.Deserialize<RudelRang>(m, Opt);
            }
            catch { }

            // Fehden des Rudels; Fehler verschluckt.
            try
            {
                var r = await Api.Bf<JsonElement>("/me/rudel/fehden", ct: ct).ConfigureAwait(false);
                if (r.TryGetProperty("items", out var F) && F.ValueKind == JsonValueKind.Array)
                {
                    var l = new List<FehdeD>();
                    foreach (var f in F.EnumerateArray())
                        l.Add(new FehdeD(S(f, "klaegerName"), S(f, "beklagterName"), S(f, "grund"),
                                         S(f, "ziel"), S(f, "zustand"), S(f, "beginntAm"), S(f, "endetAm")));
                    fehden = l;
                }
            }
            catch { }
        }
        // Einladungen: ausgehende und ankommende, jeweils einzeln verschluckt.
        try
        {
            // The pack's list goes into deine and the player's own list into meine; separate try
            // blocks keep one list when the other request fails.
            var ex = await Api.Bf<JsonElement>("/me/rudel/einladungen", ct: ct).ConfigureAwait(false);
            deine = Einladungen(ex);
        }
        catch { }
        try
        {
            var ew = await Api.Bf<JsonElement>("/me/einladungen", ct: ct).ConfigureAwait(false);
            meine = Einladungen(ew);
        }
        catch { }

        // Quests: das offene Brett + das des Rudels + das Revier; Fehler verschluckt.
        try
        {
            // One response carries both quest arrays and the territory owner's name; revier stays
            // "" if the name is missing.
            var q = await Api.Bf<JsonElement>("/me/rudel/quests", ct: ct).ConfigureAwait(false);
            quests = Quests(q, "offen");
            eigene = Quests(q, "eigene");
            revier = S(q, "imRevierVonName");
        }
        catch { }

        // Math.Max(1, …) keeps points-per-bone at least 1: a missing value (0f) becomes 1, and 2.7
        // becomes 2 after the long cast. A missing spendeRestWoche becomes 0. !hatRudel passes
        // whether the "rudel" object was absent.
        _state = new RudelData(name, spezies, klasse, mitglieder, kader, knochen, rueck,
            (long)Math.Max(1, N(d, "punkteJeKnochen")), (long)N(d, "spendeRestWoche"),
            raenge, meinRang, fehden, lage, meine, deine, quests, eigene, revier, !hatRudel, false, true);
    }

    /// <summary>
    /// Serves both invitation endpoints, since each answers with an "einladungen" array; a missing
    /// or non-array key gives an empty list and missing fields become "".
    /// </summary>
    private static IReadOnlyList<EinladungD> Einladungen(JsonElement d)
    {
        var list = new List<EinladungD>();
        if (d.TryGetProperty("einladungen", out var E) && E.ValueKind == JsonValueKind.Array)
            foreach (var e in E.EnumerateArray())
                list.Add(new EinladungD(S(e, "rudelId"), S(e, "rudelName"), S(e, "spezies"),
                                        S(e, "steamId"), S(e, "eingeladenVon")));
        return list;
    }
    /// <summary>
    /// feld selects which array to read ("offen" or "eigene"); belohnung is truncated to long while
    /// zielGewicht and meinFortschritt stay float.
    /// </summary>
    private static IReadOnlyList<QuestD> Quests(JsonElement d, string feld)
    {
        var list = new List<QuestD>();
        if (d.TryGetProperty(feld, out var A) && A.ValueKind == JsonValueKind.Array)
            foreach (var q in A.EnumerateArray())
                list.Add(new QuestD(S(q, "id"), S(q, "rudelId"), S(q, "rudelName"), S(q, "kategorie"),
                    S(q, "titel"), S(q, "beschreibung"), (long)N(q, "belohnung"), N(q, "zielGewicht"),
                    S(q, "status"), S(q, "meinStatus"), N(q, "meinFortschritt"), S(q, "zielRudelName"),
                    S(q, "erstelltVon")));
        return list;
    }

    private static long L(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    /// <summary>
    /// Returns "" for a missing key and for any non-string value, so a steamId sent as a JSON
    /// number reads as "".
    /// </summary>
    private static string S(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Returns 0f for a missing key or a non-number, including numeric strings such as "5".
    /// </summary>
    private static float N(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
    /// <summary>
    /// Only a JSON true gives true; false, a missing key, or the string "true" all give false.
    /// </summary>
    private static bool B(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Drops the snapshot back to Empty, including its loaded flag, until the next tick refills it.
    /// </summary>
    public override void ClearState() => _state = RudelData.Empty;

    /// <summary>Für den Rangeditor: alle vom Master vorgesehenen Rechte (Menge + Anzeigenamen).</summary>
    public sealed record RechtD(string Id, string Label);
    /// <summary>
    /// Issues its own request to the ranks endpoint and reads only "moeglicheRechte"; any failure
    /// or a missing array gives an empty list.
    /// </summary>
    public async Task<List<RechtD>> MoeglicheRechte()
    {
        try
        {
            var d = await Api.Bf<JsonElement>("/me/rudel/raenge").ConfigureAwait(false);
            if (d.TryGetProperty("moeglicheRechte", out var r) && r.ValueKind == JsonValueKind.Array)
                return JsonSerializer.Deserialize<List<RechtD>>(r, Opt) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// null means success. On success RefreshNow is called so the snapshot reflects the change
    /// without waiting for the next period. On an exception its message is returned and no refresh
    /// happens.
    /// </summary>
    private async Task<string?> Tu(Func<Task> fn)
    { try { await fn().ConfigureAwait(false); RefreshNow(); return null; } catch (Exception e) { return e.Message; } }

    /// <summary>Rang anlegen/ändern; Fehlertext (null bei Erfolg).</summary>
    public Task<string?> RangSetzen(int stufe, string name, IReadOnlyList<string> rechte) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/raenge/{stufe}", HttpMethod.Put, new { name, rechte }));
    /// <summary>
    /// The rank level in the path selects the same resource that RangSetzen writes with PUT.
    /// </summary>
    public Task<string?> RangLoeschen(int stufe) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/raenge/{stufe}", HttpMethod.Delete));
    public Task<string?> FehdeBeantragen(string gegenRudelId, string grund, string ziel) =>
        Tu(() => Api.Bf<JsonElement>("/me/rudel/fehden", HttpMethod.Post, new { gegenRudelId, grund, ziel }));

    /// <summary>Alle Rudel (Fehden-Ziel) — aus /rudel/sync.</summary>
    public sealed record RudelKurz(string Id, string Name);
    /// <summary>
    /// Accepts either a bare array or an object, taking the first array-valued key in the order
    /// rudel, items, list, fraktionen. If none match, arr stays the object and the list stays
    /// empty.
    /// </summary>
    public async Task<List<RudelKurz>> AlleRudel()
    {
        var liste = new List<RudelKurz>();
        try
        {
            var d = await Api.Bf<JsonElement>("/rudel/sync").ConfigureAwait(false);
            var arr = d;
            if (d.ValueKind == JsonValueKind.Object)
                foreach (var k in new[] { "rudel", "items", "list", "fraktionen" })
                    if (d.TryGetProperty(k, out var sub) && sub.ValueKind == JsonValueKind.Array) { arr = sub; break; }
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (var r in arr.EnumerateArray())
                {
                    // Packs whose status is "aufgeloest" are left out of the target list.
                    if (Str(r, "status") == "aufgeloest") continue;
                    // The first non-empty of id, rudelId, fraktionId is used as the identifier.
                    var id = Str(r, "id"); if (id.Length == 0) id = Str(r, "rudelId"); if (id.Length == 0) id = Str(r, "fraktionId");
                    var nm = Str(r, "name"); if (nm.Length == 0) nm = Str(r, "rudelName");
                    // Entries without any identifier are dropped, and the name falls back to the
                    // id, so {"rudelId":"r7"} becomes ("r7", "r7").
                    if (id.Length > 0) liste.Add(new RudelKurz(id, nm.Length > 0 ? nm : id));
                }
        }
        catch { }
        return liste;
        // Reads a string field the same way S does: "" for missing or non-string values.
        static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// The steamId is URI-escaped because it forms a path segment.
    /// </summary>
    public Task<string?> Entfernen(string steamId) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/mitglieder/{Uri.EscapeDataString(steamId)}", HttpMethod.Delete));

    public Task<string?> Einstufen(string steamId, int stufe)
    {
        // Only levels 2 through 13 reach the server; 1, 0 or 14 return this message without any
        // request, and every request sends alpha = false.
        if (stufe is < 2 or > 13) return Task.FromResult<string?>("Stufe 1 (Alpha) wird nur über die Companion vergeben.");
        return Tu(() => Api.Bf<JsonElement>(
            $"/me/rudel/mitglieder/{Uri.EscapeDataString(steamId)}/stufe", HttpMethod.Post, new { stufe, alpha = false }));
    }

    // ---- Einladungen (ankommend + ausgehend) ------------------------------

    /// <summary>Lädt einen Spieler ins eigene Rudel ein.</summary>
    public Task<string?> Einladen(string steamId) =>
        Tu(() => Api.Bf<JsonElement>("/me/rudel/einladungen",
            HttpMethod.Post, new { steamId }));
    /// <summary>
    /// An outgoing invitation is withdrawn by the invitee's steamId, while incoming ones below are
    /// accepted or declined by the inviting pack's rudelId.
    /// </summary>
    public Task<string?> EinladungZurueck(string steamId) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/einladungen/{Uri.EscapeDataString(steamId)}", HttpMethod.Delete));
    public Task<string?> EinladungAnnehmen(string rudelId) =>
        Tu(() => Api.Bf<JsonElement>($"/me/einladungen/{Uri.EscapeDataString(rudelId)}/annehmen", HttpMethod.Post, new { }));
    public Task<string?> EinladungAblehnen(string rudelId) =>
        Tu(() => Api.Bf<JsonElement>($"/me/einladungen/{Uri.EscapeDataString(rudelId)}", HttpMethod.Delete));

    /// <summary>Verlässt das eigene Rudel.</summary>
    public Task<string?> Austreten() =>
        Tu(() => Api.Bf<JsonElement>("/me/rudel/austreten", HttpMethod.Post, new { }));

    public Task<string?> Spenden(long knochen)
    {
        // Bones are converted with the rate from the last snapshot: 5 bones at 10 points each send
        // punkte = 50. A result of zero or less returns null, like a success, without a request.
        var punkte = knochen * State.PunkteJeKnochen;
        if (punkte <= 0) return Task.FromResult<string?>(null);
        return Tu(() => Api.Bf<JsonElement>("/me/rudel/spende", HttpMethod.Post, new { punkte }));
    }

    public async Task<List<BuchungD>> Kassenbuch()
    {
        var list = new List<BuchungD>();
        try
        {
            // The query asks for at most 40 entries; delta and saldo are read as float and
            // truncated to long.
            var d = await Api.Bf<JsonElement>("/me/rudel/kassenbuch?limit=40").ConfigureAwait(false);
            if (d.TryGetProperty("buchungen", out var B) && B.ValueKind == JsonValueKind.Array)
                foreach (var b in B.EnumerateArray())
                    list.Add(new BuchungD((long)N(b, "delta"), (long)N(b, "saldo"),
                        S(b, "grund"), S(b, "notiz"), S(b, "wer"), S(b, "zeitpunkt")));
        }
        catch { }
        return list;
    }

    public async Task<List<BlacklistD>> Blacklist()
    {
        var list = new List<BlacklistD>();
        try
        {
            var d = await Api.Bf<JsonElement>("/me/rudel/blacklist").ConfigureAwait(false);
            if (d.TryGetProperty("eintraege", out var E) && E.ValueKind == JsonValueKind.Array)
                foreach (var b in E.EnumerateArray())
                    list.Add(new BlacklistD(S(b, "art"), S(b, "ziel"), S(b, "name"), S(b, "grund")));
        }
        catch { }
        return list;
    }
    /// <summary>
    /// art, ziel and grund go in the request body; the pair art/ziel is also what
    /// BlacklistEntfernen uses in its path.
    /// </summary>
    public Task<string?> BlacklistSetzen(string art, string ziel, string grund) =>
        Tu(() => Api.Bf<JsonElement>("/me/rudel/blacklist", HttpMethod.Post, new { art, ziel, grund }));
    public Task<string?> BlacklistEntfernen(string art, string ziel) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/blacklist/{art}/{Uri.EscapeDataString(ziel)}", HttpMethod.Delete));

    // ---- Quests des Rudels -------------------------------------------------

    /// <summary>Die Quest-Kategorien des Masters.</summary>
    public async Task<List<QuestKategorieD>> QuestKategorien()
    {
        var list = new List<QuestKategorieD>();
        try
        {
            // Any failure or a missing "kategorien" array gives an empty list; the flags are true
            // only for a literal JSON true.
            var d = await Api.Bf<JsonElement>("/rudel/quest-kategorien").ConfigureAwait(false);
            if (d.TryGetProperty("kategorien", out var A) && A.ValueKind == JsonValueKind.Array)
                foreach (var r in A.EnumerateArray())
                    list.Add(new QuestKategorieD(S(r, "id"), S(r, "label"),
                        B(r, "automatisch"), B(r, "gegenRudel"), S(r, "hinweis")));
        }
        catch { }
        return list;
    }
    /// <summary>
    /// A null zielRudelId is sent as "" rather than null.
    /// </summary>
    public Task<string?> QuestAusschreiben(string kategorie, string titel, string beschreibung,
        long belohnung, float zielGewicht, string zielRudelId) =>
        Tu(() => Api.Bf<JsonElement>("/me/rudel/quests", HttpMethod.Post, new
        {
            kategorie, titel, beschreibung, belohnung, zielGewicht, zielRudelId = zielRudelId ?? "",
        }));
    /// <summary>
    /// The quest id is URI-escaped into the path, as in the other quest calls.
    /// </summary>
    public Task<string?> QuestZurueckziehen(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/quests/{Uri.EscapeDataString(id)}", HttpMethod.Delete));
    public Task<string?> QuestAnnehmen(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/quests/{Uri.EscapeDataString(id)}/annehmen", HttpMethod.Post, new { }));
    public sealed record BoteD(string SteamId, string Name, float Fortschritt, string Status);
    /// <summary>
    /// Loads the participant list for one quest; any failure gives an empty list.
    /// </summary>
    public async Task<List<BoteD>> QuestBoten(string id)
    {
        var list = new List<BoteD>();
        try
        {
            var d = await Api.Bf<JsonElement>($"/me/rudel/quests/{Uri.EscapeDataString(id)}/boten").ConfigureAwait(false);
            if (d.TryGetProperty("boten", out var A) && A.ValueKind == JsonValueKind.Array)
                foreach (var r in A.EnumerateArray())
                    list.Add(new BoteD(S(r, "steamId"), S(r, "name"), N(r, "fortschritt"), S(r, "status")));
        }
        catch { }
        return list;
    }
    /// <summary>
    /// The quest id goes in the path and bote in the body, and a success refreshes the snapshot
    /// through Tu.
    /// </summary>
    public Task<string?> QuestBestaetigen(string id, string bote) =>
        Tu(() => Api.Bf<JsonElement>($"/me/rudel/quests/{Uri.EscapeDataString(id)}/bestaetigen",
            HttpMethod.Post, new { bote }));
}
