/*
 * Polls the friend list, the incoming and outgoing friend requests and the block list, passing
 * 20_000 to the base class as the polling interval, and publishes each result as one FreundeData
 * snapshot through State. Each action method sends one request through Tu, which turns an
 * exception into its message and calls RefreshNow after a success. SchenkRest and Suche return
 * empty results when their request fails.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>Meine Freunde inkl. Anfragen + Sperrliste.</summary>
public sealed class FreundeService : PeriodicService
{
    private volatile FreundeData _state = FreundeData.Empty;
    public FreundeData State => _state;

    public FreundeService(BfClient api, Func<bool> auth) : base(api, auth, 20_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // A failure in the list or the requests call leaves Tick with an exception, and _state
        // keeps its previous value because it is only assigned at the end.
        var l = await Api.Bf<ListeDto>("/me/friends", null, null, false, ct)
            .ConfigureAwait(false);
        var a = await Api.Bf<AnfragenDto>("/me/friends/requests", null, null, false, ct)
            .ConfigureAwait(false);
        // This default lets a failed block request count as an empty block list instead of failing
        // the tick.
        var b = new BlockDto(null);
        try
        {
            b = await Api.Bf<BlockDto>("/me/friends/blocks", null, null, false, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Sperrliste: optional — bei Fehler bleibt sie leer
        }
        // A missing friend list becomes empty. Friends whose Dino value AdminPawn.IstKlasse
        // accepts are copied with `with` and get an empty Dino.
        var freunde = (l.Friends ?? new List<Freund>())
            .Select(f => AdminPawn.IstKlasse(f.Dino) ? f with { Dino = "" } : f).ToList();
        // A single reference assignment replaces the whole snapshot, so a reader of State never
        // sees lists from two different ticks.
        _state = new FreundeData(freunde, a.Incoming ?? new(), a.Outgoing ?? new(),
            b.Blocked ?? new(), l.Max, true);
    }

    public override void ClearState() => _state = FreundeData.Empty;

    private sealed record ListeDto(List<Freund>? Friends, int Max);
    private sealed record AnfragenDto(List<FreundAnfrage>? Incoming, List<FreundAnfrage>? Outgoing);
    private sealed record BlockDto(List<FreundAnfrage>? Blocked);

    // ----- Aktionen (v1) -----

    private async Task<string?> Tu(Func<Task> fn)
    {
        // Returns null on success and the exception message on failure. RefreshNow runs only after
        // a success. None of the action calls passes a cancellation token.
        try { await fn().ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    public Task<string?> Anfragen(string steamId) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/requests", HttpMethod.Post, new { steam_id = steamId }, false));
    /// <summary>
    /// Escaping keeps an id with characters such as '/' inside one path segment.
    /// </summary>
    public Task<string?> Annehmen(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/requests/" + Uri.EscapeDataString(id) + "/accept",
            HttpMethod.Post, null, false));
    public Task<string?> Ablehnen(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/requests/" + Uri.EscapeDataString(id) + "/decline",
            HttpMethod.Post, null, false));
    public Task<string?> Entfernen(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/" + Uri.EscapeDataString(id), HttpMethod.Delete, null, false));

    /// <summary>Punktgeschenk.</summary>
    public Task<string?> SchenkePunkte(string id, long amount) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/" + Uri.EscapeDataString(id) + "/gift/points",
            HttpMethod.Post, new { amount }, false));

    /// <summary>Token-Geschenk.</summary>
    public Task<string?> SchenkeToken(string id, string type, long amount) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/" + Uri.EscapeDataString(id) + "/gift/token",
            HttpMethod.Post, new { type, amount }, false));

    /// <summary>Restkontingent je Token-Art (type → left).</summary>
    public async Task<Dictionary<string, long>> SchenkRest()
    {
        var dict = new Dictionary<string, long>();
        try
        {
            var r = await Api.Bf<JsonElement>("/me/friends/gifts/limits", null, null, false)
                .ConfigureAwait(false);
            // Only numeric values under "left" are kept: {"left":{"a":3,"b":"x"}} gives {a:3}. A
            // fractional number makes GetInt64 throw, and the catch then returns the entries read
            // before it.
            if (r.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.Object)
                foreach (var p in left.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number) dict[p.Name] = p.Value.GetInt64();
        }
        catch {}
        return dict;
    }
    public Task<string?> Zurueckziehen(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/requests/" + Uri.EscapeDataString(id), HttpMethod.Delete, null, false));
    public Task<string?> Blocken(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/" + Uri.EscapeDataString(id) + "/block", HttpMethod.Post, null, false));
    public Task<string?> Entblocken(string id) => Tu(() =>
        Api.Bf<JsonElement>("/me/friends/" + Uri.EscapeDataString(id) + "/block", HttpMethod.Delete, null, false));

    public async Task<List<SucheTreffer>> Suche(string q)
    {
        q = q.Trim();
        // After trimming, a query shorter than two characters returns an empty list without
        // sending a request.
        if (q.Length < 2) return new();
        try
        {
            var r = await Api.Bf<JsonElement>("/me/friends/search?q=" + Uri.EscapeDataString(q), null, null, false)
                .ConfigureAwait(false);
            // The "players" array is read with case-insensitive property matching. A missing
            // array, a non-array value or a failed request gives an empty list.
            return r.TryGetProperty("players", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.Deserialize<List<SucheTreffer>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
                : new();
        }
        catch { return new(); }
    }
}
