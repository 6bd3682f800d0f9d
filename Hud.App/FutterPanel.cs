/*
 * Shows the player's food either as carried items or as pack storage, with weight against capacity
 * and time left, and offers store, discard and take-out actions. Chip callbacks only set the
 * filter, and Update reads it each frame. Clicks hand a service call to Tu, which runs it on a
 * worker task and queues the returned error text. Update drains that queue into toasts and
 * rebuilds the rows only when the service hands out a new state object or the filter changes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Spielerpanel Futter: Vorräte bei mir oder im Lager mit Gewicht und Restlaufzeit, Einlagern, Wegwerfen
/// und Entnehmen. Api-Aufrufe laufen im Hintergrund, Fehler werden im Update gemeldet.</summary>
internal sealed class FutterPanel
{
    private readonly FutterService _svc;
    private readonly Chip _chip = new("—");
    private readonly Chip _beiMir, _lager;
    private readonly Column _liste = new() { Gap = 5 };
    private readonly Label _hinweis = new("", font: FontRole.Small, role: TextRole.Dim);
    /// <summary>
    /// Filled from Task.Run threads and drained in Update, so it needs a thread-safe queue.
    /// </summary>
    private readonly ConcurrentQueue<string?> _fehler = new();   // null = Erfolg, sonst Fehlertext
    /// <summary>
    /// Holds either "mir" or "lager"; the chip callbacks and the filter comparisons in Update use
    /// these exact strings.
    /// </summary>
    private string _filter = "mir";
    private FutterData? _zuletzt;
    private string _zuletztFilter = "";

    public PanelFrame Panel { get; }

    public FutterPanel(FutterService svc)
    {
        _svc = svc;
        _beiMir = new Chip(I18n.T("futter.beiMir"), () => _filter = "mir") { Selected = true };
        _lager = new Chip(I18n.T("futter.lager"), () => _filter = "lager");

        var root = new Column { Gap = 12 };
        root.Children.Add(new Row { Gap = 6, Children = { _beiMir, _lager } });
        root.Children.Add(new ScrollView(_liste, viewportHeight: 430));
        root.Children.Add(_hinweis);

        Panel = new PanelFrame(I18n.T("dock.futter"), root) { KopfRechts = _chip };
    }

    /// <summary>Fehler landen als Toast im Panel-Update (nicht in Toasts.Push aus dem Task-Thread).</summary>
    private void Tu(Func<Task<string?>> fn)
    {
        // The worker never touches UI objects; it only queues the result, and Update turns it into
        // a toast.
        Task.Run(async () =>
        {
            var fehler = await fn();
            _fehler.Enqueue(fehler);
        });
    }

    /// <summary>
    /// Scales by 10 and keeps at most one decimal: 0.25 gives "2.5 kg" and 1.0 gives "10 kg".
    /// </summary>
    private static string Gewicht(float g) => (g * 10).ToString("0.#") + " kg";
    /// <summary>
    /// Integer division truncates: 125 s gives "2 min" and 3725 s gives "1 h 2 min".
    /// </summary>
    private static string Rest(long sek) => sek < 3600 ? $"{sek / 60} min" : $"{sek / 3600} h {sek % 3600 / 60} min";

    public void Update(ToastCenter toasts)
    {
        while (_fehler.TryDequeue(out var fehler)) if (fehler != null) toasts.Push("❌ " + fehler, ToastLevel.Negative);

        var s = _svc.State;
        _beiMir.Selected = _filter == "mir";
        _lager.Selected = _filter == "lager";
        // Runs before the early return, so the capacity chip follows a filter switch on every
        // frame even when the rows are not rebuilt.
        _chip.Text = !s.Loaded ? "—"
            : _filter == "mir" ? Gewicht(s.Belegt) + " / " + Gewicht(s.Tragkraft)
            : Gewicht(s.LagerBelegt) + " / " + Gewicht(s.LagerKapazitaet);
        // The state is compared by reference, so the service must publish a new object for changed
        // data to appear.
        if (ReferenceEquals(_zuletzt, s) && _zuletztFilter == _filter) return;     // Liste nur bei neuen Daten/Filter neu bauen
        _zuletzt = s; _zuletztFilter = _filter;

        _liste.Children.Clear();
        if (s.NichtVerfuegbar)
        {
            _liste.Children.Add(new Label(I18n.T("futter.nichtVerfuegbar"), role: TextRole.Dim));
            _hinweis.Text = "";
            return;
        }

        // The carried list or the storage list, chosen by the filter; its Count also decides the
        // empty label and the store-all row.
        var ralle = _filter == "mir" ? s.Items : s.Lager;
        foreach (var i in ralle)
        {
            var id = i.Id;                                                  // Id für die Lambdas
            // Stufe is clamped into the palette's index range, so out-of-range values fall back to
            // the first or last colour; the hex string is parsed without its '#'.
            var farbe = Theme.FromHex(Convert.ToUInt32(FutterService.StufenFarben[Math.Clamp(i.Stufe, 0, FutterService.StufenFarben.Length - 1)].TrimStart('#'), 16));
            var zeile = new Row { Gap = 10 };
            zeile.Children.Add(new Icon(i.Art == "frucht" ? "leaf" : "meat", 16));
            zeile.Children.Add(new Label(i.Name + " · " + Gewicht(i.Gewicht)));
            zeile.Children.Add(new Label(i.StufeName + " · " + Rest(i.RestSekunden), font: FontRole.Small, role: TextRole.Dim));
            if (_filter == "mir")
            {
                // The store button appears only when a pack storage exists, and it is enabled only
                // inside the territory.
                if (s.HatLager) zeile.Children.Add(new KleinKnopf(I18n.T("futter.auslagern"), () => Tu(() => _svc.Einlagern(id)), gefaehrlich: false) { Enabled = s.ImRevier });
                zeile.Children.Add(new KleinKnopf(I18n.T("futter.wegwerfen"), () => Tu(() => _svc.Wegwerfen(id))));
            }
            else
            {
                zeile.Children.Add(new Button(I18n.T("futter.entnehmen"), () => Tu(() => _svc.Entnehmen(id))) { Enabled = s.ImRevier });
            }
            _liste.Children.Add(zeile);
        }
        // With no entries, the label reads empty once the data has loaded and loading before that.
        if (ralle.Count == 0) _liste.Children.Add(new Label(I18n.T(s.Loaded ? "futter.leer" : "feed.loading"), font: FontRole.Small, role: TextRole.Dim));
        // Store-all is offered only for two or more carried items.
        if (_filter == "mir" && ralle.Count > 1 && s.HatLager)      // alles aufs Lager schieben
        {
            // The ids are captured when the rows are built, so the button works on that snapshot.
            var alle = ralle.Select(i => i.Id).ToList();
            _liste.Children.Add(new Row { Gap = 10, Children = { new KleinKnopf(I18n.T("futter.allesAuslagern"),
                () => Tu(async () => { string? f = null; foreach (var id in alle) if (f == null) f = await _svc.Einlagern(id); return f; }),
                gefaehrlich: false) { Enabled = s.ImRevier } } });
        }

        string info = "";
        // Explains why actions are disabled when storage exists but the player is outside the
        // territory; an unknown reason falls back to the generic text.
        if ((_filter == "lager" || _filter == "mir") && s.HatLager && !s.ImRevier)
            info = s.LagerGrund switch
            {
                "keinRevier" => I18n.T("futter.grund.keinRevier"),
                "nichtImSpiel" => I18n.T("futter.grund.nichtImSpiel"),
                "abstand" => string.Format(I18n.T("futter.grund.abstand"), s.AbstandRevierM.ToString("0")),
                "spezies" => I18n.T("futter.grund.spezies"),
                _ => I18n.T("futter.nichtImRevier"),
            };
        // On the storage tab without storage, this overrides the reason with either no-rights or
        // no-pack text.
        if (_filter == "lager" && !s.HatLager)
            info = s.LagerGrund == "keineRechte" ? I18n.T("futter.keineRechte") : I18n.T("futter.keinRudel");
        // The storage tab with storage always ends with the general storage note, after any reason
        // and two spaces.
        _hinweis.Text = _filter == "lager" && s.HatLager ? (info.Length > 0 ? info + "  " : "") + I18n.T("futter.lagerInfo") : info;
    }
}
