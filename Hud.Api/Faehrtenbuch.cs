/*
 * Immutable records carry a distance logbook for the HUD: a dino list, per-key distance figures
 * with ranks, milestone lists, weekly points, a route of points and titles, plus ranking rows.
 * Empty supplies a not-loaded default, and Kategorien names walk, swim and flight.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>
/// Meilensteine maps to mutable List values, while every other collection is exposed through a
/// read-only interface.
/// </summary>
public sealed record Faehrtenbuch(
    bool Loaded,
    string DinoId,
    IReadOnlyList<FbDino> Dinos,
    bool CanFly,
    IReadOnlyDictionary<string, FbBereich> Bereiche,
    IReadOnlyDictionary<string, List<FbMeilenstein>> Meilensteine,
    long WeekPoints,
    IReadOnlyList<FbPunkt> Route,
    IReadOnlyList<FbTitel> Titel,
    string WeekStart,
    DateTimeOffset? WeekEndAt,
    bool Fehlt = false
)
{
    /// <summary>
    /// One shared instance with Loaded false, empty strings, zero points and no week end; Fehlt
    /// keeps its default false.
    /// </summary>
    public static readonly Faehrtenbuch Empty = new(
        false, "", Array.Empty<FbDino>(), false, new Dictionary<string, FbBereich>(),
        new Dictionary<string, List<FbMeilenstein>>(),
        0, Array.Empty<FbPunkt>(), Array.Empty<FbTitel>(), "", null);

    /// <summary>
    /// The array reference is readonly, but its elements can still be reassigned.
    /// </summary>
    public static readonly string[] Kategorien = { "walk", "swim", "flight" };
}

public sealed record FbDino(string DinoId, string Name, string Species, string Status, bool Active);
/// <summary>Strecke einer Kategorie in Metern, mit Rang der Woche und gesamt.</summary>
public sealed record FbBereich(double WeekM, double TotalM, int? RankWeek, int? RankTotal);
public sealed record FbMeilenstein(string Id, double Km, long Points, DateTimeOffset? ReachedAt);
public sealed record FbPunkt(float X, float Y, string Kind);
public sealed record FbTitel(string Category, int Place, string Title, string PlayerName, string DinoName, string Species, bool Mine);
/// <summary>Ein eben erreichter Meilenstein (für „Nach dem Spiel“).</summary>
public sealed record FbNeu(string DinoName, string Category, double Km, long Points);

public sealed record FbRangZeile(
    int Rank,
    string DinoId,
    string DinoName,
    string Species,
    string PlayerName,
    double DistanceM,
    int? Trend,
    bool Mine
);

/// <summary>
/// Mine is a separate list beside Rows, and each row also carries its own Mine flag.
/// </summary>
public sealed record FbRangliste(
    IReadOnlyList<FbRangZeile> Rows,
    IReadOnlyList<FbRangZeile> Mine
);
