namespace Hud.Api;

/// <summary>
/// Une entree du feed d'activite points (journal serveur via
/// <c>light.activity.tail</c>). <see cref="Delta"/> peut etre negatif
/// (achat, drop, transfert sortant) ; <see cref="BalanceAfter"/> est
/// le solde juste apres l'operation ; <see cref="Reason"/> est un code
/// stable (earn_playtime, shop_buy, etc.) puis formate cote presentation.
/// </summary>
public sealed record ActivityRow(
    long Delta,
    long BalanceAfter,
    string Reason,
    DateTimeOffset At);
