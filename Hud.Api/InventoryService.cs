/*
 * Passes a 20000 ms interval to its base class. Each Tick fetches /me/inventory and swaps in the
 * returned per-type counts as a whole new dictionary. ClearState puts back an empty one.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>Inventar-Poll ~20 s: Zählung je Item-Typ (UI-ShortName).</summary>
public sealed class InventoryService : PeriodicService
{
    private sealed record Dto(
        [property: JsonPropertyName("items")] Dictionary<string, int> Items);

    /// <summary>
    /// The dictionary is replaced and never mutated here, so volatile makes each new snapshot
    /// visible to readers on other threads.
    /// </summary>
    private volatile IReadOnlyDictionary<string, int> _items =
        new Dictionary<string, int>();

    public IReadOnlyDictionary<string, int> Items => _items;

    /// <summary>Anzahl eines Typs (0 wenn keiner da ist).</summary>
    public int Count(string typ) => _items.GetValueOrDefault(typ);

    public InventoryService(BfClient api, Func<bool> auth) : base(api, auth, 20000)
    { }

    protected override async Task Tick(CancellationToken ct)
    {
        Dto d = await Api.Bf<Dto>("/me/inventory", ct: ct).ConfigureAwait(false);
        // A missing or null items field yields an empty dictionary instead of null, so Count keeps
        // returning 0.
        _items = d.Items ?? new Dictionary<string, int>();
    }

    public override void ClearState() => _items = new Dictionary<string, int>();
}
