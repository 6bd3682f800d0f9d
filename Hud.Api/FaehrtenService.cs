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
    /// <summary>
    /// Every set triggers a refresh, even when the value is unchanged.
    /// </summary>
    public string? Wahl { get => _wahl; set { _wahl = value; RefreshNow(); } }

    // letzter gesehener Meilenstein-Satz je Tier
    private readonly Dictionary<string, HashSet<string>> _gesehen = new();

    public FaehrtenService(BfClient api, Func<bool> auth) : base(api, auth, 30000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // A snapshot, so the request, the 404 handling and the staleness check all use the same
        // selection.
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

        var dinos = JsonLesen.Liste(d, "dinos").Select(x => new FbDino(JsonLesen.Text(x, "dino_id"), JsonLesen.Text(x, "name"), JsonLesen.Text(x, "species"), JsonLesen.Text(x, "status"), JsonLesen.Wahr(x, "active")))
            .Where(x => x.DinoId.Length > 0).ToList();
        var cats = new Dictionary<string, FbBereich>();
        var katsEl = JsonLesen.Feld(d, "categories");
        // Every fixed category gets an entry, even when the response lacks it.
        foreach (var k in Faehrtenbuch.Kategorien)
        {
            var c = JsonLesen.Feld(katsEl, k);
            cats[k] = new FbBereich(JsonLesen.Zahl(c, "week_m"), JsonLesen.Zahl(c, "total_m"), JsonLesen.GanzzahlOderNull(c, "rank_week"), JsonLesen.GanzzahlOderNull(c, "rank_total"));
        }
        var milestones = new Dictionary<string, List<FbMeilenstein>>();
        var mEl = JsonLesen.Feld(d, "milestones");
        if (mEl.ValueKind == JsonValueKind.Object)
            foreach (var p in mEl.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array)
                    milestones[p.Name] = p.Value.EnumerateArray()
                        .Select(m => new FbMeilenstein(JsonLesen.Text(m, "milestone_id"), JsonLesen.Zahl(m, "km"), (long)JsonLesen.Zahl(m, "points"), JsonLesen.Zeit(m, "reached_at")))
                        .OrderBy(m => m.Km).ToList();     // nach Kilometern sortiert
        var route = new List<FbPunkt>();
        // A point needs at least two numbers. A string third element is its kind, otherwise
        // "walk": [3, 4, "swim"] is swim and [3, 4] is walk.
        foreach (var p in JsonLesen.Liste(d, "route"))
            if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2
                && p[0].ValueKind == JsonValueKind.Number && p[1].ValueKind == JsonValueKind.Number)
                route.Add(new FbPunkt(p[0].GetSingle(), p[1].GetSingle(), p.GetArrayLength() > 2 && p[2].ValueKind == JsonValueKind.String ? p[2].GetString() ?? "walk" : "walk"));
        var titles = JsonLesen.Liste(d, "titles").Select(t => new FbTitel(JsonLesen.Text(t, "category"), JsonLesen.GanzzahlOderNull(t, "place") ?? 0, JsonLesen.Text(t, "title"), JsonLesen.Text(t, "player_name"), JsonLesen.Text(t, "dino_name"), JsonLesen.Text(t, "species"), JsonLesen.Wahr(t, "mine"))).ToList();

        // Neue Meilensteine gegen den letzten Stand desselben Tieres — erst NACH dem Abwurf
        // fortschreiben, sonst wirft der nächste Stand sie noch einmal
        var dinoId = JsonLesen.Text(d, "dino_id");
        // Only reached milestones count. The key includes reached_at, so a changed timestamp
        // counts as a new milestone.
        var alle = milestones.SelectMany(kv => kv.Value.Where(m => m.ReachedAt is not null).Select(m => (cat: kv.Key, m))).ToList();
        // A response without dino_id leaves the history untouched and queues nothing.
        if (dinoId.Length > 0)
        {
            // Locked because ClearState can clear the history from another thread.
            lock (_gesehen)
            {
                // For the first state of a dino, only the baseline is recorded and nothing is
                // queued.
                if (_gesehen.TryGetValue(dinoId, out var vorher))
                {
                    var name = dinos.FirstOrDefault(x => x.DinoId == dinoId)?.Name ?? "";
                    foreach (var (cat, m) in alle)
                        if (!vorher.Contains(cat + "|" + m.Id + "|" + m.ReachedAt)) Neu.Enqueue(new FbNeu(name, cat, m.Km, m.Points));
                }
                // The set is replaced, not merged, so a milestone that disappears and later
                // reappears is queued again.
                _gesehen[dinoId] = alle.Select(e => e.cat + "|" + e.m.Id + "|" + e.m.ReachedAt).ToHashSet();
            }
        }
        _state = new Faehrtenbuch(true, dinoId, dinos, JsonLesen.Wahr(d, "can_fly"), cats, milestones, (long)JsonLesen.Zahl(d, "week_points"),
            route, titles, JsonLesen.Text(d, "week_start"), JsonLesen.Zeit(d, "week_end_at"), false);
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
            // Any failure, 404 included, comes back as two empty lists.
            var d = await Api.Bf<JsonElement>($"/leaderboard/travel?category={Uri.EscapeDataString(category)}&scope={scope}&limit={limit}").ConfigureAwait(false);
            return new FbRangliste(JsonLesen.Liste(d, "rows").Select(ToZeile).ToList(), JsonLesen.Liste(d, "mine").Select(ToZeile).ToList());
        }
        catch { return new FbRangliste(Array.Empty<FbRangZeile>(), Array.Empty<FbRangZeile>()); }
    }

    private static FbRangZeile ToZeile(JsonElement r) => new(
        JsonLesen.GanzzahlOderNull(r, "rank") ?? 0, JsonLesen.Text(r, "dino_id"), JsonLesen.Text(r, "dino_name"), JsonLesen.Text(r, "species"), JsonLesen.Text(r, "player_name"),
        JsonLesen.Zahl(r, "distance_m"), JsonLesen.GanzzahlOderNull(r, "trend"), JsonLesen.Wahr(r, "mine"));

    /// <summary>Bestenliste der Errungenschaften (über `/v2`).</summary>
    public async Task<ErfolgRangliste> ErfolgeRangliste(string scope, int limit = 50)
    {
        try
        {
            // Failures come back as an empty list with no own row, the same as a real empty
            // result.
            var d = await Api.V2<JsonElement>($"/leaderboard/achievements?scope={scope}&limit={limit}").ConfigureAwait(false);
            var me = JsonLesen.Feld(d, "me");
            return new ErfolgRangliste(JsonLesen.Liste(d, "items").Select(ToErfolg).ToList(),
                me.ValueKind == JsonValueKind.Object ? ToErfolg(me) : null);
        }
        catch { return new ErfolgRangliste(Array.Empty<ErfolgZeile>(), null); }
    }

    private static ErfolgZeile ToErfolg(JsonElement r) => new(
        JsonLesen.GanzzahlOderNull(r, "rank") ?? 0, JsonLesen.Text(r, "name"), (long)JsonLesen.Zahl(r, "points"), JsonLesen.GanzzahlOderNull(r, "count") ?? 0, JsonLesen.Text(r, "title"));
}

public sealed record ErfolgZeile(int Rank, string Name, long Points, int Count, string Title);
public sealed record ErfolgRangliste(IReadOnlyList<ErfolgZeile> Rows, ErfolgZeile? Me);
