/*
 * Shows the player's achievement points, owned titles and achievement list, all read from the
 * service's State object. Update first turns queued title-change results into toasts. It then
 * rebuilds the widgets only when State is a different instance or the selected category has
 * changed. The title rows and category chips are rebuilt only for a new State, while the
 * achievement list is rebuilt on every refresh. Button clicks run the service call on a background
 * task and pass the outcome back through a concurrent queue, so toasts are only pushed from
 * Update.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Codex-Tab „Erfolge &amp; Titel“ (v2.4.358) — Punkte, Titel-Garderobe, freie Erfolge.</summary>
internal sealed class ErfolgePanel
{
    private readonly ErfolgeService _svc;
    private readonly Chip _chip;
    private readonly StatTile _punkte, _erreicht, _aktiv;
    private readonly Column _titel, _liste;
    private readonly Fold _titelFold;
    private readonly Row _kats;
    private readonly Label _leer;
    /// <summary>
    /// Holds one entry per title-change attempt: null means success, and any other value is the
    /// error text. Background tasks fill it and Update drains it.
    /// </summary>
    private readonly ConcurrentQueue<string?> _fehler = new();
    private ErfolgeData? _zuletzt;
    /// <summary>
    /// _kat is the selected category, and the empty string means all categories. _katGebaut starts
    /// as "\0" so it matches no category value, not even the empty one, and the first comparison
    /// fails.
    /// </summary>
    private string _kat = "", _katGebaut = "\0";

    public PanelFrame Panel { get; }
    /// <summary>Titel-ID des Spielers (für andere Module, z. B. den persönlichen Community-Marker).</summary>
    public string AktiverTitel => _svc.State.AktiverTitel;

    public ErfolgePanel(ErfolgeService svc)
    {
        _svc = svc;
        _chip = new Chip("—", null);
        _punkte = new StatTile("—", I18n.T("erfolge.punkte"), TextRole.Accent);
        _erreicht = new StatTile("—", I18n.T("erfolge.erreicht"), TextRole.Normal);
        _aktiv = new StatTile("—", I18n.T("erfolge.aktiverTitel"), TextRole.Normal);
        _titel = new Column { Gap = 0 };
        _titelFold = new Fold(I18n.T("erfolge.meineTitel"), _titel, true);
        _kats = new Row { Gap = 6 };
        _liste = new Column { Gap = 10 };
        _leer = new Label("", FontRole.Normal, TextRole.Dim);
        var inhalt = new Column { Gap = 12f };
        inhalt.Children.Add(new Row { Gap = 10f, Children = { _punkte, _erreicht, _aktiv } });
        inhalt.Children.Add(_titelFold);
        inhalt.Children.Add(Deko.H3(I18n.T("erfolge.liste")));
        inhalt.Children.Add(_kats);
        inhalt.Children.Add(_leer);
        inhalt.Children.Add(new ScrollView(_liste, 380f) { BalkenAussen = true });
        Panel = new PanelFrame(I18n.T("dock.erfolge"), inhalt) { KopfRechts = _chip };
    }

    // ---- Aktionen -----------------------------------------------------------

    private void Setze(string? id) => Task.Run(async () => _fehler.Enqueue(await _svc.TitelSetzen(id)));

    /// <summary>
    /// Maps a rarity code to a text colour role. Unknown codes fall back to Dim.
    /// </summary>
    private static TextRole Seltenheit(string r) => r switch
    { "legendary" => TextRole.Mystic, "epic" => TextRole.Accent, "rare" => TextRole.Highlight, _ => TextRole.Dim };

    // ---- Layout (einmalig) / Daten (bei Änderung) --------------------------

    private static readonly string[] Kategorien =
        ["general", "exploration", "quests", "trade", "collection", "social", "seasonal"];
    /// <summary>
    /// Column widths for the title table: name, rarity and action button.
    /// </summary>
    private static readonly float[] SpTitel = [260f, 130f, 150f];

    /// <summary>Füllt das Panel.</summary>
    public void Update(ToastCenter toasts)
    {
        // Titel-Setz-Ergebnisse.
        while (_fehler.TryDequeue(out var f))
            toasts.Push(f is null ? I18n.T("erfolge.titelGesetzt") : "❌ " + f,
                f is null ? ToastLevel.Success : ToastLevel.Error);
        var s = _svc.State;
        // States are compared by reference, so only a new State instance triggers a full rebuild.
        // Mutating the same instance is not picked up here.
        if (ReferenceEquals(_zuletzt, s) && _katGebaut == _kat) return;
        // Tells fresh data apart from a change of category alone, which only needs the chips
        // re-marked and the list refilled.
        var neu = !ReferenceEquals(_zuletzt, s);
        _zuletzt = s;
        _katGebaut = _kat;

        _chip.Text = s.Loaded ? $"{s.Erreicht}/{s.Erfolge.Count}" : "—";
        _punkte.Value = s.Loaded ? I18n.FmtInt((long)s.Punkte) : "—";
        _erreicht.Value = s.Loaded ? $"{s.Erreicht}/{s.Erfolge.Count}" : "—";
        _aktiv.Value = s.AktiverTitel.Length > 0 ? s.AktiverTitel : "—";

        if (neu)
        {
            // Titel-Garderobe.
            _titel.Children.Clear();
            _titelFold.Zusammenfassung = $"{s.Titel.Count}";
            if (s.Titel.Count == 0)
                _titel.Children.Add(new Label(s.Loaded ? I18n.T("erfolge.keineTitel") : I18n.T("feed.loading"),
                    FontRole.Small, TextRole.Dim));
            else
            {
                _titel.Children.Add(TabZeile.KopfZeile(SpTitel, I18n.T("erfolge.titel"), I18n.T("erfolge.seltenheit"), ""));
                // Active titles come first because true sorts above false when descending, and the
                // rest are ordered by name.
                foreach (var t in s.Titel.OrderByDescending(x => x.Active).ThenBy(x => x.Name))
                {
                    var id = t.TitleId;
                    // The active title's button passes null, which clears the title. Enabled reads
                    // Busy only at build time and is not refreshed until the next rebuild.
                    Widget aktion = t.Active
                        ? new KleinKnopf(I18n.T("erfolge.ablegen"), () => Setze(null), false)
                        : new KleinKnopf(I18n.T("erfolge.aktivSetzen"), () => Setze(id), false) { Enabled = !_svc.Busy };
                    _titel.Children.Add(new TabZeile(SpTitel, false,
                        new Label(t.Active ? "✓ " + t.Name : t.Name, FontRole.Normal,
                            t.Active ? TextRole.Accent : TextRole.Normal),
                        new Label(I18n.T("titel.rarity." + t.Rarity), FontRole.Small, Seltenheit(t.Rarity)),
                        aktion));
                }
            }
            // Kategorie-Reiter.
            _kats.Children.Clear();
            // Chip callbacks only set _kat. The next Update sees _katGebaut differ from it and
            // refreshes.
            _kats.Children.Add(new Chip(I18n.T("erfolge.kat.alle"), () => _kat = "") { Selected = _kat.Length == 0 });
            // Only categories with at least one achievement get a chip, shown in the fixed
            // Kategorien order. Achievements in any other category appear only under "all".
            foreach (var kat in Kategorien.Where(kat => s.Erfolge.Any(x => x.Category == kat)))
            {
                var k = kat;
                _kats.Children.Add(new Chip(I18n.T("erfolge.kat." + kat), () => _kat = k) { Selected = _kat == kat });
            }
        }
        else
            // Nur die Auswahl geändert — die Chips zeigen es mit.
            foreach (var c in _kats.Children.OfType<Chip>())
                c.Selected = c.Text == (_kat.Length == 0 ? I18n.T("erfolge.kat.alle") : I18n.T("erfolge.kat." + _kat));

        // Freie Erfolge — offene zuerst, dann nach Fortschritt.
        _liste.Children.Clear();
        // Open achievements come first, since false sorts before true, and each group is ordered
        // by descending progress fraction. For example, 30/40 (0.75) ranks above 10/100 (0.1). A
        // threshold of 0 counts as fraction 0 to avoid dividing by zero.
        var liste = s.Erfolge.Where(x => _kat.Length == 0 || x.Category == _kat)
            .OrderBy(x => x.Erreicht).ThenByDescending(x => x.Threshold > 0 ? x.Progress / x.Threshold : 0).ToList();
        // The empty-state label is blank whenever at least one row is shown.
        _leer.Text = !s.Loaded ? I18n.T("feed.loading") : liste.Count == 0 ? I18n.T("erfolge.keine") : "";
        foreach (var e in liste)
        {
            // Achieved entries show a full bar. Otherwise the fraction is clamped, so a progress
            // of 150 against a threshold of 100 shows 1.
            var frac = e.Erreicht ? 1f : e.Threshold > 0 ? (float)Math.Clamp(e.Progress / e.Threshold, 0, 1) : 0f;
            var leiste = new VitalBar($"+{e.Points}", e.Erreicht ? Theme.FromHex(0x4ADE80) : Theme.FromHex(0x5FD4C8))
            {
                Width = 420f, Fraction = frac,
                ValueText = e.Erreicht ? I18n.T("erfolge.fertig") : Zahl(e.Progress) + "/" + Zahl(e.Threshold),
            };
            var karte = new Column { Gap = 3f };
            karte.Children.Add(new Label(e.Hidden ? e.Name + " · " + I18n.T("erfolge.geheim") : e.Name,
                FontRole.Normal, e.Erreicht ? TextRole.Highlight : TextRole.Normal));
            if (!string.IsNullOrEmpty(e.Description))
                karte.Children.Add(new Label(e.Description, FontRole.Small, TextRole.Dim));
            // An empty reward text means there is no reward, and the reward line is skipped.
            var belohnung = SaisonText.Belohnung(e.Reward);
            if (belohnung.Length > 0)
                karte.Children.Add(new Label(string.Format(I18n.T("erfolge.belohnung"), belohnung), FontRole.Small, TextRole.Accent));
            karte.Children.Add(leiste);
            _liste.Children.Add(karte);
        }
    }

    /// <summary>
    /// Floors before the cast, so 12.9 shows as 12.
    /// </summary>
    private static string Zahl(double v) => I18n.FmtInt((long)Math.Floor(v));
}
