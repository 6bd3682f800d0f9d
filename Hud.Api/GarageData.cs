/*
 * Immutable records hold a garage snapshot of slot stats, limits, cooldowns and per-slot names and
 * rename costs, with lookups keyed by slot Id.
 */
namespace Hud.Api;

public sealed record GarageSlotD(
    string Id,
    string Dino,
    string Gender,
    float Grow,
    bool IsElder,
    bool IsPrime,
    string Label,
    float Health,
    float Hunger,
    float Thirst,
    float Stamina,
    float Blood,
    float SellMinGrow,
    long ServerPrice,
    Mutationen Mutations,
    IReadOnlyList<GrowEffekt> GrowEffects);

public sealed record RenameStand(bool Free, long Cost);

public sealed record GarageData(
    IReadOnlyList<GarageSlotD> Slots,
    int Count,
    int Limit,
    long CdPark,
    long CdUnpark,
    long CdSwap,
    IReadOnlyDictionary<string, string> Names,
    IReadOnlyDictionary<string, RenameStand> Renames,
    bool Loaded,
    long FetchedAt)
{
    /// <summary>
    /// Placeholder with Loaded false and no slots, usable before any fetch so callers can skip null
    /// checks.
    /// </summary>
    public static readonly GarageData Empty = new(
        Array.Empty<GarageSlotD>(), 0, 0, 0, 0, 0,
        new Dictionary<string, string>(), new Dictionary<string, RenameStand>(), false, 0);

    /// <summary>Umbenennungskosten je Slot; ohne Eintrag kostenlos mit Preis 2500.</summary>
    public RenameStand Umbenennung(string slotId) =>
        Renames.TryGetValue(slotId, out var r) ? r : new RenameStand(true, 2500);

    /// <summary>
    /// Fallback order is the custom name if non-empty, then Label, then Dino; with no Names entry
    /// and an empty Label, the Dino value is shown.
    /// </summary>
    public string Name(GarageSlotD s) => Names.TryGetValue(s.Id, out var n) && n.Length > 0
        ? n : (s.Label.Length > 0 ? s.Label : s.Dino);
}
