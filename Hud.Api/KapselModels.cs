/*
 * Immutable records for dino, booking and aggregate data; the aggregate's Empty value means not
 * loaded, with a zero count and empty lists.
 */
namespace Hud.Api;

public sealed record ToterDino(
    string DinoId,
    string Species,
    string Name,
    double Grow,
    string GarageLabel,
    DateTimeOffset? DiedAt,
    string? DeathCause);

public sealed record KapselBuchung(
    long Amount,
    string Reason,
    string? Note,
    DateTimeOffset? CreatedAt);

public sealed record KapselData(
    bool Loaded,
    IReadOnlyList<ToterDino> Tote,
    long Kapseln,
    IReadOnlyList<KapselBuchung> Buchungen)
{
    public static readonly KapselData Empty = new(false, Array.Empty<ToterDino>(), 0, Array.Empty<KapselBuchung>());
}
