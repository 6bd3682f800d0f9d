/*
 * Sends a token redemption as a POST carrying the type and the optional targetPct and mutations.
 * It reads numeric fields from the JSON reply, using 0 when a field is absent. It then refreshes
 * inventory, vitals and dino at once, and refreshes vitals and dino again after 1.8 s. Failures
 * come back as message text instead of exceptions.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>Token einsetzen über den Bridge-Endpunkt <c>POST /tokens/redeem</c>; danach werden Inventar, Vitals und Dino neu abgefragt.</summary>
public static class TokenRedeem
{
    public sealed record Ergebnis(long CooldownMs, long BoostSeconds, long StopSeconds, long TargetPct);

    /// <summary>Wirft nichts; meldet Fehler als Text.</summary>
    public static async Task<(string? Fehler, Ergebnis? Ok)> Einsetzen(BfClient api, string typ,
        InventoryService inventory, VitalsService vitals, DinoService dino,
        int? targetPct = null, IReadOnlyList<string>? mutationen = null)
    {
        try
        {
            // Optional keys are added only when given, so the body holds just type when nothing
            // else is passed.
            var anfrage = new Dictionary<string, object> { ["type"] = typ };
            if (targetPct.HasValue)
                anfrage["targetPct"] = targetPct.Value;
            if (mutationen != null)
                anfrage["mutations"] = mutationen;
            JsonElement antwort = await api.Bf<JsonElement>("/tokens/redeem", HttpMethod.Post,
                anfrage).ConfigureAwait(false);
            // Gives 0 when the reply is not an object, the key is absent, or the value is not a
            // JSON number; for example, the string "5" yields 0.
            long Lang(string k) => antwort.ValueKind == JsonValueKind.Object
                && antwort.TryGetProperty(k, out JsonElement e) && e.ValueKind == JsonValueKind.Number
                ? e.GetInt64() : 0;
            long cooldown = Lang("cooldownMs");
            long boost = Lang("boostSeconds");
            long stop = Lang("stopSeconds");
            long pct = Lang("targetPct");
            // targetPct wins when positive; otherwise the snake_case key is read, so targetPct 0
            // with target_pct 40 yields 40.
            var ergebnis = new Ergebnis(cooldown, boost, stop, pct > 0 ? pct : Lang("target_pct"));
            inventory.RefreshNow();
            vitals.RefreshNow();
            dino.RefreshNow();
            // The follow-up refresh is not awaited, so the caller gets its result without waiting
            // the 1800 ms.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1800).ConfigureAwait(false);
                vitals.RefreshNow();
                dino.RefreshNow();
            });
            return (null, ergebnis);
        }
        catch (BfException e)
        {
            // A non-empty server message is used as is; only an empty one falls back to a text
            // chosen by HTTP status.
            string msg = e.Message.Length > 0 ? e.Message : e.Status switch
            {
                402 => "Kein Token dieses Typs.",
                409 => "Gerade nicht möglich (Sperre oder läuft schon).",
                502 => "Spiel hat nicht reagiert — Token wurde erstattet.",
                _ => "Einsetzen fehlgeschlagen.",
            };
            return (msg, null);
        }
        catch (Exception e)
        {
            return ("Einsetzen fehlgeschlagen: " + e.Message, null);
        }
    }
}
