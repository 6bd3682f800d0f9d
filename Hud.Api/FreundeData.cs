/*
 * Immutable records: FreundeData bundles Freund entries, three FreundAnfrage lists (SteamId,
 * optional name), Max and Loaded; SucheTreffer carries SteamId, Name and optional Quellen.
 */
namespace Hud.Api;

public sealed record FreundAnfrage(
    string SteamId,
    string? Name
);

public sealed record SucheTreffer(
    string SteamId,
    string Name,
    List<string>? Quellen = null
);

public sealed record FreundeData(
    IReadOnlyList<Freund> Liste,
    IReadOnlyList<FreundAnfrage> Eingehend,
    IReadOnlyList<FreundAnfrage> Ausgehend,
    IReadOnlyList<FreundAnfrage> Blockiert,
    int Max,
    bool Loaded
)
{
    /// <summary>
    /// One shared instance with empty arrays, Max 0 and Loaded false; callers derive changed copies
    /// with "with" instead of mutating it.
    /// </summary>
    public static readonly FreundeData Empty = new(
        Array.Empty<Freund>(),
        Array.Empty<FreundAnfrage>(),
        Array.Empty<FreundAnfrage>(),
        Array.Empty<FreundAnfrage>(),
        0,
        false
    );
}
