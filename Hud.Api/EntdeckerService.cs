/*
 * Keeps a snapshot of the player's explorer quest, read from the "/me/quest" endpoint, and offers
 * actions to roll a new quest or unlock a hint. The base class is given the client, the auth check
 * and an interval of 5000. Tick refetches on every call while the quest is active, and otherwise
 * at most once per 29 seconds. Lies turns the JSON into an EntdeckerData. The actions run through
 * Tu, which lets one action run at a time and then calls Neu to force an immediate refetch.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Immutable quest snapshot built only by Lies; RewardNow falls back to Reward when the server
/// omits it.
/// </summary>
public sealed record EntdeckerQuest(
    string Status, string ImageUrl, int RadiusM, string Difficulty,
    long Reward, long RewardNow,
    DateTimeOffset? ExpiresAt, DateTimeOffset? HintAvailableAt, bool HintUnlocked, float? Heat,
    DateTimeOffset? FoundAt, string PlaceName, int HintCostPct, int? Finds,
    string FailReason, DateTimeOffset? StartedAt)
{
    /// <summary>Wechselt mit jedem neuen Ziel.</summary>
    public string Schluessel => $"{ImageUrl}|{ExpiresAt?.ToUnixTimeSeconds()}";
}

public sealed record EntdeckerData(bool Loaded, EntdeckerQuest? Quest, IReadOnlyList<string> AvailableTypes)
{
    /// <summary>
    /// Unloaded state with no quest; also restored by ClearState.
    /// </summary>
    public static readonly EntdeckerData Empty = new(false, null, Array.Empty<string>());
}

public sealed class EntdeckerService : PeriodicService
{
    private volatile bool _busy;

    public EntdeckerData State => _state;
    public bool Busy => _busy;

    private volatile EntdeckerData _state = EntdeckerData.Empty;
    /// <summary>
    /// Starting at -60000 makes the first Tick fetch at once, since TickCount64 minus -60000 is at
    /// least 60000, above the 29000 threshold.
    /// </summary>
    private long _letzterAbruf = -60_000;

    public EntdeckerService(BfClient api, Func<bool> auth) : base(api, auth, 5000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var aktiv = _state.Quest?.Status == "active";
        // Example: last fetch at 100000 ms, now 120000 ms gives 20000 < 29000, so an inactive
        // quest is not refetched yet.
        var frueh = Environment.TickCount64 - Interlocked.Read(ref _letzterAbruf) < 29_000;
        if (!aktiv && frueh) return;
        // The timestamp is set before the request, so a failing request still holds off the next
        // fetch.
        Interlocked.Exchange(ref _letzterAbruf, Environment.TickCount64);
        var d = await Api.V2<JsonElement>("/me/quest", ct: ct).ConfigureAwait(false);
        _state = Lies(d);
    }

    internal static EntdeckerData Lies(JsonElement d)
    {
        var avail = JsonLesen.Liste(d, "available_types").Select(t => t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "")
                     .Where(t => t.Length > 0).ToList();
        EntdeckerQuest? quest = null;
        // The explorer block may sit at the response root or under "active"; both shapes are read
        // through the same container.
        var aktiv = JsonLesen.Feld(d, "explorer").ValueKind == JsonValueKind.Object ? d : JsonLesen.Feld(d, "active");
        var cont = JsonLesen.Feld(aktiv, "explorer");
        if (cont.ValueKind != JsonValueKind.Object)
            return new EntdeckerData(true, null, avail);
        var typ = JsonLesen.Text(aktiv, "type");
        // An untyped quest counts as an explorer quest; any other type yields no quest.
        if (!string.IsNullOrEmpty(typ) && typ != "explorer")
            return new EntdeckerData(true, null, avail);
        // Heat is null when missing or not a number, otherwise clamped into 0..1.
        float? heat = JsonLesen.Feld(cont, "heat").ValueKind == JsonValueKind.Number ? (float)Math.Clamp(JsonLesen.Zahl(cont, "heat"), 0d, 1d) : null;
        var reward = (long)JsonLesen.Zahl(cont, "reward");
        var status = JsonLesen.Text(aktiv, "status");
        quest = new EntdeckerQuest(
            string.IsNullOrEmpty(status) ? "active" : status,
            JsonLesen.Text(cont, "image_url"), JsonLesen.GanzzahlOderNull(cont, "radius_m") ?? 0, JsonLesen.Text(cont, "difficulty"),
            reward,
            JsonLesen.Feld(cont, "reward_now").ValueKind == JsonValueKind.Number ? (long)JsonLesen.Zahl(cont, "reward_now") : reward,
            JsonLesen.Zeit(cont, "expires_at"), JsonLesen.Zeit(cont, "hint_available_at"),
            JsonLesen.Wahr(cont, "hint_unlocked"), heat, JsonLesen.Zeit(cont, "found_at"),
            JsonLesen.Text(cont, "place_name"), JsonLesen.GanzzahlOderNull(cont, "hint_cost_pct") ?? 30,
            JsonLesen.GanzzahlOderNull(cont, "finds_total") ?? JsonLesen.GanzzahlOderNull(cont, "found_count"),
            JsonLesen.Text(cont, "fail_reason") is { Length: > 0 } fr ? fr : JsonLesen.Text(aktiv, "reason"),
            JsonLesen.Zeit(cont, "started_at") ?? JsonLesen.Zeit(aktiv, "started_at"));
        return new EntdeckerData(true, quest, avail);
    }

    public override void ClearState() { _state = EntdeckerData.Empty; }

    private async Task<string?> Tu(Func<Task> fn)
    {
        // A second action while one runs is dropped and also yields null.
        if (_busy) return null;
        _busy = true;
        // Null means success; on failure two error codes get fixed messages, others show the
        // server message.
        try { await fn().ConfigureAwait(false); Neu(); return null; }
        catch (Exception ex) { var (msg, code) = JsonLesen.Fehler(ex); return code switch { "no_place" => "Gerade ist kein neuer Ort frei. Versuch es später noch einmal.", "too_early" => "Der Hinweis lässt sich noch nicht freischalten.", _ => msg }; }
        finally { _busy = false; }
    }

    public Task<string?> Wuerfeln() => Tu(() => Api.V2<JsonElement>("/me/quest", HttpMethod.Post, new { type = "explorer" }));
    public Task<string?> Hinweis() => Tu(() => Api.V2<JsonElement>("/me/quest/hints", HttpMethod.Post));

    /// <summary>
    /// Resetting the timestamp to -60000 makes the next Tick fetch even when no quest is active.
    /// </summary>
    public void Neu() { Interlocked.Exchange(ref _letzterAbruf, -60_000); RefreshNow(); }
}
