/*
 * Shows an advent calendar panel with a status chip, a status line, the door scene and a label for
 * the chosen door's reward. Clicking a door starts its claim in a background task, which queues
 * the outcome. Update, run on the UI thread, drains that queue and pushes toasts. It then rebuilds
 * the chip, the text and the scene only when the service hands out a different state object.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Adventskalender – Stand, Szene mit den 24 Türen und die Belohnung der gewählten Tür.
///
/// `/claim` läuft im Hintergrund; die Ergebnisse holt Update im UI-Thread ab.
/// </summary>
internal sealed class AdventPanel
{
    private readonly AdventService _svc;
    /// <summary>
    /// Holds the last rendered state; setting it to null forces the next Update to redraw even if
    /// the service returns the same instance.
    /// </summary>
    private AdventData? _zuletzt;
    private int _laeuft;                                 // die Adventstür, deren /claim läuft

    private readonly Chip _chip = new("—");
    private readonly Label _stand = new("", FontRole.Body, TextRole.Secondary);
    private readonly AdventSzene _szene = new();
    private readonly Label _detail = new("", FontRole.Small, TextRole.Secondary);
    private readonly ConcurrentQueue<(int Tag, string? Fehler, V2Belohnung Beute)> _ergebnisse = new();

    public PanelFrame Panel { get; }

    public AdventPanel(AdventService svc)
    {
        _svc = svc;
        _szene.Oeffnen = Oeffnen;
        _szene.Zeige = tag => _detail.Text =
            _szene.BelohnungText(tag) is { Length: > 0 } b ? string.Format(I18n.T("advent.belohnungTag"), tag, b) : "";

        var body = new Column { Gap = 12 };
        body.Children.Add(_stand);
        body.Children.Add(_szene);
        body.Children.Add(_detail);

        Panel = new PanelFrame(I18n.T("dock.advent"), body) { KopfRechts = _chip };
    }

    // ───────────────────────── Öffnen ─────────────────────────

    private void Oeffnen(int tag)
    {
        // Only one claim runs at a time; clicks on any door are ignored until Update dequeues the
        // pending result.
        if (_laeuft != 0) return;
        _laeuft = tag;
        // Forces the next Update to redraw, so the scene gets the pending door through Setze.
        _zuletzt = null;

        _ = Task.Run(async () =>
        {
            var (fehler, beute) = await _svc.Oeffnen(tag);
            _ergebnisse.Enqueue((tag, fehler, beute));
        });
    }

    // ───────────────────────── Update ─────────────────────────

    public void Update(ToastCenter toasts)
    {
        // Ergebnisse des /claim – vor dem Zeichnen, damit die neue Szene noch im
        // selben Bild steht.
        while (_ergebnisse.TryDequeue(out var r))
        {
            _laeuft = 0;
            _zuletzt = null;
            if (r.Fehler is not null)
            {
                toasts.Push($"❌ {r.Fehler}", ToastLevel.Error);
                continue;
            }

            _szene.Geoeffnet(r.Tag, r.Beute);
            var beute = SaisonText.Belohnung(r.Beute);
            toasts.Push(beute.Length > 0
                ? string.Format(I18n.T("advent.geoeffnetMit"), r.Tag, beute)
                : string.Format(I18n.T("advent.geoeffnet"), r.Tag), ToastLevel.Success);
            _detail.Text = beute.Length > 0 ? string.Format(I18n.T("advent.belohnungTag"), r.Tag, beute) : "";
        }

        var d = _svc.State;
        // Compares by reference, so redraws happen only after the service replaces its state or
        // _zuletzt was cleared.
        if (ReferenceEquals(_zuletzt, d)) return;
        _zuletzt = d;

        var geoeffnet = d.Tueren.Count(t => t.Status == "claimed");
        // For example, 5 doors with status "claimed" give "5/24".
        _chip.Text = !d.Loaded || d.KeinKalender ? "—" : $"{geoeffnet}/24";
        _chip.Selected = d.Tueren.Any(t => t.Status == "open");

        // The conditions are checked in order, so an unloaded state wins over every other case.
        _stand.Text = !d.Loaded ? I18n.T("feed.loading")
            : d.KeinKalender ? I18n.T("advent.keinKalender")
            : d.Tueren.Any(t => t.Status == "open") ? I18n.T("advent.heuteOffen")
            : d.Today is null ? I18n.T("advent.nochZu")
            : I18n.T("advent.heuteGeholt");

        _szene.Setze(d, _laeuft);
    }
}
