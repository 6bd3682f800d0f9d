/*
 * Shows a dig page for opening lootboxes and an egg tab. The dig button sets a busy flag, disables
 * itself and runs the service's Open on a worker task, which queues an (error, result) pair.
 * Update consumes the pair on the UI side: it passes the finds to the excavation widget, turns on
 * the brush and calls NachOeffnen. Every frame it also recomputes the chip, tab counts and button
 * states. It rebuilds the find chips when the revealed count changes and the chance list when the
 * state object changes, and it forwards updates to the egg area.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Spielerpanel Lootbox: Box öffnen und Funde freilegen, Kosten, freie Boxen, Punkte und Chancen,
/// dazu ein Tab für Eier. Das Öffnen läuft im Hintergrund, das Ergebnis wird im Update verarbeitet.</summary>
internal sealed class LootboxPanel
{
    private readonly LootboxService _svc;
    private readonly EierService _eierSvc;
    /// <summary>
    /// Invoked from Update, not from the worker, after each open that returns a result.
    /// </summary>
    public Action? NachOeffnen;
    private readonly Chip _chip = new("—");
    private readonly ZahlTab _tabGrab;
    private readonly ZahlTab _tabEier;
    private readonly Column _inhalt = new() { Gap = 12 };
    private readonly Column _grabSeite = new() { Gap = 12 };
    private readonly EierBereich _eier;
    private readonly Button _graben, _pinsel;
    private readonly Grabung _grabung = new();
    private readonly Label _stand = new(""), _freiAnteil = new("", font: FontRole.Small, role: TextRole.Dim);
    private readonly Row _fundliste = new() { Gap = 6 };
    /// <summary>
    /// Starts at -1 so the first Update always clears and builds the find row, even with zero
    /// finds.
    /// </summary>
    private int _fundeGezeigt = -1;
    private readonly Fold _chancenFold;
    private readonly Column _chancen = new() { Gap = 3 };
    /// <summary>
    /// Each entry carries either an error text or a result, written by the worker and read only in
    /// Update.
    /// </summary>
    private readonly ConcurrentQueue<(string? fehler, LootErgebnis? ergebnis)> _ergebnisse = new();
    private LootboxData? _zuletzt;
    /// <summary>
    /// Set on click and cleared by the next queued entry, so the button stays disabled while a
    /// request is pending.
    /// </summary>
    private bool _oeffnetGerade;

    public PanelFrame Panel { get; }

    public LootboxPanel(LootboxService svc, EierService eierSvc)
    {
        _svc = svc; _eierSvc = eierSvc;
        _eier = new EierBereich(eierSvc);

        _graben = new Button(I18n.T("loot.graben"), () =>
        {
            // Disabled at once because Update would otherwise re-enable the button before the
            // result arrives.
            _graben.Enabled = false;
            _oeffnetGerade = true;
            Task.Run(async () => _ergebnisse.Enqueue(await _svc.Open()));
        }, true);
        // Toggles between grabbing and brushing in the excavation.
        _pinsel = new Button(I18n.T("grab.greifen"), () => _grabung.Pinsel = !_grabung.Pinsel);
        _chancenFold = new Fold(I18n.T("loot.chancen"), _chancen, open: false);

        _grabSeite.Children.Add(_stand);
        _grabSeite.Children.Add(new Row { Gap = 10, Children = { _graben, _pinsel, _freiAnteil } });
        _grabSeite.Children.Add(_grabung);
        _grabSeite.Children.Add(_fundliste);
        _grabSeite.Children.Add(_chancenFold);

        _tabGrab = new ZahlTab(I18n.T("dock.lootbox"), () => Tab(false)) { Selected = true };
        _tabEier = new ZahlTab(I18n.T("ei.tab"), () => Tab(true));

        var root = new Column { Gap = 14 };
        root.Children.Add(new Row { Gap = 8, Children = { _tabGrab, _tabEier } });
        root.Children.Add(_inhalt);
        _inhalt.Children.Add(_grabSeite);

        Panel = new PanelFrame(I18n.T("dock.lootbox"), root) { KopfRechts = _chip };
    }

    /// <summary>
    /// Swaps the single child of the content column between the egg area and the dig page.
    /// </summary>
    private void Tab(bool eier)
    {
        _tabGrab.Selected = !eier; _tabEier.Selected = eier;
        _inhalt.Children.Clear();
        _inhalt.Children.Add(eier ? _eier.Wurzel : _grabSeite);
    }

    /// <summary>Wird an den Eier-Bereich für das Schlüpfen weitergereicht.</summary>
    public Action? NachSchluepfen { set => _eier.NachSchluepfen = value; }

    public void Update(ToastCenter toasts)
    {
        while (_ergebnisse.TryDequeue(out var e))
        {
            // Any entry, error or not, ends the busy state.
            _oeffnetGerade = false;
            if (e.fehler != null) { toasts.Push("❌ " + e.fehler, ToastLevel.Negative); continue; }
            // Entries without an error or a result are skipped.
            if (e.ergebnis is not { } r) continue;
            NachOeffnen?.Invoke();
            // Funde zum Freilegen übergeben und den Pinsel aktivieren.
            _grabung.Starte(r.Funde.Select(f => f.Count > 1 ? $"{f.Reward} ×{f.Count}" : f.Reward).ToList());
            // Brush mode is switched on so uncovering can start at once.
            _grabung.Pinsel = true;
            if (r.UsedFree) toasts.Push(I18n.T("loot.freiVerwendet"));
            if (r.Funde.Count == 0) toasts.Push(I18n.T("loot.niete"), ToastLevel.Warning);
        }
        _eier.Update(toasts);

        var s = _svc.State;
        // The tab badge shows the number of free boxes, or 0 before loading.
        _tabGrab.Zahl = s.Loaded ? s.FreeBoxes : 0;
        _tabEier.Zahl = _eierSvc.State.Eier.Count;
        _chip.Text = !s.Loaded ? "—"
            : s.FreeBoxes > 0 ? $"🎁 {s.FreeBoxes} {I18n.T("loot.frei")}"
            : "⚡ " + I18n.FmtInt(s.Cost);
        _chip.Selected = s.FreeBoxes > 0;
        _stand.Text = !s.Loaded ? ""
            : $"{I18n.T("loot.freiePulls")}: {s.FreeBoxes} · {I18n.T("loot.preis")}: ⚡ {I18n.FmtInt(s.Cost)} · ⚡ {I18n.FmtInt(s.Points)}";
        // Needs no pending request, loaded data, a finished or idle excavation, and either a free
        // box or enough points; with Points 40, Cost 50 and no free box it stays disabled.
        _graben.Enabled = !_oeffnetGerade && s.Loaded && (_grabung.Fertig || !_grabung.Aktiv) && (s.FreeBoxes > 0 || s.Points >= s.Cost);
        // While finds remain buried, the button asks the player to uncover them first.
        _graben.Text = _grabung.Aktiv && !_grabung.Fertig ? I18n.T("loot.erstFreilegen")
            : s.FreeBoxes > 0 ? I18n.T("loot.graben") + " (" + I18n.T("loot.frei") + ")" : I18n.T("loot.graben");
        _pinsel.Enabled = _grabung.Aktiv && !_grabung.Fertig;
        _pinsel.Text = _grabung.Pinsel && _pinsel.Enabled ? I18n.T("grab.ablegen") : I18n.T("grab.greifen");
        // The uncovered fraction becomes a rounded percentage, so 0.374 shows 37, next to revealed
        // and total finds.
        _freiAnteil.Text = _grabung.Aktiv
            ? string.Format(I18n.T("grab.stand"), (int)MathF.Round(_grabung.FreiAnteil * 100), _grabung.Freigelegt.Count, _grabung.Anzahl)
            : "";
        // The find chips are rebuilt only when the number of revealed finds changes.
        if (_fundeGezeigt != _grabung.Freigelegt.Count)
        {
            _fundeGezeigt = _grabung.Freigelegt.Count;
            _fundliste.Children.Clear();
            if (_fundeGezeigt > 0) _fundliste.Children.Add(Deko.H3(I18n.T("grab.funde")));
            foreach (var f in _grabung.Freigelegt) _fundliste.Children.Add(new Chip("🦴 " + f) { Selected = true });
        }

        // The chance list is compared by reference, like the food list, and rebuilt only for a new
        // state object.
        if (!ReferenceEquals(_zuletzt, s))   // neue Daten → nur dann neu bauen
        {
            _zuletzt = s;
            // The collapsed header shows only how many chance entries exist.
            _chancenFold.Zusammenfassung = $"{s.Chances.Count}";
            _chancen.Children.Clear();
            foreach (var c in s.Chances)
                _chancen.Children.Add(new Label($"{c.Id} — {c.Pct:0.#} %", font: FontRole.Small, role: TextRole.Dim));
        }
    }
}
