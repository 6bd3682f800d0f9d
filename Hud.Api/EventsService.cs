/*
 * Periodically asks the API for three upcoming events through the PeriodicService base, passing
 * 60_000 as its period. Each tick replaces the list that readers get from Items, and ClearState
 * resets it to empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Hud.Api;

public sealed class EventsService : PeriodicService
{
    /// <summary>
    /// Marked volatile so readers on other threads see each newly assigned list; the list is always
    /// replaced whole and never changed in place.
    /// </summary>
    volatile IReadOnlyList<CommunityEvent> _items = Array.Empty<CommunityEvent>();
    public IReadOnlyList<CommunityEvent> Items => _items;
    public EventsService(BfClient api, Func<bool> auth) : base(api, auth, 60_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var dto = await Api.V2<Dto>("/events/upcoming?limit=3", ct: ct).ConfigureAwait(false);
        // A missing Items array yields an empty list, and events with a null or empty title are
        // dropped.
        _items = (dto.Items ?? new()).Where(e => !string.IsNullOrEmpty(e.Title)).ToList();
    }

    public override void ClearState() => _items = Array.Empty<CommunityEvent>();
    sealed record Dto(List<CommunityEvent>? Items);
}
