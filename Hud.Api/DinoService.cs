/*
 * Fetches the player's dinosaur status from "/me" on each Tick of the base class (constructed with
 * 5000) and rebuilds it as one DinoData snapshot that callers read through State; ClearState
 * resets it to the empty snapshot.
 */
using System.Text.Json;

namespace Hud.Api;

public sealed class DinoService : PeriodicService
{
    public DinoService(BfClient api, Func<bool> auth) : base(api, auth, 5000) { }


    /// <summary>
    /// Marked volatile so a reader on another thread sees the newest snapshot, and each tick
    /// replaces the whole object rather than changing it in place.
    /// </summary>
    private volatile DinoData _state = DinoData.Empty;
    public DinoData State => _state;

    private sealed record MutDto(List<string> Base, List<string> Parent, List<string> Elder);
    private sealed record ProgDto(int Done, int Need);
    private sealed record MeDto(
        bool Online, string Dino, string Gender, float? Grow, bool IsElder, bool IsHatchling,
        bool IsPrime, bool IsBleeding, int ElderStacks,
        MutDto Mutations, List<JsonElement> Primes, Dictionary<string, ProgDto> PrimeProgress,
        float? Hunger, float? Thirst, float? HungerCur, float? HungerMax,
        float? ThirstCur, float? ThirstMax);

    protected override async Task Tick(CancellationToken ct)
    {
        // If this call throws, the assignment below never runs and the previous snapshot stays.
        var me = await Api.Bf<MeDto>("/me", ct: ct).ConfigureAwait(false);

        // Null lists become empty. A prime counts as reached only for JSON true or a number of at
        // least 1.0, so 0.5 is false. Progress entries that are null or have Need of 0 or less are
        // dropped.
        _state = new DinoData(
            me.Online, AdminPawn.OhnePawn(me.Dino), me.Gender ?? "", me.Grow,
            me.IsElder, me.IsHatchling, me.IsPrime, me.IsBleeding, me.ElderStacks,
            new Mutationen(me.Mutations?.Base ?? new(), me.Mutations?.Parent ?? new(), me.Mutations?.Elder ?? new()),
            (me.Primes ?? new()).Select(p => p.ValueKind == JsonValueKind.True
                || (p.ValueKind == JsonValueKind.Number && p.GetDouble() >= 1.0)).ToList(),
            (me.PrimeProgress ?? new())
                .Where(kv => kv.Value != null && kv.Value.Need > 0)
                .ToDictionary(kv => kv.Key, kv => new PrimeFortschritt(kv.Value.Done, kv.Value.Need)),
            me.Hunger, me.Thirst, me.HungerCur, me.HungerMax, me.ThirstCur, me.ThirstMax, true);
    }

    public override void ClearState() { _state = DinoData.Empty; }
}
