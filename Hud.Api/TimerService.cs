/*
 * Polls /me/timers with the V2 call, passing 15_000 to the base class as the interval, and turns
 * relative seconds into absolute Unix-millisecond end times using the clock at each tick. Between
 * polls, countdowns can be computed from these end times. Only "stop" and "boost" growth effects
 * are kept. The restart time is 0 when the response has no restart object.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Ein Wachstumseffekt mit absolutem Enddatum (Endzeitpunkt).</summary>
public sealed record GrowEffekt(string Kind, int TargetPct, long EndeMs, string DinoName = "",
    string Species = "")
{
    /// <summary>
    /// camel switches between camelCase and snake_case keys. A missing target becomes 0. Example:
    /// 120 remaining seconds at jetztMs 0 give EndeMs 120000.
    /// </summary>
    internal static GrowEffekt Lies(JsonElement e, long jetztMs, bool camel) => new(
        JsonLesen.Text(e, "kind"),
        JsonLesen.GanzzahlOderNull(e, camel ? "targetPct" : "target_pct") ?? 0,
        jetztMs + (long)(JsonLesen.Zahl(e, camel ? "remainingSeconds" : "remaining_seconds") * 1000),
        JsonLesen.Text(e, "dino_name"), JsonLesen.Text(e, "species"));
}

public sealed record TimerData(bool Loaded, IReadOnlyList<GrowEffekt> Grow, long RestartAtMs)
{
    public static readonly TimerData Empty = new(false, Array.Empty<GrowEffekt>(), 0);
}

/// <summary>Aktive Wachstums-Timer + Neustart-Countdown (/me/timers, ~15 s).</summary>
public sealed class TimerService : PeriodicService
{
    private volatile TimerData _state = TimerData.Empty;
    public TimerData State => _state;

    public TimerService(BfClient api, Func<bool> auth) : base(api, auth, 15_000) { }

    /// <summary>
    /// Because of Conditional("DEBUG"), calls to this check are compiled only into DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Pruefe()
    {
        // gültig nur stop/boost, andere Einträge fallen weg.
        var d = JsonDocument.Parse("""
        {"grow":[{"kind":"stop","target_pct":92,"remaining_seconds":60,"dino_id":"1","dino_name":"Rotblitz","species":"Carnotaurus"},
         {"kind":"x"}],"restart":{"at":"2026-11-29T20:00:00Z","in_seconds":10}}
        """).RootElement;
        // The entry of kind "x" is filtered out, which leaves one effect.
        Debug.Assert(Lies(d, 1000).Grow.Count == 1);
        var e = GrowEffekt.Lies(JsonDocument.Parse("""
        {"kind":"boost","targetPct":0,"remainingSeconds":120}
        """).RootElement, 0, true);
        Debug.Assert(e.Kind == "boost" && e.EndeMs == 120_000 && e.TargetPct == 0);
    }

    protected override async Task Tick(CancellationToken ct)
    {
        var r = await Api.V2<JsonElement>("/me/timers", null, null, ct).ConfigureAwait(false);
        // The timestamp is taken after the response has arrived, so the end times count from the
        // moment of parsing.
        _state = Lies(r, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    internal static TimerData Lies(JsonElement d, long jetztMs)
    {
        var grow = JsonLesen.Liste(d, "grow").Select(e => GrowEffekt.Lies(e, jetztMs, false))
            .Where(g => g.Kind is "stop" or "boost").ToList();
        var r = JsonLesen.Feld(d, "restart");
        // Example: in_seconds 10 at jetztMs 1000 gives 11000. A missing or non-object restart
        // gives 0.
        var rs = r.ValueKind == JsonValueKind.Object ? jetztMs + (long)(JsonLesen.Zahl(r, "in_seconds") * 1000) : 0L;
        return new TimerData(true, grow, rs);
    }

    public override void ClearState() => _state = TimerData.Empty;
}
