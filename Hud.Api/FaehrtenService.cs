using System.Collections.Concurrent;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Die Fährtenbuch-Ansicht (`/me/travel`): die Strecken je Kategorie, die Wochenpunkte,
/// die Route für die Karte, die Titel und die Meilensteine des gewählten Tieres. Beim Wechsel des
/// Tieres kommt `dino_id` mit; die Bestenliste ist eine eigene Abfrage (`/leaderboard/travel`).</summary>
public sealed class FaehrtenService : PeriodicService
{
    private volatile Faehrtenbuch _state = Faehrtenbuch.Empty;
    public Faehrtenbuch State => _state;

    /// <summary>„Nach dem Spiel“: eben erreichte Meilensteine der Fährten — ausgewertet zwischen
    /// den letzten Ständen desselben Tieres (beim ersten Stand eines Tieres nichts, nur die Startlinie).</summary>
    public ConcurrentQueue<FbNeu> Neu { get; } = new();

    // flüchtig: der 30-s-Takt liest ihn vom Threadpool, der Endpunkt setzt ihn vom Handler
    private volatile string? _wahl;
    public string? Wahl { get => _wahl; set { _wahl = value; RefreshNow(); } }

    // letzter gesehener Meilenstein-Satz je Tier
    private readonly Dictionary<string, HashSet<string>> _gesehen = new();

    public FaehrtenService(BfClient api, Func<bool> auth) : base(api, auth, 30000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var wahl = _wahl;
        JsonElement d;
        try
        {
            d = await Api.Bf<JsonElement>("/me/travel" + (wahl is { Length: > 0 } ? "?dino_id=" + Uri.EscapeDataString(wahl) : ""), ct: ct).ConfigureAwait(false);
        }
        catch (BfException ex) when (ex.Status == 404)
        {
            // Tier nicht mehr vorhanden → zurück auf die Ansicht ohne gewähltes Tier, sonst als fehlend markieren
            if (wahl is not null) { _wahl = null; RefreshNow(); }
            else _state = Faehrtenbuch.Empty with { Loaded = true, Fehlt = true };
            return;
        }
        if (_wahl != wahl) return;        // während der Anfrage gewählt → der Ersatz-Tick räumt auf

        var dinos = J.A(d, "dinos").Select(x => new FbDino(J.S(x, "dino_id"), J.S(x, "name"), J.S(x, "species"), J.S(x, "status"), J.B(x, "active")))
            .Where(x => x.DinoId.Length > 0).ToList();
        var cats = new Dictionary<string, FbBereich>();
        var katsEl = J.O(d, "categories");
        foreach (var k in Faehrtenbuch.Kategorien)
        {
            var c = J.O(katsEl, k);
            cats[k] = new FbBereich(J.D(c, "week_m"), J.D(c, "total_m"), J.NI(c, "rank_week"), J.NI(c, "rank_total"));
        }
        var milestones = new Dictionary<string, List<FbMeilenstein>>();
        var mEl = J.O(d, "milestones");
        if (mEl.ValueKind == JsonValueKind.Object)
            foreach (var p in mEl.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array)
                    milestones[p.Name] = p.Value.EnumerateArray()
                        .Select(m => new FbMeilenstein(J.S(m, "milestone_id"), J.D(m, "km"), (long)J.D(m, "points"), J.T(m, "reached_at")))
                        .OrderBy(m => m.Km).ToList();     // nach Kilometern sortiert
        var route = new List<FbPunkt>();
        foreach (var p in J.A(d, "route"))
            if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
                && p[0].ValueKind == JsonValueKind.Number && p[1].ValueKind == JsonValueKind.Number)
                route.Add(new FbPunkt(p[0].GetSingle(), p[1].GetSingle(), p.GetArrayLength() > 2 && p[2].ValueKind == JsonValueKind.String ? p[2].GetString() ?? "walk" : "walk"));
        var titles = J.A(d, "titles").Select(t => new FbTitel(J.S(t, "category"), J.NI(t, "place") ?? 0, J.S(t, "title"), J.S(t, "player_name"), J.S(t, "dino_name"), J.S(t, "species"), J.B(t, "mine"))).ToList();

        // Neue Meilensteine gegen den letzten Stand desselben Tieres — erst NACH dem Abwurf
        // fortschreiben, sonst wirft der nächste Stand sie noch einmal
        var dinoId = J.S(d, "dino_id");
        var alle = milestones.SelectMany(kv => kv.Value.Where(m => m.ReachedAt is not null).Select(m => (cat: kv.Key, m))).ToList();
        if (dinoId.Length > 0)
        {
            lock (_gesehen)
            {
                if (_gesehen.TryGetValue(dinoId, out var vorher))
                {
                    var name = dinos.FirstOrDefault(x => x.DinoId == dinoId)?.Name ?? "";
                    foreach (var (cat, m) in alle)
                        if (!vorher.Contains(cat + "|" + m.Id + "|" + m.ReachedAt)) Neu.Enqueue(new FbNeu(name, cat, m.Km, m.Points));
                }
                _gesehen[dinoId] = alle.Select(e => e.cat + "|" + e.m.Id + "|" + e.m.ReachedAt).ToHashSet();
            }
        }
        _state = new Faehrtenbuch(true, dinoId, dinos, J.B(d, "can_fly"), cats, milestones, (long)J.D(d, "week_points"),
            route, titles, J.S(d, "week_start"), J.T(d, "week_end_at"), false);
    }

    public override void ClearState()
    {
        _state = Faehrtenbuch.Empty;
        lock (_gesehen) _gesehen.Clear();
    }

    /// <summary>Die Bestenliste einer Fährtenkategorie — meine Zeilen immer mit, auch wenn die
    /// bloße Länge nicht reicht.</summary>
    public async Task<FbRangliste> Rangliste(string category, string scope, int limit = 50)
    {
        try
        {
            var d = await Api.Bf<JsonElement>($"/leaderboard/travel?category={Uri.EscapeDataString(category)}&scope={scope}&limit={limit}").ConfigureAwait(false);
            return new FbRangliste(J.A(d, "rows").Select(ToZeile).ToList(), J.A(d, "mine").Select(ToZeile).ToList());
        }
        catch { return new FbRangliste(Array.Empty<FbRangZeile>(), Array.Empty<FbRangZeile>()); }
    }

    private static FbRangZeile ToZeile(JsonElement r) => new(
        J.NI(r, "rank") ?? 0, J.S(r, "dino_id"), J.S(r, "dino_name"), J.S(r, "species"), J.S(r, "player_name"),
        J.D(r, "distance_m"), J.NI(r, "trend"), J.B(r, "mine"));

    /// <summary>Bestenliste der Errungenschaften (über `/v2`).</summary>
    public async Task<ErfolgRangliste> ErfolgeRangliste(string scope, int limit = 50)
    {
        try
        {
            var d = await Api.V2<JsonElement>($"/leaderboard/achievements?scope={scope}&limit={limit}").ConfigureAwait(false);
            var me = J.O(d, "me");
            return new ErfolgRangliste(J.A(d, "items").Select(ToErfolg).ToList(),
                me.ValueKind == JsonValueKind.Object ? ToErfolg(me) : null);
        }
        catch { return new ErfolgRangliste(Array.Empty<ErfolgZeile>(), null); }
    }

    private static ErfolgZeile ToErfolg(JsonElement r) => new(
        J.NI(r, "rank") ?? 0, J.S(r, "name"), (long)J.D(r, "points"), J.NI(r, "count") ?? 0, J.S(r, "title"));
}

public sealed record ErfolgZeile(int Rank, string Name, long Points, int Count, string Title);
public sealed record ErfolgRangliste(IReadOnlyList<ErfolgZeile> Rows, ErfolgZeile? Me);
