/*
 * Polls /dino-limits through the PeriodicService base, which gets 20000 as its interval, and
 * publishes the reply as read-only per-species limits, optional counts, species and disabled lists
 * and a growth threshold. Each tick builds new collections and swaps them in rather than changing
 * the old ones, so a reader holding a reference keeps a consistent snapshot. ClearState empties
 * limits and species, drops counts and lowers Loaded.
 */
using System.Text.Json;

namespace Hud.Api;

public sealed class DinoLimitsService : PeriodicService
{
    public bool Loaded { get; private set; }
    public IReadOnlyDictionary<string, int> Limits { get; private set; } = new Dictionary<string, int>();
    public IReadOnlyDictionary<string, int>? Counts { get; private set; }
    public IReadOnlyList<string> Species { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Disabled { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Keeps its last received value across ticks; only a numeric growSchwelle in a reply
    /// overwrites it.
    /// </summary>
    public float GrowSchwelle { get; private set; } = 0.5f;

    public DinoLimitsService(BfClient api, Func<bool> auth) : base(api, auth, 20000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var e = await Api.Bf<JsonElement>("/dino-limits", ct: ct).ConfigureAwait(false);
        var limits = new Dictionary<string, int>();
        // Non-numeric entries are skipped, while a number that is not a whole Int32, such as 2.5,
        // makes GetInt32 throw and ends the tick before any property is replaced.
        if (e.TryGetProperty("limits", out var l) && l.ValueKind == JsonValueKind.Object)
            foreach (var p in l.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) limits[p.Name] = p.Value.GetInt32();
        Limits    = limits;
        Species   = e.TryGetProperty("species",  out var s) && s.ValueKind == JsonValueKind.Array ? s.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
        Disabled  = e.TryGetProperty("disabled", out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
        if (e.TryGetProperty("growSchwelle", out var g) && g.ValueKind == JsonValueKind.Number) GrowSchwelle = (float)g.GetDouble();
        if (e.TryGetProperty("counts", out var c) && c.ValueKind == JsonValueKind.Object)
        {
            var counts = new Dictionary<string, int>();
            foreach (var p in c.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) counts[p.Name] = p.Value.GetInt32();
            Counts = counts;
        }
        else Counts = null;
        Loaded = true;
    }

    public override void ClearState()
    {
        Limits = new Dictionary<string, int>();
        Species = Array.Empty<string>();
        Counts = null;
        Loaded = false;
    }
}
