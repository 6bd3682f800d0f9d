/*
 * Polls the quest endpoint through the base service with a 10_000 interval and replaces the shared
 * state record on each tick. The four actions (roll, start, give up, complete) each post once
 * through Tu. Tu ignores a call while another action is running and triggers an immediate refresh
 * after a successful post.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Hud.Api;

/// <summary>Aktuelle Rollspiel-Quest (Auftrag) samt Zielfortschritt.</summary>
public sealed record QuestAktiv(
    string Id, string Type, string Status,
    string Dino, string DinoName, string Diet, string Handicap,
    string RpRole, string Kleinigkeit);

public sealed record QuestFortschritt(
    bool Online, bool Dead, bool RightDino, float Grow, bool IsPrime, bool Ready = false);

public sealed record QuestData(
    QuestAktiv Active, QuestFortschritt Progress,
    int RollsToday, int DailyLimit, float GrowTarget, long Reward, int DoneCount, bool Loaded)
{
    /// <summary>
    /// Null Active and Progress with Loaded false mark that no fetch has succeeded yet.
    /// </summary>
    public static readonly QuestData Empty = new(null, null, 0, 0, 0, 0, 0, false);
}

/// <summary>
/// Rollenspiel-Quest des Schuetzlings. Der Zustand wird alle 10 s von der API
/// geholt; Aktionen (Wuerfeln, Starten, Aufgeben, Abschliessen) laufen einzeln,
/// solange eine laeuft, werden weitere ignoriert.
/// </summary>
public sealed class QuestService : PeriodicService
{
    public QuestData State => _state;
    public bool Busy => _busy;

    /// <summary>
    /// Each tick swaps in a whole new record, so readers see either the old snapshot or the new
    /// one, never a mix.
    /// </summary>
    private volatile QuestData _state = QuestData.Empty;
    private volatile bool _busy;

    public QuestService(BfClient api, Func<bool> auth) : base(api, auth, 10_000) { }

    protected override async Task Tick(System.Threading.CancellationToken ct)
    {
        Dto d = await Api.Bf<Dto>("/me/quest", ct: ct).ConfigureAwait(false);
        _state = new QuestData(d.Active, d.Progress, d.RollsToday, d.DailyLimit,
            d.GrowTarget, d.Reward, d.DoneCount, true);
    }

    public override void ClearState() => _state = QuestData.Empty;

    /// <summary>
    /// Returns null both on success and when skipped as busy; only a thrown exception yields a
    /// non-null message.
    /// </summary>
    private async Task<string> Tu(Func<Task> fn)
    {
        if (_busy) return null;
        _busy = true;
        // The refresh runs only after the post succeeds, so the next state reflects the action.
        try { await fn().ConfigureAwait(false); RefreshNow(); return null; }
        catch (Exception e) { return e.Message; }
        finally { _busy = false; }
    }

    public Task<string> Roll(string type) => Tu(() =>
        Api.Bf<JsonElement>("/me/quest/roll", HttpMethod.Post, new { type }));

    public Task<string> Starte() => Tu(() =>
        Api.Bf<JsonElement>("/me/quest/start", HttpMethod.Post, new { }));

    public Task<string> GiveUp() => Tu(() =>
        Api.Bf<JsonElement>("/me/quest/giveup", HttpMethod.Post, new { }));

    public Task<string> Abschliessen() => Tu(() =>
        Api.Bf<JsonElement>("/me/quest/complete", HttpMethod.Post, new { }));

    /// <summary>
    /// Has no Loaded field; Tick sets it to true when building QuestData.
    /// </summary>
    private sealed record Dto(
        QuestAktiv Active, QuestFortschritt Progress,
        int RollsToday, int DailyLimit, float GrowTarget, long Reward, int DoneCount);
}
