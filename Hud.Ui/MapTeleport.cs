/*
 * Records for teleport points, waypoints and pre-built markers with map-image coordinates, plus a
 * static table of colours and display-rule sets for zone types, keyed by lowercase type strings.
 */
using System.Collections.Generic;
using Hud.Core;

namespace Hud.Ui;

/// <summary>Teleport-Punkt der Karte, Koordinaten normiert auf das Kartenbild.</summary>
public sealed record MapTeleport(string Id, float Nx, float Ny, int Number,
    string Name, bool Water, bool PatenReturn = false);

public sealed record MapWaypoint(string Id, float Nx, float Ny);

/// <summary>Vormaterialisiertes Marker-Element: Id, Icon und Beschriftung
/// stehen schon fest.</summary>
public sealed record MapMarkerV(string Id, string IconName, string Label,
    float Nx, float Ny);

/// <summary>Zonen-Farben (0xRRGGBB) und Darstellungsregeln je Zonentyp.</summary>
public static class ZoneStil
{
    /// <summary>
    /// Unknown types fall back to 0xEF4444, the same red as "pvp", so an unlisted type looks like a
    /// PvP zone; a null type throws.
    /// </summary>
    public static uint Farbe(string typ) => Farben.GetValueOrDefault(typ, 0xEF4444u);

    /// <summary>
    /// Lookups are case-sensitive; several types share a colour, e.g. "pve" and "pve_next".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, uint> Farben =
        new Dictionary<string, uint>
        {
            ["pvp"]        = 0xEF4444, ["pve"]        = 0x22C55E, ["sanctuary"]  = 0x38BDF8,
            ["patrol"]     = 0xF59E0B, ["migration"]  = 0xA78BFA, ["event"]      = 0xEC4899,
            ["patenzone"]  = 0xFACC15, ["pve_next"]   = 0x22C55E, ["revier"]      = 0x92643A,
            ["hotspot"]    = 0xFACC15, ["nistplatz"]  = 0xF472B6,
        };

    /// <summary>
    /// "pve_next" and "hotspot" also appear in both sets below.
    /// </summary>
    public static readonly ISet<string> NieZeigen = new HashSet<string>
    {
        "hotspot",
        "pve",
        "pve_next",
    };

    public static readonly ISet<string> NurUmriss = new HashSet<string>
    {
        "sanctuary",
        "patrol",
        "migration",
        "pve_next",
        "hotspot",
    };

    /// <summary>
    /// Every dashed type is also in NurUmriss.
    /// </summary>
    public static readonly ISet<string> Gestrichelt = new HashSet<string>
    {
        "pve_next",
        "hotspot",
    };
}
