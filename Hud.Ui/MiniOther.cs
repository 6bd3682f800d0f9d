namespace Hud.Ui;

/// <summary>
/// Ein anderer Spieler auf der Mini-Map, in Nähe-Einheiten (0=Spieler-Mitte, 1=Rand).
/// </summary>
/// <param name="HeadingDeg">Ausrichtung (°, 0=Norden).</param>
/// <param name="Gruppe">Gehört zur eigenen Gruppe.</param>
/// <param name="DistM">Abstand in Metern.</param>
/// <param name="Team">Team-Kennzeichen.</param>
public sealed record MiniOther(
    float Nx, float Ny,
    float HeadingDeg,
    bool Gruppe,
    float DistM,
    bool Team);
