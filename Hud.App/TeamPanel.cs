/*
 * Builds a staff panel of moderation and game-admin tools around one chosen target player, plus a
 * table of the other online players. Each server action goes through Tu, which runs a TeamService
 * call on the thread pool and queues its result string into _fehler, where null means success.
 * Background tasks never touch widgets directly; they queue closures into _nachUi. Update drains
 * both queues, turns results into toasts, mirrors the duty state, loads the dino-token catalog on
 * first show and rebuilds the player table only when its fingerprint changes. Dialogs are opened
 * and closed only through the host's DialogOeffnen and DialogSchliessen callbacks.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Das Team-Panel im Dock: Dienst, Ziel-Spieler, Geschenke, Dino-Tokens, PvP, Prime,
/// Kontakt und Spieler-Moderation.
/// </summary>
internal sealed class TeamPanel
{
    public Hud.Ui.PanelFrame Panel { get; }
    /// <summary>
    /// Set by the host. When it is null, every dialog request is silently dropped because calls go
    /// through ?.Invoke.
    /// </summary>
    public System.Action<Dialog>? DialogOeffnen;
    public System.Action? DialogSchliessen;
    private readonly TeamService _svc;
    private readonly Chip _chip;
    private readonly Schalter _dienst;
    private readonly Label _ziel;
    private readonly TextBox _zielBox;
    /// <summary>
    /// The current target. An empty _zielSteam means no target is resolved, and MitZiel then tries
    /// to resolve the text box.
    /// </summary>
    private string _zielSteam = "", _zielName = "";
    /// <summary>
    /// An empty list means the member list is not loaded yet. It is filled lazily by background
    /// tasks in ZielAufloesen and NutzerListe.
    /// </summary>
    private List<TeamService.StaffUser> _nutzer = new();
    /// <summary>
    /// Catalog cache filled by Konfig. It stays null until a fetch returns a value, and
    /// SlotBearbeiten falls back to placeholders while it is null.
    /// </summary>
    private TeamService.DinoTokenConfig? _dtCfg;
    private TeamService.PvpConfig? _pvpCfg;

    private readonly Column _spieler;
    private readonly Column _garage;
    private readonly Label _hinweis;
    /// <summary>
    /// Holds one entry per finished action. Null becomes a success toast, and any other string is
    /// shown as a warning toast.
    /// </summary>
    private readonly ConcurrentQueue<string?> _fehler = new();
    /// <summary>
    /// Widget work produced on background threads. It runs on the next Update, so dialogs open one
    /// frame later.
    /// </summary>
    private readonly ConcurrentQueue<Action> _nachUi = new();
    /// <summary>
    /// _stand is the fingerprint of the last rendered player table, compared in Update to skip
    /// rebuilds.
    /// </summary>
    private string _meSteam = "", _stand = "";
    /// <summary>
    /// The latest poll snapshot, replaced on every Update and read by the background search and
    /// list tasks.
    /// </summary>
    private PollSnapshot _snap = PollSnapshot.Empty;

    private string _dtSpecies = "", _dtGender = "Male";
    private readonly Slider _dtGrow; private readonly Label _dtGrowWert;
    private readonly TextBox _dtElder;
    /// <summary>
    /// Prime conditions are stored as 1-based row numbers from PrimeTabelle and sent in ascending
    /// order.
    /// </summary>
    private readonly HashSet<int> _dtPrimes = new();
    /// <summary>
    /// Mutation values for base, parent and elder slots. The MutationsTabelle toggles edit these
    /// lists in place.
    /// </summary>
    private readonly List<string> _dtBase = new(), _dtParent = new(), _dtElderMut = new();
    private readonly Column _dtPrimeChips;
    private string _giftTyp = "points";
    private readonly Label _dtSpeciesLabel, _dtMutLabel, _giftTypLabel;
    private readonly Chip _dtMale, _dtFemale;
    private readonly TextBox _giftMenge;
    private string _pvpBuild = "";
    private readonly Label _pvpLabel;
    /// <summary>
    /// Selection for the separate "set primes" section. It is independent of _dtPrimes, although
    /// both tables share the same labels.
    /// </summary>
    private readonly HashSet<int> _primes = new();
    private readonly Column _primeChips;

    /// <summary>
    /// Column widths for the player table.
    /// </summary>
    private static readonly float[] Sp = { 190f, 110f, 60f, 60f, 60f, 90f, 80f, 70f, 60f, 80f };
    private static readonly float[] SpGar = { 220f, 90f, 90f, 100f, 90f };
    /// <summary>
    /// Gift type ids are sent to the service exactly as listed, and the label shows the raw id
    /// after a choice.
    /// </summary>
    private static readonly string[] GiftTypen =
        { "points", "hunger", "protein", "carbs", "lipid", "heal", "grow_boost", "grow_stop", "insta_grow" };
    private static readonly float[] SpSuche = { 150f, 150f, 130f, 140f, 150f, 60f, 90f };

    /// <summary>
    /// Builds the whole widget tree once. Later state changes only mutate these widgets or clear
    /// and refill the _spieler and _garage columns.
    /// </summary>
    public TeamPanel(TeamService svc)
    {
        _svc = svc;
        // The toggle ignores its new value and just calls DienstUmschalten. Update then overwrites
        // _dienst.An from _svc.DienstAn, so the switch always mirrors the service state.
        _dienst = new Schalter(false, v => Tu(_svc.DienstUmschalten));
        _chip = new Chip("—");
        _ziel = new Label("—", FontRole.Body, TextRole.Accent);
        _zielBox = new TextBox { Platzhalter = "Spieler (Name oder SteamID) …", Width = 300, MaxLaenge = 40 };
        // Pressing Enter in the target box opens the search dialog instead of resolving the target
        // directly.
        _zielBox.Abgeschickt = SucheDialog;
        _spieler = new Column { Gap = 0 };
        _garage = new Column { Gap = 0 };
        _hinweis = new Label("", FontRole.Small, TextRole.Muted);
        // Male starts selected, and the two chips act as a radio pair by clearing each other.
        _dtMale = new Chip("Male", () => { _dtGender = "Male"; _dtMale.Selected = true; _dtFemale.Selected = false; })
            { Selected = true };
        _dtFemale = new Chip("Female", () => { _dtGender = "Female"; _dtMale.Selected = false; _dtFemale.Selected = true; });
        _dtGrow = new Slider { Min = 1, Max = 100, Step = 1, Value = 100, Width = 160 };
        _dtGrowWert = new Label("100 %", FontRole.Small);
        _dtGrow.Changed = v => _dtGrowWert.Text = $"{v:0} %";
        _dtElder = new TextBox { Platzhalter = "Elder-Stacks", Width = 110, MaxLaenge = 2 };
        _dtPrimeChips = new Column { Gap = 0 }; _primeChips = new Column { Gap = 0 };
        _dtSpeciesLabel = new Label("—", FontRole.Body); _dtMutLabel = new Label("—", FontRole.Small, TextRole.Muted);
        _giftTypLabel = new Label("Punkte", FontRole.Body);
        _giftMenge = new TextBox { Platzhalter = "Menge", Width = 110, MaxLaenge = 7 };
        _pvpLabel = new Label("—", FontRole.Body);
        var inhalt = new Column { Gap = 12 };
        inhalt.Children.Add(Einstellung.Abschnitt(I18n.T("team.dienst"),
            Einstellung.Zeile(I18n.T("team.dienstModus"), I18n.T("team.dienstHint"), _dienst)));
        inhalt.Children.Add(Deko.H3(I18n.T("team.koordinaten")));
        var kx = new TextBox { Platzhalter = "X", Width = 110, MaxLaenge = 12 };
        var ky = new TextBox { Platzhalter = "Y", Width = 110, MaxLaenge = 12 };
        var kz = new TextBox { Platzhalter = "Z (optional)", Width = 110, MaxLaenge = 12 };
        inhalt.Children.Add(new Row { Gap = 8 }.Add(kx).Add(ky).Add(kz)
            .Add(new Button(I18n.T("team.koordinatenTp"), () =>
            {
                // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5"
                // both give 12.5. If X or Y does not parse, the click does nothing and shows no
                // toast.
                var c = System.Globalization.CultureInfo.InvariantCulture;
                if (!double.TryParse(kx.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out var x) ||
                    !double.TryParse(ky.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out var y)) return;
                // An empty or invalid Z becomes null, so the teleport is sent with X and Y only.
                double? z = double.TryParse(kz.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out var zz) ? zz : null;
                Tu(() => _svc.ZuKoordinaten(x, y, z));
            }, primary: true))
            .Add(new Label(I18n.T("team.koordinatenHint"), FontRole.Small, TextRole.Muted)));
        inhalt.Children.Add(Deko.H3(I18n.T("team.ziel")));
        inhalt.Children.Add(new Row { Gap = 8 }.Add(_zielBox)
            .Add(new KleinKnopf(I18n.T("team.suchen"), () => SucheDialog(_zielBox.Text)))
            .Add(new KleinKnopf(I18n.T("team.ausListe"), NutzerListe))
            .Add(_ziel));
        inhalt.Children.Add(new Fold(I18n.T("team.gift"),
            new Column { Gap = 8 }
                .Add(new Row { Gap = 8 }.Add(_giftTypLabel).Add(new KleinKnopf(I18n.T("team.typWaehlen"), GiftTypWaehlen)).Add(_giftMenge)
                    .Add(new Button(I18n.T("team.geben"), () => MitZiel(sid =>
                    {
                        // Any invalid or non-positive amount falls back to 1, so "abc" or "-3"
                        // gives 1.
                        if (!int.TryParse(_giftMenge.Text.Trim(), out var mg) || mg <= 0) mg = 1;
                        Tu(() => _svc.Schenken(sid, _giftTyp, mg));
                    }), primary: true))))
            { Breite = 760 });
        inhalt.Children.Add(new Fold(I18n.T("team.dinoGive"),
            new Column { Gap = 8 }
                .Add(new Row { Gap = 8 }.Add(_dtSpeciesLabel).Add(new KleinKnopf(I18n.T("team.speziesWaehlen"), SpeziesWaehlen)).Add(_dtMale).Add(_dtFemale))
                .Add(new Row { Gap = 8 }.Add(new Label("Grow", FontRole.Small, TextRole.Muted)).Add(_dtGrow).Add(_dtGrowWert).Add(_dtElder))
                .Add(new Column { Gap = 4 }.Add(Deko.H3("Prime")).Add(new ScrollView(_dtPrimeChips, 170) { BalkenAussen = true }))
                .Add(new Row { Gap = 8 }.Add(new KleinKnopf(I18n.T("team.mutationen"), MutationenWaehlen)).Add(_dtMutLabel))
                .Add(new Label(I18n.T("team.mutHint"), FontRole.Small, TextRole.Muted))
                .Add(new Button(I18n.T("team.dinoGeben"), () => MitZiel(sid =>
                {
                    // An empty or invalid elder field leaves el at 0.
                    int.TryParse(_dtElder.Text.Trim(), out var el);
                    // Without a chosen species, the first catalog species is used, or an empty
                    // string when no catalog is loaded.
                    var species = _dtSpecies.Length > 0 ? _dtSpecies : (_dtCfg?.Species.FirstOrDefault() ?? "");
                    // The slider's 1–100 value becomes a fraction, so 75 gives 0.75. The mutation
                    // lists are copied so later edits in the dialog don't change what the running
                    // task sends.
                    Tu(() => _svc.DinoTokenVergeben(sid, species, _dtGender, _dtGrow.Value / 100f, el,
                        _dtPrimes.OrderBy(x => x).ToList(), _dtBase.ToList(), _dtParent.ToList(), _dtElderMut.ToList()));
                }), primary: true)))
            { Breite = 760 });
        inhalt.Children.Add(new Fold(I18n.T("team.dinoEdit"),
            new Column { Gap = 8 }
                .Add(new KleinKnopf(I18n.T("team.garageLaden"), () => MitZiel(GarageLaden)))
                .Add(_garage))
            { Breite = 760 });
        // Without a chosen build, the first build key from the cached PvP config is sent.
        inhalt.Children.Add(new Fold(I18n.T("team.pvp"),
            new Column { Gap = 8 }.Add(new Row { Gap = 8 }.Add(_pvpLabel)
                .Add(new KleinKnopf(I18n.T("team.buildWaehlen"), BuildWaehlen))
                .Add(new Button(I18n.T("team.geben"), () => MitZiel(sid => Tu(() => _svc.PvpVergeben(sid, _pvpBuild.Length > 0 ? _pvpBuild : (_pvpCfg?.Builds.FirstOrDefault()?.Key ?? "")))), primary: true))
                .Add(new KleinKnopf(I18n.T("team.entziehen"), () => MitZiel(sid => Tu(() => _svc.PvpEntziehen(sid))), gefaehrlich: true))))
            { Breite = 760 });
        inhalt.Children.Add(new Fold(I18n.T("team.prime"),
            new Column { Gap = 8 }.Add(new ScrollView(_primeChips, 170) { BalkenAussen = true })
                .Add(new Button(I18n.T("team.primeSetzen"), () => MitZiel(sid =>
                    Tu(() => _svc.PrimeSetzen(sid, _primes.OrderBy(x => x).ToList()))), primary: true)))
            { Breite = 760 });
        // For warnings the ok callback is a no-op, because TextDialog calls okZwei whenever a
        // second field label is given.
        inhalt.Children.Add(new Fold(I18n.T("team.kontakt"), new Row { Gap = 8 }
            .Add(new KleinKnopf(I18n.T("team.nachricht"), () => MitZiel(sid =>
                TextDialog(I18n.T("team.nachricht") + ": " + _zielName, I18n.T("team.text"), t => Tu(() => _svc.Nachricht(sid, t))))))
            .Add(new KleinKnopf(I18n.T("team.verwarnen"), () => MitZiel(sid =>
                TextDialog(I18n.T("team.verwarnen") + ": " + _zielName, I18n.T("team.grund"), _ => { }, zweit: I18n.T("team.paragraph"),
                    okZwei: (g, p) => Tu(() => _svc.Verwarnen(sid, g, p)))), gefaehrlich: true)))
            { Breite = 760 });
        inhalt.Children.Add(new Fold(I18n.T("team.spieler"),
            new ScrollView(_spieler, 300) { BalkenAussen = true }) { Breite = 760 });
        inhalt.Children.Add(_hinweis);
        // The header chip shows the duty state and is refreshed in Update.
        Panel = new PanelFrame(I18n.T("dock.team"), inhalt) { KopfRechts = _chip };
    }

    // ---- Aktionen ------------------------------------------------------------

    private void Tu(Func<Task<string?>> fn)
        => Task.Run(async () => _fehler.Enqueue(await fn()));

    /// Aktion gegen „das Ziel" — Name ODER SteamID wird zur SteamID aufgelöst.
    private void MitZiel(Action<string> a)
    {
        // Typing a different name or ID discards the stale target. An empty box keeps the current
        // target.
        var eingabe = _zielBox.Text.Trim();
        if (eingabe.Length > 0 && eingabe != _zielName && eingabe != _zielSteam) _zielSteam = "";
        // Resolution only sets a target synchronously on an exact hit. For partial matches
        // ZielAufloesen opens a choice dialog later, so this action still fails with "keinZiel"
        // and must be clicked again after picking.
        if (_zielSteam.Length == 0) ZielAufloesen(_zielBox.Text);
        if (_zielSteam.Length == 0) { _fehler.Enqueue(I18n.T("team.keinZiel")); return; }
        a(_zielSteam);
    }

    private void ZielSetzen(string steam, string name)
    {
        // Without a name, the SteamID is shown and written back to the box. Because the box then
        // equals _zielName, the next MitZiel keeps the target.
        _zielSteam = steam; _zielName = name.Length > 0 ? name : steam;
        _ziel.Text = "→ " + _zielName;
        _zielBox.Text = _zielName;     // nachschlagbar: dieselbe Suche findet ihn wieder
    }

    /// Sucht … die Playerlist zuerst (Online-Spieler), dann die Mitgliederliste der API
    /// (wer ausgeloggt ist), dann eine 17-stellige SteamID — sonst Teiltreffer zur Auswahl.
    private void ZielAufloesen(string eingabe)
    {
        // Blank input does nothing, and the caller then reports that no target is set.
        var q = eingabe.Trim();
        if (q.Length == 0) return;
        // Online players are checked first, by exact SteamID or case-insensitive full name.
        var pp = _snap.Players.FirstOrDefault(p => p.SteamId == q || string.Equals(p.Name, q, StringComparison.OrdinalIgnoreCase));
        if (pp is not null) { ZielSetzen(pp.SteamId, pp.Name); return; }
        var uu = _nutzer.FirstOrDefault(u => u.SteamId == q || string.Equals(u.Name, q, StringComparison.OrdinalIgnoreCase));
        if (uu is not null) { ZielSetzen(uu.SteamId, uu.Name); return; }
        // Any string of exactly 17 digits is accepted as a SteamID even if no player or member has
        // it, and the ID doubles as the name.
        if (q.Length == 17 && q.All(char.IsDigit)) { ZielSetzen(q, q); return; }
        // Teiltreffer in der Mitgliederliste zur Auswahl anbieten.
        _ = Task.Run(async () =>
        {
            // Loads the member list on first need and keeps it for later lookups.
            if (_nutzer.Count == 0) _nutzer = await _svc.Nutzer();
            // Offers at most 30 members whose names contain the input, ignoring case. With no
            // matches, the dialog shows only a dash.
            var t = _nutzer.Where(u => u.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(30).ToList();
            // The list dialog is built via _nachUi, so it opens on the next Update on the UI side.
            _nachUi.Enqueue(() => ListeDialog(I18n.T("team.ziel"), t.Select(u => (u.SteamId, u.Name, "")).ToList(),
                (id, n) => ZielSetzen(id, n)));
        });
    }

    /// Spieler suchen: System-Name, Discord oder SteamID — über NAME, ID und Mitglieds-Name.
    private void SucheDialog(string q)
    {
        q = q.Trim();
        // Queries shorter than two characters are ignored without feedback.
        if (q.Length < 2) { return; }
        _ = Task.Run(async () =>
        {
            // The service hits are extended in place with Add below.
            var treffer = await _svc.Suche(q);
            // Online-Spieler ohne API-Treffer kommen aus der Playerlist mit rein (ohne Discord).
            var lokal = _snap.Players.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.SteamId == q);
            // Online players that match locally are added only when the API returned no row with
            // the same SteamID. Their Discord fields stay empty and they are marked online.
            foreach (var pp in lokal)
                if (treffer.All(t => t.SteamId != pp.SteamId))
                    treffer.Add(new(pp.SteamId, pp.Name, "", "", "", true));
            _nachUi.Enqueue(() =>
            {
                var inhalt = new Column { Gap = 0 }.Add(TabZeile.KopfZeile(SpSuche,
                    "Discord", "Steam / Ingame", I18n.T("team.dinoName"), "Discord-ID", "SteamID", "", ""));
                foreach (var t in treffer)
                {
                    // RP-Name aus dem Treffer — sonst der Dino aus der Playerlist.
                    var dino = _snap.Players.FirstOrDefault(p => p.SteamId == t.SteamId)?.Dino ?? "";
                    inhalt.Children.Add(new TabZeile(SpSuche, false,
                        new Label(t.DiscordName, FontRole.Small),
                        new Label(t.PlayerName, FontRole.Small),
                        new Label(t.RpName.Length > 0 ? t.RpName : DinoBild.Kurz(dino), FontRole.Small, TextRole.Muted),
                        new Label(t.DiscordId, FontRole.Small, TextRole.Muted),
                        new Label(t.SteamId, FontRole.Small, TextRole.Muted),
                        new Label(t.Online ? "●" : "○", FontRole.Body, t.Online ? TextRole.Success : TextRole.Muted),
                        new KleinKnopf(I18n.T("team.zielSetzen"), () =>
                        {
                            // The dialog is closed before the target is set, so ZielSetzen updates
                            // the panel rather than the dialog.
                            DialogSchliessen?.Invoke();
                            // Discord-Name, sonst der Spielername, zuletzt die SteamID.
                            ZielSetzen(t.SteamId, t.DiscordName.Length > 0 ? t.DiscordName
                                : t.PlayerName.Length > 0 ? t.PlayerName : t.SteamId);
                        })));
                }
                if (treffer.Count == 0) inhalt.Children.Add(new Label(I18n.T("freunde.keineTreffer"), FontRole.Small, TextRole.Muted));
                DialogOeffnen?.Invoke(new Dialog(I18n.T("team.ziel") + ": " + q,
                    new ScrollView(inhalt, 380) { BalkenAussen = true },
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke())) { Breite = 940 });
            });
        });
    }

    /// Klappliste statt Freitext.
    private void ListeDialog(string titel, List<(string Id, string Name, string Hinweis)> eintraege, Action<string, string> wahl)
    {
        var liste = new Column { Gap = 0 };
        // Each row closes the dialog first and then hands the chosen id and display name to wahl.
        foreach (var e in eintraege)
            liste.Children.Add(new TabellenZeile(e.Name, e.Hinweis, () =>
            {
                DialogSchliessen?.Invoke();
                wahl(e.Id, e.Name);
            }) { NameBreite = 300 });
        // An empty list still opens the dialog, showing a dash so the user can cancel.
        if (eintraege.Count == 0) liste.Children.Add(new Label("—", FontRole.Small, TextRole.Muted));
        DialogOeffnen?.Invoke(new Dialog(titel, new ScrollView(liste, 360) { BalkenAussen = true },
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke())) { Breite = 620 });
    }

    private void NutzerListe()
    {
        _ = Task.Run(async () =>
        {
            // Uses the cached member list, and fetches it only while it is still empty.
            if (_nutzer.Count == 0) _nutzer = await _svc.Nutzer();
            // All snapshot players come first, tagged "online".
            var online = _snap.Players.Select(p => (p.SteamId, p.Name, "online")).ToList();
            // Then come up to 200 members who are not online, sorted by name, so the dialog never
            // exceeds the online count plus 200 rows.
            var rest = _nutzer.Where(u => online.All(o => o.SteamId != u.SteamId))
                              .OrderBy(u => u.Name).Take(200).Select(u => (u.SteamId, u.Name, "")).ToList();
            _nachUi.Enqueue(() => ListeDialog(I18n.T("team.ziel"), online.Concat(rest).ToList(),
                (id, n) => ZielSetzen(id, n)));
        });
    }

    /// <summary>
    /// The label shows the raw id, such as "grow_boost", in place of the initial "Punkte" text.
    /// </summary>
    private void GiftTypWaehlen()
        => ListeDialog(I18n.T("team.typWaehlen"), GiftTypen.Select(t => (t, t, "")).ToList(),
            (id, _) => { _giftTyp = id; _giftTypLabel.Text = id; });

    // ---- Dino-Mod: Kataloge lesen, Grid bauen, Slot-Editor -------------------

    /// Species, Diäten, Mutationen und Prime-Labels — einmal lesen, dann cachen.
    private async Task<TeamService.DinoTokenConfig?> Konfig()
    {
        // Only a non-null result is cached, so a failed fetch is retried on the next call.
        if (_dtCfg is null) { _dtCfg = await _svc.DinoTokenKonfig(); }
        // Every successful call queues a prime-table build, and BauePrimeChips turns the repeats
        // into no-ops.
        if (_dtCfg is not null) _nachUi.Enqueue(() => BauePrimeChips(_dtCfg!.PrimeLabels));
        return _dtCfg;
    }

    private static Column PrimeTabelle(List<string> labels, HashSet<int> gewaehlt)
    {
        // Durchnummeriert und anklickbar.
        var spalte = new Column { Gap = 0 };
        // Rows are numbered from 1. With three labels the rows read "1.", "2." and "3.", and
        // clicking one stores 1, 2 or 3 in gewaehlt.
        for (var i = 0; i < labels.Count; i++)
        {
            var nr = i + 1;
            // The row is declared first so its own click handler can update its Selected flag.
            TabellenZeile? zeile = null;
            zeile = new TabellenZeile($"{nr}.", labels[i], () =>
            {
                // Remove returns false when the number was absent, so each click toggles
                // membership in the shared set.
                if (!gewaehlt.Remove(nr)) gewaehlt.Add(nr);
                zeile!.Selected = gewaehlt.Contains(nr);
            }) { Selected = gewaehlt.Contains(nr), NameBreite = 44 };
            spalte.Children.Add(zeile);
        }
        return spalte;
    }

    private void BauePrimeChips(List<string> labels)
    {
        // Checking one column suffices because both prime tables are always filled together,
        // exactly once.
        if (_dtPrimeChips.Children.Count > 0) return;
        _dtPrimeChips.Children.Add(PrimeTabelle(labels, _dtPrimes));
        _primeChips.Children.Add(PrimeTabelle(labels, _primes));
    }

    /// Mutationen gefiltert nach der Diät der Spezies.
    private Widget MutationsTabelle(TeamService.DinoTokenConfig cfg, string species,
        Func<int> stacks, List<string> basis, List<string> parent, List<string> elder)
    {
        // A species with no diet entry gets an empty diet and sees every mutation. Otherwise only
        // "both" and matching diets are shown.
        var diet = cfg.DietBySpecies.GetValueOrDefault(species) ?? "";
        var mutationen = cfg.Mutations.Where(m => diet.Length == 0 || m.Diet == "both" || m.Diet == diet).ToList();
        var tabelle = new Column { Gap = 0 };
        var hinweis = new Label("", FontRole.Small, TextRole.Muted);
        var schalter = new List<(string w, Schalter b, Schalter p, Schalter e)>();
        // The elder limit is four per stack beyond the first, so 3 stacks allow 8 and 0 or 1 stack
        // allow 0.
        int elderMax() => Math.Max(0, (stacks() - 1) * 4);
        // Puls recomputes which toggles may be switched on. Already chosen entries stay enabled so
        // they can always be turned off.
        void Puls()
        {
            var s = stacks();
            foreach (var (w, bCb, pCb, eCb) in schalter)
            {
                // Base allows up to 4 entries with no stack requirement. Parent needs at least 1
                // stack and elder at least 2.
                bCb.Enabled = basis.Contains(w) || basis.Count < 4;
                pCb.Enabled = s >= 1 && (parent.Contains(w) || parent.Count < 4);
                eCb.Enabled = s >= 2 && (elder.Contains(w) || elder.Count < elderMax());
            }
            // stacks() is read again on each call, so edits to the elder field only take effect on
            // the next toggle.
            hinweis.Text = $"Basis {basis.Count}/4 · Parent {parent.Count}/{(s >= 1 ? 4 : 0)} · Elder {elder.Count}/{elderMax()}";
        }
        tabelle.Children.Add(TabZeile.KopfZeile(SpMut, I18n.T("team.mutation"), "Basis", "Parent", "Elder"));
        foreach (var m in mutationen)
        {
            var w = m.Value;
            // Each toggle edits the caller's list directly, never adds a duplicate, and then
            // refreshes every limit through Puls.
            var bCb = new Schalter(basis.Contains(w), an => { if (an) { if (!basis.Contains(w)) basis.Add(w); } else basis.Remove(w); Puls(); });
            var pCb = new Schalter(parent.Contains(w), an => { if (an) { if (!parent.Contains(w)) parent.Add(w); } else parent.Remove(w); Puls(); });
            var eCb = new Schalter(elder.Contains(w), an => { if (an) { if (!elder.Contains(w)) elder.Add(w); } else elder.Remove(w); Puls(); });
            schalter.Add((w, bCb, pCb, eCb));
            tabelle.Children.Add(new TabZeile(SpMut, false, new Label(m.Label + (m.FemaleOnly ? " ♀" : ""), FontRole.Small), bCb, pCb, eCb));
        }
        // An initial Puls sets the enabled states and the hint before the table is shown.
        Puls();
        return new Column { Gap = 6 }
            .Add(hinweis)
            .Add(new ScrollView(tabelle, 340) { BalkenAussen = true });
    }

    private static readonly float[] SpMut = { 260, 80, 80, 80 };

    private void SpeziesWaehlen()
    {
        _ = Task.Run(async () =>
        {
            // When no catalog can be loaded, the dialog opens empty. Each species shows its diet
            // as the hint column.
            var cfg = await Konfig();
            _nachUi.Enqueue(() => ListeDialog(I18n.T("team.speziesWaehlen"),
                (cfg?.Species ?? new List<string>()).Select(s => (s, s, cfg?.DietBySpecies.GetValueOrDefault(s) ?? "")).ToList(),
                (id, _) => { _dtSpecies = id; _dtSpeciesLabel.Text = id; }));
        });
    }

    private void MutationenWaehlen()
    {
        // Die Tabelle hängt von der Spezies ab (Diät-Filter).
        _ = Task.Run(async () =>
        {
            var cfg = await Konfig();
            // Without a catalog the mutations dialog is not opened at all, and no message is
            // shown.
            if (cfg is null) return;
            _nachUi.Enqueue(() =>
            {
                // The table is filtered by the currently chosen species and edits _dtBase,
                // _dtParent and _dtElderMut in place.
                var tab = MutationsTabelle(cfg, _dtSpecies, () => { int.TryParse(_dtElder.Text.Trim(), out var e); return e; },
                    _dtBase, _dtParent, _dtElderMut);
                DialogOeffnen?.Invoke(new Dialog(I18n.T("team.mutationen"), tab,
                    new Button(I18n.T("schliessen"), () =>
                    {
                        // The summary label updates only when the dialog is closed with this
                        // button.
                        _dtMutLabel.Text = $"B {_dtBase.Count} · P {_dtParent.Count} · E {_dtElderMut.Count}";
                        DialogSchliessen?.Invoke();
                    })) { Breite = 640 });
            });
        });
    }

    private void BuildWaehlen()
    {
        _ = Task.Run(async () =>
        {
            // Caches the PvP config after the first non-null fetch. Rows show the label, with the
            // key as the hint.
            if (_pvpCfg is null) _pvpCfg = await _svc.PvpKonfig();
            _nachUi.Enqueue(() => ListeDialog(I18n.T("team.buildWaehlen"),
                (_pvpCfg?.Builds ?? new()).Select(b => (b.Key, b.Label, b.Key)).ToList(),
                (id, n) => { _pvpBuild = id; _pvpLabel.Text = n; }));
        });
    }

    /// Garage eines Fremden: je Slot bearbeiten oder löschen.
    private void GarageLaden(string sid)
    {
        _ = Task.Run(async () =>
        {
            // Awaits the slots and the catalog before building rows, so SlotBearbeiten finds
            // _dtCfg loaded when possible.
            var slots = await _svc.FremdeGarage(sid);
            await Konfig();
            _nachUi.Enqueue(() =>
            {
                // The garage column is cleared and refilled on each load, including the reload
                // after a delete or edit.
                _garage.Children.Clear();
                if (slots.Count == 0) { _garage.Children.Add(new Label(I18n.T("team.garageLeer"), FontRole.Small, TextRole.Muted)); return; }
                _garage.Children.Add(TabZeile.KopfZeile(SpGar, I18n.T("tab.dino"), "Grow", "", "", ""));
                foreach (var s in slots)
                {
                    var slot = s;
                    _garage.Children.Add(new TabZeile(SpGar, false,
                        new Label(DinoBild.Kurz(s.DinoClass) + (s.Label.Length > 0 ? " · " + s.Label : ""), FontRole.Body),
                        new Label($"{s.Grow * 100f:0} % · {s.Gender}", FontRole.Small, TextRole.Muted),
                        new Label(s.Primes.Count > 0 ? "P " + string.Join(",", s.Primes) : "", FontRole.Small, TextRole.Muted),
                        new KleinKnopf(I18n.T("rudel.rangBearbeiten"), () => SlotBearbeiten(sid, slot)),
                        new KleinKnopf(I18n.T("rudel.rangLoeschen"), () => DialogOeffnen?.Invoke(new Dialog(
                            I18n.T("team.slotLoeschen"), new Label($"{DinoBild.Kurz(slot.DinoClass)} · {slot.Grow * 100f:0} %", FontRole.Body),
                            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                            new Button(I18n.T("dino.ja"), () =>
                            {
                                DialogSchliessen?.Invoke();
                                // After the confirm dialog closes, the delete runs in Tu. The
                                // returned error string ends up as a toast.
                                Tu(async () =>
                                {
                                    var err = await _svc.DinoTokenLoeschen(sid, slot.Id);
                                    // Only a successful delete reloads the garage, so the row list
                                    // matches the server again.
                                    if (err is null) GarageLaden(sid);
                                    return err;
                                });
                            }, primary: true)) { Breite = 440 }), gefaehrlich: true)));
                }
            });
        });
    }

    private void SlotBearbeiten(string sid, TeamService.FremdSlot s)
    {
        // A slot with an empty gender is edited as Male.
        var gender = s.Gender.Length > 0 ? s.Gender : "Male";
        // The stored fraction becomes a rounded percent, so 0.456 shows as 46 %.
        var grow = new Slider { Min = 1, Max = 100, Step = 1, Value = MathF.Round(s.Grow * 100), Width = 200 };
        var growWert = new Label($"{grow.Value:0} %", FontRole.Small);
        grow.Changed = v => growWert.Text = $"{v:0} %";
        var elder = new TextBox { Platzhalter = "Elder-Stacks", Width = 110, MaxLaenge = 2, Text = s.ElderStacks.ToString() };
        var primes = new HashSet<int>(s.Primes);
        // Without a catalog, ten numbered placeholder labels are offered so primes can still be
        // toggled.
        var primeCols = _dtCfg?.PrimeLabels ?? Enumerable.Range(1, 10).Select(i => $"Bedingung {i}").ToList();
        var primeScroll = new ScrollView(PrimeTabelle(primeCols, primes), 150) { BalkenAussen = true };
        // Copies are edited, so cancelling leaves the slot object unchanged.
        var basis = s.Base.ToList(); var parent = s.Parent.ToList(); var elderMut = s.Elder.ToList();
        // Class names starting with "BP_" are shortened with DinoBild.Kurz before the diet lookup.
        // Without a catalog, a dash replaces the mutation table.
        var mutWid = _dtCfg is null ? (Widget)new Label("—", FontRole.Small, TextRole.Muted)
            : MutationsTabelle(_dtCfg, s.DinoClass.StartsWith("BP_") ? DinoBild.Kurz(s.DinoClass) : s.DinoClass,
                () => { int.TryParse(elder.Text.Trim(), out var e); return e; }, basis, parent, elderMut);
        // Both chips are declared first so each click handler can clear the other chip.
        Chip? m = null, f = null;
        m = new Chip("Male", () => { gender = "Male"; m!.Selected = true; f!.Selected = false; }) { Selected = gender == "Male" };
        f = new Chip("Female", () => { gender = "Female"; m!.Selected = false; f!.Selected = true; }) { Selected = gender == "Female" };
        var inhalt = new Column { Gap = 10 }
            .Add(new Row { Gap = 8 }.Add(m).Add(f).Add(elder))
            .Add(new Row { Gap = 8 }.Add(new Label("Grow", FontRole.Small, TextRole.Muted)).Add(grow).Add(growWert))
            .Add(Deko.H3("Prime")).Add(primeScroll)
            .Add(Deko.H3(I18n.T("team.mutationen"))).Add(mutWid);
        DialogOeffnen?.Invoke(new Dialog(DinoBild.Kurz(s.DinoClass) + " " + I18n.T("rudel.rangBearbeiten"),
            inhalt,
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
            new Button(I18n.T("dino.speichern"), () =>
            {
                DialogSchliessen?.Invoke();
                // The elder stacks are read only at save time, and an invalid entry sends 0.
                int.TryParse(elder.Text.Trim(), out var el);
                Tu(async () =>
                {
                    var err = await _svc.DinoTokenBearbeiten(sid, s.Id, gender, grow.Value / 100f, el,
                        primes.OrderBy(x => x).ToList(), basis, parent, elderMut);
                    // On success the garage is reloaded to show the edited slot.
                    if (err is null) GarageLaden(sid);
                    return err;
                });
            }, primary: true)) { Breite = 720 });
    }

    /// Ein Eingabedialog im HUD-Stil (kein Windows-Prompt).
    private void TextDialog(string titel, string hinweis, Action<string> ok, string? zweit = null,
        Action<string, string>? okZwei = null)
    {
        var box = new TextBox { Platzhalter = hinweis, Width = 460, MaxLaenge = 500 };
        // The second field is only added to the dialog when zweit is given, but it is always
        // created.
        var zwei = new TextBox { Platzhalter = zweit ?? "", Width = 200, MaxLaenge = 40 };
        var inhalt = new Column { Gap = 10 }.Add(box);
        if (zweit is not null) inhalt.Add(zwei);
        DialogOeffnen?.Invoke(new Dialog(titel, inhalt,
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
            new Button(I18n.T("team.ausfuehren"), () =>
            {
                var t = box.Text.Trim();
                // With fewer than two characters the dialog stays open and nothing is reported.
                if (t.Length < 2) return;
                DialogSchliessen?.Invoke();
                // When a second field exists, both trimmed texts go to okZwei and ok is skipped.
                if (zweit is not null && okZwei is not null) okZwei(t, zwei.Text.Trim());
                else ok(t);
            }, primary: true)) { Breite = 540 });
    }

    // ---- Frame-Update --------------------------------------------------------

    public void Update(ToastCenter toasts, PollSnapshot snap, string meSteam)
    {
        _meSteam = meSteam; _snap = snap;
        // Queued background results run here first, so dialogs and rebuilds happen during Update.
        while (_nachUi.TryDequeue(out var f)) { f(); }
        // Each queued result becomes one toast. Null is shown as success and any other string as a
        // warning with its text.
        while (_fehler.TryDequeue(out var fehler))
            toasts.Push(fehler is null ? "✅ " + I18n.T("team.ok") : "❌ " + fehler,
                fehler is null ? ToastLevel.Success : ToastLevel.Warning);
        // The switch, chip text and highlight are overwritten from the service on every call.
        _dienst.An = _svc.DienstAn;
        _chip.Text = _svc.DienstAn ? I18n.T("team.imDienst") : I18n.T("team.ausserDienst");
        _chip.Selected = _svc.DienstAn;

        // The catalog is fetched only after the panel has a nonzero width, and never once the
        // prime tables exist.
        if (_dtPrimeChips.Children.Count == 0 && _dtCfg is null && Panel.Bounds.Width > 0) _ = Konfig();

        // Stand (ohne Me-Position, die wandert) — sonst Rebuild → Scroll zurück.
        var spieler = snap.Players.Where(p => p.SteamId != meSteam).OrderBy(p => p.Name).ToList();
        // For example "A:Rex:l|B:Raptor:tn" means alive, then dead and spectating. Distances are
        // excluded, so the distance column refreshes only when this fingerprint changes.
        var stand = string.Join("|", spieler.Select(p => p.SteamId + ":" + p.Dino + ":" + (p.IsDead ? "t" : "l") + (p.IsSpectating ? "n" : "")));
        // An unchanged fingerprint returns early, keeping the scroll position and the last
        // rendered distances.
        if (stand == _stand) return;
        _stand = stand;
        _spieler.Children.Clear();
        // With no other players the table shows "niemand" when connected, and the loading text
        // otherwise.
        if (spieler.Count == 0)
        {
            _spieler.Children.Add(new Label(I18n.T(snap.Connected ? "team.niemand" : "feed.loading"),
                FontRole.Small, TextRole.Muted));
            return;
        }
        _spieler.Children.Add(TabZeile.KopfZeile(Sp,
            I18n.T("tab.name"), I18n.T("tab.dino"), "m", "", "", "", "", "", "", ""));
        foreach (var p in spieler)
        {
            var sid = p.SteamId; var name = p.Name;
            // Distance to the own position in whole meters, or a dash when the snapshot has no own
            // position.
            var dist = snap.Me is { } me ? $"{PositionsPoll.DistanceM(me, p):0}" : "—";
            // The name and SteamID are captured per row for the buttons. A timeout with invalid or
            // non-positive hours uses 1 hour. For a ban, invalid or non-positive hours pass true
            // as the flag after the hours, together with the own SteamID. The blitz action always
            // asks for confirmation first.
            _spieler.Children.Add(new TabZeile(Sp, false,
                new Label(name + (p.IsDead ? " ✝" : ""), FontRole.Body, p.IsDead ? TextRole.Muted : default),
                new Label(p.IsSpectating ? I18n.T("team.noclip") : DinoBild.Kurz(p.Dino), FontRole.Small, TextRole.Muted),
                new Label(dist, FontRole.Small, TextRole.Muted),
                new KleinKnopf(I18n.T("team.zielSetzen"), () => ZielSetzen(sid, name)),
                new KleinKnopf(I18n.T("team.zu"), () => Tu(() => _svc.ZuSpieler(sid))),
                new KleinKnopf(I18n.T("team.holen"), () => Tu(() => _svc.SpielerHolen(sid))),
                new KleinKnopf(I18n.T("team.timeout"), () => TextDialog(
                    I18n.T("team.timeout") + ": " + name, I18n.T("team.grund"), _ => { }, zweit: I18n.T("team.stunden"),
                    okZwei: (g, h) => { float.TryParse(h.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hh); Tu(() => _svc.Timeout(sid, hh <= 0 ? 1 : hh, g)); })),
                new KleinKnopf(I18n.T("team.bann"), () => TextDialog(
                    I18n.T("team.bann") + ": " + name, I18n.T("team.grund"), _ => { }, zweit: I18n.T("team.stundenPerma"),
                    okZwei: (g, h) => { float.TryParse(h.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hh); Tu(() => _svc.Bannen(sid, hh, hh <= 0, g, _meSteam)); }), gefaehrlich: true),
                new KleinKnopf(I18n.T("team.blitz"), () => DialogOeffnen?.Invoke(new Dialog(
                    I18n.T("team.blitz") + ": " + name, new Label(I18n.T("team.blitzText"), FontRole.Body),
                    new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
                    new Button(I18n.T("dino.ja"), () => { DialogSchliessen?.Invoke(); Tu(() => _svc.Blitz(sid)); }, primary: true)) { Breite = 460 }), gefaehrlich: true)));
        }
        // The hint is set only after a rebuild that has players.
        _hinweis.Text = I18n.T("team.rechteHint");
    }
}
