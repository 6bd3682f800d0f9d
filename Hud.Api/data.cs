/*
 * Keeps a snapshot of the player's dino group from "/ovgroup", refreshed on each Tick of the
 * periodic base service, and wraps the group actions. Each Tick builds a new GruppeData and swaps
 * it in whole, so readers of State see one consistent snapshot. ClearState resets it to Empty. The
 * invitable-player list is read from loosely typed JSON with its own tolerant helpers. Actions run
 * through Tu, which calls RefreshNow after success so the snapshot catches up.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;

namespace Hud.Api;
// Dino-Gruppe: Datenhaltung.
public sealed record GruppeData(
    string GroupId, bool MeLead, IReadOnlyList<OvMitglied> Members, IReadOnlyList<OvEinladung> Invites, bool Loaded)
{
    public bool MeCanInvite { get; init; } = true;
    public double Points { get; init; } = 0; public double PointsMax { get; init; } = 10; public double PointsMinGrow { get; init; } = 0.7;
    /// <summary>
    /// Loaded false marks that no response has arrived yet. The init defaults (10 max points, 0.7
    /// min grow) match the fallbacks Tick applies.
    /// </summary>
    public static readonly GruppeData Empty = new(null, false, Array.Empty<OvMitglied>(), Array.Empty<OvEinladung>(), false);
}

public sealed class GruppeService : PeriodicService
{
    public GruppeData State => _state;
    /// <summary>
    /// It is volatile so a snapshot written by a tick is visible to threads reading State. The
    /// record is replaced, never changed in place.
    /// </summary>
    private volatile GruppeData _state = GruppeData.Empty;
    public GruppeService(BfClient api, Func<bool> auth) : base(api, auth, 15_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var d = await Api.Bf<Dto>("/ovgroup", ct: ct).ConfigureAwait(false);
        // Missing lists become empty so consumers need no null checks. Loaded true separates a
        // fetched empty group from Empty. If Bf throws, the previous snapshot stays in place.
        _state = new GruppeData(d.GroupId, d.MeLead, d.Members ?? new List<OvMitglied>(), d.Invites ?? new List<OvEinladung>(), true)
        {
            MeCanInvite = d.MeCanInvite ?? (d.GroupId == null || d.MeLead), // alter Welt-API-Stand: Lead oder ohne Gruppe
            Points = d.Points ?? 0, PointsMax = d.PointsMax ?? 10, PointsMinGrow = d.PointsMinGrow ?? 0.7,
        };
    }
    public override void ClearState() => _state = GruppeData.Empty;

    /// <summary>
    /// Nullable fields let Tick tell a missing value from zero or false, so it can apply its
    /// defaults.
    /// </summary>
    private sealed record Dto(string GroupId, bool MeLead, bool? MeCanInvite, List<OvMitglied> Members,
        List<OvEinladung> Invites,
        double? Points, double? PointsMax, double? PointsMinGrow);

    // Einladbare Spieler: {players:[...], rules:{...}}.
    public async Task<(List<OvEinladbar> Players, OvEinladeRegeln Rules)> Einladbare()
    {
        var liste = new List<OvEinladbar>();
        try
        {
            var d = await Api.Bf<JsonElement>("/ovgroup/invitable").ConfigureAwait(false);
            // A non-object response gives the same result as an exception: an empty list and null
            // rules.
            if (d.ValueKind != JsonValueKind.Object) return (liste, null);
            // Non-object entries are skipped. Missing strings become "" and a missing distance
            // becomes null, so {"name":"X"} yields ("", "X", "", null).
            if (Feld(d, "players") is { } pl && pl.ValueKind == JsonValueKind.Array)
                foreach (var it in pl.EnumerateArray())
                    if (it.ValueKind == JsonValueKind.Object)
                        liste.Add(new OvEinladbar(Text(it, "steamId"), Text(it, "name"), Text(it, "dino"),
                            Zahl(it, "distanceM", "distance_m")));
            // This stays null when "rules" is absent, so callers must handle null Rules even on
            // success.
            OvEinladeRegeln regeln = null;
            if (Feld(d, "rules") is { } rl && rl.ValueKind == JsonValueKind.Object)
                regeln = new OvEinladeRegeln(Zahl(rl, "rangeM", "range_m"), Zahl(rl, "pointsMax", "points_max"),
                    Text(rl, "dietRule", "diet_rule"), Text(rl, "text"));
            return (liste, regeln);
        }
        catch { return (liste, null); }
    }
    // Suche mit mehreren Feldnamen, aber ohne Groß-/Kleinschreibung der Eigenschaft.
    private static JsonElement? Feld(JsonElement o, params string[] namen)
    { foreach (var p in o.EnumerateObject()) foreach (var n in namen) if (p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) return p.Value; return null; }
    // Feldwert als string (leer wenn fehlt/anderer Typ). Mehrere Feldnamen werden prüfend angeboten.
    private static string Text(JsonElement o, params string[] namen) => Feld(o, namen) is { ValueKind: JsonValueKind.String } v ? (v.GetString() ?? "") : "";
    // Zahl als double? (null wenn fehlt/anderer Typ).
    private static double? Zahl(JsonElement o, params string[] namen) => Feld(o, namen) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : (double?)null;
    // Gruppenaktionen: null bei Erfolg, sonst Fehlermeldung.
    private async Task<string> Tu(Func<Task> fn) { try { await fn().ConfigureAwait(false); RefreshNow(); return null; } catch (Exception e) { return e.Message; } }
    /// <summary>
    /// The response body is ignored. Only whether Bf throws decides between null and the error
    /// message.
    /// </summary>
    public Task<string> Einladen(string steamId) => Tu(() => Api.Bf<JsonElement>("/ovgroup/invite", HttpMethod.Post, new { steamId = steamId }));
    public Task<string> Annehmen(string gid) => Tu(() => Api.Bf<JsonElement>("/ovgroup/accept", HttpMethod.Post, new { groupId = gid }));
    public Task<string> Ablehnen(string gid) => Tu(() => Api.Bf<JsonElement>("/ovgroup/decline", HttpMethod.Post, new { groupId = gid }));
    public Task<string> Entfernen(string steamId) => Tu(() => Api.Bf<JsonElement>("/ovgroup/remove", HttpMethod.Post, new { steamId = steamId }));
    public Task<string> Verlassen() => Tu(() => Api.Bf<JsonElement>("/ovgroup/leave", HttpMethod.Post, new { }));
    public Task<string> Einladerecht(string steamId, bool canInvite) => Tu(() => Api.Bf<JsonElement>("/ovgroup/rights", HttpMethod.Post, new { steamId = steamId, canInvite = canInvite }));
    public Task<string> LeadUebergeben(string steamId) => Tu(() => Api.Bf<JsonElement>("/ovgroup/transfer", HttpMethod.Post, new { steamId = steamId }));
}
/// <summary>
/// The positional record gives value equality over all four fields.
/// </summary>
public sealed record Freund(string SteamId, string Name, bool Online, string Dino);
