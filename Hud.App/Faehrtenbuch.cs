/*
 * Shows the selected dino's logbook: weekly distance per category with progress to the next
 * milestone, a header with the best weekly rank, a footer with the total and nearest milestone,
 * and a second view with leaderboards per category and scope. Update runs on each UI pass and does
 * the work in a fixed order: it turns queued milestones into toasts, resets the service selection
 * when the dino changes, syncs the chips, starts a background leaderboard fetch if needed, and
 * rebuilds the leaderboard rows once a result has arrived. It then redraws the main view only when
 * the state object or the grow value has changed. The background task hands its result over
 * through the volatile _rang and _rangNeu fields, and the rows are built on the calling thread.
 */
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Vortice.Direct2D1;

namespace Hud.App;

/// <summary>
/// Das Faehrtenbuch des gewaehlten Dinos: Wochenstrecken je Kategorie, naechster Meilenstein,
/// bester Wochenplatz und die Ranglisten.
/// </summary>
internal sealed class FaehrtenbuchPanel
{
    /// <summary>
    /// Outer frame; its header-right button switches between the main view and the leaderboard
    /// view.
    /// </summary>
    public PanelFrame Panel { get; }

    private readonly FaehrtenService _svc;
    private readonly DinoService _dino;
    /// <summary>
    /// When set, an extra achievements tab is added behind the distance categories, and that tab
    /// uses the achievement leaderboard.
    /// </summary>
    private readonly bool _erfolge;

    private readonly Column _haupt = new() { Gap = 12 };
    private readonly Column _rangAnsicht = new() { Gap = 10 };
    private readonly Column _inhalt = new() { Gap = 0 };
    private readonly MeilensteinMoment _moment = new();
    private readonly DinoKopf _kopf = new();
    /// <summary>
    /// One row per category, in the same order as Faehrtenbuch.Kategorien; Update pairs _kat[i]
    /// with Kategorien[i], so the two orders must match.
    /// </summary>
    private readonly KatZeile[] _kat = Faehrtenbuch.Kategorien.Select((string k) => new KatZeile(k)).ToArray();
    private readonly FussZeile _fuss = new();
    private readonly Label _leer = new("", FontRole.Small, TextRole.Muted);
    private readonly List<(string kat, Chip pille)> _tabs = new();
    private readonly Chip _gesamt;
    private readonly Chip _woche;
    private readonly Column _top = new() { Gap = 2 };
    private readonly Column _rest = new() { Gap = 2 };
    private readonly Column _meine = new() { Gap = 2 };
    private readonly Fold _volle;
    private readonly Label _countdown = new("", FontRole.Small, TextRole.Muted);
    /// <summary>
    /// Leaderboards are fetched only while this view is open and the panel is visible.
    /// </summary>
    private bool _rangOffen;

    /// <summary>
    /// Either "total" or "weekly"; together with _tab it forms the fetch key stored in _rangFuer.
    /// </summary>
    private string _scope = "total";
    private string _tab = "walk";
    private Faehrtenbuch? _zuletzt;            // gegen das Neuzeichnen, solange sich nichts aendert
    // Rangliste des gerade offenen Tabs
    private volatile object? _rang;
    /// <summary>
    /// Set by the fetch task after _rang is written, and cleared by Update before the rows are
    /// rebuilt.
    /// </summary>
    private volatile bool _rangNeu;
    /// <summary>
    /// Key (tab plus scope) of the last fetch; setting it to "" makes the next visible Update fetch
    /// again.
    /// </summary>
    private string _rangFuer = "";
    /// <summary>
    /// Environment.TickCount64 at the last fetch start; used for the 60-second refresh.
    /// </summary>
    private long _rangZeit;
    /// <summary>
    /// Composite of online flag, species and gender; a change means another dino and clears the
    /// service selection.
    /// </summary>
    private string _dinoSchluessel = "";
    /// <summary>
    /// The last grow value drawn, so a change in growth redraws the header even when the logbook
    /// state is the same object.
    /// </summary>
    private float? _growAlt;

    public FaehrtenbuchPanel(FaehrtenService svc, DinoService dino, bool erfolge)
    {
        _svc = svc;
        _dino = dino;
        _erfolge = erfolge;

        _haupt.Children.Add(_moment);
        _haupt.Children.Add(_kopf);
        var reihen = new Column { Gap = 12 };
        foreach (var zeile in _kat) reihen.Children.Add(zeile);
        _haupt.Children.Add(reihen);
        _haupt.Children.Add(_fuss);
        _haupt.Children.Add(_leer);

        var tabZeile = new Row { Gap = 6 };
        foreach (var kat in Faehrtenbuch.Kategorien
                     .Concat(erfolge ? new[] { "achievements" } : Array.Empty<string>()))
        {
            var k = kat;                            // lokale Kopie fuer die Lambda
            var pille = new Chip(I18n.T(kat == "achievements" ? "fb.erfolge" : "wandern." + kat),
                () => { _tab = k; _rangFuer = ""; });
            if (kat == "achievements") pille.Akzent = Theme.FromHex(0xFFD27A, 1f);
            _tabs.Add((kat, pille));
            tabZeile.Children.Add(pille);
        }
        _gesamt = new Chip(I18n.T("fb.gesamt"), () => { _scope = "total"; _rangFuer = ""; });
        _woche = new Chip(I18n.T("fb.dieseWoche"), () => { _scope = "weekly"; _rangFuer = ""; });

        // Die ersten Zehn stehen offen, der Rest liegt in einer aufklappbaren Liste
        _volle = new Fold(I18n.T("fb.volleListe"), _rest);
        _rangAnsicht.Children.Add(tabZeile);
        _rangAnsicht.Children.Add(new Row { Gap = 6, Children = { _gesamt, _woche } });
        _rangAnsicht.Children.Add(_top);
        _rangAnsicht.Children.Add(_volle);
        _rangAnsicht.Children.Add(_meine);
        _rangAnsicht.Children.Add(_countdown);

        // Both header buttons are built once and swapped by Ansicht; the panel starts in the main
        // view with the leaderboard button.
        _zuRang = new KleinKnopf(I18n.T("fb.ranglisten"), () => Ansicht(true));
        _zurueck = new KleinKnopf(I18n.T("fb.zurueck"), () => Ansicht(false));
        _inhalt.Children.Add(_haupt);
        Panel = new PanelFrame(I18n.T("fb.titel"), _inhalt) { KopfRechts = _zuRang };
    }

    private readonly KleinKnopf _zuRang;
    private readonly KleinKnopf _zurueck;

    /// <summary>
    /// Replaces the single child of _inhalt, so only one of the two views is laid out and drawn.
    /// Opening the leaderboards clears the fetch key to force a fresh load.
    /// </summary>
    private void Ansicht(bool rang)
    {
        _rangOffen = rang;
        _inhalt.Children.Clear();
        _inhalt.Children.Add(rang ? _rangAnsicht : _haupt);
        Panel.Title = I18n.T(rang ? "fb.ranglisten" : "fb.titel");
        Panel.KopfRechts = rang ? _zurueck : _zuRang;
        if (rang) _rangFuer = "";
    }

    /// <summary>
    /// Tab and scope are copied first, so chip clicks during the request do not change what is
    /// asked for. Key and time are set before the task starts, which stops Update from starting
    /// another fetch on each pass while this one is still running.
    /// </summary>
    private void HoleRangliste()
    {
        var tab = _tab; var scope = _scope;
        _rangFuer = tab + scope; _rangZeit = Environment.TickCount64;
        // The achievements tab asks for the achievement ranking, and every other tab asks for the
        // distance ranking of that category; both ask for 50 entries.
        Task.Run(async () => { _rang = tab == "achievements" ? await _svc.ErfolgeRangliste(scope, 50)
                                                : await _svc.Rangliste(tab, scope, 50); _rangNeu = true; });
    }

    public void Update(ToastCenter toasts, bool sichtbar)
    {
        // Every queued milestone becomes a toast; the moment widget is given each in turn, so it
        // ends on the last one drained.
        while (_svc.Neu.TryDequeue(out var n))
        {
            // Neuer Meilenstein: als Hinweis und als Moment oben im Panel
            var zeile = string.Format(I18n.T("fb.momentZeile"), FbFarbe.KmWert(n.Km),
                I18n.T("wandern." + n.Category), I18n.FmtInt(n.Points));
            toasts.Push(I18n.T("fb.momentTitel") + " · " + zeile, ToastLevel.Success, null);
            _moment.Zeige(zeile, n.Points, FbFarbe.Von(n.Category));
        }

        // Wechselt der Dino, wird die Wahl zurueckgesetzt
        var d = _dino.State;
        var dino = $"{d.Online}|{d.Art}|{d.Gender}";
        if (dino != _dinoSchluessel) { _dinoSchluessel = dino; _svc.Wahl = null; }

        var s = _svc.State;

        foreach (var (kat, pille) in _tabs) pille.Selected = kat == _tab;
        _gesamt.Selected = _scope == "total";
        _woche.Selected  = _scope == "weekly";
        _countdown.Text = _tab != "achievements" && _scope == "weekly" && s.WeekEndAt is { } ende
            ? I18n.T("fb.wertungIn") + " " + FbFarbe.Rest(ende) : "";
        // Fetches when the shown tab/scope differs from the last fetch or the data is older than
        // 60 s. Example: walk/total was loaded, the user picks "weekly", so the key "walkweekly"
        // no longer matches "walktotal" and a fetch starts.
        if (sichtbar && _rangOffen && (_rangFuer != _tab + _scope || Environment.TickCount64 - _rangZeit > 60_000))
            HoleRangliste();
        if (_rangNeu) { _rangNeu = false; BaueRangliste(); }

        // Everything below only concerns the main view. Because the check uses the reference, the
        // service has to publish a new state object for changes to show up.
        if (ReferenceEquals(_zuletzt, s) && d.Grow == _growAlt) return;
        _zuletzt = s; _growAlt = d.Grow;
        var geladen = s.Loaded && !s.Fehlt;
        var gewaehlt = s.Dinos.FirstOrDefault(x => x.DinoId == s.DinoId);

        // Priority for the empty hint: still loading, then missing logbook, then no selected dino;
        // otherwise it is blank.
        _leer.Text = !s.Loaded ? I18n.T("feed.loading")
            : s.Fehlt ? I18n.T("fb.fehlt")
            : gewaehlt is null ? I18n.T("fb.keinDino") : "";
        // Without a matching dino the view counts as not loaded, so rows show dashes and the
        // footer hides.
        geladen &= gewaehlt is not null;

        // ISO week label from WeekStart, parsed with the invariant culture; blank when WeekStart
        // is empty or cannot be parsed.
        var kw = s.WeekStart.Length > 0 && DateTime.TryParse(s.WeekStart,
                 System.Globalization.CultureInfo.InvariantCulture,
                 System.Globalization.DateTimeStyles.None, out var w0)
            ? $"KW {System.Globalization.ISOWeek.GetWeekOfYear(w0)}" : "";

        // Naechster offener Meilenstein und bester Wochenplatz
        (string kat, FbMeilenstein m)? naechster = null;
        // Lowest weekly rank over the allowed categories, with the category it came from.
        string? platzKat = null; int? platz = null;

        // Erster noch nicht erreichter Meilenstein der Kategorie
        FbMeilenstein? Src(string k) => !s.Meilensteine.TryGetValue(k, out var l)
            ? null : l.FirstOrDefault(m => m.ReachedAt is null);
        // Weekly meters converted to km, 0 when the category is missing; 2500 m gives 2.5.
        double Einst(string k) => (s.Bereiche.TryGetValue(k, out var b) ? b.WeekM : 0) / 1000.0;
        bool FlugOk(string k) => k != "flight" || s.CanFly;

        for (var i = 0; i < _kat.Length; i++)
        {
            var k = Faehrtenbuch.Kategorien[i];
            var b = s.Bereiche.TryGetValue(k, out var bb) ? bb : new FbBereich(0, 0, null, null);
            var src = Src(k);
            // Progress is week km divided by the next milestone's km. Example: 2.5 of 10 km gives
            // 0.25. When every milestone is reached it is 1, and with no milestones at all it is
            // 0; the result is then clamped to 0..1.
            var quote = src is not null && src.Km > 0 ? Einst(k) / src.Km
                : s.Meilensteine.TryGetValue(k, out var l) && l.Count > 0 ? 1 : 0;
            _kat[i].Setze(geladen, FlugOk(k), b.WeekM, (float)Math.Clamp(quote, 0, 1));
            if (geladen && FlugOk(k))
            {
                // Keeps the milestone with the least km still to go. Example: walk needs 10 − 2.5
                // = 7.5 and swim needs 5 − 1 = 4, so swim wins; on a tie the earlier category
                // stays.
                if (src is not null && (naechster is null ||
                    src.Km - Einst(k) < naechster.Value.m.Km - Einst(naechster.Value.kat)))
                    naechster = (k, src);
                // A strictly lower rank replaces the current one, so on a tie the earlier category
                // is kept.
                if (b.RankWeek is { } pl && (platz is null || pl < platz.Value)) { platz = pl; platzKat = k; }
            }
        }

        if (gewaehlt is not null)
        {
            // Growth is shown only for an active, online dino that has a grow value; 0.734 becomes
            // "73 %".
            var zeit = gewaehlt.Active && d.Online && d.Grow is { } g ? $"{g * 100:0} %" : "";
            _kopf.Setze(gewaehlt.Name.Length > 0 ? gewaehlt.Name : DinoBild.Kurz(gewaehlt.Species), gewaehlt.Species,
                string.Join(" · ", new[] { DinoBild.Kurz(gewaehlt.Species), zeit, kw }
                    .Where(x => x.Length > 0)),
                platz is { } pl ? string.Format(I18n.T("fb.platzIn"), pl, I18n.T("wandern." + platzKat)) : ""
                    );
        }
        else _kopf.Setze("", "", "", "");

        // Total distance sums TotalM over every category in Bereiche, whatever the flight ability.
        var gesamt = s.Bereiche.Values.Sum((FbBereich x) => x.TotalM);
        // gewaehlt is dereferenced only when geladen is true, and geladen already requires a
        // selected dino.
        _fuss.Setze(
            !geladen ? ""
                     : string.Format(I18n.T("fb.gesamtMit"), gewaehlt!.Name.Length > 0 ? gewaehlt.Name : DinoBild.Kurz(gewaehlt.Species)),
            geladen ? FbFarbe.Km(gesamt) : "",
            geladen ? naechster is null ? I18n.T("fb.alleMs")
                    : string.Format(I18n.T("fb.naechsterMs"), FbFarbe.KmWert(naechster.Value.m.Km) + " " +
                          I18n.T("wandern." + naechster.Value.kat), I18n.FmtInt(naechster.Value.m.Points))
                    : "");
    }

    /// <summary>
    /// Rebuilds the three leaderboard columns from scratch from the latest _rang.
    /// </summary>
    private void BaueRangliste()
    {
        var r = _rang;
        _top.Children.Clear(); _rest.Children.Clear(); _meine.Children.Clear();
        var alle = new List<Widget>();

        // Rangliste des offenen Tabs — Kilometer- oder Erfolgsrangliste, eine Form
        if (r is FbRangliste fb)
        {
            alle.AddRange(fb.Rows.Select(z => (Widget)new RangZeileW(z)));
            if (fb.Mine.Count > 0)
            {
                _meine.Children.Add(new Label("…", FontRole.Small, TextRole.Muted));
                // The player's own entries are listed below the board, copied with Mine set so
                // they are highlighted and named as "you".
                foreach (var z in fb.Mine) _meine.Children.Add(new RangZeileW(z with { Mine = true }));
            }
        }
        else if (r is ErfolgRangliste er)
        {
            // A row is highlighted when its rank equals the player's own rank.
            alle.AddRange(er.Rows.Select(z => (Widget)new ErfolgZeileW(z, er.Me?.Rank == z.Rank)));
            if (er.Me is not null)
            {
                _meine.Children.Add(new Label("…", FontRole.Small, TextRole.Muted));
                _meine.Children.Add(new ErfolgZeileW(er.Me with { Name = I18n.T("fb.du") }, true));
            }
        }
        // The first ten rows stay open and the rest go into the fold, whose summary shows the full
        // count. Example: 50 rows give 10 open and 40 folded, with the summary "50".
        foreach (var w in alle.Take(10)) _top.Children.Add(w);
        foreach (var w in alle.Skip(10)) _rest.Children.Add(w);
        _volle.Zusammenfassung = alle.Count > 10 ? $"{alle.Count}" : "";
        // With no rows, a null result still means loading, while a delivered but empty board shows
        // the empty text.
        if (alle.Count == 0) _top.Children.Add(new Label(I18n.T(r is null ? "feed.loading" : "feed.empty"), FontRole.Small, TextRole.Muted));
    }

    /// <summary>Eine Zeile der Erfolgsrangliste: Platz, Name, Anzahl der Erfolge und Titel, Punkte rechts.</summary>
    private sealed class ErfolgZeileW : Widget
    {
        private readonly ErfolgZeile _z;
        private readonly bool _mein;

        public ErfolgZeileW(ErfolgZeile z, bool mein) { _z = z; _mein = mein; }

        public override void Measure(UiContext ctx, SizeF available) => Desired = new(available.Width, 40);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            // Own row: a blue fill with a lighter outline.
            if (_mein) { ctx.FillRounded(Bounds, 7, Theme.FromHex(0x3B8CFF, .14f)); ctx.DrawRounded(Bounds, 7, Theme.FromHex(0x9CC5FF, .42f)); }
            var platz = _z.Rank > 0 ? $"{_z.Rank}" : "–";
            // Places 1 to 3 take their own color from FbFarbe.Platz, other places are muted, and a
            // rank of 0 or less shows a dash.
            ctx.DrawText(platz, FontRole.Body, new(Bounds.X + 8, Bounds.Y + 10, 30, 20),
                _z.Rank is >= 1 and <= 3 ? Theme.FromHex(FbFarbe.Platz(_z.Rank), 1f) : t.Muted);
            var punkte = I18n.FmtInt(_z.Points);
            var breite = ctx.MeasureText(punkte, FontRole.Body).Width;
            ctx.DrawText(punkte, FontRole.Body, new(Bounds.Right - breite - 10, Bounds.Y + 10, breite + 4, 20), t.Text);
            // Width left for the name: 40 for the rank column, the measured points, and 20 of
            // padding.
            var rest = Bounds.Width - 40 - breite - 20;
            ctx.DrawText(Deko.Kuerzen(ctx, _z.Name.Length > 0 ? _z.Name : "?", FontRole.Body, rest),
                FontRole.Body, new(Bounds.X + 40, Bounds.Y + 3, rest + 4, 20), t.Text);
            var unter = string.Format(I18n.T("fb.nErfolge"), _z.Count) +
                        (_z.Title.Length > 0 ? " · " + string.Format(I18n.T("fb.titelZusatz"), _z.Title) : "");
            ctx.DrawText(Deko.Kuerzen(ctx, unter, FontRole.Small, rest),
                FontRole.Small, new(Bounds.X + 40, Bounds.Y + 21, rest + 4, 16), t.Muted);
        }
    }

    /// <summary>Eine Rangzeile: Platz links, Name daneben, Strecke und Trend rechts.</summary>
    private sealed class RangZeileW : Widget
    {
        private readonly FbRangZeile _z;
        private string? _kurz;
        private float _kurzW;
        public RangZeileW(FbRangZeile z) => _z = z;
        /// <summary>
        /// Fixed row height of 28 at the full available width.
        /// </summary>
        public override void Measure(UiContext ctx, SizeF available) => Desired = new(available.Width, 28);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            if (_z.Mine) { ctx.FillRounded(Bounds, 7, Theme.FromHex(0x3B8CFF, .14f)); ctx.DrawRounded(Bounds, 7, Theme.FromHex(0x9CC5FF, .42f)); }
            var platz = _z.Rank > 0 ? $"{_z.Rank}" : "–";
            ctx.DrawText(platz, FontRole.Body, new(Bounds.X + 8, Bounds.Y + 4, 30, 20),
                _z.Rank is >= 1 and <= 3 ? Theme.FromHex(FbFarbe.Platz(_z.Rank), 1f) : t.Muted);
            // Positive trend shows "▲ n", negative "▼ n" with the sign dropped, zero a dash, and
            // null the "new" label. Example: −3 becomes "▼ 3".
            var trend = _z.Trend is { } d ? d > 0 ? $"▲ {_z.Trend}" : d < 0 ? $"▼ {-_z.Trend}" : "–" : I18n.T("fb.neu");
            var farbe = _z.Trend is { } dd ? dd > 0 ? t.Good : dd < 0 ? t.Bad : t.Muted : Theme.FromHex(0x9CC5FF, 1f);
            ctx.DrawText(trend, FontRole.Small, new(Bounds.Right - 44, Bounds.Y + 6, 42, 16), farbe);
            var strecke = FbFarbe.Km(_z.DistanceM);
            var breite = ctx.MeasureText(strecke, FontRole.Body).Width;
            ctx.DrawText(strecke, FontRole.Body, new(Bounds.Right - 52 - breite, Bounds.Y + 4, breite + 4, 20), t.Text);
            // Name · Dino (Art)
            var rest = Bounds.Width - 40 - 60 - breite;
            // The shortened text is cached and recomputed only when the available width changes.
            if (_kurz is null || _kurzW != rest)
            {
                var name = _z.Mine ? I18n.T("fb.du") : _z.PlayerName.Length > 0 ? _z.PlayerName : "?";
                var art = _z.DinoName.Length > 0 ? _z.DinoName : DinoBild.Kurz(_z.Species);
                _kurz = Deko.Kuerzen(ctx, $"{name} · {art} ({DinoBild.Kurz(_z.Species)})", FontRole.Body, rest);
                _kurzW = rest;
            }
            ctx.DrawText(_kurz, FontRole.Body, new(Bounds.X + 40, Bounds.Y + 4, rest + 4, 20), t.Text);
        }
    }

    private sealed class DinoKopf : Widget
    {
        private const float H = 76f;
        private const float Bild = 56f;
        private string _name = "";
        private string _url = "";
        private string _unter = "";
        private string _chip = "";

        /// <summary>
        /// Stores the texts and turns the species into an image URL; an empty name hides the whole
        /// header.
        /// </summary>
        public void Setze(string name, string species, string unter, string chip)
        {
            _name = name; _url = DinoBild.Url(species); _unter = unter; _chip = chip;
        }

        /// <summary>
        /// Zero height when there is no name, so the header takes no space.
        /// </summary>
        public override void Measure(UiContext ctx, SizeF available) =>
            Desired = new(available.Width, _name.Length > 0 ? H : 0);

        public override void Draw(UiContext ctx)
        {
            if (_name.Length == 0) return;
            var t = ctx.Theme;
            ctx.FillRounded(Bounds, 12, in Deko.KartenBg);
            ctx.DrawRounded(Bounds, 12, Theme.FromHex(0x9CC5FF, .18f));

            // Das Bild des Tiers, ersatzweise der Anfangsbuchstabe
            var bild = new RectangleF(Bounds.X + 10, Bounds.Y + 10, Bild, Bild);
            ctx.FillRounded(bild, 12, Theme.FromHex(0x3B8CFF, .22f));
            var tier = ctx.Images.Get(_url);
            if (tier is not null)
            {
                // Scales the image to fit the 56-px box while keeping its aspect ratio, then
                // centers it. Example: 112×80 gives f = 0.5, drawn at 56×40 with an 8 px top
                // offset.
                var f = MathF.Min(Bild / tier.Size.Width, Bild / tier.Size.Height);
                var w = tier.Size.Width * f; var d = tier.Size.Height * f;
                ctx.Dc.DrawBitmap(tier,
                    new Vortice.Mathematics.Rect(bild.X + (Bild - w) / 2, bild.Y + (Bild - d) / 2, w, d),
                    1f, BitmapInterpolationMode.Linear,
                    new Vortice.Mathematics.Rect(0, 0, tier.Size.Width, tier.Size.Height));
            }
            else
            {
                // _name is not empty here because Draw returns early otherwise.
                var buchstabe = _name.Substring(0, 1).ToUpperInvariant();
                var breite = ctx.MeasureText(buchstabe, FontRole.Title).Width;
                ctx.DrawText(buchstabe, FontRole.Title,
                    new RectangleF(bild.X + (Bild - breite) / 2, bild.Y + 15, breite + 4, 26), t.Text);
            }

            // Platz-Chip rechts
            var chipBreite = 0f;
            if (_chip.Length > 0)
            {
                // Chip width is the text plus 18 of padding; 12 more is added afterwards so the
                // name stops before the chip.
                chipBreite = ctx.MeasureText(_chip, FontRole.Small).Width + 18;
                var c = new RectangleF(Bounds.Right - chipBreite - 12, Bounds.Y + 27, chipBreite, 22);
                ctx.DrawRounded(c, 11, Theme.FromHex(0x9CC5FF, .42f));
                ctx.DrawText(_chip, FontRole.Small,
                    new RectangleF(c.X + 9, c.Y + 3, chipBreite - 14, 16), Theme.FromHex(0x9CC5FF, 1));
                chipBreite += 12;
            }
            var left = bild.Right + 12;
            var breiteText = Bounds.Right - left - chipBreite - 12;
            ctx.DrawText(Deko.Kuerzen(ctx, _name, FontRole.Title, breiteText),
                FontRole.Title, new(left, Bounds.Y + 14, breiteText + 4, 26), t.Text);
            ctx.DrawText(Deko.Kuerzen(ctx, _unter, FontRole.Small, breiteText),
                FontRole.Small, new(left, Bounds.Y + 44, breiteText + 4, 16), t.Muted);
        }
    }

    private sealed class KatZeile : Widget
    {
        private readonly string _kat;
        private bool _geladen;
        private double _m;
        private float _anteil;
        private bool _moeglich = true;
        private const float H = 34f;

        public KatZeile(string kat) => _kat = kat;

        public void Setze(bool geladen, bool moeglich, double weekM, float anteil)
        {
            // The week value is kept even when the category is not possible; Draw then shows a
            // dash instead.
            _geladen = geladen; _moeglich = moeglich; _m = weekM;
            // Flug ohne Flugfaehigkeit ist nicht "0 km diese Woche" — es ist nicht moeglich, das ist etwas anderes
            _anteil = moeglich ? anteil : 0;
        }

        public override void Measure(UiContext ctx, SizeF available) => Desired = new(available.Width, H);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            var farbe = FbFarbe.Von(_kat);
            // Category dot at 45 % opacity when the category is not possible.
            ctx.Dc.FillEllipse(new Ellipse(new Vector2(Bounds.X + 5, Bounds.Y + 11), 5, 5),
                ctx.Brush(Theme.FromHex(farbe, _moeglich ? 1f : .45f)));
            // Bezeichnung links, daneben der Hinweis
            var breiteBezeichnung = ctx.MeasureText(I18n.T("wandern." + _kat), FontRole.Body).Width;
            ctx.DrawText(I18n.T("wandern." + _kat), FontRole.Body,
                new RectangleF(Bounds.X + 20, Bounds.Y + 1, breiteBezeichnung + 4, 20),
                _moeglich ? t.Text : t.Muted);
            // The hint starts after the label and is kept clear of the 110-px area on the right
            // that holds the value.
            ctx.DrawText(I18n.T(_moeglich ? "fb.dieseWocheKlein" : "fb.nichtMoeglich"), FontRole.Small,
                new(Bounds.X + 26 + breiteBezeichnung, Bounds.Y + 3,
                    Bounds.Width - breiteBezeichnung - 110, 16), t.Muted);
            // rechts die Wochenstrecke
            var wert = _geladen && _moeglich ? FbFarbe.Km(_m) : "–";
            var breiteWert = ctx.MeasureText(wert, FontRole.Body).Width;
            ctx.DrawText(wert, FontRole.Body,
                new(Bounds.Right - breiteWert - 2, Bounds.Y + 1, breiteWert + 4, 20),
                _moeglich ? t.Text : t.Muted);
            // darunter der Fortschritt zum naechsten Meilenstein
            var spur = new RectangleF(Bounds.X + 20, Bounds.Y + 26, Bounds.Width - 20, 6);
            ctx.FillRounded(spur, 3, Theme.FromHex(0x9CC5FF, .12f));
            // The filled bar is at least 6 px wide, so small progress stays visible. Example: 0.01
            // of a 300-px track would be 3 px and is drawn at 6.
            if (_geladen && _anteil > 0)
                ctx.FillRounded(new RectangleF(spur.X, spur.Y, MathF.Max(6, spur.Width * _anteil), spur.Height),
                    3, Theme.FromHex(farbe, 1));
        }
    }

    private sealed class FussZeile : Widget
    {
        private string _links = "";
        private string _wert = "";
        private string _rechts = "";
        private bool _zweiZeilen;

        public void Setze(string links, string wert, string rechts)
        { _links = links; _wert = wert; _rechts = rechts; }

        public override void Measure(UiContext ctx, SizeF available)
        {
            // An empty left text hides the footer entirely with zero height.
            if (_links.Length == 0) { Desired = new(available.Width, 0); return; }
            var breite = ctx.MeasureText(_links + " " + _wert, FontRole.Small).Width +
                         ctx.MeasureText(_rechts, FontRole.Small).Width + 40;
            // When both texts plus 40 of spacing do not fit, the milestone text moves to a second
            // line (height 52 instead of 32).
            _zweiZeilen = breite > available.Width;
            Desired = new(available.Width, _zweiZeilen ? 52 : 32);
        }

        public override void Draw(UiContext ctx)
        {
            if (_links.Length == 0) return;
            var t = ctx.Theme;
            var d = ctx.Dc;
            d.DrawLine(new(Bounds.X, Bounds.Y + 1), new(Bounds.Right, Bounds.Y + 1),
                ctx.Brush(Theme.FromHex(0x9CC5FF, .18f)), 1f);
            var breiteLinks = ctx.MeasureText(_links, FontRole.Small).Width;
            ctx.DrawText(_links, FontRole.Small, new(Bounds.X, Bounds.Y + 12, breiteLinks + 4, 16), t.Muted);
            var breiteWert = ctx.MeasureText(_wert, FontRole.Small).Width;
            ctx.DrawText(_wert, FontRole.Small, new(Bounds.X + breiteLinks + 4, Bounds.Y + 12, breiteWert + 4, 16), t.Text);
            var breiteRechts = ctx.MeasureText(_rechts, FontRole.Small).Width;
            // In two-line mode the right text starts at the left edge under the first line,
            // otherwise it is right-aligned on the same line.
            var y = _zweiZeilen ? Bounds.Y + 32 : Bounds.Y + 12;
            var xRechts = _zweiZeilen ? Bounds.X : Bounds.Right - breiteRechts - 2;
            ctx.DrawText(Deko.Kuerzen(ctx, _rechts, FontRole.Small, Bounds.Width),
                FontRole.Small, new(xRechts, y, Bounds.Width, 16), Theme.FromHex(0xFFD27A, 1f));
        }
    }
}
