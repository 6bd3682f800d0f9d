/*
 * Defines immutable records that describe a dino's state: mutation tiers, per-entry prime
 * progress, and a full snapshot that combines them. Each aggregate record offers a shared empty
 * instance for when no data is available.
 */
namespace Hud.Api;

/// <summary>
/// Mutationsstufen des Dinos.
/// </summary>
public sealed record Mutationen(
    IReadOnlyList<string> Base,
    IReadOnlyList<string> Parent,
    IReadOnlyList<string> Elder)
{
    /// <summary>
    /// Shared empty value in which all three lists are empty rather than null.
    /// </summary>
    public static readonly Mutationen Leer = new([], [], []);
}

/// <summary>Fortschritt eines einzelnen Prime-Eintrags (erledigt/benötigt).</summary>
public sealed record PrimeFortschritt(int Done, int Need);

/// <summary>Snapshot der Ziel-Dino-Werte.</summary>
public sealed record DinoData(
    bool Online,
    string Art,
    string Gender,
    float? Grow,
    bool IsElder,
    bool IsHatchling,
    bool IsPrime,
    bool IsBleeding,
    int ElderStacks,
    Mutationen Mutations,
    IReadOnlyList<bool> Primes,
    IReadOnlyDictionary<string, PrimeFortschritt> PrimeProgress,
    float? Hunger,
    float? Thirst,
    float? HungerCur, float? HungerMax,
    float? ThirstCur, float? ThirstMax,
    bool Loaded)
{
    /// <summary>
    /// Placeholder snapshot with Online and Loaded false, empty strings, no mutations or primes,
    /// and null gauge values; every use of Empty shares the same dictionary instance.
    /// </summary>
    public static readonly DinoData Empty = new(false, "", "", null, false, false, false, false, 0,
        Mutationen.Leer, [], new Dictionary<string, PrimeFortschritt>(),
        null, null, null, null, null, null, false);
}
