/*
 * Builds the pack management panel from the service state and rebuilds the member, invitation and
 * rank lists when Update receives a new state object. Server calls run on the thread pool through
 * Tu or Task.Run. Their results reach the UI only through two queues: _fehler holds error texts
 * and _nachUi holds deferred widget work. Update empties both at the start of each call. Dialogs
 * are shown through the host's DialogOeffnen and DialogSchliessen callbacks. The blacklist is
 * loaded when its fold is opened and reloaded after each add or remove.
 */
namespace Hud.App;

using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

/// <summary>
/// Das Rudel-Verwaltungsfenster: Mitglieder, offene Einladungen, Ränge und Ausschlüsse, jeweils nach den Rechten des Spielers.
/// Fehler des Servers erscheinen als Toast.
/// </summary>
internal sealed class RudelVerwaltungPanel
{
    /// <summary>
    /// Results of background server calls, enqueued from pool threads. A null entry means success
    /// and is dropped when Update empties the queue; any other entry becomes an error toast.
    /// </summary>
    readonly ConcurrentQueue<string?> _fehler = new();
    readonly RudelService _svc;
    readonly Chip _chip;
    readonly Column _inhalt, _mitglieder, _einladungen, _raenge, _rangWerkzeug;
    readonly Button _einladenBtn;
    readonly Fold _ausschlussFold;
    readonly Column _ausschluss;
    readonly Label _hinweis;
    /// <summary>
    /// The state object rendered last. Update compares it by reference, so the lists are rebuilt
    /// only when the service hands out a different state instance, not when fields of the same
    /// instance change.
    /// </summary>
    RudelData? _zuletzt;
    /// <summary>
    /// Widget work produced by background tasks. It runs inside Update, so dialogs and lists are
    /// only touched from the caller of Update.
    /// </summary>
    readonly ConcurrentQueue<Action> _nachUi = new();
    /// <summary>
    /// Nearby players from the latest snapshot. They feed the invite and exclusion dialogs and the
    /// names of open invitations. Before the first Update the list is empty, so those dialogs show
    /// only the "nobody" label.
    /// </summary>
    IReadOnlyList<PollPlayer> _naehe = Array.Empty<PollPlayer>();
    /// <summary>
    /// Ensures the blacklist loads once per opening of the fold. It is cleared while the fold is
    /// closed, so each reopening triggers a fresh load.
    /// </summary>
    bool _ausschlussGeladen;
    /// <summary>
    /// Host callbacks for dialogs. They are invoked with ?., so while unset no dialog appears and
    /// the click does nothing visible.
    /// </summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;
    public PanelFrame Panel { get; }

    public RudelVerwaltungPanel(RudelService svc)
    {
        _svc = svc;
        _chip = new Chip("—");
        _inhalt = new Column { Gap = 12 };
        _mitglieder = new Column { Gap = 0 };
        _einladungen = new Column { Gap = 0 };
        _raenge = new Column { Gap = 4 };
        _rangWerkzeug = new Column { Gap = 6 };
        _einladenBtn = new Button(I18n.T("rudel.einladenNaehe"), EinladenDialog, primary: true);
        _hinweis = new Label("", FontRole.Small, TextRole.Dim);
        _ausschluss = new Column { Gap = 0 };
        // Ausschluss: die Blacklist des Rudels; sichtbar nur für den, der die Mitglieder verwalten darf.
        _ausschlussFold = new Fold(I18n.T("rudel.ausschluss"),
            new Column { Gap = 8 }
                .Add(new Label(I18n.T("rudel.ausschlussHinweis"), FontRole.Small, TextRole.Dim))
                .Add(_ausschluss)
                .Add(new Row { Gap = 8 }
                    .Add(new KleinKnopf(I18n.T("rudel.ausschlussSpieler"), () => AusschlussDialog(true)))
                    .Add(new KleinKnopf(I18n.T("rudel.ausschlussRudel"), () => AusschlussDialog(false)))), open: false)
        { Breite = 700 };

        _inhalt.Add(Deko.H3(I18n.T("gruppe.mitglieder")));
        _inhalt.Add(_mitglieder);
        _inhalt.Add(_hinweis);
        _inhalt.Add(new Row { Gap = 10 }.Add(_einladenBtn));
        _inhalt.Add(Deko.H3(I18n.T("rudel.offeneEinladungen")));
        _inhalt.Add(_einladungen);
        _inhalt.Add(Deko.H3(I18n.T("rudel.raenge")));
        _inhalt.Add(_raenge);
        _inhalt.Add(_rangWerkzeug);
        // The fold starts in the content column. The first Update always rebuilds, because
        // _zuletzt starts as null, and removes the fold if the player lacks the member management
        // right.
        _inhalt.Add(_ausschlussFold);

        Panel = new PanelFrame(I18n.T("dock.rudelverwaltung"), _inhalt) { KopfRechts = _chip };
    }

    /// <summary>
    /// Column widths per table. Each array's length must equal the number of cells its rows pass:
    /// five for members, three for invitations and nearby players, four for the blacklist.
    /// </summary>
    static readonly float[] SpMitglied = { 26, 210, 190, 150, 110 }, SpEinladung = { 300, 200, 120 }, SpNaehe = { 240, 160, 110 }, SpAusschluss = { 80, 240, 240, 110 };

    /// <summary>Einen Auftrag an den Server: Ergebnis (null bei Erfolg, Fehlertext sonst) kommt in den Update-Takt — die UI darf nicht blockieren.</summary>
    void Tu(Func<Task<string?>> auftrag)
    {
        _ = Task.Run(async () =>
        {
            var fehl = await auftrag();
            // Every finished call enqueues exactly one entry, even on success, so Update sees one
            // result per call.
            _fehler.Enqueue(fehl);
        });
    }

    /// <summary>Spieler aus der Nähe (keine Admins, keine Mitglieder) zum Einladen anbieten; nach dem Einladen wird der Knopf zum Haken.</summary>
    void EinladenDialog()
    {
        var mitglied = _svc.State.Mitglieder.Select(m => m.SteamId).ToHashSet();
        // The list is built from the snapshot of the last Update. Admins and current members are
        // filtered out, and the rest is sorted by name. The dialog does not refresh while it is
        // open.
        var wer = _naehe.Where(p => !AdminPawn.Ist(p) && !mitglied.Contains(p.SteamId)).OrderBy(p => p.Name).ToList();
        var spalten = new Column { Gap = 0 };
        spalten.Add(TabZeile.KopfZeile(SpNaehe, I18n.T("tab.name"), I18n.T("tab.dino"), ""));
        foreach (var p in wer)
        {
            var sid = p.SteamId;
            // Declared before assignment so the click handler can refer to its own button.
            KleinKnopf? btn = null;
            // The tick and disabling happen immediately, without waiting for the server, so the
            // same player cannot be invited twice from this dialog. A server error arrives later
            // as a toast.
            btn = new KleinKnopf(I18n.T("gruppe.einladenKurz"), () => { Tu(() => _svc.Einladen(sid)); btn!.Text = "✓"; btn.Enabled = false; });
            spalten.Add(new TabZeile(SpNaehe, kopf: false, new Label(p.Name), new Label(p.Dino, FontRole.Small, TextRole.Dim), btn));
        }
        if (wer.Count == 0) spalten.Add(new Label(I18n.T("gruppe.niemand"), FontRole.Small, TextRole.Dim));
        DialogOeffnen?.Invoke(new Dialog(I18n.T("rudel.einladenNaehe"), new ScrollView(spalten, 360) { BalkenAussen = true },
            new Button(I18n.T("schliessen"), () => DialogSchliessen?.Invoke())) { Breite = 600 });
    }

    /// <summary>Einen Rang bearbeiten oder anlegen: Name und Rechte als Schalter; die möglichen Rechte kommen vom Server.</summary>
    void RangDialog(int stufe, string name, IReadOnlyList<string> rechte)
    {
        var kopfBox = new TextBox { Platzhalter = I18n.T("rudel.rangName"), Width = 300, MaxLaenge = 24, Text = name };
        // A separate set, so toggling switches does not touch the rank's own list until Save
        // passes the set to RangSetzen.
        var gewaehlt = new HashSet<string>(rechte);
        var reihe = new Column { Gap = 0 };
        // A loading dialog is shown first. The full dialog is opened once the rights catalogue has
        // arrived, from the next Update after the task enqueues it.
        DialogOeffnen?.Invoke(new Dialog($"{I18n.T("rudel.rang")} {stufe}", new Label(I18n.T("feed.loading"), FontRole.Body, TextRole.Dim),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke())));
        _ = Task.Run(async () =>
        {
            var katalog = await _svc.MoeglicheRechte();
            _nachUi.Enqueue(() =>
            {
                foreach (var r in katalog)                                     // in der Reihenfolge des Katalogs
                {
                    var id = r.Id;
                    // Each switch starts from the current selection and writes straight into
                    // gewaehlt. The closure uses the per-iteration copy id.
                    reihe.Add(Einstellung.Zeile(r.Label, id, new Schalter(gewaehlt.Contains(id),
                        an => { if (an) gewaehlt.Add(id); else gewaehlt.Remove(id); }), width: 520));
                }
                DialogOeffnen?.Invoke(new Dialog($"{I18n.T("rudel.rang")} {stufe}", new Column { Gap = 10 }.Add(kopfBox).Add(new ScrollView(reihe, 320) { BalkenAussen = true }),
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                    new Button(I18n.T("dino.speichern"), () =>
                    {
                        var n = kopfBox.Text.Trim();
                        // An empty or blank name returns before DialogSchliessen, so the dialog
                        // stays open and nothing is sent.
                        if (n.Length == 0) return; // einen namenlosen Rang gibt es nicht
                        DialogSchliessen?.Invoke();
                        Tu(() => _svc.RangSetzen(stufe, n, gewaehlt.ToList()));
                    }, primary: true)) { Breite = 600 });
            });
        });
    }

    /// <summary>Einem Mitglied einen anderen Rang geben; zur Wahl stehen alle Ränge außer dem Alpha.</summary>
    void RangWaehlenDialog(string sid, string name, List<RudelRang> raenge)
    {
        // Uses the callback captured at the moment the dialog is built.
        var dialog = DialogOeffnen;
        var inhalt = new Column { Gap = 0 };
        foreach (var r in raenge)
        {
            var stufe = r.Stufe;
            // The list arrives already without rank 1 and sorted by level. For example, a rank
            // with three rights shows "3" plus the localized rights word, and one with none shows
            // an empty second column.
            inhalt.Add(new TabellenZeile($"{r.Stufe}. {r.Name}", r.Rechte.Count > 0 ? $"{r.Rechte.Count} {I18n.T("rudel.rechte")}" : "", () =>
            {
                DialogSchliessen?.Invoke();
                Tu(() => _svc.Einstufen(sid, stufe));
            }));
        }
        if (raenge.Count == 0) inhalt.Add(new Label(I18n.T("rudel.keineRaenge"), FontRole.Small, TextRole.Dim));
        dialog?.Invoke(new Dialog(I18n.T("rudel.rangWaehlen") + ": " + name, new ScrollView(inhalt, 300) { BalkenAussen = true },
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke())) { Breite = 520 });
    }

    /// <summary>Einen Ausschluss setzen: einen Spieler aus der Nähe oder ein anderes Rudel, mit Grund, auf die Blacklist des Rudels.</summary>
    void AusschlussDialog(bool spieler)
    {
        var titel = I18n.T(spieler ? "rudel.ausschlussSpieler" : "rudel.ausschlussRudel");
        DialogOeffnen?.Invoke(new Dialog(titel, new Label(I18n.T("feed.loading"), FontRole.Body, TextRole.Dim),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke())));
        _ = Task.Run(async () =>
        {
            // Player exclusions need no server request. Their choices come from _naehe, so the
            // catalogue stays empty and only the pack branch waits for AlleRudel.
            var katalog = spieler ? new List<RudelService.RudelKurz>() : await _svc.AlleRudel();
            _nachUi.Enqueue(() =>
            {
                // The current selection, shared by all row handlers and the confirm button.
                // Clicking a row sets it, puts the name in the label and marks only that row as
                // Selected.
                string? ziel = null;
                var zielLabel = new Label(I18n.T(spieler ? "rudel.spielerWaehlen" : "rudel.gegnerWaehlen"), FontRole.Body, TextRole.Dim);
                var zeilen = new List<TabellenZeile>();
                var inhalt = new Column { Gap = 0 };
                if (spieler)
                {
                    var mitglied = _svc.State.Mitglieder.Select(m => m.SteamId).ToHashSet();
                    foreach (var p in _naehe.Where(p => !AdminPawn.Ist(p) && !mitglied.Contains(p.SteamId)).OrderBy(p => p.Name))
                    {
                        TabellenZeile? z = null;
                        z = new TabellenZeile(p.Name, p.Dino, () => { ziel = p.SteamId; zielLabel.Text = p.Name; foreach (var o in zeilen) o.Selected = o == z; });
                        zeilen.Add(z); inhalt.Add(z);
                    }
                }
                else
                {
                    var eigener = _svc.State.Name ?? "";
                    // The own pack is filtered out by name. If the state has no name, eigener is
                    // empty and only packs with an empty name are removed.
                    foreach (var r in katalog.Where(r => r.Name != eigener)) // das eigene Rudel steht nicht zur Wahl
                    {
                        TabellenZeile? z = null;
                        z = new TabellenZeile(r.Name, r.Id, () => { ziel = r.Id; zielLabel.Text = r.Name; foreach (var o in zeilen) o.Selected = o == z; });
                        zeilen.Add(z); inhalt.Add(z);
                    }
                }
                if (zeilen.Count == 0) inhalt.Add(new Label(I18n.T(spieler ? "gruppe.niemand" : "rudel.keineGegner"), FontRole.Small, TextRole.Dim));
                var gBox = new TextBox { Platzhalter = I18n.T("rudel.grund"), Width = 520, MaxLaenge = 200 };
                DialogOeffnen?.Invoke(new Dialog(titel, new Column { Gap = 10 }.Add(zielLabel).Add(new ScrollView(inhalt, 220) { BalkenAussen = true }).Add(gBox),
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                    new Button(I18n.T("rudel.ausschliessen"), () =>
                    {
                        // Without a selection the button does nothing and the dialog stays open.
                        if (ziel == null) return;
                        var z2 = ziel; var g = gBox.Text.Trim();
                        DialogSchliessen?.Invoke();
                        // The blacklist is reloaded whether or not the call failed, and the error
                        // text is then returned to Tu for the toast. The kind string is "spieler"
                        // or "rudel".
                        Tu(async () => { var fehl = await _svc.BlacklistSetzen(spieler ? "spieler" : "rudel", z2, g); AusschlussLaden(); return fehl; });
                    }, primary: true)) { Breite = 600 });
            });
        });
    }
    /// <summary>Die Blacklist des Rudels laden und die Liste neu aufbauen; geladen wird beim Aufklappen.</summary>
    void AusschlussLaden()
    {
        _ = Task.Run(async () =>
        {
            var liste = await _svc.Blacklist();
            _nachUi.Enqueue(() =>
            {
                // The whole list is rebuilt from the server result. The header is added only when
                // there are entries, and a dash is shown otherwise.
                _ausschluss.Children.Clear();
                if (liste.Count > 0) _ausschluss.Add(TabZeile.KopfZeile(SpAusschluss, "", I18n.T("tab.name"), I18n.T("rudel.grund"), ""));
                foreach (var b in liste)
                {
                    var art = b.Art; var ziel = b.Ziel;
                    // Art and Ziel are copied into locals for the remove button, which calls
                    // BlacklistEntfernen with both values and then reloads the list. When the
                    // server sends an empty name, the target id is shown instead.
                    _ausschluss.Add(new TabZeile(SpAusschluss, false,
                        new Label(I18n.T(art == "spieler" ? "rudel.artSpieler" : "rudel.artRudel"), FontRole.Small, TextRole.Dim),
                        new Label(b.Name.Length > 0 ? b.Name : ziel),
                        new Label(b.Grund, FontRole.Small, TextRole.Dim),
                        new KleinKnopf(I18n.T("gruppe.entfernen"), () => Tu(async () => { var fehl = await _svc.BlacklistEntfernen(art, ziel); AusschlussLaden(); return fehl; }))));
                }
                if (liste.Count == 0) _ausschluss.Add(new Label("—", FontRole.Small, TextRole.Dim));
                // The closed fold shows the entry count, for example "3" for three entries, or a
                // dash when the list is empty.
                _ausschlussFold.Zusammenfassung = liste.Count > 0 ? $"{liste.Count}" : "—";
            });
        });
    }

    /// <summary>
    /// Called repeatedly by the host. It stores the snapshot, runs queued UI work, shows errors and
    /// handles the fold's lazy load. Only then does it rebuild the lists, and only for a new state
    /// instance.
    /// </summary>
    public void Update(ToastCenter toasts, PollSnapshot snap)
    {
        _naehe = snap.Others;
        while (_nachUi.TryDequeue(out var u)) u();
        while (_fehler.TryDequeue(out var fehl))
            if (fehl is not null)
                toasts.Push("❌ " + fehl, ToastLevel.Error);

        var d = _svc.State;
        // Opening the fold triggers exactly one load. Closing it clears the flag so the next
        // opening loads again.
        if (_ausschlussFold.Open && !_ausschlussGeladen) { _ausschlussGeladen = true; AusschlussLaden(); }
        if (!_ausschlussFold.Open) _ausschlussGeladen = false;
        if (ReferenceEquals(_zuletzt, d)) return;
        _zuletzt = d;
        // Shows a dash without a pack or before loading. Otherwise it shows members against the
        // roster limit, for example "4/6".
        _chip.Text = d.KeinRudel || !d.Loaded ? "—" : $"{d.Mitglieder.Count}/{d.Kader}";
        var koWahl = d.Darf("mitglieder.verwalten");
        var rangWahl = d.Darf("raenge.verwalten");
        // den Ausschluss gibt es nur mit dem Recht, Mitglieder zu verwalten
        var ausschlussIn = _inhalt.Children.Contains(_ausschlussFold);
        // The blacklist fold is added or removed according to the member management right, and
        // only once each time, because of the Contains check.
        if (koWahl && !ausschlussIn) _inhalt.Add(_ausschlussFold);
        if (!koWahl && ausschlussIn) _inhalt.Children.Remove(_ausschlussFold);

        _mitglieder.Children.Clear();
        _mitglieder.Add(TabZeile.KopfZeile(SpMitglied, "", I18n.T("tab.name"), I18n.T("tab.rolle"), I18n.T("tab.dino"), ""));
        // Rank choices for the member dialog: everything except level 1, sorted by level.
        var raenge = d.Raenge.Where(r => r.Stufe != 1).OrderBy(r => r.Stufe).ToList(); // Alpha (Stufe 1) ist unantastbar
        // Level 0 sorts as 99 and therefore last. For example, levels 0, 1 and 3 appear in the
        // order 1, 3, 0.
        foreach (var m in d.Mitglieder.OrderBy(x => x.Stufe == 0 ? 99 : x.Stufe))
        {
            var sid = m.SteamId;
            // The dot is dim when offline, the success colour when online on the pack's species,
            // and gold when online on another species.
            var punkt = new Label(m.Online ? "●" : "○", FontRole.Body, !m.Online ? TextRole.Dim : m.AufSpezies ? TextRole.Success : TextRole.Gold);
            // Without a name, the last six characters of the id are shown. Math.Min keeps the
            // range valid for shorter ids, which are shown whole.
            var name = new Row { Gap = 6 }.Add(new Icon(m.Stufe == 1 ? "crown" : "user", 14, m.Stufe == 1 ? IconTone.Gold : IconTone.Dim)).Add(new Label(m.Name is { Length: > 0 } vollName ? vollName : sid[^Math.Min(6, sid.Length)..]));
            Widget rang, aktion;
            // The level-1 row never gets rank or remove buttons, whatever the player's rights.
            if (m.Stufe == 1)
            {
                rang = new Label(m.Rang.Length > 0 ? m.Rang : "Alpha", FontRole.Small, TextRole.Gold);
                aktion = new Spacer();
            }
            else if (!koWahl)
            {
                rang = new Label(m.Rang.Length > 0 ? m.Rang : $"Stufe {m.Stufe}", FontRole.Small, TextRole.Dim);
                aktion = new Spacer();
            }
            else
            {
                // mit Recht: den Rang per Dialog wählen oder das Mitglied entfernen
                var anzeige = m.Rang.Length > 0 ? m.Rang : $"Stufe {m.Stufe}";
                var mName = m.Name is { Length: > 0 } nm ? nm : sid;
                rang = new KleinKnopf(anzeige + " ▾", () => RangWaehlenDialog(sid, mName, raenge));
                aktion = new KleinKnopf(I18n.T("gruppe.entfernen"), () => Tu(() => _svc.Entfernen(sid)), gefaehrlich: true);
            }
            // Offline members show the offline text. Members on another species get the note
            // appended unless their dino is empty.
            var spezText = !m.Online ? I18n.T("profil.offline") : m.AufSpezies || m.Dino.Length == 0 ? m.Dino : m.Dino + " · " + I18n.T("rudel.andereArt");
            var spezFarbe = m.Online && !m.AufSpezies ? TextRole.Gold : TextRole.Dim; // online, aber auf einer anderen Art: in Gold
            _mitglieder.Add(new TabZeile(SpMitglied, false, punkt, name, rang, new Label(spezText, FontRole.Small, spezFarbe), aktion));
        }
        // Kader 0 counts as no limit in both lines. For example, with 6 members and Kader 6 the
        // "full" hint appears and the invite button is disabled.
        _hinweis.Text = !koWahl ? I18n.T("rudel.einladenKeinRecht") : d.Mitglieder.Count >= d.Kader && d.Kader > 0 ? I18n.T("rudel.kaderVoll") : I18n.T("rudel.einladenHinweis");
        _einladenBtn.Enabled = koWahl && (d.Kader == 0 || d.Mitglieder.Count < d.Kader);

        _einladungen.Children.Clear();
        if (d.OffeneEinladungen.Count > 0) _einladungen.Add(TabZeile.KopfZeile(SpEinladung, I18n.T("tab.name"), I18n.T("tab.von"), ""));
        foreach (var e in d.OffeneEinladungen)
        {
            var sid = e.SteamId;
            // The inviter is looked up among members and the invitee among nearby players. If
            // either is not found, the raw id is shown.
            var wer = d.Mitglieder.FirstOrDefault(m => m.SteamId == e.EingeladenVon)?.Name ?? e.EingeladenVon;
            var name = _naehe.FirstOrDefault(p => p.SteamId == sid)?.Name ?? sid;
            _einladungen.Add(new TabZeile(SpEinladung, false,
                new Label(name),
                new Label(wer, FontRole.Small, TextRole.Dim),
                new KleinKnopf(I18n.T("rudel.zurueck"), () => Tu(() => _svc.EinladungZurueck(sid))) { Enabled = koWahl }));
        }
        if (d.OffeneEinladungen.Count == 0) _einladungen.Add(new Label("—", FontRole.Small, TextRole.Dim));

        _raenge.Children.Clear();
        foreach (var r in d.Raenge)
        {
            var rr = r;
            var inhalt = new Row { Gap = 8 };
            // Number of members on this rank. The delete button is enabled only at zero, and rank
            // 1 never gets one.
            var anzahl = d.Mitglieder.Count(m => m.Stufe == r.Stufe);
            inhalt.Add(new Label($"{r.Stufe}. {r.Name}{(r.Rechte.Count > 0 ? $" — {r.Rechte.Count} {I18n.T("rudel.rechte")}" : "")}" + $"  ({anzahl})", FontRole.Small, TextRole.Dim));
            if (rangWahl)
            {
                inhalt.Add(new KleinKnopf(I18n.T("rudel.rangBearbeiten"), () => RangDialog(rr.Stufe, rr.Name, rr.Rechte)));
                if (r.Stufe != 1) inhalt.Add(new KleinKnopf(I18n.T("rudel.rangLoeschen"), () => Tu(() => _svc.RangLoeschen(rr.Stufe)), gefaehrlich: true) { Enabled = anzahl == 0 });
            }
            _raenge.Add(inhalt);
        }
        // das Werkzeug zum Anlegen eines neuen Ranges — nur mit Recht zum Verwalten von Rängen
        _rangWerkzeug.Children.Clear();
        var belegt = d.Raenge.Select(r => r.Stufe).ToHashSet();
        // Range(2, 12) yields levels 2 through 13 and picks the first unused one. For example,
        // with ranks 1, 2 and 3 it picks 4. If all are taken, FirstOrDefault returns 0 and no
        // button is added.
        var frei = Enumerable.Range(2, 12).FirstOrDefault(st => !belegt.Contains(st)); // 1 = Alpha
        if (frei > 0 && rangWahl) _rangWerkzeug.Add(new KleinKnopf(I18n.T("rudel.rangNeu"), () => RangDialog(frei, "", Array.Empty<string>())));
    }
}
