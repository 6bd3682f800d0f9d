namespace Hud.Api;

/// <summary>
/// Offer of a dino at a price. The stats are nullable so a missing value stays distinct from zero.
/// New fields belong at the end with defaults, or existing positional calls break.
/// </summary>
public sealed record MarktAngebot(
    string Id,
    string SellerName,
    long Price,
    string Dino,
    float Grow,
    string Gender,
    string SellerSteamId = "",
    IReadOnlyList<string>? Mutationen = null,
    bool IsPrime = false,
    bool IsElder = false,
    string Diet = "",
    float? Health = null,
    float? Blood = null,
    float? Stamina = null,
    float? Hunger = null,
    float? Thirst = null,
    int PrimeCount = 0,
    bool IsHatchling = false,
    bool IsBleeding = false,
    Mutationen? Ebenen = null,
    long ListedAt = 0);

/// <summary>
/// Gesuch: jemand will einen bestimmten Dino (Art, Tokentyp, Menge) und
/// bietet dafür einen Betrag oder einen Token an.
/// </summary>
public sealed record MarktGesuch(
    string Id,
    string RequesterName,
    string WantKind,
    string WantTokenType,
    int WantQty,
    string OfferKind,
    long OfferAmount,
    string RequesterSteamId = "",
    string OfferTokenType = "",
    string WantDino = "",
    long CreatedAt = 0);
