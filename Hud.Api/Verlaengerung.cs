/*
 * Refreshes the session token by posting to /auth/refresh and turns the outcome, thrown errors
 * included, into an Ergebnis value for the caller.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Session-Verlängerung über /auth/refresh.
/// </summary>
public static class Verlaengerung
{
    /// <summary>
    /// Abgelehnt has the same value as NichtVerknuepft, so the two cannot be told apart once
    /// returned.
    /// </summary>
    public enum Ergebnis { Verlaengert, Abgelaufen, NichtVerknuepft, Gebannt, Stoerung, Abgelehnt = NichtVerknuepft }

    private sealed record Antwort(string? Session, long ExpiresAt);

    public static async Task<Ergebnis> Ausfuehren(BfClient api, Session session, CancellationToken ct = default)
    {
        if (!session.IsAuthenticated) return Ergebnis.Abgelaufen;
        var ende = session.LaeuftAb();
        // A session with no known end still goes to the server, and only a known end at or before
        // now stops early.
        if (ende is { } e && e <= DateTimeOffset.UtcNow) return Ergebnis.Abgelaufen;

        var vorher = session.Token;
        try
        {
            var erg = await api.Bf<Antwort>("/auth/refresh", HttpMethod.Post, raw: true, ct: ct)
                               .ConfigureAwait(false);
            if (string.IsNullOrEmpty(erg?.Session)) return Ergebnis.Stoerung;

            // Überholt ein Login den Aufruf, bleibt dessen Sitzung gültig.
            if (session.Token == vorher) session.SetToken(erg.Session);
            return Ergebnis.Verlaengert;
        }
        catch (BfException ex) when (ex.Status == 401)
        {
            // The 401 body is read as error.code, and a missing body, a non-object error or an
            // absent code falls through to Abgelaufen.
            var code = ex.Body is { } b && b.TryGetProperty("error", out var err)
                       && err.ValueKind == JsonValueKind.Object
                       && err.TryGetProperty("code", out var c)
                       ? c.GetString() : null;
            return code switch
            {
                "nicht_verknuepft" => Ergebnis.NichtVerknuepft,
                "gebannt"          => Ergebnis.Gebannt,
                _                  => Ergebnis.Abgelaufen
            };
        }
        catch (BfException ex) when (ex.Status == 404)
        {
            // Ältere API ohne Verlängerung.
            return Ergebnis.Stoerung;
        }
        catch
        {
            // Any other exception from the call is reported as Stoerung rather than rethrown.
            return Ergebnis.Stoerung;
        }
    }
}
