/*
 * Holds the data shapes for one poll result: a per-player record, the state of a timed zone, and a
 * snapshot that bundles the current player, the player lists, zone state and connection flags.
 * AdminPawn classifies a player as an admin or spectator pawn from the Dino class string or the
 * IsSpectating flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hud.Api;

public sealed class PollPlayer
{
    public string SteamId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Dino { get; set; } = "";
    public string? RealName { get; set; }

    public string? DiscordName { get; set; }
    public bool HasDinoName { get; set; }

    public string? Title { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement rather than a typed value, so whatever JSON shape arrives is
    /// stored unparsed.
    /// </summary>
    public JsonElement? RoleColor { get; set; }

    public string? Tier { get; set; }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Heading { get; set; }
    public float? Grow { get; set; }
    public float? Health { get; set; }
    public string? GroupId { get; set; }
    public string? Ovgroup { get; set; }
    public string? PartnerSteamId { get; set; }
    public bool IsYou { get; set; }
    public bool IsDead { get; set; }

    public bool IsFlying { get; set; }

    public bool IsSpectating { get; set; }

    public bool IsUnderwater { get; set; }

    public float? VoiceRange { get; set; }
    public bool Team { get; set; }
    public bool Admin { get; set; }
    public bool OnDuty { get; set; }
}

/// <summary>Erkennt Admin-/Zuschauer-Pawns an der Klasse oder am Zuschauer-Status.</summary>
public static class AdminPawn
{
    /// <summary>
    /// Case-insensitive substring match, so "BP_SpectatorPawn_C" counts as well as "AdminPawn";
    /// null or empty input yields false.
    /// </summary>
    public static bool IstKlasse(string? klasse) =>
        !string.IsNullOrEmpty(klasse)
        && (klasse.Contains("AdminPawn", StringComparison.OrdinalIgnoreCase)
            || klasse.Contains("Spectator", StringComparison.OrdinalIgnoreCase));

    /// <summary>Klasse ohne Admin-Pawn: leer für Pawns, sonst die Klasse selbst (null → leer).</summary>
    public static string OhnePawn(string? klasse) => IstKlasse(klasse) ? "" : klasse ?? "";

    /// <summary>
    /// IsSpectating alone is enough; otherwise the Dino string is treated as the class name and
    /// checked by IstKlasse.
    /// </summary>
    public static bool Ist(PollPlayer p) => p.IsSpectating || IstKlasse(p.Dino);
}

/// <summary>Stand der zeitgesteuerten Zone.</summary>
public sealed class GoldenState
{
    public long RemainingMs { get; set; }
    public long ProgressMs { get; set; }
    public long TotalMs { get; set; }
    public bool Paused { get; set; }
    public bool Engaged { get; set; }
    public string ZoneId { get; set; } = "";
    public string Phase { get; set; } = "";
}

public sealed record PollSnapshot(
    PollPlayer? Me,
    IReadOnlyList<PollPlayer> Players,
    IReadOnlyList<PollPlayer> Others,
    long ParkAt,
    GoldenState? Golden,
    string GodVoice,
    bool GodVoiceReverb,
    bool Connected,
    bool Ingame,
    string Error,
    long LastOk,
    string ParkGrund = "")
{
    /// <summary>
    /// Shared starting value: no own player, empty lists, zero timestamps, Connected and Ingame
    /// false, and ParkGrund taking its default empty string.
    /// </summary>
    public static readonly PollSnapshot Empty = new(null, Array.Empty<PollPlayer>(), Array.Empty<PollPlayer>(),
        0, null, "", false, false, false, "", 0);
}
