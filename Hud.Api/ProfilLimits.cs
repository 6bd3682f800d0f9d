namespace Hud.Api;

/// <summary>
/// Limites tier d'un joueur Artisanat calculees cote plugin par
/// <c>light.limits.get</c> a partir de la config Config.json. Hydratee
/// en parallele de profile_update au handleConnect et rafraichie a
/// chaque changement de tier (zone-enter/exit).
///
/// <para>La presence d'un record non-null signifie "donnees chargees".
/// Le HUD peut alors afficher les compteurs granulaires
/// (<c>186! / 500</c> au lieu de juste <c>500</c>) et desactiver les
/// boutons qui depassent le cap.</para>
///
/// <para>Champs entiers (pas de bool tier %) : le plugin precompute
/// la valeur effective selon le tier du joueur, le HUD ne re-implemente
/// pas la logique de resolution.</para>
/// </summary>
public sealed record ProfilLimits(
    int GarageSlots,
    int CooldownMin,
    int QuestsPerDay,
    int MarketSlots,
    int SkinSlots,
    bool SkinFree);
