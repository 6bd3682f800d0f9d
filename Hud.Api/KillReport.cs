/*
 * Reads the player's last death from /me/last-death and maps it to a KillReport. The lookup
 * returns null both when the server reports nothing found and when the request or parsing fails,
 * so callers cannot tell an error from the absence of a death.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>Ein Abschuss aus /me/last-death.</summary>
/// <param name="At">Zeitpunkt; 0, wenn nicht gemeldet.</param>
public sealed record KillReport(long At, string KillerName, string KillerDino, string VictimDino, string KillerSteamId = "", string VictimName = "", double? X = null, double? Y = null);

/// <summary>Abschuss-Bericht.</summary>
public static class KillReporte
{
    /// <summary>Der letzte. null, wenn es keinen gibt.</summary>
    public static async Task<KillReport?> Letzter(BfClient api)
    {
        try
        {
            var d = await api.Bf<JsonElement>("/me/last-death").ConfigureAwait(false);
            // Anything other than a literal true for found, including a missing field, means no
            // report.
            if (!d.TryGetProperty("found", out var f) || f.ValueKind != JsonValueKind.True) return null;
            // A missing at gives 0; a number with a fractional part makes GetInt64 throw, which
            // the catch turns into null.
            return new KillReport(d.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0,
                S(d, "killerName"), S(d, "killerDino"), S(d, "victimDino"), S(d, "killerSteamId"), S(d, "victimName"), N(d, "x"), N(d, "y"));
        }
        catch { return null; }
    }

    internal static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Unlike S, a missing coordinate stays null rather than 0, so an unknown position is not
    /// mistaken for the origin.
    /// </summary>
    internal static double? N(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
