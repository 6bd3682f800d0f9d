/*
 * Lists dead dinos that can be revived by spending a capsule, and asks for confirmation in a
 * dialog before each revive. The revive call runs on a background task and queues the dino's name
 * together with its error text, or null on success. Update drains that queue into toasts and calls
 * NachWiederbelebung after each success. It then rebuilds the rows when the service State is a
 * different instance, or when a drained result has cleared the cached reference.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Codex-Tab „Dinos“: Bereich der wiederbelebungsfähigen toten Dinos.
/// Verbraucht eine Kapsel (v2.4.361).</summary>
internal sealed class KapselBereich
{
    private readonly KapselService _svc;
    private readonly Column _inhalt;
    private readonly Label _stand;
    private readonly Column _liste;
    /// <summary>
    /// The name is kept with the result so the toast can mention it even after the row is gone.
    /// </summary>
    private readonly ConcurrentQueue<(string name, string? ergebnis)> _ergebnisse = new();
    private KapselData? _zuletzt;

    public Fold Fold { get; }
    /// <summary>Öffnet einen Dialog über den anderen Seiten-Inhalten (der Codex-Dialog).</summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;
    /// <summary>Nach einem Erfolg das Garage-Aufgebot neu laden (der Dino ist wieder da).</summary>
    public Action? NachWiederbelebung;

    public KapselBereich(KapselService svc)
    {
        _svc = svc;
        _inhalt = new Column { Gap = 8 };
        _stand = new Label("", FontRole.Small, TextRole.Dim);
        _liste = new Column { Gap = 0 };
        _inhalt.Children.Add(new Label(I18n.T("kapsel.hinweis"), FontRole.Small, TextRole.Dim));
        _inhalt.Children.Add(_stand);
        _inhalt.Children.Add(_liste);
        Fold = new Fold(I18n.T("kapsel.titel"), _inhalt, false) { Breite = 570f };
    }

    // ---- Einsetzen (mit Bestätigung; die Kapsel ist verbraucht) ------------

    private static readonly float[] Sp = [230f, 170f, 170f];

    private void Bestaetigen(ToterDino d, string name, long kapseln)
    {
        // Shows the capsule count left after the revive, so 3 capsules reads as 2. The count comes
        // from the State used to build the row.
        var text = new Label(string.Format(I18n.T("kapsel.frage"), name, kapseln - 1), FontRole.Normal, TextRole.Normal);
        DialogOeffnen?.Invoke(new Dialog(I18n.T("kapsel.einsetzen"), text,
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke(), false),
            new Button(I18n.T("kapsel.einsetzen"), () =>
            {
                // Closes the dialog before the service call starts, so it does not stay open while
                // the revive is running.
                DialogSchliessen?.Invoke();
                Task.Run(async () => _ergebnisse.Enqueue((name, await _svc.Wiederbeleben(d.DinoId))));
            }, true)) { Breite = 480f });
    }

    /// <summary>Füllt den Bereich.</summary>
    public void Update(ToastCenter toasts)
    {
        while (_ergebnisse.TryDequeue(out var e))
        {
            // Clearing the cached reference forces a rebuild even if State is still the same
            // instance. This refreshes the counts and the Busy-dependent buttons.
            _zuletzt = null;
            if (e.ergebnis is null)
            {
                toasts.Push(string.Format(I18n.T("kapsel.erfolg"), e.name), ToastLevel.Success);
                NachWiederbelebung?.Invoke();
            }
            else toasts.Push("❌ " + e.ergebnis, ToastLevel.Error);
        }
        var s = _svc.State;
        if (ReferenceEquals(_zuletzt, s)) return;
        _zuletzt = s;
        Fold.Zusammenfassung = s.Loaded ? string.Format(I18n.T("kapsel.anzahl"), s.Kapseln) : "—";
        Fold.ZusammenfassungRole = s.Kapseln > 0 ? TextRole.Accent : TextRole.Dim;
        // The no-capsules hint appears only when there are dead dinos that could otherwise be
        // revived.
        _stand.Text = !s.Loaded ? I18n.T("feed.loading")
            : s.Kapseln == 0 && s.Tote.Count > 0 ? I18n.T("kapsel.keine") : "";
        _liste.Children.Clear();
        // While loading, the list stays empty and the status label carries the loading text.
        if (!s.Loaded) return;
        if (s.Tote.Count == 0) { _liste.Children.Add(new Label(I18n.T("kapsel.keineToten"), FontRole.Small, TextRole.Dim)); return; }
        _liste.Children.Add(TabZeile.KopfZeile(Sp, I18n.T("tab.dino"), I18n.T("kapsel.gefallen"), ""));
        foreach (var d in s.Tote)
        {
            var art = DinoBild.Kurz(d.Species);
            // Falls back from the dino's own name to its garage label, and then to the short
            // species name.
            var name = d.Name.Length > 0 ? d.Name : d.GarageLabel.Length > 0 ? d.GarageLabel : art;
            // A missing death time leaves the cell empty. Otherwise it shows local day.month. and
            // hour:minute.
            var datum = d.DiedAt is { } t ? t.ToLocalTime().ToString("dd.MM. HH:mm") : "";
            var wiederbeleben = new KleinKnopf(I18n.T("kapsel.einsetzen"), () => Bestaetigen(d, name, s.Kapseln), false)
            { Enabled = s.Kapseln > 0 && !_svc.Busy };
            var zelle = new Column { Gap = 1 };
            zelle.Children.Add(new Label(name, FontRole.Normal, TextRole.Normal));
            // Grow is a fraction shown as a rounded percentage, so 0.734 becomes "73 %".
            zelle.Children.Add(new Label($"{art} · {d.Grow * 100:0} %", FontRole.Small, TextRole.Dim));
            _liste.Children.Add(new TabZeile(Sp, false,
                zelle,
                new Label(datum, FontRole.Small, TextRole.Dim),
                wiederbeleben));
        }
    }
}
