using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>
/// Titel — ein Titel-Eintrag eines Spielers. Höchstens ein Titel ist aktiv (<c>Active=true</c>).
/// </summary>
public sealed record SpielerTitel(
    string TitleId,                  // stabiler Titel-Schlüssel
    string Name,                     // Anzeige-Label
    string Rarity,                   // optional
    string Source,                   // Herkunft des Titels
    DateTimeOffset? GrantedAt,       // Zeitpunkt der Vergabe (optional)
    bool Active);                    // aktiver Titel (die Chip-Anzeige)

/// <summary>
/// Erfolge+Titel eines Spielers: Erfolgsliste, Punktesumme, Anzahl erreichter Erfolge und Titelliste.
/// </summary>
public sealed record ErfolgeData(
    bool Loaded,                                         // false → nicht geladen
    IReadOnlyList<Erfolg> Erfolge,                       // Erfolgsliste
    int Punkte,                                          // Punktesumme
    int Erreicht,                                        // Anzahl erreichter Erfolge
    IReadOnlyList<SpielerTitel> Titel)                   // Titelliste
{
    /// <summary>Leer — Default, wenn nichts geladen ist.</summary>
    public static readonly ErfolgeData Empty = new(false, Array.Empty<Erfolg>(), 0, 0, Array.Empty<SpielerTitel>());

    /// <summary>
    /// Derived (nur getter): der Name des aktiven Titels; ohne aktiven Titel → leer.
    /// </summary>
    [JsonIgnore]
    public string AktiverTitel => Titel.FirstOrDefault(t => t.Active)?.Name ?? "";
}
