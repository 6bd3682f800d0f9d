/*
 * Builds and refreshes a friends panel: the friend list (online first), a count of open requests
 * with a dialog to handle them, a player search, and a collapsible block list, all backed by a
 * FreundeService. Service calls run on the thread pool through Tu or their own tasks. Their
 * results come back through two concurrent queues and a flagged search result, and Update drains
 * these on the calling thread. Update then rebuilds the rows only when _svc.State is a different
 * object from the last one it drew. Row buttons capture a Steam ID and start service actions.
 * Their error strings become error toasts.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;
using static Hud.Ui.I18n;

namespace Hud.App
{
    /// <summary>Freunde: Liste (online zuerst) · Anfragen/Suche · Blockliste. Anfragen per Steam-ID.</summary>
    internal sealed class FreundePanel
    {
        /// <summary>
        /// Root frame handed to the host. Its header shows _chip on the right, which holds the
        /// online count or "—".
        /// </summary>
        public PanelFrame Panel { get; }
        /// <summary>Host-Callback: Inhalt mittig als Dialog öffnen (Schenken-Formular).</summary>
        public Action<Dialog>? DialogOeffnen;
        /// <summary>Host-Callback: aktiven Dialog schließen.</summary>
        public Action? DialogSchliessen;
        private readonly FreundeService _svc;
        private readonly Chip _chip;
        private readonly Column _liste, _anfragen, _treffer;
        private readonly TextBox _suche;
        private readonly Button _anfragenBtn;
        private readonly Column _blockiert;
        private readonly Fold _blockFold;
        /// <summary>Inventar-Lookup (Host), für die „Was"-Auswahl beim Schenken.</summary>
        public Func<IReadOnlyDictionary<string, int>>? Inventar;
        /// <summary>
        /// Work queued from background tasks (the gift dialog) so that widgets are built only
        /// inside Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> _nachUi = new();
        /// <summary>
        /// One entry per finished Tu call. A null entry means success and is dropped without a
        /// toast.
        /// </summary>
        private readonly ConcurrentQueue<string?> _fehler = new();
        /// <summary>
        /// Last state drawn. It is compared by reference, so a state object that is changed in
        /// place is not redrawn.
        /// </summary>
        private FreundeData? _zuletzt;
        private List<SucheTreffer>? _naechsteTreffer;
        /// <summary>
        /// Set by a search task once _naechsteTreffer holds the new hits. Update clears it and
        /// rebuilds the hit rows.
        /// </summary>
        private volatile bool _trefferNeu;
        /// <summary>
        /// While true, every new state reopens the requests dialog with fresh rows.
        /// </summary>
        private bool _anfragenOffen;

        /// <summary>
        /// Column widths, one per cell passed to TabZeile. The friend rows have six cells: status
        /// dot, name, dino, and three buttons. The header row uses the same array so the columns
        /// line up.
        /// </summary>
        private static readonly float[] SpFreund = { 30, 210, 130, 100, 100, 110 };
        private static readonly float[] SpAnfrage = { 330, 110, 110 };
        private static readonly float[] SpTreffer = { 330, 110, 110 };
        private static readonly float[] SpBlock = { 330, 120 };

        public FreundePanel(FreundeService svc)
        {
            _svc = svc;
            _chip = new Chip("—");
            _liste = new Column { Gap = 0 };
            _anfragen = new Column { Gap = 0 };
            _treffer = new Column { Gap = 0 };
            _suche = new TextBox { Platzhalter = "Spieler suchen … (Enter)", Width = 320 };
            // Enter runs the search off the UI thread. The hits appear on the next Update after
            // the task finishes.
            _suche.Abgeschickt = q =>
            {
                _ = Task.Run(async () =>
                {
                    _naechsteTreffer = await _svc.Suche(q);
                    _trefferNeu = true;
                });
            };
            _anfragenBtn = new Button(T("freunde.anfragen"), ZeigeAnfragen);
            _blockiert = new Column { Gap = 0 };
            var body = new Column
            {
                Gap = 12,
                Children =
                {
                    Deko.H3(T("dock.freunde")),
                    _liste,
                    new Row { Gap = 10, Children = { _anfragenBtn } },
                    _anfragen,
                    Deko.H3(T("freunde.suchen")),
                    new Row { Gap = 8, Children = { _suche, new Label(T("freunde.sucheHint"), FontRole.Caption, TextRole.Muted) } },
                    _treffer,
                    (_blockFold = new Fold(T("freunde.blockiert"), _blockiert) { Breite = 640 }),
                },
            };
            Panel = new PanelFrame(T("dock.freunde"), body) { KopfRechts = _chip };
        }

        /// <summary>
        /// Runs an action that returns an error text or null, and queues that result for Update to
        /// show as a toast.
        /// </summary>
        private void Tu(Func<Task<string?>> fn)
        {
            _ = Task.Run(async () => _fehler.Enqueue(await fn()));
        }

        /// <summary>Eingehende / ausgehende Anfragen — im Dialog als Zeilen ([Annehmen/Ablehnen] bzw. [Zurückziehen]).</summary>
        private void ZeigeAnfragen()
        {
            // Reads the state once, so both sections of the dialog come from the same snapshot.
            var d = _svc.State;
            var col = new Column { Gap = 10 };
            col.Children.Add(Deko.H3(T("freunde.erhalten")));
            var einZeilen = new Column { Gap = 0 };
            if (d.Eingehend.Count > 0) einZeilen.Children.Add(TabZeile.KopfZeile(SpAnfrage, T("tab.von"), "", ""));
            foreach (var a in d.Eingehend)
            {
                // Each button captures its own row's Steam ID.
                var sid = a.SteamId;
                einZeilen.Children.Add(new TabZeile(SpAnfrage, false,
                    new Label(a.Name, FontRole.Body, TextRole.Dim),
                    new KleinKnopf(T("gruppe.annehmen"), () => Tu(() => _svc.Annehmen(sid))),
                    new KleinKnopf(T("gruppe.ablehnen"), () => Tu(() => _svc.Ablehnen(sid)))));
            }
            // An empty section shows a single dash and no header row.
            if (d.Eingehend.Count == 0) einZeilen.Children.Add(new Label("—", FontRole.Caption, TextRole.Muted));
            col.Children.Add(einZeilen);
            col.Children.Add(Deko.H3(T("freunde.gesendet")));
            var ausZeilen = new Column { Gap = 0 };
            if (d.Ausgehend.Count > 0) ausZeilen.Children.Add(TabZeile.KopfZeile(SpAnfrage, T("tab.an"), "", ""));
            foreach (var a in d.Ausgehend)
            {
                var sid = a.SteamId;
                ausZeilen.Children.Add(new TabZeile(SpAnfrage, false,
                    new Label(a.Name, FontRole.Body, TextRole.Dim),
                    new Label(T("freunde.wartet"), FontRole.Caption, TextRole.Muted),
                    new KleinKnopf(T("freunde.zurueckziehen"), () => Tu(() => _svc.Zurueckziehen(sid)), true)));
            }
            if (d.Ausgehend.Count == 0) ausZeilen.Children.Add(new Label("—", FontRole.Caption, TextRole.Muted));
            col.Children.Add(ausZeilen);
            // Rows are not refreshed in place. Update calls this method again for each new state,
            // and the rebuilt dialog is passed to DialogOeffnen again.
            _anfragenOffen = true;
            var dlg = new Dialog(T("freunde.anfragen"), new ScrollView(col, 380) { BalkenAussen = true },
                new Button(T("schliessen"), () => { _anfragenOffen = false; DialogSchliessen?.Invoke(); })) { Breite = 620 };
            // Closing by button or by the dialog itself both clear _anfragenOffen, so later state
            // changes stop reopening it.
            dlg.Geschlossen = () => { _anfragenOffen = false; DialogSchliessen?.Invoke(); };
            DialogOeffnen?.Invoke(dlg);
        }

        /// <summary>Schenk-Dialog öffnen: Was (Punkte oder Inventar-Eintrag) + Menge + Hinweis auf den Tagesrest.</summary>
        private void SchenkDialog(string sid, string name)
        {
            _ = Task.Run(async () =>
            {
                // The remaining daily gift allowance is fetched off-thread. The dialog itself is
                // queued to _nachUi and built in Update.
                var rest = await _svc.SchenkRest();
                _nachUi.Enqueue(() =>
                {
                    // With no inventory callback, only points can be chosen.
                    var inv = Inventar?.Invoke() ?? new Dictionary<string, int>();
                    var typ = "points";
                    var items = new List<(string Wert, string Anzeige)> { ("points", "⚡ " + T("profil.points")) };
                    // Lists items with a positive count, except "thirst", sorted by key after the
                    // fixed points entry. For example, {"egg": 2, "thirst": 5, "bone": 0} adds
                    // only "egg ×2".
                    foreach (var (k, n) in inv.Where(kv => kv.Value > 0 && kv.Key != "thirst").OrderBy(kv => kv.Key))
                        items.Add((k, $"{k} ×{n}"));
                    var wahl = new AufklappWahl(T("freunde.was"), items, typ) { ZeilenBreite = 300 };
                    // typ follows the dropdown and starts as "points".
                    wahl.Gewaehlt = k => typ = k;
                    var menge = new TextBox { Platzhalter = T("markt.menge"), Width = 140, MaxLaenge = 7 };
                    // If the service returns no allowance entries, the hint label stays empty.
                    var hinweis = rest.Count > 0 ? $"{T("freunde.restHeute")}: ⚡ {FmtInt(rest.GetValueOrDefault("points"))} · Token {rest.GetValueOrDefault("token")}" : "";
                    var col = new Column { Gap = 10 };
                    col.Children.Add(new Row { Gap = 12, Oben = true, Children = { wahl, menge } });
                    col.Children.Add(new Label(hinweis, FontRole.Caption, TextRole.Muted));
                    DialogOeffnen?.Invoke(new Dialog($"{T("freunde.schenken")}: {name}", col,
                        new Button(T("abbrechen"), () => DialogSchliessen?.Invoke()),
                        new Button(T("freunde.schenken"), () =>
                        {
                            // Text that is not a positive whole number leaves the dialog open and
                            // does nothing. MaxLaenge 7 limits input to 9999999.
                            if (!long.TryParse(menge.Text.Trim(), out long n) || n <= 0) return;
                            DialogSchliessen?.Invoke();
                            // The choice is copied when clicked, so the queued call sends points
                            // or the chosen item.
                            var t2 = typ;
                            Tu(() => t2 == "points" ? _svc.SchenkePunkte(sid, n) : _svc.SchenkeToken(sid, t2, n));
                        }, true))
                    { Breite = 560 });
                });
            });
        }

        /// <summary>Suche im Hintergrund; die Treffer werden im nächsten Update übernommen.</summary>
        private void Suchen(string q)
        {
            _ = Task.Run(async () =>
            {
                _naechsteTreffer = await _svc.Suche(q);
                _trefferNeu = true;
            });
        }

        public void Update(ToastCenter toasts)
        {
            while (_nachUi.TryDequeue(out var a)) a();
            while (_fehler.TryDequeue(out var f)) { if (f != null) toasts.Push("❌ " + f, ToastLevel.Error); }
            if (_trefferNeu)
            {
                _trefferNeu = false;
                _treffer.Children.Clear();
                var list = _naechsteTreffer ?? new();
                if (list.Count > 0) _treffer.Children.Add(TabZeile.KopfZeile(SpTreffer, T("tab.name"), "", ""));
                foreach (var s in list)
                {
                    var sid = s.SteamId;
                    // Search sources are appended in parentheses. For example, sources ["a","b"]
                    // show as "Name  (a, b)".
                    var suf = s.Quellen is { Count: > 0 } ? "  (" + string.Join(", ", s.Quellen) + ")" : "";
                    _treffer.Children.Add(new TabZeile(SpTreffer, false,
                        new Label(s.Name + suf, FontRole.Body, TextRole.Dim),
                        new KleinKnopf(T("freunde.anfrage"), () => Tu(() => _svc.Anfragen(sid))),
                        new KleinKnopf(T("freunde.blocken"), () => Tu(() => _svc.Blocken(sid)), true)));
                }
                if (list.Count == 0) _treffer.Children.Add(new Label(T("freunde.keineTreffer"), FontRole.Caption, TextRole.Muted));
            }

            var d = _svc.State;
            // The chip is updated on every call, even when the state reference has not changed.
            // For example, three online friends show "3 online".
            _chip.Text = d.Loaded ? $"{d.Liste.Count(f => f.Online)} online" : "—";
            // Everything below runs only when the service has published a new state object.
            if (ReferenceEquals(_zuletzt, d)) return;
            _zuletzt = d;
            if (_anfragenOffen) ZeigeAnfragen();

            int nAnfragen = d.Eingehend.Count + d.Ausgehend.Count;
            // The button label shows the total of incoming and outgoing requests. For example, 2
            // incoming and 1 outgoing show "(3)". The button is highlighted only when there are
            // incoming requests.
            _anfragenBtn.Text = nAnfragen > 0 ? $"{T("freunde.anfragen")} ({nAnfragen})" : T("freunde.anfragen");
            _anfragenBtn.Primary = d.Eingehend.Count > 0;

            _liste.Children.Clear();
            if (d.Liste.Count > 0) _liste.Children.Add(TabZeile.KopfZeile(SpFreund, "", T("tab.name"), T("tab.dino"), "", ""));
            // Sorting by Online in descending order puts true first, so online friends come first,
            // then names in alphabetical order.
            foreach (var f in d.Liste.OrderByDescending(f => f.Online).ThenBy(f => f.Name))
            {
                var sid = f.SteamId;
                _liste.Children.Add(new TabZeile(SpFreund, false,
                    new Label(f.Online ? "●" : "○", FontRole.Body, f.Online ? TextRole.Good : TextRole.Muted),
                    new Label(f.Name.Length > 0 ? f.Name : sid, FontRole.Body, TextRole.Dim),
                    new Label(f.Online && f.Dino.Length > 0 ? f.Dino : (f.Online ? "" : T("profil.offline")), FontRole.Caption, TextRole.Muted),
                    new KleinKnopf(T("freunde.schenken"), () => SchenkDialog(sid, f.Name)),
                    new KleinKnopf(T("freunde.entfernen"), () => Tu(() => _svc.Entfernen(sid))),
                    new KleinKnopf(T("freunde.blocken"), () => Tu(() => _svc.Blocken(sid)), true)));
            }
            // An empty list shows either an empty-list hint or a loading text, depending on
            // d.Loaded.
            if (d.Liste.Count == 0) _liste.Children.Add(new Label(T(d.Loaded ? "freunde.leer" : "feed.loading"), FontRole.Caption, TextRole.Muted));

            _anfragen.Children.Clear();
            if (d.Eingehend.Count > 0)
                _anfragen.Children.Add(new Label($"{d.Eingehend.Count} {T("freunde.neueAnfragen")}", FontRole.Caption, TextRole.Accent));

            // The collapsed fold shows the number of blocked players, or "—" when there are none.
            _blockFold.Zusammenfassung = d.Blockiert.Count > 0 ? $"{d.Blockiert.Count}" : "—";
            _blockiert.Children.Clear();
            foreach (var b in d.Blockiert)
            {
                var sid = b.SteamId;
                _blockiert.Children.Add(new TabZeile(SpBlock, false,
                    new Label(b.Name.Length > 0 ? b.Name : sid, FontRole.Body, TextRole.Muted),
                    new KleinKnopf(T("freunde.entblocken"), () => Tu(() => _svc.Entblocken(sid)))));
            }
            if (d.Blockiert.Count == 0) _blockiert.Children.Add(new Label("—", FontRole.Caption, TextRole.Muted));
        }
    }
}
