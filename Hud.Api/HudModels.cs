/*
 * Immutable set of vital readings in which any number may be null, with one shared instance
 * holding no readings and all flags false.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Only the three oxygen values have defaults, so callers may leave them out.
/// </summary>
public sealed record VitalsData(
    bool Online,
    float? Health,
    float? Blood,
    float? Stamina,
    float? HealthCur,
    float? HealthMax,
    float? BloodCur,
    float? BloodMax,
    float? StaminaCur,
    float? StaminaMax,
    float? Grow,
    float? Carbs,
    float? Protein,
    float? Lipid,
    bool MagenGedeckelt,
    bool Loaded,
    float? Oxygen = null,
    float? OxygenCur = null,
    float? OxygenMax = null)
{
    /// <summary>
    /// Values go in by position, so their order must follow the parameter list.
    /// </summary>
    public static readonly VitalsData Empty = new(
        false,
        null, null, null, null, null, null, null, null, null, null,
        null, null, null,
        false, false,
        null, null, null);
}
