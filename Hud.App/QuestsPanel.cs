/*
 * Renders a quest panel that switches its centre area between a roll view, an active-quest view
 * with live progress, a short roulette animation and, when an explorer service is passed in, the
 * explorer quest's open or finished view. Button clicks start server calls on the thread pool
 * through Tu. Their result strings wait in a concurrent queue until Update, called once per tick,
 * drains them into toasts. Update then reads the quest, dino and explorer service states and keeps
 * reusing the widgets built in the constructor. It rebuilds child lists only when what they should
 * hold has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>Quests: ein Panel, ein Kanal. Ohne aktive Quest die Ziehung, mit aktiver Quest der Fortschritt.
/// Die Entdeckerquest laeuft ueber einen eigenen Dienst und bestimmt die Mitte, solange sie offen
/// oder noch nicht quittiert ist.</summary>
internal sealed class QuestsPanel
{
    private readonly QuestService _svc;
    private readonly DinoService _dino;
    private readonly PrimeLabelsService _primeLabels;

    // Rechts neben der Quest: die Fortschrittsleiste. Einmal gebaut, je Tick nur aktualisiert.
    private readonly Column _fortschrittSpalte = new() { Gap = 8 };
    private readonly Label _fsTitel = new("", FontRole.BodyBold);
    private readonly VitalBar _growBar = new("Grow", Theme.FromHex(0x7dd67d)) { Width = 300 };
    private readonly Label _primeStand = new("", FontRole.BodyBold);
    private readonly Column _primeZeilen = new() { Gap = 3 };
    /// <summary>
    /// Change marker for the prime rows; -1 matches no computed value, so the first active tick
    /// always builds them.
    /// </summary>
    private int _fsVersion = -1;

    // Aktive Quest + aufgeben/abschliessen
    private readonly Chip _chip = new("—");
    private readonly Label _titel = new("—", font: FontRole.Heading);
    private readonly Label _details = new("", FontRole.Small, TextRole.Muted);
    private readonly Label _handicap = new("", FontRole.BodyBold);
    private readonly Label _fortschritt = new("", FontRole.Small, TextRole.Muted);
    private readonly Label _belohnung = new("", FontRole.BodyBold, TextRole.Accent);
    private readonly Button _start;
    private readonly Button _aufgeben;
    private readonly Button _abschliessen;
    /// <summary>
    /// Time in Unix milliseconds of the first give-up click; 0 means not armed.
    /// </summary>
    private long _aufgebenArm;
    private long _abschliessenArm;   // wie beim Aufgeben: erst der zweite Klick schliesst ab
    private readonly Column _aktivSpalte;
    private readonly Column _wuerfelSpalte;
    private readonly Column _inhalt;
    private readonly List<(string Typ, QuestArtKarte Karte)> _typKarten = new();
    // Tagesbudget: sitzt an der Wurfleiste, also dort, wo gewuerfelt wird.
    private readonly LimitLeiste _limit = new();

    // Entdeckerquest — dieselbe Ziehung, ein Typ mehr.
    private readonly EntdeckerService? _ent;

    /// Oeffnen legt einen Dialog ueber die Oberflaeche, Schliessen raeumt ihn weg.
    /// Gesetzt von aussen - das Panel selbst kennt den Raum nicht.
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;

    // Ansicht im offenen Zustand
    private readonly Column _entSpalte = new() { Gap = 12 };
    private readonly OrtBild _entBild;
    private readonly StatTile _entStufe = new("—", I18n.T("ent.stufe"));
    private readonly StatTile _entRadius = new("—", I18n.T("ent.radius"));
    private readonly StatTile _entBelohnung = new("—", I18n.T("ent.belohnung"), TextRole.Accent);
    private readonly Column _entWaermeHalter = new();
    private readonly WaermeLeiste _entWaerme = new();
    private readonly Row _entAktionen = new() { Gap = 10 };
    private readonly Button _entAufgeben;
    private readonly Button _entHinweis;
    private readonly Chip _entHinweisChip = new("");
    private long _entAufgebenArm;
    // Ansicht nach Abschluss
    private readonly Column _entFertig = new() { Gap = 10 };
    private readonly Label _entFertigTitel = new("", FontRole.Heading);
    private readonly Icon _entFertigIcon = new("globe", 22, IconTone.Normal);
    private readonly Label _entFertigText = new("", FontRole.BodyBold, TextRole.Muted);
    private readonly Row _entFertigChips = new() { Gap = 8 };
    private readonly LimitLeiste _entFertigLimit = new();
    private readonly Label _entLaedt = new(I18n.T("ent.laedt"), FontRole.BodyBold, TextRole.Muted);
    // Stand von vorher: wechselt dieselbe Quest von aktiv auf beendet, gibt es eine Meldung.
    private EntdeckerQuest? _entVorher;
    // Was der Spieler schon abgehakt hat; eine beendete, quittierte Quest erscheint nicht erneut.
    private string? _entQuittiert;

    private readonly Button _wuerfeln;
    private readonly DinoRoulette _roulette = new();
    /// <summary>
    /// Filled from thread-pool tasks and drained on the UI tick in Update, hence a concurrent
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<string> _fehler = new();

    // Der gewaehlte Questtyp fuer den naechsten Wurf.
    private string _typ = "rp";
    /// <summary>
    /// Id of the active quest seen on the last tick, so a newly assigned quest can be recognised.
    /// </summary>
    private string? _zuletztQuestId;
    /// <summary>
    /// Set only by a normal roll click, so a quest that appears any other way does not start the
    /// roulette.
    /// </summary>
    private bool _rollLief;
    /// <summary>
    /// Marker result of a successful completion; Update compares against it to push a success toast
    /// instead of an error toast.
    /// </summary>
    private const string Erfolg = "\u0001abgegeben";

    public PanelFrame Panel { get; }

    public QuestsPanel(QuestService svc, DinoService dino, PrimeLabelsService primeLabels,
                       EntdeckerService? ent = null)
    {
        _svc = svc; _ent = ent;
        _dino = dino; _primeLabels = primeLabels;
        _start = new Button(I18n.T("quest.start"), () => Tu(() => _svc.Starte()), primary: true);
        _abschliessen = new Button(I18n.T("quest.abschliessen"), () =>
        {
            // zweimal klicken, wie beim Aufgeben; ein Fehlschlag haelt die Quest aktiv
            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Confirm pattern: a second click within 2500 ms of the first completes. For example,
            // a click at 10 000 ms arms it, a click at 11 200 ms (1200 ms later) fires, and one at
            // 13 000 ms only re-arms.
            if (jetzt - _abschliessenArm < 2500)
            {
                _abschliessenArm = 0;
                _abschliessen.Text = I18n.T("quest.abschliessen");
                // der Aufruf sitzt nicht am Klick: ein unerreichbarer Server friert das Panel nicht ein
                _ = Task.Run(async () => { string? e = await _svc.Abschliessen(); _fehler.Enqueue(e ?? Erfolg); });
            }
            else
            {
                _abschliessenArm = jetzt;
                _abschliessen.Text = I18n.T("postfach.sure");
            }
        }, primary: true);
        _aufgeben = new Button(I18n.T("quest.giveup"), () =>
        {
            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (jetzt - _aufgebenArm < 2500)
            {
                _aufgebenArm = 0;
                // Give-up runs through Tu, so its returned text shows up as an error toast on a
                // later tick.
                Tu(() => _svc.GiveUp());
                _aufgeben.Text = I18n.T("quest.giveup");
            }
            else
            {
                _aufgebenArm = jetzt;
                _aufgeben.Text = I18n.T("postfach.sure");
            }
        });

        // Fortschrittsleiste: gebaut wird einmal, je Tick geaendert.
        _fortschrittSpalte.Children.Add(Deko.H3(I18n.T("quest.fortschritt")));
        _fortschrittSpalte.Children.Add(_fsTitel);
        _fortschrittSpalte.Children.Add(_growBar);
        _fortschrittSpalte.Children.Add(_primeStand);
        _fortschrittSpalte.Children.Add(_primeZeilen);

        // Aktiv-Zustand: Quest-Details links, Fortschrittsleiste rechts, darunter die Schaltflaechen.
        _aktivSpalte = new Column { Gap = 8 };
        var quest = new Column { Gap = 8 };
        quest.Children.Add(_titel);
        quest.Children.Add(_details);
        quest.Children.Add(_handicap);
        quest.Children.Add(_fortschritt);
        quest.Children.Add(_belohnung);
        var aktivRow = new Row { Gap = 28, Oben = true };
        aktivRow.Children.Add(quest);
        aktivRow.Children.Add(_fortschrittSpalte);
        _aktivSpalte.Children.Add(aktivRow);
        _aktivSpalte.Children.Add(new Spacer(1, 4));
        _aktivSpalte.Children.Add(new Row { Gap = 10, Children = { _start, _abschliessen, _aufgeben } });
        _wuerfelSpalte = new Column { Gap = 8 };
        _wuerfelSpalte.Children.Add(new Label(I18n.T("quest.keine"), FontRole.BodyBold, TextRole.Muted));

        // Die Ziehung. Der Typ steht sichtbar da.
        var typZeile = new Column { Gap = 8 };
        var artenListe = new List<(string, string, string)>
        {
            ("rp",       "paw",   "quest.art.rp"),
        };
        // Without an explorer service only the RP card exists; explorer and the locked hunt card
        // are added together.
        if (ent is not null)
        {
            artenListe.Add(("explorer", "globe", "quest.art.entdecker"));
            artenListe.Add(("hunt",     "sword", "quest.art.jagd"));
        }
        foreach (var (typ, icon, loca) in artenListe)
        {
            // The click handler reads _wuerfeln only when clicked, by which time it has been
            // assigned below.
            var karte = new QuestArtKarte(icon, I18n.T(loca), I18n.T(loca + ".text"), () =>
            {
                _typ = typ;
                // Keeps exactly one card selected: the clicked type.
                foreach (var (t, k) in _typKarten) k.Selected = t == typ;
                // die Schaltflaeche nennt, was tatsaechlich gewuerfelt wird
                _wuerfeln.Text = I18n.T(typ == "explorer" ? "quest.wuerfeln.entdecker" : "quest.wuerfeln.rp");
            }) { Selected = typ == "rp" };
            // The hunt card is built locked with its chip text and is never unlocked in this
            // class.
            if (typ == "hunt") { karte.Gesperrt = true; karte.ChipText = I18n.T("quest.gesperrt"); }
            _typKarten.Add((typ, karte));
            typZeile.Children.Add(karte);
        }
        _wuerfeln = new Button(I18n.T("quest.wuerfeln.rp"), () =>
        {
            // Entdecker ist ein eigener Server-Pfad
            if (_typ == "explorer" && _ent is not null)
            {
                Tu(async () => { string? f = await _ent.Wuerfeln(); _svc.RefreshNow(); return f; });
                return;
            }
            _rollLief = true;   // nur eine neue Ziehung spielt das Roulette
            Tu(() => _svc.Roll(_typ));
        }, primary: true);

        _wuerfelSpalte.Children.Add(Deko.H3(I18n.T("quest.wuerfeln")));
        _wuerfelSpalte.Children.Add(typZeile);
        _wuerfelSpalte.Children.Add(_limit);
        _wuerfelSpalte.Children.Add(new Row { Gap = 10, Children = { _wuerfeln } });

        // Entdeckerquest: ein Klick aufs Bild zeigt es gross im Dialog
        _entBild = new OrtBild(() =>
        {
            // Reads the quest at click time, so the dialog shows the image of whatever quest is
            // current then.
            var bildQuest = _ent?.State.Quest;
            if (bildQuest is null) return;
            var oeffnen = DialogOeffnen;
            // Without a host callback the click does nothing.
            if (oeffnen is null) return;
            var dialog = new Dialog(I18n.T("ent.bild"),
                new OrtBild(null) { Url = BildUrl(bildQuest), MaxW = 900 },
                new Button(I18n.T("schliessen"), () => DialogSchliessen?.Invoke()));
            dialog.Breite = 940;
            oeffnen(dialog);
        });
        _entAufgeben = new Button(I18n.T("quest.giveup"), () =>
        {
            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (jetzt - _entAufgebenArm < 2500)
            {
                _entAufgebenArm = 0; _entAufgeben.Text = I18n.T("quest.giveup");
                // Giving up an explorer quest goes through the quest service; the explorer service
                // is told afterwards with Neu.
                Tu(async () => { string? f = await _svc.GiveUp(); _ent?.Neu(); return f; });
            }
            else { _entAufgebenArm = jetzt; _entAufgeben.Text = I18n.T("postfach.sure"); }
        });
        _entHinweis = new Button("", () => { if (_ent is not null) Tu(() => _ent.Hinweis()); }, primary: true);
        // The holder sits in _entSpalte only while a hint is unlocked; UpdateEntdecker inserts or
        // removes it.
        _entWaermeHalter.Children.Add(_entWaerme);                       // erscheint erst mit dem freigekauften Hinweis

        _entSpalte.Children.Add(_entBild);
        _entSpalte.Children.Add(new Row { Gap = 8, Children = { _entStufe, _entRadius, _entBelohnung } });
        _entSpalte.Children.Add(_entWaermeHalter);
        _entSpalte.Children.Add(_entAktionen);

        _entFertig.Children.Add(new Row { Gap = 10, Children = { _entFertigIcon, _entFertigTitel } });
        _entFertig.Children.Add(_entFertigText);
        _entFertig.Children.Add(_entFertigChips);
        _entFertig.Children.Add(_entFertigLimit);
        // Storing the current quest key here makes UpdateEntdecker return false from the next tick
        // on, and the roll view comes back.
        _entFertig.Children.Add(new Row { Gap = 10, Children = { new Button(I18n.T("ent.weiter"), () => _entQuittiert = _ent?.State.Quest?.Schluessel, primary: true) } });

        _inhalt = new Column { Gap = 12 };
        _inhalt.Children.Add(_wuerfelSpalte);
        // The header chip shows the daily roll count, or the time left while an explorer quest is
        // active.
        Panel = new PanelFrame(I18n.T("dock.quests"), _inhalt) { KopfRechts = _chip };
    }

    /// <summary>
    /// Runs the call off the UI thread and queues its returned text for Update; nothing is shown
    /// until the next tick drains it.
    /// </summary>
    private void Tu(Func<Task<string>> fn) => _ = Task.Run(async () => _fehler.Enqueue(await fn()));

    public void Update(ToastCenter toasts)
    {
        // Rueckmeldungen der Hintergrundaufrufe: Erfolg beim Abschliessen oder ein Fehlertext.
        while (_fehler.TryDequeue(out var einmal))
        {
            // Non-marker texts are shown as error toasts.
            if (einmal == Erfolg) toasts.Push(I18n.T("quest.abgegeben"), ToastLevel.Success);
            else if (einmal is not null) toasts.Push("❌ " + einmal, ToastLevel.Error);
        }

        QuestData d = _svc.State;
        // Before the state is loaded the chip shows a dash instead of "0/0".
        _chip.Text = d.Loaded ? $"{d.RollsToday}/{d.DailyLimit} {I18n.T("quest.wuerfe")}" : "—";
        // eine Pruefung, zwei Anzeigen — beide Wurfleisten
        _limit.Genutzt = _entFertigLimit.Genutzt = d.RollsToday;
        _limit.Limit = _entFertigLimit.Limit = d.DailyLimit;

        // Eine Erkundung zaehlt nicht als aktive Quest — sonst bliebe die Ziehung verschlossen.
        if (_ent is not null && UpdateEntdecker(toasts, d)) return;
        // With-expression on a local copy: the service state keeps the explorer quest, only this
        // tick treats it as absent.
        if (d.Active?.Type == "explorer") d = d with { Active = null, Progress = null };

        // Wird nach einer frischen Ziehung eine neue Quest zugewiesen, spielt das Roulette ihren Dino aus.
        QuestAktiv? aktiv = d.Active;
        // A quest id differing from last tick's marks a new assignment; the roulette plays only if
        // a roll click preceded it.
        if (aktiv is not null && aktiv.Id != _zuletztQuestId)
        {
            _zuletztQuestId = aktiv.Id;
            if (_rollLief)
            {
                _rollLief = false;
                _roulette.Starte(aktiv.Dino);
                _inhalt.Children.Clear();
                _inhalt.Children.Add(_roulette);
            }
        }
        // Clearing the id means a quest that later reappears counts as new again.
        if (d.Active is null) _zuletztQuestId = null;
        // While spinning, the roulette holds the centre and the quest view waits until it has
        // finished.
        if (_roulette.Laeuft)
        {
            if (!_inhalt.Children.Contains(_roulette)) { _inhalt.Children.Clear(); _inhalt.Children.Add(_roulette); }
            return;
        }

        bool aktivGewesen = _inhalt.Children.Contains(_aktivSpalte);

        var active = d.Active;
        if (active is not null)
        {
            if (!aktivGewesen) { _inhalt.Children.Clear(); _inhalt.Children.Add(_aktivSpalte); }
            // A missing display name falls back to the raw dino key.
            _titel.Text = (active.DinoName.Length > 0 ? active.DinoName : active.Dino) + " — " + active.Type.ToUpperInvariant();
            // Trim drops a dangling separator: status "active" with an empty role gives "active ·
            // ", trimmed to "active".
            _details.Text = $"{active.Status} · {active.RpRole}".Trim(' ', '·');
            _handicap.Text = active.Handicap.Length > 0 ? $"{I18n.T("quest.handicap")}: {active.Handicap}"
                           : active.Kleinigkeit.Length > 0 ? active.Kleinigkeit : "";
            _fortschritt.Text = d.Progress is { } f
                ? $"{I18n.T("live.grow")}: {f.Grow * 100f:0} % / {d.GrowTarget * 100f:0} %"
                  + (f.Dead ? " · ✝" : "")
                  + (f.RightDino ? "" : $" · {I18n.T("quest.falscherDino")}")
                : $"{I18n.T("quest.ziel")}: {d.GrowTarget * 100f:0} %";
            _belohnung.Text = $"⚡ {I18n.FmtInt(d.Reward)}";
            // Starting is possible only from status "rolled", and never while the service is busy.
            _start.Enabled = !_svc.Busy && active.Status == "rolled";
            _aufgeben.Enabled = !_svc.Busy;
            // Abschliessen nur, wenn erfuellt (Grow erreicht + richtiger Dino + lebendig) und aktiv
            bool darf = active.Status is "active" && d.Progress is { Ready: true, RightDino: true, Dead: false };
            _abschliessen.Enabled = darf && !_svc.Busy;
            // A first click not confirmed within 2500 ms is disarmed here, and the label returns.
            if (_abschliessenArm != 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _abschliessenArm >= 2500)
            {
                _abschliessenArm = 0;
                _abschliessen.Text = I18n.T("quest.abschliessen");
            }

            // Live-Fortschritt: Grow aus dem Quest-Fortschritt oder dem Dino-Stand, Primes aus dem Dino-Stand.
            var dd = _dino.State;
            bool aktiv2 = active.Status != "rolled";
            // The 0.01 floor keeps the division below finite when the target is 0.
            float ziel = MathF.Max(0.01f, d.GrowTarget);
            // Quest progress wins, then the dino's own grow, then 0; before starting, grow counts
            // as 0.
            float grow = aktiv2 ? (d.Progress?.Grow ?? dd.Grow ?? 0) : 0;
            // Example: grow 0.45 against target 0.6 gives fraction 0.75 and the text "45 % / 60
            // %"; values past the target clamp to a full bar.
            _growBar.Fraction = aktiv2 ? Math.Clamp(grow / ziel, 0, 1) : 0;
            _growBar.ValueText = aktiv2 ? $"{grow * 100f:0} % / {ziel * 100f:0} %" : $"0 % / {ziel * 100f:0} %";
            _fsTitel.Text = aktiv2
                ? (darf ? I18n.T("quest.bereit") : d.Progress is { RightDino: false } ? I18n.T("quest.falscherDino") : dd.Online ? dd.Art : I18n.T("dino.offline"))
                : I18n.T("quest.erstStarten");
            // Die Primes kompakt: gezaehlt werden nur die nicht ausgeblendeten.
            var sichtbar = Enumerable.Range(0, dd.Primes.Count).Where(i => !PrimeLabelsService.Ausgeblendet(i)).ToList();
            // Counts only the set primes among the visible indices; before starting it is 0.
            int haltbar = aktiv2 ? sichtbar.Count(i => dd.Primes[i]) : 0;
            // With no visible primes the total shown falls back to 9.
            int gesamt = sichtbar.Count > 0 ? sichtbar.Count : 9;
            int primesNoetig = 5;
            // Format arguments are capped count, required count, actual count and total. Example:
            // 7 of 8 visible set gives 5, 5, 7, 8.
            _primeStand.Text = string.Format(I18n.T("quest.primeNoetig"), Math.Min(haltbar, primesNoetig), primesNoetig, haltbar, gesamt);
            // Cheap change marker: 3 set primes of 9 while online gives 309. The rolled state uses
            // -7, which no active value reaches, so the rows are cleared once.
            int version = aktiv2 ? haltbar * 100 + dd.Primes.Count + (dd.Online is true ? 1 : 0) : -7;
            if (version != _fsVersion)
            {
                _fsVersion = version;
                _primeZeilen.Children.Clear();
                // The loop runs zero times before starting, which leaves the row list empty.
                for (int i = 0; i < (aktiv2 ? dd.Primes.Count : 0); i++)
                {
                    // Hidden indices are skipped, the same filter used for the counts above.
                    if (PrimeLabelsService.Ausgeblendet(i)) continue;
                    bool c = dd.Primes[i];
                    string lbl = _primeLabels.Label(i);
                    _primeZeilen.Children.Add(new Row
                    {
                        Gap = 6,
                        Children =
                        {
                            new Icon(c ? "check" : "clock", 13, c ? IconTone.Success : IconTone.Muted),
                            new Label(lbl, FontRole.Small, c ? TextRole.Text : TextRole.Muted)
                        }
                    });
                }
            }
        }
        else
        {
            // Ruhezustand — ohne aktive Quest jeweils die Ziehung.
            if (!_inhalt.Children.Contains(_wuerfelSpalte)) { _inhalt.Children.Clear(); _inhalt.Children.Add(_wuerfelSpalte); }
        }

        // Die Art „Entdecker" ist gesperrt, wenn der geladene Stand Arten nennt, aber keine Erkundung darunter.
        bool entdeckerGesperrt = _typ == "explorer" && _ent?.State is { Loaded: true, AvailableTypes.Count: > 0 } s
            && !s.AvailableTypes.Contains("explorer");
        // Rolling needs loaded data, rolls left today, neither service busy and an unlocked
        // explorer type if that type is chosen.
        _wuerfeln.Enabled = d.Loaded && d.RollsToday < d.DailyLimit && !_svc.Busy && !(_ent?.Busy ?? false) && !entdeckerGesperrt;
        // Only the explorer card's lock changes per tick; its chip shows the unavailable text
        // while locked and is empty otherwise.
        foreach (var (typ, karte) in _typKarten)
            if (typ == "explorer") { karte.Gesperrt = _ent?.State is { Loaded: true, AvailableTypes.Count: > 0 } esx && !esx.AvailableTypes.Contains("explorer"); karte.ChipText = karte.Gesperrt ? I18n.T("quest.nichtVerfuegbar") : ""; }
    }

    // ── Erkundung ────────────────────────────────────────────────

    /// Das Bild, das der Server zu dieser Quest ausgestellt hat
    private static string BildUrl(EntdeckerQuest q) => q.ImageUrl.Length > 0 ? "v2:" + q.ImageUrl : "";

    /// <summary>
    /// Formats a remaining time. Negative spans count as zero, so 0 gives "0 s", 45 s gives "45 s",
    /// 3 min 20 s gives "3 min" and 1 h 5 min gives "1 h 5 min".
    /// </summary>
    private static string Dauer(TimeSpan d)
    {
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        int stunden = (int)d.TotalHours;
        return stunden <= 0 ? (d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes} min" : $"{d.Seconds} s")
                            : $"{stunden} h {d.Minutes} min";
    }

    /// <summary>
    /// Swaps the centre to a single widget; when it is already the only child nothing is cleared,
    /// so repeated ticks keep the same children.
    /// </summary>
    private void Zeige(Widget w)
    {
        if (!(_inhalt.Children.Count == 1 && ReferenceEquals(_inhalt.Children[0], w)))
        { _inhalt.Children.Clear(); _inhalt.Children.Add(w); }
    }

    /// <summary>Die Erkundung fuer dieses Update: liefert true, solange sie die Mitte bestimmt.</summary>
    private bool UpdateEntdecker(ToastCenter toasts, QuestData s)
    {
        var q = _ent!.State.Quest;

        // Dieselbe Quest ist von aktiv auf beendet gewechselt: einmal melden
        if (q is not null && _entVorher is { Status: "active" } v && v.Schluessel == q.Schluessel && q.Status != "active")
        {
            // Status "done" counts as found with its points; any other ending is a warning with
            // the reason from Grund.
            if (q.Status == "done")    toasts.Push(string.Format(I18n.T("ent.toastGefunden"), q.PlaceName, I18n.FmtInt(q.RewardNow)), ToastLevel.Success);
            else                       toasts.Push(string.Format(I18n.T("ent.toastNicht"), Grund(q)), ToastLevel.Warning);
        }
        _entVorher = q;

        // Keine Quest oder eine beendete, schon quittierte: die Mitte gehoert der Ziehung.
        if (q is null || (q.Status != "active" && q.Schluessel == _entQuittiert))
        {
            // The quest service already reports an explorer quest but the explorer state is not
            // loaded yet, so a loading label fills the centre instead of the type cards.
            if (s.Active?.Type == "explorer" && !_ent.State.Loaded)
            { Zeige(_entLaedt); return true; }                           // noch nicht geladen — keine Art-Kacheln zeigen
            return false;
        }

        var jetzt = DateTimeOffset.UtcNow;
        if (q.Status == "active")
        {
            Zeige(_entSpalte);
            // The header chip switches to time left; with no expiry it shows a dash.
            _chip.Text = q.ExpiresAt is { } ablauf ? string.Format(I18n.T("ent.noch"), Dauer(ablauf - jetzt)) : "—";
            _entBild.Url = BildUrl(q);
            // Known difficulty keys are translated; any other value is shown raw.
            _entStufe.Value = q.Difficulty is "easy" or "medium" or "hard" ? I18n.T("ent." + q.Difficulty) : q.Difficulty;
            _entRadius.Value = $"{q.RadiusM} m";
            _entBelohnung.Value = string.Format(I18n.T("ent.punkte"), I18n.FmtInt(q.RewardNow));

            // The warmth bar shows only once the hint is unlocked and a heat value exists.
            bool warm = q.HintUnlocked && q.Heat is not null;
            if (warm) _entWaerme.Heat = q.Heat!.Value;
            if (warm != _entSpalte.Children.Contains(_entWaermeHalter))
            { if (warm) _entSpalte.Children.Insert(2, _entWaermeHalter); else _entSpalte.Children.Remove(_entWaermeHalter); }

            // No availability time means the hint can be bought now.
            bool hinweisFrei = q.HintAvailableAt is null || q.HintAvailableAt <= jetzt;
            _entHinweis.Text = hinweisFrei
                ? string.Format(I18n.T("ent.hinweis"), q.HintCostPct)
                : string.Format(I18n.T("ent.hinweisAb"), Dauer(q.HintAvailableAt!.Value - jetzt));
            _entHinweis.Enabled = hinweisFrei && !_ent.Busy;
            _entHinweisChip.Text = string.Format(I18n.T("ent.hinweisAktiv"), q.HintCostPct);

            // The second action slot is the buy button until the hint is unlocked, then a chip
            // with the cost paid.
            var zweiter = q.HintUnlocked ? (Widget)_entHinweisChip : _entHinweis;
            // The row is rebuilt only when the slot content changes, keeping the same widget
            // instances across ticks.
            if (!(_entAktionen.Children.Count == 2 && ReferenceEquals(_entAktionen.Children[1], zweiter)))
            { _entAktionen.Children.Clear(); _entAktionen.Children.Add(_entAufgeben); _entAktionen.Children.Add(zweiter); }
            _entAufgeben.Enabled = !_svc.Busy;
            // Same 2500 ms disarm as on the regular give-up button.
            if (_entAufgebenArm != 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _entAufgebenArm >= 2500)
            { _entAufgebenArm = 0; _entAufgeben.Text = I18n.T("quest.giveup"); }
            return true;
        }

        // Abgeschlossen
        Zeige(_entFertig);
        bool gefunden = q.Status == "done";
        _entFertigIcon.Name = gefunden ? "check" : "clock";
        _entFertigIcon.Tone = gefunden ? IconTone.Success : IconTone.Muted;
        _entFertigTitel.Text = I18n.T(gefunden ? "ent.gefunden" : "ent.nicht");
        if (gefunden)
        {
            // Ohne Startzeit gilt das Ablaufdatum minus 90 Minuten als Beginn.
            var von = q.StartedAt ?? q.ExpiresAt?.AddMinutes(-90);
            // Minutes are rounded with a floor of 1, so a 12-second find shows 1 minute and 37.4
            // minutes shows 37. Without both times only the place name is shown.
            _entFertigText.Text = q.FoundAt is { } gef && von is { } anf
                ? string.Format(I18n.T("ent.gefundenText"), q.PlaceName, Math.Max(1, (int)Math.Round((gef - anf).TotalMinutes))) : q.PlaceName;
        }
        else _entFertigText.Text = Grund(q);

        // Found shows two chips, points and find count; not found shows none.
        int soll = gefunden ? 2 : 0;                                                  // Punkte + Fundzahl
        // Chips are rebuilt when the count differs or the points text changed, which covers a
        // reward update on a quest already shown.
        if (_entFertigChips.Children.Count != soll
            || (gefunden && ((Chip)_entFertigChips.Children[0]).Text != string.Format(I18n.T("ent.plusPunkte"), I18n.FmtInt(q.RewardNow))))
        {
            _entFertigChips.Children.Clear();
            if (gefunden)
            {
                _entFertigChips.Children.Add(new Chip(string.Format(I18n.T("ent.plusPunkte"), I18n.FmtInt(q.RewardNow))) { Selected = true });
                _entFertigChips.Children.Add(new Chip(q.Finds is { } fsk ? string.Format(I18n.T("ent.entdecktN"), fsk) : I18n.T("ent.entdeckt")));
            }
        }
        return true;
    }

    /// <summary>
    /// Explicit fail reasons come first, then an expiry already past counts as timeout; otherwise
    /// the reason stays empty.
    /// </summary>
    private static string Grund(EntdeckerQuest q) => q switch
    {
        { FailReason: "teleport" } => I18n.T("ent.teleport"),
        { FailReason: "timeout" } => I18n.T("ent.timeout"),
        { ExpiresAt: { } t } when t <= DateTimeOffset.UtcNow => I18n.T("ent.timeout"),
        _ => "",                       // ohne verlaessliche Angabe keine Vermutung als Tatsache
    };

    /// Das Roulette nach einer Ziehung: zufaellige Dino-Arten aus dem Lexikon, zuletzt der gezogene Dino.
    private sealed class DinoRoulette : Widget
    {
        /// <summary>
        /// Built once from the lexicon's species names; every roulette draws its filler entries
        /// from here.
        /// </summary>
        private static readonly string[] Pool = LexikonDaten.Alle.Select(e => e.Art).ToArray();
        /// <summary>
        /// Seconds of spin, then seconds the stopped result stays shown with the accent frame.
        /// </summary>
        private const double Dauer = 2.8, Nachlauf = 1.4;
        private readonly Random _rnd = new();
        private string[] _folge = Array.Empty<string>();
        /// <summary>
        /// -1 means idle, -2 started but waiting for the first draw, any other value is the draw
        /// time the spin began.
        /// </summary>
        private double _start = -1;

        /// <summary>
        /// True for -2 as well, so a just-started roulette already counts as running for Update.
        /// </summary>
        public bool Laeuft => _start != -1;

        public void Starte(string zielDino)
        {
            // 25 random fillers plus the target as the last entry; an empty target key gets a
            // random species instead.
            int n = 26;
            _folge = new string[n];
            for (int i = 0; i < n - 1; i++) _folge[i] = Pool[_rnd.Next(Pool.Length)];
            _folge[n - 1] = zielDino.Length > 0 ? zielDino : Pool[_rnd.Next(Pool.Length)];
            // Draw has the clock through ctx.Time; Starte sets only the pending marker.
            _start = -2;    // Zeitpunkt im Zeichenlauf gesetzt, nicht hier (kein ctx noetig)
        }

        /// <summary>
        /// While idle the widget asks for no space.
        /// </summary>
        public override void Measure(UiContext ctx, System.Drawing.SizeF available)
            => Desired = Laeuft ? new(MathF.Max(available.Width, 200f), 190) : System.Drawing.SizeF.Empty;

        public override void Draw(UiContext ctx)
        {
            if (!Laeuft || _folge.Length == 0) return;
            // The first draw after Starte pins the start time.
            if (_start == -2) _start = ctx.Time;
            var th = ctx.Theme;
            double t = ctx.Time - _start;
            double frac = Math.Clamp(t / Dauer, 0, 1);
            // Verlangsamung gegen Ende: zu Beginn schnell, zum Schluss gleitend.
            double eased = 1 - Math.Pow(1 - frac, 3);
            // Rounded index over 26 entries: eased 0.875 gives (int)(0.875*25 + 0.5) = 22; the
            // last entry, the target, is reached from eased 0.98 on.
            int idx = Math.Min(_folge.Length - 1, (int)(eased * (_folge.Length - 1) + 0.5));
            bool fertig = frac >= 1;
            string dino = _folge[idx];

            // Nach dem Stopp wechselt der Rahmen auf Akzent und 2px, bis der Nachlauf abgeklungen ist.
            float cx = Bounds.X + Bounds.Width / 2f;
            var feld = new System.Drawing.RectangleF(cx - 130, Bounds.Y + 8, 260, 172);
            ctx.FillRounded(feld, 14, in Deko.KartenBg);
            // Once stopped the frame turns to accent at 2 px width.
            ctx.DrawRounded(feld, 14, fertig ? th.Accent : th.Line, fertig ? 2f : 1f);
            var img = ctx.Images.Get(DinoBild.Url(dino));
            // When no image is returned, only the name is drawn for this frame.
            if (img is not null)
            {
                // Fits the image into a 220 by 110 box, keeping the aspect. A 440 by 110 image
                // gets factor 0.5, drawn 220 by 55 and shifted down by 27.5 to centre it in the
                // box.
                float f = MathF.Min(220f / img.Size.Width, 110f / img.Size.Height);
                float w = img.Size.Width * f, h = img.Size.Height * f;
                ctx.Dc.DrawBitmap(img, new Rect(cx - w / 2, feld.Y + 14 + (110 - h) / 2, w, h), 1,
                    BitmapInterpolationMode.Linear, new Rect(0, 0, img.Size.Width, img.Size.Height));
            }
            // Art-Name hervorgehoben beim Stopp, sonst gedaempft
            var nw = ctx.MeasureText(dino, FontRole.Heading, float.MaxValue).Width;
            ctx.DrawText(dino, FontRole.Heading, new System.Drawing.RectangleF(cx - nw / 2, feld.Bottom - 40, nw + 4, 28),
                fertig ? th.Text : th.Muted);

            // After 2.8 + 1.4 = 4.2 s the roulette goes idle; Update then stops returning early
            // and shows the quest view.
            if (fertig && t > Dauer + Nachlauf) _start = -1;
        }
    }
}
