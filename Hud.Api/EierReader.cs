using System.Text.Json;

namespace Hud.Api;

/// <summary>Ein Ei (in der Garage ODER ein Entomb-Inhalt).</summary>
/// <param name="Source">"garage" oder "entomb" — für die Anzeige.</param>
public sealed record Ei(
    string EggId,
    string Size,
    int Entomb,
    int Mutations,
    string Source,
    string State,
    string Species,
    string Diet);

/// <summary>Gesamt-Snapshot des Eier-Tabs. Loaded=false, wenn die Spiel-API die Daten noch nicht
/// geliefert hat.</summary>
public sealed record EierData(
    bool Loaded,
    IReadOnlyList<Ei> Eier,
    int GarageUsed,
    int GarageMax)
{
    /// <summary>
    /// Not loaded, with GarageMax 0, so GarageVoll stays false.
    /// </summary>
    public static readonly EierData Empty = new(false, Array.Empty<Ei>(), 0, 0);
    /// <summary>
    /// A GarageMax of 0 never counts as full, so unloaded data blocks nothing; 5 of 5 or 6 of 5 is
    /// full.
    /// </summary>
    public bool GarageVoll => GarageMax > 0 && GarageUsed >= GarageMax;
}
