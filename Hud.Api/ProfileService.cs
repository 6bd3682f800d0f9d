/*
 * Three pollers built on PeriodicService, each fetching one endpoint and replacing a whole
 * snapshot in a volatile field, so readers on other threads see either the old value or the new
 * one. Profile and server status refresh every 30 seconds and activity every 60 seconds.
 * ClearState resets each poller to its empty value.
 */
using System.Text.Json.Serialization;

namespace Hud.Api;

public sealed class ProfileService : PeriodicService
{
    private sealed record MeResponse(string? SteamId, string? Name, string? Tier, string? EffectiveTier, string? SubTier,
        long Points, long Playtime, bool IsTeam, bool Online, string? AvatarUrl, string? Rank, ProfilLimits? Limits);

    private volatile ProfileData _state = ProfileData.Empty;
    public ProfileData State => _state;

    public ProfileService(BfClient api, Func<bool> auth) : base(api, auth, 30_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var me = await Api.Bf<MeResponse>("/me", ct: ct).ConfigureAwait(false);
        // Null strings become empty strings so consumers need no null checks, but Limits can still
        // be null.
        _state = new ProfileData(
            me.SteamId ?? "", me.Name ?? "", me.Tier ?? "", me.EffectiveTier ?? "", me.SubTier ?? "",
            me.Points, me.Playtime, me.IsTeam, me.Online, me.AvatarUrl ?? "",
            Loaded: true, Rank: me.Rank ?? "", Limits: me.Limits);
    }

    public override void ClearState() => _state = ProfileData.Empty;
}

public sealed class ActivityService : PeriodicService
{
    private sealed record ActivityResponse(List<ActivityRow> Items);

    private volatile IReadOnlyList<ActivityRow> _items = Array.Empty<ActivityRow>();
    private volatile bool _loaded;
    public IReadOnlyList<ActivityRow> Items => _items;
    public bool Loaded => _loaded;

    public ActivityService(BfClient api, Func<bool> auth) : base(api, auth, 60_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // The query asks for at most eight rows.
        var r = await Api.Bf<ActivityResponse>("/me/activity?limit=8", ct: ct).ConfigureAwait(false);
        // A missing Items list becomes an empty list. Loaded is written after Items, so a reader
        // that sees Loaded as true also sees the new list.
        _items = r.Items ?? new List<ActivityRow>();
        _loaded = true;
    }

    public override void ClearState() { _items = Array.Empty<ActivityRow>(); _loaded = false; }
}

public sealed class ServerService : PeriodicService
{
    private sealed record StatusResponse(int Online, int Max, bool Up, long NextRestartAt);

    private volatile ServerData _state = ServerData.Empty;
    public ServerData State => _state;

    // public route, no auth required
    public ServerService(BfClient api) : base(api, () => true, 30_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var s = await Api.Bf<StatusResponse>("/public/status", ct: ct).ConfigureAwait(false);
        _state = new ServerData(s.Online, s.Max, s.Up, s.NextRestartAt, Loaded: true);
    }

    public override void ClearState() => _state = ServerData.Empty;
}
