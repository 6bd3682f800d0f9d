/*
 * Runs a single background loop that fetches /positions through BfClient and publishes each result
 * as a new PollSnapshot, swapped in whole through a volatile field that State reads. Start
 * launches the loop and IntervalMs sets its pace, while failures switch to a growing backoff
 * delay. Toasts from each response are queued until NimmToasts drains them. Dispose cancels the
 * token that both the request and the wait observe, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Pollt im Hintergrund die aktuellen Positionen vom Server (Standard 250 ms)
/// und hält den letzten Zustand für Minikarten und Toasts bereit.
/// </summary>
public sealed class PositionsPoll : IDisposable
{
    private readonly BfClient _api;
    private readonly Func<bool> _authenticated;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private volatile PollSnapshot _state = PollSnapshot.Empty;
    private int _intervalMs = 250;

    public PositionsPoll(BfClient api, Func<bool> authenticated)
    {
        _api = api;
        _authenticated = authenticated;
    }

    public PollSnapshot State => _state;

    public int IntervalMs
    {
        get => _intervalMs;
        // Only 250, 500 or 1000 are accepted; any other value, such as 300, falls back to 250.
        set => _intervalMs = value is 250 or 500 or 1000 ? value : 250;
    }

    public void Start()
    {
        // ??= keeps a second Start call from launching another loop once one is stored.
        _loop ??= Task.Run(Loop);
    }

    private async Task Loop()
    {
        var backoff = 0;
        var delay = 0;
        while (!_cts.IsCancellationRequested)
        {
            // The interval is reread on each cycle, so a new IntervalMs applies to the next wait;
            // a failure below replaces it with a backoff delay.
            delay = _intervalMs;
            if (!_authenticated())
            {
                // Without login no request is sent; the last players stay in the snapshot, but it
                // is marked disconnected with an empty error.
                _state = _state with { Connected = false, Error = "" };
            }
            else
            {
                try
                {
                    var d = await _api.Bf<PositionsResponse>(
                            "/positions", ct: _cts.Token)
                        .ConfigureAwait(false);

                    var players = d.Players ?? new();
                    // Admin-Pawns gelten als Zuschauer ohne Dino.
                    foreach (var p in players)
                        if (AdminPawn.Ist(p)) { p.Dino = ""; p.IsSpectating = true; }
                    // The own player is the one flagged IsYou or whose SteamId equals the
                    // response's You field; it stays null if neither matches.
                    var me = players.FirstOrDefault(p =>
                        p.IsYou || (!string.IsNullOrEmpty(d.You) && p.SteamId == d.You));

                    // Toasts sammeln, bis NimmToasts sie abholt.
                    if (d.Toasts != null)
                        foreach (var t in d.Toasts) _toasts.Enqueue(t);

                    // Others drops every entry with the own SteamId, or is the full list when no
                    // own player was found; Golden is kept only with a non-empty ZoneId.
                    _state = new PollSnapshot(
                        Me: me,
                        Players: players,
                        Others: me != null
                            ? players.Where(p => p.SteamId != me.SteamId).ToList()
                            : players,
                        ParkAt: d.ParkAt ?? 0,
                        Golden: d.Golden is { ZoneId: { Length: > 0 } } ? d.Golden : null,
                        GodVoice: d.GodVoice ?? "",
                        GodVoiceReverb: d.GodVoiceReverb ?? false,
                        Connected: true,
                        me != null,
                        Error: "",
                        LastOk: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ParkGrund: d.ParkGrund ?? "");
                    backoff = 0;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    var status = (ex as BfException)?.Status ?? 0;
                    if (status == 401)
                        _state = PollSnapshot.Empty with { Error = "Nicht angemeldet" };
                    // Nach 30 s ohne Antwort: andere Spieler leeren.
                    else if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                                 - _state.LastOk > 30_000
                             && _state.Others.Count > 0)
                        _state = _state with { Others = new List<PollPlayer>() };

                    if (status != 401)
                        _state = _state with
                        {
                            Error = status is 502 or 503 ? "Server nicht erreichbar" : ex.Message,
                            Connected = status != 401 && _state.Connected,
                        };
                    // The index is raised before use: the first failure waits BackoffMs[1] = 5000
                    // ms, then 10000, then 30000 for every further failure until a success resets
                    // it.
                    backoff = Math.Min(backoff + 1, BackoffMs.Length - 1);
                    delay = BackoffMs[backoff];
                }
            }

            try
            {
                // Waiting on the token lets Dispose end the loop during the delay rather than
                // after it.
                await Task.Delay(delay, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static readonly int[] BackoffMs = { 2000, 5000, 10000, 30000 };

    /// <summary>Gesammelte Toasts (werden von NimmToasts einmalig abgeholt).</summary>
    private readonly ConcurrentQueue<JsonElement> _toasts = new();

    public List<JsonElement> NimmToasts()
    {
        // Each toast is handed out once; the list is empty when none arrived.
        var liste = new List<JsonElement>();
        while (_toasts.TryDequeue(out var t)) liste.Add(t);
        return liste;
    }

    public const float EinheitenJeMeter = 200f;

    /// <summary>Luftlinien-Distanz in Metern (200 Einheiten = 1 m).</summary>
    public static float DistanceM(PollPlayer a, PollPlayer b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        // Only X and Y count; e.g. dx 600 and dy 800 give 1000 units, which is 5 m.
        return MathF.Sqrt(dx * dx + dy * dy) / EinheitenJeMeter;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    // Alle Felder optional.
    private sealed record PositionsResponse(
        List<PollPlayer>? Players, string? You, List<JsonElement>? Toasts,
        long? ParkAt, GoldenState? Golden, string? GodVoice, bool? GodVoiceReverb,
        string? ParkGrund);
}
