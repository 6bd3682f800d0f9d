/*
 * Shows a pack's state in a HUD panel: members, invitations, the bone treasury and its ledger, the
 * quest board, feuds and ranks. All widgets are built once in the constructor. Update runs each
 * frame, reads the service's current state and rebuilds the lists only when that state object has
 * changed. Writes and lookups go through the service on background tasks and never touch widgets
 * there. Results come back through two concurrent queues: closures that build dialogs or ledger
 * rows, and result strings that Update shows as error toasts. The host owns dialog display through
 * the DialogOeffnen and DialogSchliessen callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Rudel (Gruppe): Mitglieder, Einladungen, Kasse mit Kassenbuch, Auftragsbrett,
/// Fehden und Ränge. Gehört der Spieler gerade nicht zur Spezies des Rudels,
/// werden die Texte verzerrt und die Rudelteile ausgeblendet.
/// </summary>
internal sealed class RudelPanel
{
    /// <summary>
    /// The frame the host docks; its title is fixed and the treasury chip sits in its header.
    /// </summary>
    public PanelFrame Panel { get; }

    private readonly RudelService _svc;
    private readonly Chip _chip;
    private readonly Column _inhalt;
    private readonly Label _titel;
    private readonly Label _unter;
    private readonly Column _mitglieder;
    private readonly Column _einladungen;
    private readonly Label _sperrHinweis;
    private readonly Fold _bankFold;
    private readonly Label _kasseStand;
    private readonly Slider _spende;
    private readonly Label _spendeWert;
    private readonly Button _spendenBtn;
    private readonly Column _kassenbuch;
    private readonly Fold _boardFold;
    private readonly Label _boardHinweis;
    private readonly Column _offen;
    private readonly Column _eigene;
    private readonly Column _boardWerkzeug;
    private readonly Fold _fehdenFold;
    private readonly Column _fehden;
    private readonly Column _fehdeWerkzeug;
    private readonly Fold _raengeFold;
    private readonly Column _raenge;
    private readonly Button _austretenBtn;
    private readonly Row _austretenZeile;
    /// <summary>
    /// Tick count of the first leave click, used for the two-click confirmation; zero means not
    /// armed.
    /// </summary>
    private long _austretenArm;

    /// <summary>
    /// Result strings from Tu, filled on background threads and drained in Update; each non-null
    /// entry becomes a red toast.
    /// </summary>
    private readonly ConcurrentQueue<string> _fehler = new();
    /// <summary>
    /// Closures queued by background tasks so that widget changes run only inside Update, on the UI
    /// side.
    /// </summary>
    private readonly ConcurrentQueue<Action> _nachUi = new();
    /// <summary>Öffnen und Schließen der Dialoge übernimmt der HUD-Host.</summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;
    /// <summary>
    /// The state object last rendered; a reference compare against it decides whether Update
    /// rebuilds the lists.
    /// </summary>
    private RudelData? _zuletzt;
    /// <summary>
    /// Set once the ledger fetch for the current opening of the bank fold has been started; cleared
    /// when the fold closes, so reopening fetches again.
    /// </summary>
    private bool _kassenbuchGeladen;

    public RudelPanel(RudelService svc)
    {
        _svc = svc;
        _chip = new Chip("—");
        _inhalt = new Column { Gap = 12f };
        _titel = new Label("—", FontRole.TitleSmall);
        _unter = new Label("", FontRole.Small, TextRole.Dim);
        _mitglieder = new Column { Gap = 0f };
        _einladungen = new Column { Gap = 0f };
        _sperrHinweis = new Label("", FontRole.Body, TextRole.Bad);
        _kasseStand = new Label("", FontRole.Body);
        // Donation amount in whole bones; Update later narrows Max to what is left this week,
        // capped at 50.
        _spende = new Slider { Min = 0f, Max = 50f, Step = 1f, Value = 0f, Width = 200f };
        _spendeWert = new Label("", FontRole.Small, TextRole.Dim);
        _spendenBtn = new Button(I18n.T("rudel.umwandeln"), Spenden);
        _kassenbuch = new Column { Gap = 0f };
        _boardHinweis = new Label("", FontRole.Small, TextRole.Dim);
        _offen = new Column { Gap = 0f };
        _eigene = new Column { Gap = 0f };
        _boardWerkzeug = new Column { Gap = 6f };
        _fehden = new Column { Gap = 5f };
        _fehdeWerkzeug = new Column { Gap = 6f };
        _raenge = new Column { Gap = 4f };

        var bank = new Column { Gap = 8f };
        bank.Children.Add(_kasseStand);
        // The slider, its value label and the donate button share one row under the treasury line.
        bank.Children.Add(new Row { Gap = 8f }.Also(r =>
        {
            r.Children.Add(_spende);
            r.Children.Add(_spendeWert);
            r.Children.Add(_spendenBtn);
        }));
        bank.Children.Add(Deko.H3(I18n.T("rudel.kassenbuch")));
        bank.Children.Add(_kassenbuch);
        _bankFold = new Fold(I18n.T("rudel.bank"), bank, open: false);

        var board = new Column { Gap = 8f };
        board.Children.Add(_boardHinweis);
        board.Children.Add(_offen);
        board.Children.Add(Deko.H3(I18n.T("rudel.eureAuftraege")));
        board.Children.Add(_eigene);
        board.Children.Add(_boardWerkzeug);
        _boardFold = new Fold(I18n.T("rudel.blackboard"), board, open: false);

        var fehden = new Column { Gap = 8f };
        fehden.Children.Add(_fehden);
        fehden.Children.Add(_fehdeWerkzeug);
        _fehdenFold = new Fold(I18n.T("rudel.fehden"), fehden, open: false);

        _raengeFold = new Fold(I18n.T("rudel.raenge"), _raenge, open: false);

        _austretenBtn = new Button(I18n.T("rudel.austreten"), Austreten);

        // Initial order of the panel body; SetzeSichtbar later removes and re-adds the folds and
        // leave row at the end of this list.
        _inhalt.Children.Add(_titel);
        _inhalt.Children.Add(_unter);
        _inhalt.Children.Add(_sperrHinweis);
        _inhalt.Children.Add(_einladungen);
        _inhalt.Children.Add(Deko.H3(I18n.T("gruppe.mitglieder")));
        _inhalt.Children.Add(_mitglieder);
        _inhalt.Children.Add(_bankFold);
        _inhalt.Children.Add(_boardFold);
        _inhalt.Children.Add(_fehdenFold);
        _inhalt.Children.Add(_raengeFold);
        var austreten = new Row { Gap = 10f };
        austreten.Children.Add(_austretenBtn);
        _austretenZeile = austreten;
        _inhalt.Children.Add(_austretenZeile);

        Panel = new PanelFrame(I18n.T("dock.rudel"), _inhalt) { KopfRechts = _chip };
    }

    // ---------------------------------------------------------------- Aktion

    /// <summary>Schreibaufruf im Hintergrund; die Antwort wandert in die
    /// Warteschlange und erscheint im nächsten Update als Toast.</summary>
    private void Tu(Func<Task<string>> fn)
    {
        // Fire and forget: the awaited result string is queued for Update, which turns a non-null
        // value into an error toast and skips null.
        _ = Task.Run(async () => _fehler.Enqueue(await fn()));
    }

    /// <summary>Verzerrt den Text, wenn das Rudel für den Spieler gesperrt ist.</summary>
    private static string Tx(bool gesperrt, string s) => gesperrt ? Galaktisch.Verzerre(s) : s;

    /// <summary>Neuer Auftrag: Kategorie, Titel, Beschreibung und Belohnung;
    /// je nach Kategorie zusätzlich Zielgewicht oder Zielrudel.</summary>
    private void AuftragDialog()
    {
        // A loading dialog goes up at once; the real form is opened by the queued closure once
        // categories and packs have arrived.
        DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.auftragNeu"),
            new Label(I18n.T("feed.loading"), FontRole.Body, TextRole.Dim),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()))
        );
        _ = Task.Run(async () =>
        {
            var kats = await _svc.QuestKategorien();
            var rudel = await _svc.AlleRudel();
            _nachUi.Enqueue(() =>
            {
                var eigener = _svc.State.Name ?? "";
                // With no categories the default id falls back to "lieferung", and the picker
                // further down shows a single "—" entry.
                var kat = kats.FirstOrDefault()?.Id ?? "lieferung";
                var katHinweis = new Label(kats.FirstOrDefault()?.Hinweis ?? "", FontRole.Small, TextRole.Dim);
                var katNamen = kats.Select(k => k.Label).ToArray();
                // Declared before Aufbau so that Aufbau can place it; it is assigned further down,
                // before the first call to Aufbau.
                Wahl? wahl = null;
                var titel = new TextBox { Platzhalter = I18n.T("rudel.titel"), Width = 520f, MaxLaenge = 80 };
                var text = new TextBox { Platzhalter = I18n.T("rudel.beschreibung"), Width = 520f, MaxLaenge = 400 };
                var belohnung = new TextBox { Platzhalter = I18n.T("rudel.belohnung"), Width = 160f, MaxLaenge = 6 };
                var menge = new TextBox { Platzhalter = I18n.T("rudel.zielGewicht"), Width = 160f, MaxLaenge = 6 };
                // Target pack id; stays null until a row in the target table is clicked.
                var ziel = (string?)null;
                var zielLabel = new Label(I18n.T("rudel.zielRudel"), FontRole.Small, TextRole.Dim);
                var zeilen = new List<TabellenZeile>();
                var tabelle = new Column { Gap = 0f };
                // The player's own pack is left out by comparing names, so it cannot be picked as
                // target.
                foreach (var r in rudel.Where(r => r.Name != eigener))
                {
                    // Set to null first so the click lambda can capture the row it belongs to; a
                    // click marks only that row as selected.
                    TabellenZeile? z = null;
                    z = new TabellenZeile(r.Name, r.Id, () =>
                    {
                        ziel = r.Id;
                        zielLabel.Text = r.Name;
                        foreach (var zz in zeilen) zz.Selected = zz == z;
                    });
                    zeilen.Add(z);
                    tabelle.Children.Add(z);
                }
                var zielBlock = new Column { Gap = 4f };
                zielBlock.Children.Add(zielLabel);
                zielBlock.Children.Add(new ScrollView(tabelle, 120f) { BalkenAussen = true });
                var mengeZeile = new Row { Gap = 8f };
                mengeZeile.Children.Add(menge);
                mengeZeile.Children.Add(new Label(I18n.T("rudel.zielGewichtHint"),
                    FontRole.Small, TextRole.Dim));
                var inhalt = new Column { Gap = 10f };
                // Clears and refills the form for the current category: the target weight row
                // appears only for Automatisch categories and the pack table only for GegenRudel
                // ones.
                void Aufbau()
                {
                    var a = kats.FirstOrDefault(x => x.Id == kat);
                    inhalt.Children.Clear();
                    inhalt.Children.Add(new Row { Gap = 10f }.Also(r =>
                    {
                        r.Children.Add(new Label(I18n.T("rudel.kategorie"), FontRole.Small, TextRole.Dim));
                        r.Children.Add(wahl!);
                    }));
                    inhalt.Children.Add(katHinweis);
                    inhalt.Children.Add(titel);
                    inhalt.Children.Add(text);
                    inhalt.Children.Add(new Row { Gap = 8f }.Also(r =>
                    {
                        r.Children.Add(belohnung);
                        r.Children.Add(new Label(I18n.T("rudel.belohnungHint"), FontRole.Small, TextRole.Dim));
                    }));
                    if (a?.Automatisch ?? false) inhalt.Children.Add(mengeZeile);
                    if (a?.GegenRudel ?? false) inhalt.Children.Add(zielBlock);
                }
                wahl = new Wahl(katNamen.Length != 0 ? katNamen : new[] { "—" }, 0, i =>
                {
                    // Guards the picker index, which includes the "—" entry when the category list
                    // is empty.
                    if (i < 0 || i >= kats.Count) return;
                    kat = kats[i].Id;
                    katHinweis.Text = kats[i].Hinweis;
                    Aufbau();
                });
                Aufbau();
                DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.auftragNeu"), inhalt,
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                    new Button(I18n.T("rudel.ausschreiben"), () =>
                    {
                        // Empty titles and rewards that are not a positive whole number, such as
                        // "abc" or "0", leave the dialog open and do nothing.
                        if (titel.Text.Trim().Length == 0
                            || !long.TryParse(belohnung.Text.Trim(), out var b) || b <= 0) return;
                        // Comma becomes dot before invariant parsing, so "12,5" gives 12.5; a
                        // failed or empty parse leaves zg at 0. The field is read even when its
                        // row is hidden.
                        float.TryParse(menge.Text.Trim().Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var zg);
                        // Values are copied into locals before the dialog closes, so the
                        // background call uses what was entered at submit time.
                        var k2 = kat; var t2 = titel.Text.Trim(); var tx = text.Text.Trim(); var z2 = ziel;
                        DialogSchliessen?.Invoke();
                        Tu(() => _svc.QuestAusschreiben(k2, t2, tx, b, zg, z2));
                    }, primary: true))
                { Breite = 640f });
            });
        });
    }

    /// <summary>Botenliste einer Quest: wer sie angenommen hat, mit Fortschritt;
    /// aktive Boten lassen sich bestätigen.</summary>
    private void BotenDialog(QuestD q)
    {
        DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.boten"),
            new Label(I18n.T("feed.loading"), FontRole.Body, TextRole.Dim),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()))
        );
        _ = Task.Run(async () =>
        {
            // Same pattern as the quest form: a loading dialog first, then the list built from the
            // fetched couriers in a queued closure.
            var boten = await _svc.QuestBoten(q.Id);
            _nachUi.Enqueue(() =>
            {
                var zeilen = new Column { Gap = 0f };
                zeilen.Children.Add(TabZeile.KopfZeile(new[] { 300f, 100f, 120f },
                    I18n.T("tab.name"), I18n.T("rudel.fortschritt"), ""));
                foreach (var bo in boten)
                {
                    // Display name falls back from the courier's own name to the matching member's
                    // name by SteamId, then to the raw SteamId.
                    var n = bo.Name.Length > 0 ? bo.Name
                        : (_svc.State.Mitglieder.FirstOrDefault(m => m.SteamId == bo.SteamId)?.Name
                           ?? bo.SteamId);
                    // Only couriers with status "aktiv" get a confirm button, which closes the
                    // dialog before sending; any other status is shown as plain text.
                    Widget aktion = bo.Status != "aktiv"
                        ? new Label(bo.Status, FontRole.Small, TextRole.Dim)
                        : new KleinKnopf(I18n.T("rudel.bestaetigen"), () =>
                        {
                            DialogSchliessen?.Invoke();
                            Tu(() => _svc.QuestBestaetigen(q.Id, bo.SteamId));
                        });
                    // Progress uses the "0.#" format, so 12.5 shows as "12.5" and 7 as "7".
                    zeilen.Children.Add(new TabZeile(new[] { 300f, 100f, 120f }, false,
                        new Label(n, FontRole.Body),
                        new Label($"{bo.Fortschritt:0.#}", FontRole.Small, TextRole.Dim),
                        aktion));
                }
                if (boten.Count == 0)
                    zeilen.Children.Add(new Label(I18n.T("rudel.keineBoten"), FontRole.Small, TextRole.Dim));
                DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.boten") + ": " + q.Titel,
                    new ScrollView(zeilen, 300f) { BalkenAussen = true },
                    new Button(I18n.T("schliessen"), () => DialogSchliessen?.Invoke())) { Breite = 600f });
            });
        });
    }

    /// <summary>Fehde gegen ein anderes Rudel beantragen: Gegner, Grund und
    /// Ziel der Fehde.</summary>
    private void FehdeDialog()
    {
        DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.fehdeStellen"),
            new Label(I18n.T("feed.loading"), FontRole.Body, TextRole.Dim),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()))
        );
        _ = Task.Run(async () =>
        {
            var alle = await _svc.AlleRudel();
            _nachUi.Enqueue(() =>
            {
                var eigener = _svc.State.Name ?? "";
                string? gegner = null;
                var gegnerLabel = new Label(I18n.T("rudel.gegnerWaehlen"), FontRole.Body, TextRole.Dim);
                var liste = new Column { Gap = 0f };
                var zeilen = new List<TabellenZeile>();
                // Own pack excluded by name; rr and z are captured so each row's click sets that
                // row's pack as the opponent and highlights only that row.
                foreach (var r in alle.Where(r => r.Name != eigener))
                {
                    var rr = r; TabellenZeile? z = null;
                    z = new TabellenZeile(r.Name, r.Id, () =>
                    {
                        gegner = rr.Id; gegnerLabel.Text = rr.Name;
                        foreach (var zz in zeilen) zz.Selected = zz == z;
                    });
                    zeilen.Add(z);
                    liste.Children.Add(z);
                }
                // The empty hint depends on the full fetched list, not on the filtered rows.
                if (alle.Count == 0)
                    liste.Children.Add(new Label(I18n.T("rudel.keineGegner"), FontRole.Small, TextRole.Dim));
                var grund = new TextBox { Platzhalter = I18n.T("rudel.fehdeGrund"),
                    Width = 520f, MaxLaenge = 400 };
                var ziel = new TextBox { Platzhalter = I18n.T("rudel.fehdeZiel"),
                    Width = 520f, MaxLaenge = 300 };
                var inhalt = new Column { Gap = 10f };
                inhalt.Children.Add(gegnerLabel);
                inhalt.Children.Add(new ScrollView(liste, 180f) { BalkenAussen = true });
                inhalt.Children.Add(grund);
                inhalt.Children.Add(ziel);
                inhalt.Children.Add(new Label(I18n.T("rudel.fehdeHint"), FontRole.Small, TextRole.Dim));
                DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.fehdeStellen"), inhalt,
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                    new Button(I18n.T("rudel.fehdeAbschicken"), () =>
                    {
                        // Submitting requires a chosen opponent, a trimmed reason of at least 20
                        // characters and a trimmed goal of at least 10; otherwise the click is
                        // ignored and the dialog stays open.
                        if (gegner is null || grund.Text.Trim().Length < 20
                            || ziel.Text.Trim().Length < 10) return;
                        var g = gegner; var gr = grund.Text.Trim(); var zi = ziel.Text.Trim();
                        DialogSchliessen?.Invoke();
                        Tu(() => _svc.FehdeBeantragen(g, gr, zi));
                    }, primary: true)) { Breite = 620f });
            });
        });
    }

    /// <summary>
    /// Fetches the ledger in the background and rebuilds its rows in a queued closure; Update
    /// triggers it when the bank fold is open.
    /// </summary>
    private void KassenbuchLaden()
    {
        _ = Task.Run(async () =>
        {
            var buch = await _svc.Kassenbuch();
            _nachUi.Enqueue(() =>
            {
                _kassenbuch.Children.Clear();
                if (buch.Count > 0)
                    _kassenbuch.Children.Add(TabZeile.KopfZeile(SpBuchung,
                        "🦴", I18n.T("rudel.saldo"), I18n.T("rudel.grund"), ""));
                // Only the first 12 entries are shown, in the order the service returns them.
                foreach (var b in buch.Take(12))
                {
                    // Timestamps are parsed and shown in local time as day, month, hours and
                    // minutes; unparseable values leave the time blank.
                    var zeit = DateTimeOffset.TryParse(b.Zeitpunkt, out var t)
                        ? t.ToLocalTime().ToString("dd.MM. HH:mm") : "";
                    // Only non-negative deltas get a leading plus and green text; e.g. 25 shows as
                    // "+25", while negative ones are red.
                    _kassenbuch.Children.Add(new TabZeile(SpBuchung, false,
                        new Label($"{(b.Delta >= 0 ? "+" : "")}{I18n.FmtInt(b.Delta)}",
                            FontRole.Body, b.Delta >= 0 ? TextRole.Good : TextRole.Bad),
                        new Label(I18n.FmtInt(b.Saldo), FontRole.Small, TextRole.Dim),
                        new Label(GrundText(b.Grund), FontRole.Small, TextRole.Text),
                        new Label(zeit + "  " + b.Notiz, FontRole.Small, TextRole.Dim)));
                }
                if (buch.Count == 0)
                    _kassenbuch.Children.Add(new Label("—", FontRole.Small, TextRole.Dim));
            });
        });
    }

    /// <summary>
    /// Maps known reason keys to translated text; any other key is shown as it is.
    /// </summary>
    private static string GrundText(string g) => g switch
    {
        "revier_kauf" => I18n.T("rudel.grund.revierKauf"),
        "revier_miete" => I18n.T("rudel.grund.miete"),
        "spende" => I18n.T("rudel.grund.spende"),
        "quest" => I18n.T("rudel.grund.quest"),
        "korrektur" => I18n.T("rudel.grund.korrektur"),
        _ => g,
    };

    // --------------------------------------------------------------- Anzeige

    public void Update(ToastCenter toasts)
    {
        while (_nachUi.TryDequeue(out var fn)) fn();
        while (_fehler.TryDequeue(out var f)) if (f is not null) toasts.Push("❌ " + f, ToastLevel.Bad);

        // The bottom part of Update rebuilds from this state only when it is a different object
        // from the last one rendered.
        var s = _svc.State;
        // Locked means: in a pack, but the player's current dino is not of the pack's species.
        // Without a pack nothing is locked.
        var gesperrt = !s.KeinRudel && !s.Ich.AufSpezies;
        // The chip shows "—" without a pack or before loading, distorted text when locked, else
        // the bone balance; it is highlighted while the treasury is in arrears.
        _chip.Text = s.KeinRudel || !s.Loaded ? "—"
            : gesperrt ? Galaktisch.Verzerre(I18n.T("rudel.kasse")) : "🦴 " + I18n.FmtInt(s.KasseKnochen);
        _chip.Selected = s.KasseRueckstand;

        // Refreshed every frame from the slider; e.g. 10 bones at 3 points per bone reads "10 🦴 =
        // ⚡ 30".
        _spendeWert.Text = $"{_spende.Value:0} 🦴 = ⚡ {I18n.FmtInt((long)_spende.Value * s.PunkteJeKnochen)}";
        // The ledger loads once per opening of the bank fold, and only for members who are not
        // locked.
        if (_bankFold.Open && !_kassenbuchGeladen && !s.KeinRudel && !gesperrt)
        {
            _kassenbuchGeladen = true;
            KassenbuchLaden();
        }
        if (!_bankFold.Open) _kassenbuchGeladen = false;

        // Everything below runs only when the service hands out a new state object; the chip and
        // slider label above update every frame regardless.
        if (ReferenceEquals(_zuletzt, s)) return;
        _zuletzt = s;
        _sperrHinweis.Text = "";

        _einladungen.Children.Clear();
        // Unavailable state: title only, members cleared, and all pack sections and the board
        // hidden.
        if (s.NichtVerfuegbar)
        {
            _titel.Text = I18n.T("rudel.nichtVerfuegbar");
            _unter.Text = "";
            _mitglieder.Children.Clear();
            SetzeSichtbar(rudelTeile: false, board: false);
        }
        else if (s.KeinRudel)
        {
            _titel.Text = I18n.T("rudel.keins");
            _unter.Text = I18n.T("rudel.keinsHinweis");
            _mitglieder.Children.Clear();
            // Without a pack, pending invitations are listed, each with accept and decline
            // buttons; the header row appears only when there is at least one.
            if (s.MeineEinladungen.Count > 0)
                _einladungen.Children.Add(TabZeile.KopfZeile(SpEinladung,
                    I18n.T("rudel.einladungen"), "", ""));
            foreach (var e in s.MeineEinladungen)
            {
                // The pack id is copied per invitation so each button's lambda keeps its own id.
                var rid = e.RudelId;
                _einladungen.Children.Add(new TabZeile(SpEinladung, false,
                    new Label(string.Format(I18n.T("rudel.laedtEin"), e.RudelName, e.Spezies),
                        FontRole.Body),
                    new KleinKnopf(I18n.T("gruppe.annehmen"), () => Tu(() => _svc.EinladungAnnehmen(rid))),
                    new KleinKnopf(I18n.T("gruppe.ablehnen"), () => Tu(() => _svc.EinladungAblehnen(rid)), gefaehrlich: false)));
            }
            // Outside a pack only the quest board stays visible, without own quests or the new
            // quest button.
            SetzeSichtbar(rudelTeile: false, board: true);
            BaueBlackboard(s, mitglied: false);
        }
        else
        {
            // Title and subtitle pass through Tx, so they appear distorted while locked; the
            // subtitle shows member count against the Kader value.
            _titel.Text = Tx(gesperrt, s.Name ?? "—");
            _unter.Text = Tx(gesperrt, $"{s.Spezies} · {s.Klasse} · {s.Mitglieder.Count}/{s.Kader}");

            if (gesperrt)
            {
                _sperrHinweis.Text = I18n.T("rudel.fremdeSpezies");
            }

            _mitglieder.Children.Clear();
            _mitglieder.Children.Add(TabZeile.KopfZeile(SpMitglied,
                "", Tx(gesperrt, I18n.T("tab.name")),
                Tx(gesperrt, I18n.T("tab.rolle")), Tx(gesperrt, I18n.T("tab.dino"))));
            // Online members first, then by level ascending; level 0 is sorted as 99 so it falls
            // behind the ranked levels.
            foreach (var m in s.Mitglieder.OrderBy(m => m.Online ? 0 : 1)
                                           .ThenBy(m => m.Stufe == 0 ? 99 : m.Stufe))
            {
                // The dot is dim when offline, green when online on the pack species and red when
                // online on another species.
                var punkt = new Label(m.Online ? "●" : "○", FontRole.Body,
                    !m.Online ? TextRole.Dim : m.AufSpezies ? TextRole.Good : TextRole.Bad);
                var name = new Row { Gap = 6f };
                name.Children.Add(new Icon(m.Stufe == 1 ? "crown" : "user", 14f,
                    m.Stufe == 1 ? IconTone.Accent : IconTone.Dim));
                // Unnamed members show the last six characters of their SteamId, or the whole id
                // if it is shorter.
                name.Children.Add(new Label(Tx(gesperrt, m.Name is { Length: > 0 } ? m.Name
                    : m.SteamId[^Math.Min(6, m.SteamId.Length)..]), FontRole.Body));
                var rang = new Label(Tx(gesperrt, m.Rang.Length > 0 ? m.Rang : $"Stufe {m.Stufe}"),
                    FontRole.Small, TextRole.Dim);
                // Offline members show the offline text; online members on another species get the
                // dino plus a marker and red text.
                var dino = new Label(Tx(gesperrt,
                    !m.Online ? I18n.T("profil.offline")
                    : m.AufSpezies || m.Dino.Length == 0 ? m.Dino
                    : m.Dino + " · " + I18n.T("rudel.andereArt")),
                    FontRole.Small, m.Online && !m.AufSpezies ? TextRole.Bad : TextRole.Dim);
                _mitglieder.Children.Add(new TabZeile(SpMitglied, false, punkt, name, rang, dino));
            }
            // While locked, the member list stays visible but bank, board, feuds, ranks and the
            // leave row are removed, and the rest of the rebuild is skipped.
            SetzeSichtbar(rudelTeile: !gesperrt, board: !gesperrt);
            if (gesperrt) return;

            _kasseStand.Text = "🦴 " + I18n.FmtInt(s.KasseKnochen)
                + (s.KasseRueckstand ? "  ⚠ " + I18n.T("rudel.rueckstand") : "")
                + $"  ·  {I18n.T("rudel.spendeRest")}: {I18n.FmtInt(s.SpendeRestWoche)} 🦴";
            // Bei Rückstand zeigt die Zusammenfassung ihn rot statt des Kassenstands.
            _bankFold.Zusammenfassung = s.KasseRueckstand ? I18n.T("rudel.rueckstand")
                : "🦴 " + I18n.FmtInt(s.KasseKnochen);
            _bankFold.ZusammenfassungRole = s.KasseRueckstand ? TextRole.Bad : TextRole.Dim;
            // Slider maximum is the weekly remainder capped at 50 and at least 1; e.g. 30 left
            // gives 30, 200 left gives 50, 0 left gives 1 with the button disabled.
            _spende.Max = Math.Max(1, Math.Min(50, s.SpendeRestWoche));
            _spendenBtn.Enabled = s.SpendeRestWoche > 0;

            BaueBlackboard(s, mitglied: true);

            // Feuds in "aktiv" or "vorlauf" count as active; e.g. three feuds with one active show
            // "1" plus the active label in red, and none active shows the total count.
            var aktiv = s.Fehden.Count(f => f.Zustand is "aktiv" or "vorlauf");
            _fehdenFold.Zusammenfassung = s.Fehden.Count == 0 ? "—"
                : aktiv > 0 ? $"{aktiv} {I18n.T("dino.aktiv")}" : $"{s.Fehden.Count}";
            _fehdenFold.ZusammenfassungRole = aktiv > 0 ? TextRole.Bad : TextRole.Dim;
            _fehden.Children.Clear();
            foreach (var f in s.Fehden)
            {
                _fehden.Children.Add(new Label(
                    $"{f.KlaegerName} → {f.BeklagterName} · {f.Zustand}"
                    + (f.Grund.Length > 0 ? " · " + f.Grund : ""), FontRole.Small,
                    f.Zustand == "aktiv" ? TextRole.Bad : TextRole.Dim));
            }
            if (s.Fehden.Count == 0)
                _fehden.Children.Add(new Label(I18n.T("rudel.keineFehden"), FontRole.Small, TextRole.Dim));
            _fehdeWerkzeug.Children.Clear();
            // The button to start a feud appears only when the state grants the "fehde.beantragen"
            // permission.
            if (s.Darf("fehde.beantragen"))
                _fehdeWerkzeug.Children.Add(new KleinKnopf(I18n.T("rudel.fehdeStellen"),
                    FehdeDialog));

            // The ranks fold summary shows the rank count, or "—" when there are none.
            _raengeFold.Zusammenfassung = s.Raenge.Count > 0 ? $"{s.Raenge.Count}" : "—";
            _raenge.Children.Clear();
            foreach (var r in s.Raenge)
                _raenge.Children.Add(new Label($"{r.Stufe}. {r.Name}"
                    + (r.Rechte.Count > 0 ? $" — {r.Rechte.Count} {I18n.T("rudel.rechte")}" : ""),
                    FontRole.Small, TextRole.Dim));
        }
    }

    /// <summary>Hängt Kasse, Auftragsbrett, Fehden, Ränge und die Austrittszeile
    /// in fester Reihenfolge wieder an, soweit sie sichtbar sein sollen.</summary>
    private void SetzeSichtbar(bool rudelTeile, bool board)
    {
        // Removing all five and re-adding keeps the order bank, board, feuds, ranks, leave row no
        // matter which were shown before; board alone is used outside a pack.
        foreach (var w in new Widget[] { _bankFold, _boardFold, _fehdenFold, _raengeFold, _austretenZeile })
            _inhalt.Children.Remove(w);
        if (rudelTeile) _inhalt.Children.Add(_bankFold);
        if (board) _inhalt.Children.Add(_boardFold);
        if (rudelTeile)
        {
            _inhalt.Children.Add(_fehdenFold);
            _inhalt.Children.Add(_raengeFold);
            _inhalt.Children.Add(_austretenZeile);
        }
    }

    /// <summary>Schwarzes Brett: die offenen Aufträge im Revier, in dem das Rudel
    /// steht, und für Mitglieder die eigenen Aufträge.</summary>
    private void BaueBlackboard(RudelData s, bool mitglied)
    {
        // The hint names the territory owner whose notices are shown, or says there is no notice
        // board here.
        _boardHinweis.Text = s.ImRevierVonName.Length > 0
            ? string.Format(I18n.T("rudel.imRevierVon"), s.ImRevierVonName)
            : I18n.T("rudel.keinRevierAushang");
        _offen.Children.Clear();
        if (s.QuestsOffen.Count > 0)
            _offen.Children.Add(TabZeile.KopfZeile(SpQuest,
                I18n.T("rudel.titel"), I18n.T("rudel.kategorie"), I18n.T("rudel.belohnung"), ""));
        foreach (var q in s.QuestsOffen)
        {
            // The quest id is copied per row so each accept button sends its own id.
            var id = q.Id;
            // Quests already taken show "accepted", plus progress against the target weight when
            // that is above zero, e.g. "12.5/40"; others get an accept button.
            Widget? aktion = q.MeinStatus == "aktiv"
                ? new Label(I18n.T("rudel.angenommen")
                    + (q.ZielGewicht > 0 ? $" {q.MeinFortschritt:0.#}/{q.ZielGewicht:0.#}" : ""),
                    FontRole.Small, TextRole.Good)
                : new KleinKnopf(I18n.T("rudel.annehmen"), () => Tu(() => _svc.QuestAnnehmen(id)));
            _offen.Children.Add(new TabZeile(SpQuest, false,
                new Label(q.Titel + "  ·  " + q.RudelName, FontRole.Body),
                new Label(q.Kategorie, FontRole.Small, TextRole.Dim),
                new Label("🦴 " + I18n.FmtInt(q.Belohnung), FontRole.Small, TextRole.Text), aktion));
        }
        if (s.QuestsOffen.Count == 0)
            _offen.Children.Add(new Label(I18n.T("rudel.keineAuftraege"), FontRole.Small, TextRole.Dim));
        // Summary is the open quest count, or "—" when none are listed.
        _boardFold.Zusammenfassung = s.QuestsOffen.Count > 0 ? $"{s.QuestsOffen.Count}" : "—";
        _eigene.Children.Clear();
        _boardWerkzeug.Children.Clear();
        // Non-members stop here, with own quests and the new quest button already cleared.
        if (!mitglied) return;
        // Only own quests with status "offen" are listed.
        foreach (var q in s.QuestsEigene.Where(q => q.Status == "offen"))
        {
            var qq = q;
            var werkzeug = new Row { Gap = 6f };
            // The courier list is offered only with the confirm permission and not for "lieferung"
            // quests; withdrawing needs the "quests.stellen" permission.
            if (s.Darf("quests.bestaetigen") && q.Kategorie != "lieferung")
                werkzeug.Children.Add(new KleinKnopf(I18n.T("rudel.boten"), () => BotenDialog(qq)));
            if (s.Darf("quests.stellen"))
                werkzeug.Children.Add(new KleinKnopf(I18n.T("rudel.zurueckziehen"),
                    () => Tu(() => _svc.QuestZurueckziehen(qq.Id)), gefaehrlich: true));
            _eigene.Children.Add(new TabZeile(SpQuest, false,
                new Label(q.Titel + (q.ZielRudelName.Length > 0 ? "  →  " + q.ZielRudelName : ""),
                    FontRole.Body),
                new Label(q.Kategorie, FontRole.Small, TextRole.Dim),
                new Label("🦴 " + I18n.FmtInt(q.Belohnung), FontRole.Small, TextRole.Text),
                werkzeug));
        }
        // A dash stands in when no own quest is open.
        if (!s.QuestsEigene.Any(q => q.Status == "offen"))
            _eigene.Children.Add(new Label("—", FontRole.Small, TextRole.Dim));
        // The button to post a new quest appears only with the "quests.stellen" permission.
        if (s.Darf("quests.stellen"))
            _boardWerkzeug.Children.Add(new KleinKnopf(I18n.T("rudel.auftragNeu"), AuftragDialog));
    }

    // --------------------------------------------------------------- Aktion

    private static readonly float[] SpMitglied = { 26f, 220f, 150f, 170f };
    /// <summary>
    /// Column widths per table; each array has as many entries as the cells passed to its rows,
    /// e.g. four for members and three for invitations.
    /// </summary>
    private static readonly float[] SpEinladung = { 330f, 110f, 110f };
    private static readonly float[] SpQuest = { 260f, 110f, 110f, 240f };
    private static readonly float[] SpBuchung = { 90f, 90f, 140f, 250f };
    /// <summary>
    /// The slider value is cast to a whole number of bones; zero sends nothing.
    /// </summary>
    private void Spenden()
    {
        var knochen = (long)_spende.Value;
        if (knochen <= 0) return;
        Tu(() => _svc.Spenden(knochen));
    }

    /// <summary>
    /// Leaving needs two clicks within 2500 ms: the first arms and relabels the button, the second
    /// sends the request and restores the label.
    /// </summary>
    private void Austreten()
    {
        var jetzt = Environment.TickCount64;
        // A click later than 2.5 s after arming counts as a new first click and arms again.
        if (jetzt - _austretenArm < 2500)
        {
            _austretenArm = 0;
            Tu(() => _svc.Austreten());
            _austretenBtn.Text = I18n.T("rudel.austreten");
        }
        else
        {
            _austretenArm = jetzt;
            _austretenBtn.Text = I18n.T("postfach.sure");
        }
    }
}
