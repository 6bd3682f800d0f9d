/*
 * Polls the achievement and title endpoints on a period passed to the base as 120_000 and
 * publishes both as one immutable snapshot. Tick replaces the snapshot and ClearState resets it to
 * empty. TitelSetzen sends the chosen title, patches the snapshot locally, then asks for an
 * immediate refresh.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hud.Api;

public sealed class ErfolgeService : PeriodicService
{
    public ErfolgeData State => _state;
    public bool Busy => _busy;

    private volatile ErfolgeData _state = ErfolgeData.Empty;
    private volatile bool _busy;

    public ErfolgeService(BfClient api, Func<bool> auth) : base(api, auth, 120_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var e = await Api.V2<ErfolgeDto>("/me/achievements", ct: ct).ConfigureAwait(false);
        var t = await Api.V2<TitelDto>("/me/titles", ct: ct).ConfigureAwait(false);
        // Hidden achievements are kept only once reached, and a null list becomes empty; the whole
        // snapshot is swapped at once.
        _state = new ErfolgeData(true,
            (e.Items ?? []).Where(x => !x.Hidden || x.Erreicht).ToList(),
            e.Points, e.CompletedCount, t.Items ?? []);
    }

    public override void ClearState() => _state = ErfolgeData.Empty;

    public async Task<string?> TitelSetzen(string titleId)
    {
        // A call while one is running returns null, the same as success, without sending anything.
        if (_busy) return null;
        _busy = true;
        try
        {
            await Api.V2<JsonElement>("/me/active-title", HttpMethod.Put, new { titleId }).ConfigureAwait(false);
            var cur = _state;
            // Marks only the chosen title active so readers see it before the refresh.
            _state = cur with { Titel = cur.Titel.Select(x => x with { Active = x.TitleId == titleId }).ToList() };
            RefreshNow();
            return null;
        }
        catch (Exception exc)
        {
            // Failures come back as message text.
            return exc.Message;
        }
        finally { _busy = false; }
    }

    private sealed record ErfolgeDto(List<Erfolg>? Items, int Points, int CompletedCount);
    private sealed record TitelDto(List<SpielerTitel>? Items);
}
