using System;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>
/// Erfolg — ein Eintrag im Erfolgskatalog mit Katalog-Meta (Name/Description/Category/Points/Icon/Hidden/Threshold/Reward)
/// und Statuswerten (CompletedAt/Progress). <c>Erreicht</c> ist der abgeleitete Flag (CompletedAt gesetzt) für das UI.
/// </summary>
public sealed record Erfolg(
    string AchievementKey,           // stabiler Schlüssel
    string Name,
    string Description,
    string Category,
    int Points,                      // XP (optional)
    string Icon,                     // Katalog-Icon (optional)
    bool Hidden,                     // versteckter Erfolg
    double Threshold,                // Schwelle — UI-Balken-Referenz
    double Progress,                 // aktueller Fortschritt
    DateTimeOffset? CompletedAt,     // null = noch nicht freigeschaltet
    V2Belohnung Reward)              // Belohnung (optional)
{
    /// <summary>Derived (getter-only): true wenn CompletedAt gesetzt ist.</summary>
    [JsonIgnore]
    public bool Erreicht => CompletedAt.HasValue;
}
