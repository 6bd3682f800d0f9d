using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Hud.Api;

public sealed class Policy
{
    private readonly BfClient _api;
    /// <summary>
    /// Replaced as a whole and never changed in place, so readers on other threads always see one
    /// complete state.
    /// </summary>
    private volatile PolicyState _state = PolicyState.Empty;

    public Policy(BfClient api) => _api = api;

    /// <summary>Aktueller Stand; MACHT NIE einen Request.</summary>
    public PolicyState State => _state;

    /// <summary>Sync-Frage aus dem UI-Thread. Root oder Topic in der Whitelist.</summary>
    public bool Can(string topic)
    {
        // Read once so Root and Allowed come from the same state even if Load or Clear swaps it
        // meanwhile.
        var s = _state;
        return s.Root || s.Allowed.Contains(topic);
    }

    /// <summary>
    /// Einmal laden. Geladen/Fehlgeschlagen-Flags sind NICHT dasselbe: Ein 401 soll „normaler User“
    /// bedeuten, nicht „noch nicht geladen“. Logout ruft Clear(), danach wieder false.
    /// Wirft nie.
    /// </summary>
    public async Task Load(CancellationToken ct = default)
    {
        try
        {
            var p = await _api.Bf<PermissionsResponse>("/me/permissions", ct: ct).ConfigureAwait(false);
            // A missing list becomes an empty set, so Can never sees null.
            var allowed = new HashSet<string>(p.Allowed ?? []);
            var rolleT = (p.Roles is { Count: > 0 } r) ? string.Join(", ", r) : "keine";
            // The hint is set only for a team account that is not root and has no allowed topic.
            var hinweis = p.Team && !p.Root && allowed.Count == 0
                ? $"Team-Konto ohne Rechte in der Rechte-Matrix (Rollen laut Server: {rolleT})"
                : "";
            _state = new PolicyState(true, p.Roles ?? [], p.Root, allowed, hinweis, 200);
        }
        catch (BfException e)
        {
            // A failed load still counts as loaded. A 401 therefore means "no rights" and not "not
            // yet loaded". The status code is kept for display.
            _state = new PolicyState(true, Array.Empty<string>(), false, new HashSet<string>(), $"HTTP {e.Status}: {e.Message}", e.Status);
        }
        catch (Exception e)
        {
            // Status 0 marks a failure without any HTTP answer.
            _state = new PolicyState(true, Array.Empty<string>(), false, new HashSet<string>(), $"Netzwerk: {e.Message}", 0);
        }
    }

    public void Clear() => _state = PolicyState.Empty;

    /// <summary>
    /// Kurz-Diagnose für den Optionen-Reiter: ist der Server überhaupt da und wird das Token angenommen?
    /// Fängt intern ALLE Ausnahmen ab und liefert nur einen Anzeigetext. Zuerst ohne Token erreichbar
    /// (PublicStatus), erst dann das Token prüfen.
    /// </summary>
    public async Task<string> VerbindungPruefen(string? token)
    {
        string netz;
        try
        {
            // If the server is unreachable, the method returns here and the token is never
            // checked.
            var code = await _api.PublicStatus().ConfigureAwait(false);
            netz = $"Server erreichbar (HTTP {code})";
        }
        catch (Exception e)
        {
            return $"{_api.Base} — keine Verbindung: {e.Message}";
        }

        if (token is null)
            return $"{_api.Base} — {netz}; kein Token gespeichert (bitte anmelden).";

        try
        {
            // The token argument is only tested for null and its length is shown. The request
            // itself goes through _api.
            var p = await _api.Bf<PermissionsResponse>("/me/permissions").ConfigureAwait(false);
            var anzahl = p.Root ? "alle" : (p.Allowed?.Count ?? 0).ToString();
            var rolleT = (p.Roles is { Count: > 0 } r) ? string.Join(", ", r) : "keine";
            return $"{_api.Base} — {netz}; Token gültig. Rechte: {anzahl} · Rollen: {rolleT}";
        }
        catch (BfException e)
        {
            return $"{_api.Base} — {netz}; Token abgelehnt: HTTP {e.Status} — {e.Message} (Token-Länge {token.Length}).";
        }
        catch (Exception e)
        {
            return $"{_api.Base} — {netz}; Token abgelehnt: keine Antwort — {e.Message}";
        }
    }

    /// <summary>GET /me/permissions → { roles, root, allowed, team }.</summary>
    private sealed record PermissionsResponse(
        List<string> Roles,
        [property: JsonPropertyName("root")] bool Root,
        List<string> Allowed,
        [property: JsonPropertyName("team")] bool Team);
}
