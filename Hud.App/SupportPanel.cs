/*
 * Builds the support widget once in the constructor and refreshes it every frame in Update from
 * the SupportService's State, OffenesTicket and Verlauf. Submit and claim actions run on the
 * thread pool and put their result strings into _fehler, which Update drains on the main thread
 * into toasts. Strings starting with "OK:" become success toasts, other strings become errors, and
 * null is skipped. The ticket list is rebuilt only when State is a different object, and the
 * history only when Verlauf is a different object. Each fold's open state is carried across
 * rebuilds by its key.
 */
using Hud.Api;
using Hud.Ui;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>Das Support-Widget. Zwei Spalten: links die Tickets —
/// Deine und die des Staff (übernehmen per Klick) — rechts der
/// abgerollte Verlauf samt Antwortzeile. Unten die Ticket-Eröffnung.
///
/// Die Daten kommen aus dem SupportService; hier wird nur
/// dargestellt und werden Knöpfe verdrahtet. Alles Lokale (Schreibfeld, Auswahl der
/// Kategorie, Aufklappen) bleibt hier; alles Geholte nach <see cref="Update"/>.</summary>
internal sealed class SupportPanel
{
    public PanelFrame Panel { get; }

    private readonly SupportService _svc;
    private readonly Chip _chip = new Chip("—");
    private readonly Column _tickets = new Column { Gap = 5f };
    private readonly ScrollView _ticketScroll;
    private readonly Column _verlauf = new Column { Gap = 5f };
    private readonly ScrollView _verlaufScroll;
    private readonly Label _kopf = new Label("", FontRole.Caption, TextRole.Muted);
    private readonly TextBox _antwort = new TextBox { Platzhalter = "Antwort schreiben …", Width = 460 };
    private readonly TextBox _neuText = new TextBox { Platzhalter = "Beschreib dein Anliegen …", Width = 460 };
    private readonly Chip _katHilfe;
    private readonly Chip _katReport;

    /// <summary>Fehler/Hinweise aus dem Hintergrund für den Hauptthread — einfach einreihen,
    /// leeren und als Toast zeigen.</summary>
    private readonly ConcurrentQueue<string> _fehler = new ConcurrentQueue<string>();
    private string _kategorie = "help";
    /// <summary>
    /// State object of the last list rebuild. It is compared by reference, so a change inside the
    /// same object does not trigger a rebuild.
    /// </summary>
    private SupportData _zuletzt;
    /// <summary>
    /// Open ticket at the last highlight pass, so that the rows are only walked when the selection
    /// changes.
    /// </summary>
    private long? _zuletztOffen;
    private System.Collections.Generic.IReadOnlyList<TicketNachricht> _zuletztVerlauf;
    /// <summary>
    /// Every row from the last rebuild, kept so that highlighting can set Aktiv without walking the
    /// widget tree.
    /// </summary>
    private readonly System.Collections.Generic.List<TicketZeile> _zeilen =
        new System.Collections.Generic.List<TicketZeile>();
    /// <summary>
    /// Folds keyed by block key, so that a rebuild keeps whatever the user opened or collapsed.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Fold> _folds =
        new System.Collections.Generic.Dictionary<string, Fold>();

    public SupportPanel(SupportService svc)
    {
        _svc = svc;

        // The box is cleared at once and the send runs in the background; its result string
        // reaches the toasts through Tu and _fehler.
        _antwort.Abgeschickt = t => { _antwort.Leeren(); Tu(() => _svc.Senden(t)); };
        _neuText.Abgeschickt = t =>
        {
            _neuText.Leeren();
            // _kategorie is read when the task runs, not when the text was submitted. A null
            // result means success and is turned into an "OK:" message.
            Task.Run(async () =>
            {
                string err = await _svc.Eroeffnen(_kategorie, t, "");
                _fehler.Enqueue(err ?? ("OK:" + I18n.T("support.abgeschickt")));
            });
        };
        // The chips only change _kategorie; their Selected flags are synced from it in Update.
        _katHilfe = new Chip(I18n.T("support.hilfe"), () => _kategorie = "help") { Selected = true };
        _katReport = new Chip(I18n.T("support.melden"), () => _kategorie = "report");

        // Both views start at 420 pixels high until SetzeHoehe resizes them.
        _ticketScroll = new ScrollView(_tickets, 420f) { BalkenAussen = true };
        _verlaufScroll = new ScrollView(_verlauf, 420f);

        var liste = new Column { Gap = 6f };
        liste.Children.Add(Deko.H3(I18n.T("support.tickets")));
        liste.Children.Add(_ticketScroll);

        var rechts = new Column { Gap = 6f };
        rechts.Children.Add(Deko.H3(I18n.T("support.verlauf")));
        rechts.Children.Add(_kopf);
        rechts.Children.Add(_verlaufScroll);
        rechts.Children.Add(_antwort);

        var reihe = new Row { Gap = 20f, Oben = true };
        reihe.Children.Add(liste);
        reihe.Children.Add(rechts);

        var neu = new Row { Gap = 6f };
        neu.Children.Add(_katHilfe);
        neu.Children.Add(_katReport);

        var neuReihe = new Row { Gap = 8f };
        neuReihe.Children.Add(_neuText);

        var body = new Column { Gap = 12f };
        body.Children.Add(reihe);
        body.Children.Add(Deko.H3(I18n.T("support.neu")));
        body.Children.Add(neu);
        body.Children.Add(neuReihe);
        // The header chip shows the open and free counts set in Update.
        Panel = new PanelFrame(I18n.T("dock.support"), body) { KopfRechts = _chip };
    }

    public void SetzeHoehe(float maxH)
    {
        // The space left after 300 pixels goes to both lists, with at least 260. For example, maxH
        // 800 gives 500, and maxH 400 gives 100, which is raised to 260.
        float h = System.MathF.Max(260f, maxH - 300f);
        _ticketScroll.ViewportHeight = h;
        _verlaufScroll.ViewportHeight = h;
    }

    private void Tu(System.Func<Task<string>> fn)
    {
        // Whatever string fn returns, null included, is enqueued for Update to show; null entries
        // are skipped there.
        Task.Run(async () => _fehler.Enqueue(await fn()));
    }

    /// <summary>Eine Ticket-Zeile der Liste.</summary>
    private sealed class TicketZeile : Widget
    {
        public string Text;
        public bool Aktiv;
        public long Id;
        private readonly bool _offen;
        private readonly System.Action _klick;
        /// <summary>Zweite Zeile — Status o. Ä.</summary>
        public string Status = "";
        /// <summary>
        /// Default width; a row that has a claim button beside it is narrowed to 212.
        /// </summary>
        public float Breite = 300f;

        public TicketZeile(string text, bool offen, System.Action klick)
        {
            Text = text;
            _offen = offen;
            _klick = klick;
        }

        public override bool Interactive => true;
        public override void OnClick() => _klick();

        public override void Measure(UiContext ctx, SizeF available)
            => Desired = new SizeF(Breite, Status.Length > 0 ? 46 : 30);

        public override void Draw(UiContext ctx)
        {
            Theme th = ctx.Theme;
            // An active row gets the accent fill; a row that is only hovered gets a faint white
            // fill at 4% alpha.
            if (Aktiv || Hovered)
                ctx.FillRounded(Bounds, 8f, Aktiv ? th.AccentSoft
                                                  : new Color4(1f, 1f, 1f, 0.04f));
            // Titles of closed tickets are drawn muted.
            ctx.DrawText(Text, FontRole.BodySmall,
                new RectangleF(Bounds.X + 8, Bounds.Y + 5, Bounds.Width - 16, 19),
                _offen ? th.Text : th.Muted);
            if (Status.Length > 0)
                ctx.DrawText(Status, FontRole.Caption,
                    new RectangleF(Bounds.X + 8, Bounds.Y + 25, Bounds.Width - 16, 16), th.Muted);
        }
    }

    /// <summary>
    /// Prefers the ticket label; without one, ticket 42 shows as "#42".
    /// </summary>
    private static string Kennung(TicketD t)
        => !string.IsNullOrEmpty(t.TicketLabel) ? t.TicketLabel : ("#" + t.TicketId);

    private static string Thema(TicketD t)
    {
        // "help" and "report" are translated and any other category is shown as it stands. A topic
        // name is appended after " · ".
        string kat = t.Category == "report" ? I18n.T("support.melden")
                   : t.Category == "help" ? I18n.T("support.hilfe") : t.Category;
        return string.IsNullOrEmpty(t.TopicName) ? kat : kat + " · " + t.TopicName;
    }

    /// <summary>Einmal pro Frame — aktualisiert, was sich geändert hat.</summary>
    public void Update(ToastCenter toasts, bool panelOffen)
    {
        // Tells the service whether the panel is currently shown.
        _svc.PanelOffen = panelOffen;

        // Gemeldete Fehler/Hinweise zeigen.
        while (_fehler.TryDequeue(out string f))
        {
            if (f == null) continue;
            // The marker is stripped, so "OK:Sent" becomes "✅ Sent".
            if (f.StartsWith("OK:")) toasts.Push("✅ " + f.Substring(3), ToastLevel.Success);
            else toasts.Push("❌ " + f, ToastLevel.Error);
        }

        _katHilfe.Selected = _kategorie == "help";
        _katReport.Selected = _kategorie == "report";

        SupportData st = _svc.State;
        // "offen" counts own tickets that are not closed. "frei" counts staff tickets whose scope
        // is not "claimed", so role tickets count too. With frei at 0 only the open part is shown,
        // and "—" is shown until the state is Loaded.
        int offen = st.Tickets.Count(t => t.Status != "closed");
        int frei = st.Staff.Count(t => t.Scope != "claimed");
        _chip.Text = !st.Loaded ? "—" : (frei > 0
            ? offen + " " + I18n.T("support.offen") + " · " + frei + " " + I18n.T("support.frei").ToLowerInvariant()
            : offen + " " + I18n.T("support.offen"));

        // Die Listen neu aufbauen, sobald es neue Daten gibt.
        if (!ReferenceEquals(_zuletzt, st))
        {
            _zuletzt = st;
            // Rows and folds are created anew; only the open flags survive, through _folds.
            _tickets.Children.Clear();
            _zeilen.Clear();

            // Adds one fold of rows for a ticket set, or nothing if the set is empty.
            void Block(string key, string titel, System.Collections.Generic.IEnumerable<TicketD> liste,
                       bool uebernehmbar, bool mitName, bool offenStart)
            {
                var rows = liste.ToList();
                if (rows.Count == 0) return;
                var col = new Column { Gap = 5f };
                foreach (var t in rows)
                {
                    // Copied into a local per ticket so that each row's click lambda opens its own
                    // ticket.
                    long id = t.TicketId;
                    bool istOffen = t.Status != "closed";
                    string head = (istOffen ? "●" : "✓") + " " + Kennung(t) + " · " + Thema(t);
                    if (mitName && t.OpenerName.Length > 0) head += " · " + t.OpenerName;

                    // The forwarding role is shown only when there is no status text and the
                    // ticket is scoped to a role.
                    if (string.IsNullOrEmpty(t.StatusText) && t.ForwardedRole.Length > 0 && t.Scope == "role")
                        head += " → " + t.ForwardedRole;

                    var zeile = new TicketZeile(head, istOffen, () => _svc.Oeffne(id))
                    { Id = id, Status = t.StatusText ?? "" };
                    _zeilen.Add(zeile);
                    // A claim button appears only in claimable blocks and only for tickets that
                    // are not closed; the channel id is captured per row.
                    if (uebernehmbar && istOffen)
                    {
                        string kanal = t.ChannelId;
                        var knopf = new KleinKnopf(I18n.T("support.uebernehmen"),
                            () => Tu(() => _svc.Uebernehmen(kanal)));
                        zeile.Breite = 212f;
                        col.Children.Add(new Row { Gap = 6f, Children = { zeile, knopf } });
                    }
                    else col.Children.Add(zeile);
                }
                // An earlier fold with the same key decides; otherwise offenStart does, so the
                // archive starts collapsed.
                bool open = _folds.TryGetValue(key, out Fold prev) ? prev.Open : offenStart;
                // The summary beside the title is the number of rows.
                var fold = new Fold(titel, col, open) { Zusammenfassung = "" + rows.Count, Breite = 330f };
                _folds[key] = fold;
                _tickets.Children.Add(fold);
            }

            // Blocks in order: own open, unclaimed staff (scope "open"), role, claimed, and own
            // closed as the archive. A staff ticket with any other scope appears in none of them.
            Block("eigene", I18n.T("support.eigene"), st.Tickets.Where(t => t.Status != "closed"),
                  false, false, true);
            Block("frei", I18n.T("support.frei"), st.Staff.Where(t => t.Scope == "open"), true, true, true);
            Block("rolle", st.Rank.Length > 0 ? I18n.T("support.rolle") + " (" + st.Rank + ")"
                                              : I18n.T("support.rolle"),
                  st.Staff.Where(t => t.Scope == "role"), true, true, true);
            Block("geclaimed", I18n.T("support.geclaimed"), st.Staff.Where(t => t.Scope == "claimed"), false, true, true);
            Block("archiv", I18n.T("support.archiv"), st.Tickets.Where(t => t.Status == "closed"),
                  false, false, false);

            // The placeholder is shown only when both lists are empty; it says loading until the
            // state is Loaded and "none" after that.
            if (st.Tickets.Count == 0 && st.Staff.Count == 0)
                _tickets.Children.Add(new Label(I18n.T(st.Loaded ? "support.keine" : "feed.loading"),
                    FontRole.Caption, TextRole.Muted));
        }

        // Aktive Zeile hervorheben.
        if (_zuletztOffen != _svc.OffenesTicket)
        {
            _zuletztOffen = _svc.OffenesTicket;
            foreach (var z in _zeilen) z.Aktiv = _svc.OffenesTicket == z.Id;
        }
        // The header ticket is looked up in own and staff tickets alike; the first one with a
        // matching id is used, else the header is empty.
        TicketD offenT = _svc.OffenesTicket.HasValue
            ? st.Tickets.Concat(st.Staff).FirstOrDefault(t => t.TicketId == _svc.OffenesTicket.Value) : null;
        _kopf.Text = offenT != null ? Kennung(offenT) + " · " + Thema(offenT)
                   + (!string.IsNullOrEmpty(offenT.StatusText) ? " · " + offenT.StatusText : "") : "";

        // Den Verlauf neu einsetzen, sobald der Verlauf wechselt.
        var verlauf = _svc.Verlauf;
        // The history is rebuilt only when the service hands over a different list object.
        if (!ReferenceEquals(_zuletztVerlauf, verlauf))
        {
            _zuletztVerlauf = verlauf;
            _verlauf.Children.Clear();
            foreach (var m in verlauf)
            {
                // Any author type other than "user" counts as staff and gets the shield and the
                // accent colour.
                bool staff = m.AuthorType != "user";
                _verlauf.Children.Add(new Label((staff ? "🛡 " : "") + m.AuthorName + ": " + m.Body,
                    FontRole.BodySmall, staff ? TextRole.Accent : TextRole.Text));
            }
            // An empty history with a ticket open shows loading; with no ticket open it asks the
            // user to pick one.
            if (verlauf.Count == 0 && _svc.OffenesTicket.HasValue)
                _verlauf.Children.Add(new Label(I18n.T("feed.loading"),
                    FontRole.Caption, TextRole.Muted));
            else if (!_svc.OffenesTicket.HasValue)
                _verlauf.Children.Add(new Label(I18n.T("support.waehle"),
                    FontRole.Caption, TextRole.Muted));
            // Runs after every rebuild, so that each new history starts from the same scroll
            // position.
            _verlaufScroll.Scroll(-999f);
        }
    }
}
