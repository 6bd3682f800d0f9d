/*
 * Runs a background polling loop that calls the subclass's Tick at a fixed interval while the auth
 * check returns true, and calls ClearState whenever it returns false. RefreshNow runs one extra
 * Tick outside the loop. Dispose cancels the shared token, which ends the loop at its next await.
 */
namespace Hud.Api;

public abstract class PeriodicService : IDisposable
{
    protected readonly BfClient Api;
    private readonly Func<bool> _auth;
    private readonly int _intervalMs;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    protected PeriodicService(BfClient api, Func<bool> auth, int intervalMs)
    {
        Api = api;
        _auth = auth;
        _intervalMs = intervalMs;
    }

    public void Start()
    {
        // The ??= makes repeated Start calls reuse the first loop instead of launching a second
        // one.
        _loop ??= Task.Run(Loop);
    }

    public void RefreshNow()
    {
        _ = Task.Run(async () =>
        {
            try { if (_auth()) await Tick(_cts.Token).ConfigureAwait(false); }
            catch { }
        });
    }

    private async Task Loop()
    {
        while (!_cts.IsCancellationRequested)
        {
            if (_auth())
            {
                // Cancellation ends the loop, and any other Tick failure is swallowed so that the
                // next interval still runs.
                try { await Tick(_cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch { }
            }
            else ClearState();
            try { await Task.Delay(_intervalMs, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    protected abstract Task Tick(CancellationToken ct);
    public abstract void ClearState();
    public void Dispose() { _cts.Cancel(); _cts.Dispose(); }
}
