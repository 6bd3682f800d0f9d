/*
 * Sends three one-shot POST actions for the player's own dino. Each returns null on success or the
 * exception message on failure, and the response body is ignored.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>Dino-Aktionen.</summary>
public static class DinoAktionen
{
    /// <summary>Töten (serverseitig).</summary>
    public static async Task<string?> Slay(BfClient api)
    {
        // An empty object is sent as the request body.
        try { await api.Bf<JsonElement>("/me/slay", HttpMethod.Post, new { }).ConfigureAwait(false); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Einmauern.</summary>
    public static async Task<string?> Entomb(BfClient api)
    {
        try { await api.Bf<JsonElement>("/me/entomb", HttpMethod.Post, new { }).ConfigureAwait(false); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Benennt den eigenen Dino um.</summary>
    public static async Task<string?> Umbenennen(BfClient api, string name)
    {
        // The name is passed on as given, with no checks for an empty or overlong value.
        try { await api.Bf<JsonElement>("/me/dino/name", HttpMethod.Post, new { name }).ConfigureAwait(false); return null; }
        catch (Exception ex) { return ex.Message; }
    }
}
