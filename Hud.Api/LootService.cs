/*
 * Records for lootbox cost, points, free boxes and reward chances, plus a result listing found
 * rewards with counts, whether a free box was used, and updated counts.
 */
using System.Text.Json.Serialization;

namespace Hud.Api;

public sealed record LootChance(string Id, float Pct);

public sealed record LootboxData(
    long Cost,
    long Points,
    int FreeBoxes,
    IReadOnlyList<LootChance> Chances,
    bool Loaded)
{
    public static readonly LootboxData Empty = new(0, 0, 0, Array.Empty<LootChance>(), false);
}

public sealed record LootFund(string Reward, int Count);
public sealed record LootErgebnis(
    IReadOnlyList<LootFund> Funde,
    bool UsedFree,
    int FreeBoxes,
    long Points);
