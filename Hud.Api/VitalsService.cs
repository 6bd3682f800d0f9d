/*
 * Passes a 3000 ms interval to its base class. Each Tick fetches /me/vitals and publishes the
 * reply as a new VitalsData snapshot; ClearState puts back VitalsData.Empty.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>Vitals-Poll 3 s (Health/Blood/Stamina + Cur/Max, Grow/Carbs/Protein/Lipid, Oxygen + Cur/Max, Online. Kein Puls).</summary>
public sealed class VitalsService : PeriodicService
{
    /// <summary>
    /// Every reading is nullable, so a field missing from the JSON stays null instead of becoming
    /// 0. Only online and magenGedeckelt are plain bools, which default to false when absent.
    /// </summary>
    private sealed record Dto(
        [property: JsonPropertyName("online")] bool Online,
        [property: JsonPropertyName("health")] float? Health,
        [property: JsonPropertyName("blood")]  float? Blood,
        [property: JsonPropertyName("stamina")] float? Stamina,
        [property: JsonPropertyName("healthCur")]  float? HealthCur,
        [property: JsonPropertyName("healthMax")]  float? HealthMax,
        [property: JsonPropertyName("bloodCur")]   float? BloodCur,
        [property: JsonPropertyName("bloodMax")]   float? BloodMax,
        [property: JsonPropertyName("staminaCur")] float? StaminaCur,
        [property: JsonPropertyName("staminaMax")] float? StaminaMax,
        [property: JsonPropertyName("grow")]    float? Grow,
        [property: JsonPropertyName("carbs")]   float? Carbs,
        [property: JsonPropertyName("protein")] float? Protein,
        [property: JsonPropertyName("lipid")]   float? Lipid,
        [property: JsonPropertyName("magenGedeckelt")] bool MagenGedeckelt,
        [property: JsonPropertyName("oxygen")]    float? Oxygen,
        [property: JsonPropertyName("oxygenCur")] float? OxygenCur,
        [property: JsonPropertyName("oxygenMax")] float? OxygenMax);

    /// <summary>
    /// The whole snapshot reference is swapped on each tick, and volatile makes the newest one
    /// visible to readers on other threads.
    /// </summary>
    private volatile VitalsData _state = VitalsData.Empty;
    public VitalsData State => _state;

    public VitalsService(BfClient api, Func<bool> auth) : base(api, auth, 3000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        Dto d = await Api.Bf<Dto>("/me/vitals", ct: ct).ConfigureAwait(false);
        // Arguments are mapped by position, so their order must match the VitalsData constructor.
        // A fixed true goes in as the sixteenth argument on every tick that gets a reply.
        _state = new VitalsData(d.Online, d.Health, d.Blood, d.Stamina, d.HealthCur, d.HealthMax,
            d.BloodCur, d.BloodMax, d.StaminaCur, d.StaminaMax, d.Grow, d.Carbs, d.Protein, d.Lipid, d.MagenGedeckelt, true,
            d.Oxygen, d.OxygenCur, d.OxygenMax);
    }

    public override void ClearState() => _state = VitalsData.Empty;
}
