using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Affine Kalibrierung aus dem Server (`GET /calibration`): WORLD_src → norm [0,1]².
/// Wird nur uebernommen, wenn alle sechs Koeffizienten vorhanden und endlich sind; sonst bleibt
/// die aktuelle Kalibrierung aktiv.
/// </summary>
public sealed class CalibrationService : PeriodicService
{
    /// <summary>
    /// The immutable record is swapped as one reference, so readers never see coefficients from two
    /// different calibrations.
    /// </summary>
    volatile Calibration _cal = Calibration.Default;
    public Calibration Cal => _cal;
    volatile bool _vomServer;
    public bool VomServer => _vomServer;

    public CalibrationService(BfClient api, Func<bool> auth) : base(api, auth, 10 * 60_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var d = await Api.Bf<Dto>("/calibration", ct: ct).ConfigureAwait(false);
        var a = d.Affine;
        // A missing affine block or any null or non-finite coefficient leaves both the calibration
        // and the flag unchanged.
        if (a is { A: { } ma, B: { } mb, C: { } mc, D: { } md, E: { } me, F: { } mf }
            && double.IsFinite(ma) && double.IsFinite(mb) && double.IsFinite(mc) && double.IsFinite(md) && double.IsFinite(me) && double.IsFinite(mf))
        {
            _cal = new(A: ma, B: mb, E: me, C: mc, D: md, F: mf);
            // Written after _cal. It is never reset, so it stays true once one server calibration
            // was accepted.
            _vomServer = true;
        }
    }

    public override void ClearState() { }

    sealed record Dto(AffineDto? Affine);
    sealed record AffineDto(double? A, double? B, double? C, double? D, double? E, double? F);
}
