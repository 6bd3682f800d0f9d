namespace Hud.Api;

/// <summary>
/// Etat du serveur en cache. Hydrate par un CommunicationHandle
/// <c>server_update</c> emis toutes les 60s cote plugin (loop
/// <c>HudBroadcast.StartPolling</c>) ou immediatement apres une
/// connexion/deconnexion de joueur. Lu par <c>BuildServer</c> sur
/// chaque update de vue.
///
/// <para>Avant la premiere emission on a <see cref="Loaded"/>=false ;
/// pendant une panne prolongee on a <see cref="Up"/>=false mais les
/// compteurs gardent leurs dernieres valeurs (pas de zeroing) pour
/// ne pas brutaliser l'UI.</para>
///
/// <para><see cref="NextRestartAt"/> est un epoch UTC en secondes,
/// 0 = pas d'info. Le plugin le calcule depuis <c>server.restartat</c>
/// (heures CSV HH:MM, tz UTC). Le HUD l'affiche en relatif via
/// la fonction module-level <c>fmtRestart()</c>.</para>
/// </summary>
public sealed record ServerData(
    int Online,
    int Max,
    bool Up,
    long NextRestartAt,
    bool Loaded)
{
    /// <summary>Cache vide — etat initial avant premier hydrate.</summary>
    public static readonly ServerData Empty = new(
        Online: 0, Max: 0, Up: false, NextRestartAt: 0, Loaded: false);
}
