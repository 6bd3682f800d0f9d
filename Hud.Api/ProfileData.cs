namespace Hud.Api;

/// <summary>
/// Profil joueur en cache. Une instance par SteamID. Hydratee
/// a la connexion (handleConnect), rafraichie via les PUT/PATCH
/// emis game-side, polled periodiquement pour le statut online,
/// lue par les builders de vues.
///
/// <para><b>Tiers effective</b> : <see cref="Tier"/> est la valeur
/// brute Firestore. <see cref="EffectiveTier"/> applique la
/// hierarchie d'equivalence admin (allowlist TXT) :
/// <c>developer &gt; admin &gt; sponsor &gt; premium</c>. Un admin
/// dont le Firestore dit "premium" sera affiche "ADMIN" — logique
/// metier Artisanat puisque le plugin assigne le tier admin uniquement
/// au zone-enter. Affichage HUD utilise EffectiveTier.</para>
///
/// <para><b>SubTier</b> : sous-tier renouvelable Stripe,
/// orthogonal a <see cref="Tier"/> (permanent). Valeurs observees
/// dans <c>playerTierSub</c> :
/// <list type="bullet">
///   <item><term>sun</term> <description>Solaire — 6 points/h au lieu de 3, cosmetic Mythiques</description></item>
///   <item><term>moon</term> <description>Lunaire — 3 points/h, slot partage avec Solaire</description></item>
///   <item><term>dawn</term> <description>Aurore — 3 points/h, slot unique</description></item>
///   <item><term>''</term> <description>Aucun sous-tier actif</description></item>
/// </list>
/// Vue HUD: chip stacking <c>[Team] [Sponsor] [Solaire]</c>.</para>
///
/// <para><b>Limits</b> : record <see cref="ProfilLimits"/> rempli par
/// <c>light.limits.get</c>. Null = pas encore hydrate. Permet le
/// rendu granulaire "186! / 500" sur le compteur Garage et autres
/// slots tier.</para>
/// </summary>
public sealed record ProfileData(
    string SteamId,
    string Name,
    string Tier,
    string EffectiveTier,
    string SubTier,
    long Points,
    long Playtime,
    bool IsTeam,
    bool Online,
    string AvatarUrl,
    bool Loaded,
    string Rank = "",   // wording "Platine" pour le HEM, calcule cote plugin
    ProfilLimits? Limits = null)
{
    /// <summary>Cache vide — etat initial avant premier
    /// profile_update.</summary>
    public static readonly ProfileData Empty = new(
        "", "", "", "", "", 0, 0, false, false, "", false, "");
}
