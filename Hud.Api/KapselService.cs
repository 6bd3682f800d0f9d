/*
 * Keeps a periodically refreshed snapshot of the dead dinos in the user's garage, the
 * revive-capsule balance and the latest capsule transactions, and lets the user revive one dino.
 * Each tick builds a complete new KapselData and swaps it in, so State always hands out one
 * consistent snapshot. Wiederbeleben patches that snapshot at once and then requests a fresh tick
 * for server values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Hud.Api;

/// <summary>
/// Kapsel-Verwaltung (🥚28): Tote Dinos in der Garage, die Kapsel-Wallet des Nutzers und die
/// Kapsel-Transaktionen.
/// </summary>
public sealed class KapselService : PeriodicService
{
    /// <summary>
    /// Guards against overlapping revivals; only Wiederbeleben sets and clears it.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// Always replaced as a whole, never mutated; volatile so a swapped reference is seen by
    /// readers on other threads.
    /// </summary>
    private volatile KapselData _state = KapselData.Empty;

    public KapselService(BfClient api, System.Func<bool> auth) : base(api, auth, 30000) { }

    public KapselData State => _state;

    /// <summary>Ein Wiederbelebungs-Aufruf läuft (🥚28).</summary>
    public bool Busy => _busy;

    protected override async Task Tick(System.Threading.CancellationToken ct)
    {
        // If the garage or wallet call throws, _state is left untouched because it is only
        // assigned at the end.
        var garage = await Api.V2<GarageDto>("/me/garage", ct: ct).ConfigureAwait(false);
        var wallets = await Api.V2<WalletsDto>("/me/wallets", ct: ct).ConfigureAwait(false);
        // Only entries with status "dead" and a non-empty id qualify; a missing item list yields
        // an empty list.
        var tote = (garage.Items ?? new List<DinoDto>())
            .Where(d => d.Status == "dead" && !string.IsNullOrEmpty(d.DinoId))
            .Select(d => new ToterDino(d.DinoId, d.Species ?? "", d.Name ?? "",
                d.Grow, d.GarageLabel ?? "", d.DiedAt, d.DeathCause ?? ""))
            .ToList();
        // Balance falls back to 0 when the wallet list or the revive_capsule entry is absent.
        var kapseln = wallets.Items?.FirstOrDefault(x => x.Currency == "revive_capsule")?.Balance ?? 0L;
        // Kept if the transaction call fails with anything but cancellation, so a failing call
        // does not wipe the shown history.
        var buchungen = _state.Buchungen;
        try
        {
            var b = await Api.V2<BuchungenDto>("/me/wallets/revive_capsule/transactions?limit=10", ct: ct)
                .ConfigureAwait(false);
            buchungen = (b.Items ?? new List<BuchungDto>())
                .Select(x => new KapselBuchung(x.Amount, x.Reason ?? "", x.Note ?? "", x.CreatedAt)).ToList();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException) { }
        _state = new KapselData(true, tote, kapseln, buchungen);
    }

    /// <summary>404 = Account/Garage weg → Daten verwerfen.</summary>
    public override void ClearState() => _state = KapselData.Empty;

    /// <summary>Kapsel-Wiederbelebung eines toten Dinos (🥚28): null bei Erfolg, sonst Fehlertext.</summary>
    public async Task<string?> Wiederbeleben(string dinoId)
    {
        if (_busy) return "Eine Wiederbelebung läuft bereits.";
        _busy = true;
        try
        {
            var r = await Api.V2<ReviveDto>(
                "/me/garage/" + System.Uri.EscapeDataString(dinoId) + "/revivals", HttpMethod.Post)
                .ConfigureAwait(false);
            var alt = _state;
            // Removes the revived dino locally and takes the capsule count from the response,
            // keeping the old count if the response is null.
            _state = alt with
            {
                Tote = alt.Tote.Where(t => t.DinoId != dinoId).ToList(),
                Kapseln = r?.CapsulesLeft ?? alt.Kapseln,
            };
            // Asks for an early tick so server data replaces the local patch.
            RefreshNow();
            return null;
        }
        catch (System.Exception e)
        {
            // Any exception becomes the returned error text instead of propagating.
            return e.Message;
        }
        finally
        {
            // Cleared on success and failure alike so later revivals stay possible.
            _busy = false;
        }
    }

    /// <summary>
    /// Nullable fields allow missing values, which Tick replaces with defaults.
    /// </summary>
    private sealed record DinoDto(string? DinoId, string? Status, string? Species, string? Name,
        double Grow, string? GarageLabel, System.DateTimeOffset? DiedAt, string? DeathCause);

    private sealed record GarageDto(List<DinoDto>? Items);
    private sealed record WalletDto(string? Currency, long Balance);
    private sealed record WalletsDto(List<WalletDto>? Items);
    private sealed record BuchungDto(long Amount, string? Reason, string? Note, System.DateTimeOffset? CreatedAt);
    private sealed record BuchungenDto(List<BuchungDto>? Items);
    private sealed record ReviveDto(long CapsulesLeft);
}
