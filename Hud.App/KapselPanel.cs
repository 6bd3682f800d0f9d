/*
 * Shows a panel where the user spends a capsule to revive one of their three most recently fallen
 * dinos. The constructor builds the widget tree once. Update, called repeatedly, drains finished
 * revive results, sets the button state, and rebuilds the booking origins and dino cards only when
 * the service exposes a different State object. Bestaetigen asks for confirmation through a host
 * dialog, then starts the stage animation and runs the server call on the thread pool. The result
 * comes back through a concurrent queue, so only Update touches widgets.
 */
using System.Collections.Concurrent;
using Hud.Api;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using SizeF = System.Drawing.SizeF;
using RectangleF = System.Drawing.RectangleF;
namespace Hud.App;

/// <summary>KAPSEL-Zentrum: Inventar, Buchungs-Herkunft, Auswahl der Leiche und die Wiederbelebung.</summary>
internal sealed class KapselPanel
{
    public PanelFrame Panel { get; }

    /// <summary>
    /// Host hooks for opening and closing the dialog; if DialogOeffnen is unset, Bestaetigen shows
    /// nothing and no revive can start.
    /// </summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;

    /// <summary>
    /// Raised only after a successful revive result has been dequeued in Update.
    /// </summary>
    public Action? NachWiederbelebung;

    private readonly KapselService _svc;
    private readonly Chip _chip;
    private readonly KapselBuehne _buehne;
    private readonly StatTile _anzahl;
    private readonly Column _herkunft;
    private readonly Row _wahl;
    private readonly Label _leer;
    private readonly Button _knopf;
    private readonly Label _status;
    /// <summary>
    /// The only handoff from the background task to the UI side: enqueued on the thread pool and
    /// dequeued in Update.
    /// </summary>
    private readonly ConcurrentQueue<(ToterDino Gewaehlt, string Name, string? Fehler)> _ergebnisse = new();
    /// <summary>
    /// Last State instance rendered, compared by reference; setting it to null forces the next
    /// Update to rebuild.
    /// </summary>
    private KapselData? _zuletzt;
    private string? _gewaehlt;
    /// <summary>
    /// _gewaehlt is the chosen DinoId, and _gew is the matching dino among the shown cards (null if
    /// none).
    /// </summary>
    private ToterDino? _gew;
    private string _gewName = "";
    /// <summary>
    /// True from the confirm click until its result is dequeued; it blocks a second server call and
    /// sets the button label.
    /// </summary>
    private bool _laeuft;

    public KapselPanel(KapselService svc)
    {
        _svc = svc;
        _chip = new Chip("—");
        _buehne = new KapselBuehne();
        _anzahl = new StatTile("—", I18n.T("kapsel.deine"));
        _herkunft = new Column { Gap = 3 };
        _wahl = new Row { Gap = 12 };
        _leer = new Label("");
        _status = new Label("");
        _knopf = new Button(I18n.T("kapsel.einsetzen"), Bestaetigen, true);
        var a = new Column { Gap = 14 };
        a.Children.Add(_buehne);
        a.Children.Add(new Row { Gap = 18, Oben = true }.Add(_anzahl).Add(new Column { Gap = 4 }
            .Add(Deko.H3(I18n.T("kapsel.herkunft"))).Add(_herkunft)));
        a.Children.Add(new Label(I18n.T("kapsel.hinweis")));
        a.Children.Add(Deko.H3(I18n.T("kapsel.waehlen")));
        a.Children.Add(_leer);
        a.Children.Add(_wahl);
        a.Children.Add(new Row { Gap = 14 }.Add(_knopf).Add(_status));
        Panel = new PanelFrame(I18n.T("dock.kapsel"), a) { KopfRechts = _chip };
    }

    /// <summary>
    /// Falls back from the dino name to the garage label, then to the short species name.
    /// </summary>
    private static string Name(ToterDino d)
        => d.Name.Length > 0 ? d.Name : (d.GarageLabel.Length > 0 ? d.GarageLabel : DinoBild.Kurz(d.Species));

    /// <summary>
    /// Repeats the button's enable checks because the dialog can be requested while state changes;
    /// the question shows the count after use, e.g. 3 capsules → 2.
    /// </summary>
    private void Bestaetigen()
    {
        var sel = _gew;
        var s = _svc.State;
        if (sel is null || _laeuft || _svc.Busy || s.Kapseln <= 0 || _buehne.Spielt) return;
        var name = Name(sel);
        DialogOeffnen?.Invoke(new Dialog(I18n.T("kapsel.einsetzen"),
            new Label(string.Format(I18n.T("kapsel.frage"), name, s.Kapseln - 1), FontRole.TextSmallBold, TextRole.Normal),
            new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()),
            new Button(I18n.T("kapsel.einsetzen"), () =>
            {
                DialogSchliessen?.Invoke();
                if (_laeuft) return; // verspätetes Enter/Timing — nie zwei Serverrufe
                _laeuft = true;
                _status.Text = "";
                _status.Role = TextRole.Muted;
                // The loading animation starts before the server call, so Spielt can keep the
                // button disabled.
                _buehne.Laden(name, sel.Species);
                // sel and name are captured at click time, so the result refers to the dino the
                // user confirmed, even if the selection changes meanwhile.
                _ = Task.Run(async () =>
                    _ergebnisse.Enqueue((sel, name, await _svc.Wiederbeleben(sel.DinoId))));
            }, primary: true)) { Breite = 480 });
    }

    /// <summary>Server-Ergebnisse verarbeiten und neu zeichnen, wenn sich der Stand geändert hat.</summary>
    public void Update(ToastCenter toasts)
    {
        // Every queued result is handled in one pass; each one clears the running flag.
        while (_ergebnisse.TryDequeue(out var e))
        {
            _laeuft = false;
            _zuletzt = null; // Stand + Tote sind jetzt mit Sicherheit andere
            if (e.Fehler is not null)
            {
                _buehne.Abbruch();
                _status.Text = "❌ " + e.Fehler;
                _status.Role = TextRole.Danger;
                toasts.Push("❌ " + e.Fehler, ToastLevel.Error);
            }
            else
            {
                _buehne.Erfolg();
                _status.Text = "";
                toasts.Push(string.Format(I18n.T("kapsel.erfolg"), e.Name), ToastLevel.Success);
                NachWiederbelebung?.Invoke();
            }
        }
        var s = _svc.State;
        // Recomputed on every call because Busy, the animation and the running flag change without
        // a new State.
        _knopf.Enabled = s.Loaded && s.Kapseln > 0 && _gew is not null && !_laeuft && !_svc.Busy && !_buehne.Spielt;
        _knopf.Text = _laeuft ? I18n.T("kapsel.laeuft") : I18n.T("kapsel.einsetzen");
        _buehne.Vorschau(_gewName, _gew?.Species ?? "");

        // Changes are seen only as a new State instance; edits made in place to the same object
        // are not redrawn until _zuletzt is cleared.
        if (ReferenceEquals(_zuletzt, s)) return;
        _zuletzt = s;
        _chip.Text = s.Loaded ? $"× {s.Kapseln}" : "—";
        _chip.Selected = s.Kapseln > 0;
        _anzahl.Value = s.Loaded ? I18n.FmtInt(s.Kapseln) : "—";
        // -1 tells the stage that the count is not loaded yet.
        _buehne.Kapseln = s.Loaded ? s.Kapseln : -1;

        _herkunft.Children.Clear();
        // Only positive bookings count as origins, and only the first three in the service's order
        // are kept.
        var buch = s.Buchungen.Where(b => b.Amount > 0).Take(3).ToList();
        if (buch.Count == 0)
            _herkunft.Children.Add(new Label(I18n.T(s.Loaded ? "kapsel.herkunftLeer" : "feed.loading")));
        foreach (var b in buch)
        {
            // Achievement rewards show their note when it is present; other reasons go through the
            // translated source text.
            var quelle = b.Reason == "achievement_reward" && b.Note.Length > 0 ? b.Note : Quelle(b.Reason);
            _herkunft.Children.Add(new Label($"+{b.Amount}  {quelle}" + (b.CreatedAt is { } a ? $" · {a.ToLocalTime():dd.MM.}" : ""),
                FontRole.TextTiny, TextRole.Normal));
        }

        // Newest deaths first; a missing DiedAt sorts as MinValue and so goes last; at most three.
        var tote = s.Tote.OrderByDescending(d => d.DiedAt ?? DateTimeOffset.MinValue).Take(3).ToList();
        // Keeps the selection while it is still among the shown three, else picks the newest; it
        // becomes null when there are none.
        if (_gewaehlt is null || tote.All(d => d.DinoId != _gewaehlt))
            _gewaehlt = tote.FirstOrDefault()?.DinoId;
        _gew = tote.FirstOrDefault(d => d.DinoId == _gewaehlt);
        _gewName = _gew is not null ? Name(_gew) : "";
        // Priority: loading, then no dead dinos, then no capsules; otherwise empty.
        _leer.Text = !s.Loaded ? I18n.T("feed.loading")
            : tote.Count == 0 ? I18n.T("kapsel.keineToten")
            : s.Kapseln == 0 ? I18n.T("kapsel.keine") : "";

        _wahl.Children.Clear();
        foreach (var d in tote)
        {
            var id = d.DinoId;
            // Each card gets its own copy of id; the click clears _zuletzt, so the next Update
            // redraws the highlight.
            _wahl.Children.Add(new DinoKarte(d, Name(d), id == _gewaehlt, () => { _gewaehlt = id; _zuletzt = null; }));
        }
    }

    /// <summary>
    /// A translation equal to its own key counts as missing and falls back to the generic source.
    /// </summary>
    private static string Quelle(string reason)
    {
        var k = I18n.T("kapsel.quelle." + reason);
        return k != "kapsel.quelle." + reason ? k : I18n.T("kapsel.quelle.sonst");
    }

    /// <summary>
    /// Examples: 30 s → max(1,0) = 1 minute; 90 min → 1 hour; 47 h → 47 hours; 50 h → 2 days.
    /// </summary>
    internal static string Vor(DateTimeOffset t)
    {
        var d = DateTimeOffset.UtcNow - t;
        return d.TotalMinutes < 60 ? string.Format(I18n.T("kapsel.vorMin"), Math.Max(1, (int)d.TotalMinutes))
             : d.TotalHours < 48 ? string.Format(I18n.T("kapsel.vorStd"), (int)d.TotalHours)
             : string.Format(I18n.T("kapsel.vorTage"), (int)d.TotalDays);
    }

    /// <summary>
    /// Clickable fixed-size card for one dead dino; clicking runs the select callback.
    /// </summary>
    private sealed class DinoKarte : Widget
    {
        private readonly string _url, _name, _zeile2, _zeile3;
        private readonly bool _gewaehlt;
        private readonly Action _waehle;
        /// <summary>
        /// Shortened once at the first Draw for the width at that time, then reused.
        /// </summary>
        private string? _nameKurz;
        private const float W = 300, H = 100, BildW = 116;

        public DinoKarte(ToterDino d, string name, bool gewaehlt, Action waehle)
        {
            _url = DinoBild.Url(d.Species);
            _name = name;
            // Grow is a fraction, e.g. 0.756 → "76 %".
            _zeile2 = $"{DinoBild.Kurz(d.Species)} · {d.Grow * 100:0} %";
            _zeile3 = d.DiedAt is { } a
                ? $"{I18n.T("kapsel.gefallen")} {Vor(a)} · {a.ToLocalTime():dd.MM. HH:mm}"
                : I18n.T("kapsel.gefallen");
            _gewaehlt = gewaehlt;
            _waehle = waehle;
        }

        public override bool Interactive => true;
        public override void OnClick() => _waehle();
        public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(W, H);

        public override void Draw(UiContext ctx)
        {
            var th = ctx.Theme;
            var rot = Theme.FromHex(0x3B8CFF);
            // Selected cards use the blue at 16 % alpha and a 2 px border; hover uses faint white
            // and the accent color.
            ctx.FillRounded(Bounds, 12, _gewaehlt ? new Color4(rot.R, rot.G, rot.B, 0.16f) : Hovered ? new Color4(1, 1, 1, 0.06f) : Deko.KartenBg);
            ctx.DrawRounded(Bounds, 12, _gewaehlt ? rot : Hovered ? th.Accent : th.Line, _gewaehlt ? 2 : 1);

            // The image is inset 8 px, 116 wide and 84 high (100 − 16).
            var img = new RectangleF(Bounds.X + 8, Bounds.Y + 8, BildW, H - 16);
            var bild = ctx.Images.Get(_url);
            // Until the image has loaded, a 22 px paw icon is centered in a placeholder.
            if (bild is null)
            {
                ctx.FillRounded(img, 8, Deko.KartenBg);
                Icon.DrawAt(ctx, img.X + (img.Width - 22) / 2, img.Y + (img.Height - 22) / 2, 22, IconTone.Muted, "paw");
            }
            else KapselBuehne.Cover(ctx, bild, img, 0.85f);

            var tx = img.Right + 12;
            // Text uses the space right of the image, minus a 10 px margin.
            var tw = Bounds.Right - tx - 10;
            _nameKurz ??= Deko.Kuerzen(ctx, _name, FontRole.TextSmallBold, tw);
            ctx.DrawText(_nameKurz, FontRole.TextSmallBold, new RectangleF(tx, Bounds.Y + 12, tw + 4, 20), th.Text);
            ctx.DrawText(_zeile2, FontRole.TextTiny, new RectangleF(tx, Bounds.Y + 36, tw + 4, 16), th.Muted);
            ctx.DrawText(_zeile3, FontRole.TextTiny, new RectangleF(tx, Bounds.Y + 54, tw + 4, 34), th.Muted);
        }
    }
}
