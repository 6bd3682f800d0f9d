/*
 * Immutable snapshot of the own food supply and the enclosure store, replaced whole by
 * FutterService after each fetch.
 */
namespace Hud.Api;

/// Was die eigene Futterflåche der App zeigt.
public sealed record FutterData(
    IReadOnlyList<FutterStueck> Items,
    float Belegt,
    float Tragkraft,
    float AufnahmeSekunden,
    float AufnahmeSekundenFrucht,
    IReadOnlyList<FutterStueck> Lager,
    float LagerBelegt,
    float LagerKapazitaet,
    bool ImRevier,
    string LagerGrund,
    float AbstandRevierM,
    bool HatLager,
    bool NichtVerfuegbar,
    bool Loaded,
    long FetchedAt)
{
    /// <summary>
    /// Blank starting state; its 10 and 3 seconds match FutterService's fallbacks.
    /// </summary>
    public static readonly FutterData Empty = new(
        Array.Empty<FutterStueck>(), 0f, 0f, 10f, 3f,
        Array.Empty<FutterStueck>(), 0f, 0f, false, "", 0f, false, false, false, 0);
}
