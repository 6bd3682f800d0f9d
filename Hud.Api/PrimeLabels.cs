/*
 * Fetches a list of label strings from /prime-labels in the background, retrying every 5 s while
 * not logged in or on failure, and stops after the first successful load. Label returns the entry
 * for an index or an empty string when out of range.
 */
namespace Hud.Api;

/// <summary>
/// Lädt die Prime-Labels einmalig vom Server und liefert sie je Index;
/// der Mass-Migration-Index wird ausgeblendet.
/// </summary>
public sealed class PrimeLabelsService : IDisposable
{
    public const int PrimeNoetig = 5;
    public const int MassMigrationIndex = 3;
    /// <summary>
    /// Only index 3 is hidden.
    /// </summary>
    public static bool Ausgeblendet(int index) => index == MassMigrationIndex;

    private readonly BfClient _api;
    private readonly Func<bool> _auth;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private volatile IReadOnlyList<string> _labels = Array.Empty<string>();

    public PrimeLabelsService(BfClient api, Func<bool> auth)
    {
        _api = api;
        _auth = auth;
    }

    /// <summary>Label zum Index – leer, wenn keines vorhanden.</summary>
    public string Label(int index) => index >= 0 && index < _labels.Count ? _labels[index] : "";

    public void Start() => _loop ??= Task.Run(Loop);

    private async Task Loop()
    {
        while (!_cts.IsCancellationRequested)
        {
            if (_auth())
            {
                try
                {
                    var d = await _api.Bf<Dto>("/prime-labels", ct: _cts.Token)
                        .ConfigureAwait(false);
                    // Null entries become empty strings so Label never returns null.
                    _labels = (d.Labels ?? new()).Select(v => v ?? "").ToList();
                    // One successful load ends the loop; labels are not refreshed later.
                    break;
                }
                catch (OperationCanceledException) { break; }
                catch { /* Fehler → nach 5 s erneut versuchen */ }
            }
            // Reached when not logged in or after a failed request; cancellation during the wait
            // ends the loop.
            try { await Task.Delay(5000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    private sealed record Dto(List<string>? Labels);
}
