/*
 * An immutable policy snapshot; Empty is the unloaded default with no roles, nothing allowed and
 * status zero.
 */
namespace Hud.Api;

public sealed record PolicyState(bool Loaded, IReadOnlyList<string> Roles, bool Root,
    IReadOnlySet<string> Allowed, string Fehler, int Status)
{
    public static readonly PolicyState Empty = new(false, Array.Empty<string>(), false, new HashSet<string>(), "", 0);
}
