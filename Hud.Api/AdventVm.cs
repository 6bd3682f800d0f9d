/*
 * Keeps a snapshot of the current user's advent calendar, fetched from the v2
 * "/me/advent-calendar" endpoint on each Tick called by the PeriodicService base. A 404 becomes a
 * loaded "no calendar" state rather than an error. Oeffnen claims one door by POST and returns
 * either the error message or the reward. V2Belohnung turns a reward into display text using a
 * translation function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Hud.Api;

/// <summary>Reward (v2): label fallback e.g. season "Spark+500"; for the calendar door, Amount+Currency.</summary>
public sealed record V2Belohnung(
    string Label,
    string? Currency,
    long? Amount,
    string? TitleId,
    string? TitleName)
{
    public string Text(Func<string, string> t)
    {
        var parts = new List<string>();
        // Builds "amount currency" and the title part, joined by " + ". Example: Amount 500 with a
        // currency and a TitleName gives "500 <currency> + <title text>". When Amount is 0 or
        // Currency is empty and there is no title, Label is returned instead.
        if (Amount is { } a && a != 0 && !string.IsNullOrEmpty(Currency))
            parts.Add($"{a} {Waehrung(Currency, t)}");
        if (!string.IsNullOrEmpty(TitleName))
            parts.Add(string.Format(t("saison.titelBelohnung"), TitleName));
        return parts.Count > 0 ? string.Join(" + ", parts) : (Label ?? "");
    }

    private static string Waehrung(string? c, Func<string, string> t)
    {
        var w = t("waehrung." + c);
        // If the translator returns the key unchanged, treat the currency as untranslated and show
        // the raw code.
        return w == "waehrung." + c ? c! : w;
    }
}

public sealed record AdventTuer(int Day, string Status, DateTimeOffset? ClaimedAt, V2Belohnung? Reward);

public sealed record AdventData(
    bool Loaded, bool KeinKalender, int Year, int? Today, IReadOnlyList<AdventTuer> Tueren)
{
    public static readonly AdventData Empty = new(false, false, 0, null, Array.Empty<AdventTuer>());
}

/// <summary>§4.14 — Advent (v2 /me/advent-calendar + Claim).</summary>
public sealed class AdventService : PeriodicService
{
    public AdventService(BfClient api, Func<bool> auth) : base(api, auth, 120_000) { }

    /// <summary>
    /// Each update swaps in a whole new immutable record, so readers of State never see a
    /// half-built snapshot.
    /// </summary>
    private volatile AdventData _state = AdventData.Empty;
    public AdventData State => _state;

    protected override async Task Tick(CancellationToken ct)
    {
        try
        {
            var c = await Api.V2<Dto>("/me/advent-calendar", ct: ct).ConfigureAwait(false);
            // A null Items list becomes empty, and doors are sorted by Day.
            _state = new AdventData(true, false, c.Year, c.Today, (c.Items ?? new()).OrderBy(x => x.Day).ToList());
        }
        catch (BfException e) when (e.Status == 404)
        {
            // Kein aktiver Adventskalender — eigener Zustand statt "Fehler".
            _state = AdventData.Empty with { Loaded = true, KeinKalender = true };
        }
    }

    public override void ClearState() => _state = AdventData.Empty;

    /// Öffnet Tür N (POST .../claims). null = OK (Belohnung); Text = Fehler.
    public async Task<(string? Error, V2Belohnung? Reward)> Oeffnen(int tag)
    {
        try
        {
            var r = await Api.V2<ClaimDto>($"/me/advent-calendar/doors/{tag}/claims", HttpMethod.Post).ConfigureAwait(false);
            // Refreshing after both success and failure lets State pick up the server's door
            // status.
            RefreshNow();
            return (null, r?.Reward);
        }
        catch (Exception e)
        {
            RefreshNow();
            return (e.Message, null);
        }
    }

    private sealed record Dto(int Year, int? Today, List<AdventTuer>? Items);
    private sealed record ClaimDto(int Day, V2Belohnung? Reward);
}
