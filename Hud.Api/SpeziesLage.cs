/*
 * Immutable record of online state, current Dino and AufSpezies flag.
 */
namespace Hud.Api;

public sealed record SpeziesLage(bool Online, string Dino, bool AufSpezies)
{
    /// <summary>
    /// Shared default: offline, empty Dino, AufSpezies true.
    /// </summary>
    public static readonly SpeziesLage Frei = new(false, "", true);
}
