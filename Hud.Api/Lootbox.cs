/*
 * Polls the lootbox endpoint every 30 seconds and keeps its cost, points, free boxes and chances
 * as one snapshot, with chances sorted by descending percentage. Open posts to a separate
 * endpoint, accepts two response shapes, asks for a refresh and returns the won items. The records
 * at the end carry horde members, invitations, invitable players and invite rules.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Lootbox: aktueller Stand + Gewinnchancen pollen, alle 30 s.
/// Öffnen lädt den Stand danach neu und liefert die Box-Items als Rückgabe.
/// </summary>
public sealed class LootboxService : PeriodicService
{
    /// <summary>
    /// Tick and ClearState each swap in a fully built record, so readers on other threads see
    /// either the old snapshot or the new one.
    /// </summary>
    private volatile LootboxData _state = LootboxData.Empty;

    public LootboxData State => _state; // nie null – bis zum ersten Poll LootboxData.Empty
    public LootboxService(BfClient api, Func<bool> auth) : base(api, auth, 30_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var d = await Api.Bf<Dto>("/lootbox", ct: ct).ConfigureAwait(false);
        _state = new LootboxData(
            d.Cost, d.Points, d.FreeBoxes,
            (d.Chances ?? new List<LootChance>()).OrderByDescending(c => c.Pct).ToList(), true);
    }

    public override void ClearState() => _state = LootboxData.Empty;

    /// <summary>Öffnet eine Lootbox. Bei Fehler: (Fehlermeldung, null).</summary>
    public async Task<(string? Error, LootErgebnis? Result)> Open()
    {
        // Any exception thrown here, including a failed request or a count too large for GetInt32,
        // is returned as its message with a null result.
        try
        {
            var j = await Api.Bf<JsonElement>("/lootbox/open", HttpMethod.Post, new { }).ConfigureAwait(false);
            var items = new List<LootFund>();
            // The response holds either an items array or a top-level reward and count. A missing
            // reward becomes "?", and the count is clamped to at least 1, so 0 or -3 yields 1.
            if (j.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                foreach (var e in its.EnumerateArray())
                    items.Add(new LootFund(e.TryGetProperty("reward", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "?" : "?",
                                           e.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? Math.Max(1, c.GetInt32()) : 1));
            else
            {
                var reward = j.TryGetProperty("reward", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "?" : "?";
                int count = j.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? Math.Max(1, c.GetInt32()) : 1;
                items.Add(new LootFund(reward, count));
            }
            RefreshNow();
            bool BoolField(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
            // Missing or non-numeric fields read as 0. usedFree counts only when it is the literal
            // true.
            long NumField(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0;
            return (null, new LootErgebnis(items, BoolField("usedFree"), (int)NumField("freeBoxes"), NumField("points")));
        }
        catch (Exception ex) { return (ex.Message, null); }
    }

    private sealed record Dto(long Cost, long Points, int FreeBoxes, List<LootChance>? Chances);
}

// Overlord-Hordenverwaltung: Mitglieder, Einladungen, einladbare Spieler und Einladeregeln.
public sealed record OvMitglied(string SteamId, string Name, bool Me, bool IsLead, bool CanInvite = false, double? Points = null);
public sealed record OvEinladung(string Gid, string FromName);
public sealed record OvEinladbar(string SteamId, string Name, string Dino, double? DistanceM = null);
public sealed record OvEinladeRegeln(double? RangeM, double? PointsMax, string DietRule, string Text = "");
