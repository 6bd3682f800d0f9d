using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// „Gruppe". Im Titelbalken steht, wie viele Mitglieder die Gruppe hat und ihre Punkte, ohne
/// Gruppe „keine". Ausgeklappt: Mitglieder, Punkte, einladen / verlassen und die offenen
/// Einladungen. Einladen geht nur für den Lead und für jeden, dem er das Einladerecht gibt
/// </summary>
internal sealed class GruppePanel
{
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;

    private readonly GruppeService _svc;

    private readonly Chip _chip = new("—");
    private readonly Column _inhalt = new() { Gap = 12 };
    private readonly Column _mitglieder = new() { Gap = 0 };
    private readonly Column _einladungen = new() { Gap = 0 };
    private readonly Button _einladenBtn;
    private readonly Button _verlassenBtn;
    private readonly Label _hinweis = new("", FontRole.Klein, TextRole.Gedaempft);
    private readonly Label _punkte = new("");
    private readonly Label _punkteHint = new("", FontRole.Klein, TextRole.Gedaempft);
    private readonly ConcurrentQueue<string> _fehler = new();
    private long _verlassenArm;

    private GruppeData? _zuletzt;
    private readonly HashSet<string> _gemeldet = [];

    // Nähe-Dialog: die zuletzt vom Server geladene Liste und Regeln; Update baut daraus den Dialog
    private List<OvEinladbar>? _naechsteEinladbare;
    private OvEinladeRegeln? _naechsteRegeln;
    private volatile bool _einladbareNeu;

    /// <summary>Das fertige Panel, das der Chip auf/zuklappt</summary>
    public PanelFrame Panel { get; }

    public GruppePanel(GruppeService svc)
    {
        _svc = svc;
        _einladenBtn = new(I18n.T("gruppe.einladen"), OeffneEinladen, true);
        _verlassenBtn = new(I18n.T("gruppe.verlassen"), VerlassenDruck);

        _inhalt.Children.Add(Deko.H3(I18n.T("gruppe.mitglieder")));
        _inhalt.Children.Add(_mitglieder);
        _inhalt.Children.Add(new Column { Gap = 2 }.Add(_punkte).Add(_punkteHint));
        _inhalt.Children.Add(_hinweis);
        _inhalt.Children.Add(new Row { Gap = 10 }.Add(_einladenBtn).Add(_verlassenBtn));
        _inhalt.Children.Add(Deko.H3(I18n.T("gruppe.einladungen")));
        _inhalt.Children.Add(_einladungen);

        Panel = new(I18n.T("dock.group"), _inhalt) { KopfRechts = _chip };
    }

    private static readonly float[] SpMitglied = [230, 80, 130, 120, 110, 100];
    private static readonly float[] SpEinladung = [300, 110, 100];

    // Spalten für die Nähe: Name mit Entfernung, Dinoklasse, Knopf
    private static readonly float[] SpNaehe = [240, 160, 110];

    /// <summary>Zahlen ohne restliches „.0", damit 3 nicht als „3.0" von 6 steht</summary>
    private static string P(double v) => v == Math.Floor(v) ? $"{v:0}" : $"{v:0.#}";

    /// <summary>
    /// Die Regelzeile aus den Regeln der Gruppe, in der Sprache, die der Spieler eingestellt hat;
    /// ohne Regeln bleibt sie leer
    /// </summary>
    private static string RegelZeile(OvEinladeRegeln? r)
    {
        if (r is null) return "";
        var teile = new List<string>();
        // A range or point limit of zero or less is left out of the line.
        if (r.RangeM is { } m && m > 0) teile.Add(string.Format(I18n.T("gruppe.regel.reichweite"), Math.Round(m)));
        if (r.PointsMax is { } p && p > 0) teile.Add(string.Format(I18n.T("gruppe.regel.punkte"), P(p)));
        if (r.DietRule == "same") teile.Add(I18n.T("gruppe.regel.diaet"));
        return string.Join(" · ", teile);
    }

    /// <summary>Öffnet den Nähe-Dialog mit dem frischen Stand vom Server</summary>
    private void OeffneEinladen()
    {
        // Erst mit Ladeanzeige öffnen, dann die Liste vom Server holen
        var dlg = new Dialog(I18n.T("gruppe.naehe"),
            new Label(I18n.T("feed.loading"), FontRole.Label, TextRole.Gedaempft),
            new Button(I18n.T("abbrechen"), DialogZu));
        DialogOeffnen?.Invoke(dlg);
        _ = Task.Run(async () =>
        {
            var (liste, regeln) = await _svc.Einladbare();
            // List and rules are written before the volatile flag, so Update sees both once it
            // sees the flag.
            _naechsteEinladbare = liste;
            _naechsteRegeln = regeln;
            _einladbareNeu = true;
        });
    }

    private void DialogZu() => DialogSchliessen?.Invoke();

    /// <summary>Aktionen kommen aus der UI, darum immer im Thread-Pool</summary>
    private void Tu(Func<Task<string>> fn) => _ = Task.Run(async () => _fehler.Enqueue(await fn()));

    public void Update(ToastCenter toasts, PollSnapshot snap)
    {
        while (_fehler.TryDequeue(out var fehler)) if (fehler is not null) toasts.Push("❌ " + fehler, ToastLevel.Fehler);

        // Der Einladen-Dialog hält die nahen Kreaturen als Liste. Admin-Pawns, nach Spieler oder
        // nach Dinoklasse, sind nicht einladbar und kommen gar nicht erst hinein
        if (_einladbareNeu)
        {
            // The flag is cleared before building, so a load finishing meanwhile sets it again and
            // gets its own pass.
            _einladbareNeu = false;
            // Players whose pawn counts as an admin pawn are hidden by SteamId, even if their
            // listed Dino class passes the class check.
            var imPawn = snap.Others.Where(AdminPawn.Ist).Select(p => p.SteamId).ToHashSet();
            var liste = (_naechsteEinladbare ?? []).Where(k => !AdminPawn.IstKlasse(k.Dino) && !imPawn.Contains(k.SteamId)).ToList();
            var inhalt = new Column { Gap = 0 };
            inhalt.Children.Add(TabZeile.KopfZeile(SpNaehe, [I18n.T("tab.name"), I18n.T("tab.dino"), ""]));
            foreach (var k in liste)
            {
                // Das Etikett sagt die Handlung, nicht den Stand; nach dem Druck zeigt der Knopf
                // ein Häkchen und ist gesperrt
                var sid = k.SteamId;
                // The variable must exist before the lambda so the lambda can capture it; it only
                // runs on a press, after the assignment.
                KleinKnopf? btn = null;
                btn = new KleinKnopf(I18n.T("gruppe.einladenKurz"), () =>
                {
                    Tu(() => _svc.Einladen(sid));
                    btn!.Text = "✓";
                    btn.Enabled = false;
                });
                Widget name = k.DistanceM is { } d
                    ? new Row { Gap = 6 }.Add(new Label(k.Name, FontRole.Label, TextRole.Normal)).Add(new Label(string.Format(I18n.T("gruppe.entfernung"), Math.Round(d)), FontRole.Klein, TextRole.Gedaempft))
                    : new Label(k.Name, FontRole.Label, TextRole.Normal);
                inhalt.Children.Add(new TabZeile(SpNaehe, false, [name, new Label(k.Dino, FontRole.Klein, TextRole.Gedaempft), btn]));
            }
            if (liste.Count == 0) inhalt.Children.Add(new Label(I18n.T("gruppe.niemand"), FontRole.Klein, TextRole.Gedaempft));
            var regeln = _naechsteRegeln;
            // Der Regeltext vom Server ist deutsch; in anderen Sprachen oder ohne Text bauen wir
            // die Zeile selbst aus den Regeln
            var hinweisZeilen = new Column { Gap = 2 };
            // The server's text is used only in German and only when it is not empty.
            if (I18n.Lang == "de" && regeln?.Text is { Length: > 0 } gesprochen)
                hinweisZeilen.Children.Add(new Label(gesprochen, FontRole.Klein, TextRole.Gedaempft));
            else
            {
                hinweisZeilen.Children.Add(new Label(I18n.T(regeln?.DietRule == "off" ? "gruppe.einladenRegelnFrei" : "gruppe.einladenRegeln"), FontRole.Klein, TextRole.Gedaempft));
                var zeile = RegelZeile(regeln);
                if (zeile is { Length: > 0 }) hinweisZeilen.Children.Add(new Label(zeile, FontRole.Klein, TextRole.Gedaempft));
            }
            // The finished dialog replaces the loading dialog through the same callback. Without a
            // handler, the list is built and thrown away.
            if (DialogOeffnen is { } dlg)
            {
                var dialog = new Column { Gap = 10 };
                dialog.Children.Add(hinweisZeilen);
                dialog.Children.Add(new ScrollView(inhalt, 360) { BalkenAussen = true });
                // Dialogbreite: die Zeile ist dreispaltig (Name mit Entfernung, Dinoklasse, Knopf)
                // und bricht bei den deutschen Texten sonst um
                dlg(new Dialog(I18n.T("gruppe.naehe"), dialog, new Button(I18n.T("schliessen"), DialogZu)) { Breite = 600 });
            }
        }

        var s = _svc.State;
        _chip.Text = s.GroupId is null ? I18n.T("gruppe.keine") : $"{s.Members.Count} · {P(s.Points)}/{P(s.PointsMax)}";
        // The lists below are rebuilt only when the service hands over a different state object. A
        // state changed in place keeps the same reference and would not be redrawn, while the chip
        // above is refreshed on every call.
        if (ReferenceEquals(_zuletzt, s)) return;
        _zuletzt = s;

        // Neue Einladungen melden, nur einmal je Gid; was nicht mehr offen ist, fällt aus der Liste
        if (s.Loaded)
        {
            foreach (var inv in s.Invites)
                if (_gemeldet.Add(inv.Gid)) toasts.Push("👥 " + string.Format(I18n.T("gruppe.neueEinladung"), inv.FromName));
            // Gids that are no longer open are dropped from the reported set, so an invitation
            // that shows up again later with the same Gid is announced again.
            _gemeldet.IntersectWith(s.Invites.Select(e => e.Gid));
        }

        _mitglieder.Children.Clear();
        if (s.GroupId is null) _mitglieder.Children.Add(new Label(I18n.T("gruppe.keineHinweis"), FontRole.Label, TextRole.Gedaempft));
        else
        {
            _mitglieder.Children.Add(TabZeile.KopfZeile(SpMitglied, [I18n.T("tab.name"), I18n.T("gruppe.punkte"), I18n.T("tab.rolle"), s.MeLead ? I18n.T("gruppe.einladerecht") : "", "", ""]));
            foreach (var m in s.Members)
            {
                var sid = m.SteamId;
                var name = new Row { Gap = 6 }
                    .Add(new Icon(m.IsLead ? "crown" : "user", 14, m.IsLead ? IconTone.Akzent : IconTone.Gedaempft))
                    .Add(new Label(m.Name + (m.Me ? " (" + I18n.T("gruppe.ich") + ")" : ""), FontRole.Label, TextRole.Normal));
                Widget role = new Label(m.IsLead ? I18n.T("gruppe.lead") : (m.CanInvite ? I18n.T("gruppe.einlader") : I18n.T("gruppe.mitglied")), FontRole.Klein, m.IsLead ? TextRole.Akzent : TextRole.Gedaempft);
                Widget toggle = new Spacer(1, 1);
                Widget uebergeben = new Spacer(1, 1);
                Widget entfernen = new Spacer(1, 1);
                // The lead gets switches and buttons only for other members, never for their own
                // row.
                if (s.MeLead && !m.Me)
                {
                    toggle = new Schalter(m.CanInvite, an => Tu(() => _svc.Einladerecht(sid, an)));
                    uebergeben = new KleinKnopf(I18n.T("gruppe.zumLead"), () => Tu(() => _svc.LeadUebergeben(sid)));
                    entfernen = new KleinKnopf(I18n.T("gruppe.entfernen"), () => Tu(() => _svc.Entfernen(sid)), gefaehrlich: true);
                }
                // No points shows "—", while zero or less shows "0" in the muted colour.
                var pts = m.Points is { } pv ? pv > 0 ? P(pv) : "0" : "—";
                _mitglieder.Children.Add(new TabZeile(SpMitglied, false, [name, new Label(pts, FontRole.Label, m.Points is > 0 ? TextRole.Normal : TextRole.Gedaempft), role, toggle, uebergeben, entfernen]));
            }
        }

        _verlassenBtn.Enabled = s.GroupId is not null;
        _einladenBtn.Enabled = s.MeCanInvite;
        // Full once the points reach the maximum, for example 6 of 6.
        var voll = s.Points >= s.PointsMax;
        _punkte.Text = s.GroupId is null ? "" : $"{I18n.T("gruppe.punkte")}: {P(s.Points)} / {P(s.PointsMax)}";
        _punkte.Role = voll ? TextRole.Akzent : TextRole.Normal;
        // PointsMinGrow is a fraction, so 0.75 is shown as 75.
        _punkteHint.Text = string.Format(I18n.T("gruppe.punkteHint"), P(s.PointsMax), (int)Math.Round(s.PointsMinGrow * 100));
        _hinweis.Text = s.GroupId is not null && !s.MeCanInvite ? I18n.T("gruppe.nurLead") : "";

        _einladungen.Children.Clear();
        if (s.Invites.Count > 0) _einladungen.Children.Add(TabZeile.KopfZeile(SpEinladung, [I18n.T("tab.von"), "", ""]));
        foreach (var inv in s.Invites)
        {
            var gid = inv.Gid;
            _einladungen.Children.Add(new TabZeile(SpEinladung, false,
            [
                new Label(inv.FromName + " " + I18n.T("gruppe.laedtEin"), FontRole.Label, TextRole.Normal),
                new KleinKnopf(I18n.T("gruppe.annehmen"), () => Tu(() => _svc.Annehmen(gid))),
                new KleinKnopf(I18n.T("gruppe.ablehnen"), () => Tu(() => _svc.Ablehnen(gid)))
            ]));
        }
        if (s.Invites.Count == 0) _einladungen.Children.Add(new Label("—", FontRole.Klein, TextRole.Gedaempft));
    }

    private void VerlassenDruck()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Verlassen braucht einen zweiten Druck innerhalb von 2,5 Sekunden
        if (now - _verlassenArm >= 2500)
        {
            _verlassenArm = now;
            _verlassenBtn.Text = I18n.T("postfach.sure");
            return;
        }
        // Reset so that the next press after leaving has to arm the button again.
        _verlassenArm = 0;
        Tu(_svc.Verlassen);
        _verlassenBtn.Text = I18n.T("gruppe.verlassen");
    }
}
