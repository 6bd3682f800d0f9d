/*
 * Renders a 24-door advent calendar as an interactive Direct2D widget with a night sky, a string
 * of lights, snow and sparks. Setze copies server door states into the private _t array. Geoeffnet
 * records a door opened locally so it stays open until the server confirms it. Layout turns the
 * fixed Plan grid into door rectangles whenever the size changes, and Draw paints closed fronts,
 * opened niches with swinging flaps, a ring around today's door and the ambient effects. Clicks
 * raise Oeffnen for open doors and Zeige for claimed ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Hud.Api;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Hud.App;
internal sealed class AdventSzene : Widget
{
    /// <summary>
    /// Oeffnen asks for a door to be opened and Zeige asks for a claimed door's reward to be shown;
    /// both receive the day number from 1 to 24.
    /// </summary>
    public Action<int>? Oeffnen, Zeige;
    /// <summary>
    /// Returns the formatted reward of a day, or an empty string for days outside 1 to 24.
    /// </summary>
    public string BelohnungText(int tag) => tag is < 1 or > 24 ? "" : _t[tag - 1].Belohnung;

    /// <summary>
    /// laeuft is the day currently being opened, or 0 when none is; it makes that door wobble and
    /// blocks further opens.
    /// </summary>
    public void Setze(AdventData s, int laeuft)
    {
        _geladen = s.Loaded && !s.KeinKalender;
        _heute = s.Today;
        _laeuft = laeuft;
        for (int tag = 1; tag <= 24; tag++)
        {
            // A day the server does not list becomes "locked".
            var a = s.Tueren.FirstOrDefault(t => t.Day == tag);
            ref var d = ref _t[tag - 1];
            string st = a?.Status ?? "locked";
            var belohnung = a?.Reward;
            // A door claimed locally stays "claimed" whatever the server reports. Its local entry
            // is dropped only once the server itself says "claimed", and until then the server's
            // missing reward is filled from the local one.
            if (_lokalGeholt.TryGetValue(tag, out var lokal))
            {
                if (st == "claimed") _lokalGeholt.Remove(tag);    // der Server hat jetzt die Wahrheit + den Anhang
                st = "claimed";                                   // MONOTON
                belohnung ??= lokal;                              // bis dahin zeigt die Nische sofort, was kam
            }
            d.Status = st;
            d.Belohnung = SaisonText.Belohnung(belohnung);
            d.Icon = SaisonText.Icon(belohnung);
        }
        // Setting the dirty flag makes the next Layout shorten the new reward texts to their door
        // widths.
        _textDirty = true;
    }

    public void Geoeffnet(int tag, V2Belohnung? b)
    {
        if (tag is < 1 or > 24) return;
        _lokalGeholt[tag] = b!;                    // MONOTON, bis Setze es bestätigt — kein Zurückfallen
        ref var d = ref _t[tag - 1];
        d.Status = "claimed";
        if (b is not null) { d.Belohnung = SaisonText.Belohnung(b); d.Icon = SaisonText.Icon(b); }
        _textDirty = true;
        // Draw consumes this flag on the next frame to start the flap swing and the spark burst
        // for this day.
        _animTag = tag; _animWartet = true;        // EINMALIGE Übergabe an das nächste Zeichnen
    }

    /// <summary>
    /// Before data has loaded the widget takes no input, and Draw shows only the sky and the
    /// lights.
    /// </summary>
    public override bool Interactive => _geladen;
    public override void Measure(UiContext ctx, SizeF available)
    {
        // Width is at least 320 and height is 0.58 of the width, clamped to 340..620; for example,
        // 800 wide gives 464 high.
        float w = MathF.Max(320, available.Width);
        Desired = new SizeF(w, Math.Clamp(w * 0.58f, 340, 620));
    }

    /// <summary>
    /// Door rectangles are stored relative to the widget, so the screen point is shifted by Bounds
    /// first; returns the door index, or -1 when the point is on no door.
    /// </summary>
    private int TuerBei(float x, float y)
    {
        float lx = x - Bounds.X, ly = y - Bounds.Y;
        for (int i = 0; i < _t.Length; i++) if (_t[i].R.Contains(lx, ly)) return i;
        return -1;
    }
    public override void OnHover(float x, float y) => _hover = TuerBei(x, y);
    public override void OnPress(float x, float y) => _druck = new Vector2(x, y);
    /// <summary>
    /// The hit test uses the point where the press began, so a door opens only when no other
    /// opening is running (_laeuft == 0).
    /// </summary>
    public override void OnClick()
    {
        int i = TuerBei(_druck.X, _druck.Y);
        if (i < 0) return;
        int tag = i + 1;
        if (_t[i].Status == "open" && _laeuft == 0) Oeffnen?.Invoke(tag);
        else if (_t[i].Status == "claimed") Zeige?.Invoke(tag);
    }

    /// <summary>
    /// Height of the top strip holding the stars and lights: 12% of the height, but at least 40 px.
    /// </summary>
    private float Band => MathF.Max(40, Bounds.Height * 0.12f);

    private struct Tuer
    {
        public string Status, Belohnung, Kurz, Icon;
        public RectangleF R;
    }

    private const int Spalten = 16;
    private const int Zeilen = 9;

    // 9 Reihen × 16 Spalten (das Deckblatt). `rect` in 16-Spalten-Einheiten, rechts/unten schließend.
    static readonly (int x, int y, int w, int h, int tag)[] Plan =
    {
        (0,0,3,2,7),  (3,0,2,3,19), (5,0,4,2,2),   (9,0,2,2,13),  (11,0,3,3,24), (14,0,2,2,9),
        (0,2,3,2,16), (5,2,2,2,4),  (7,2,2,3,21),  (9,2,2,3,11),  (14,2,2,3,5),
        (3,3,2,2,14), (5,4,2,3,1),  (11,3,3,2,18),
        (0,4,3,3,23), (3,5,2,2,10), (7,5,4,2,15),  (11,5,2,2,3),   (13,5,3,2,20),
        (0,7,2,2,12), (2,7,3,2,22), (5,7,4,2,8),   (9,7,2,2,17),   (11,7,5,2,6),
    };
    /// <summary>
    /// Strings "0" to "24", indexed directly by day number.
    /// </summary>
    static readonly string[] Zahlen = Enumerable.Range(0, 25).Select(i => i.ToString()).ToArray();

    static readonly uint[] PapierFarben = { 0x1B2F57, 0x22396A, 0xC9D8EE, 0x2B4A86, 0x1A2A47 };
    /// <summary>
    /// Since 7 ≡ 2 mod 5, index 2 (the light paper) is picked exactly when tag % 5 == 1; day 1
    /// gives 7 % 5 = 2, so it gets light paper and dark text.
    /// </summary>
    static bool Hell(int tag) => PapierFarben[(tag * 7) % PapierFarben.Length] == 0xC9D8EE;
    /// <summary>
    /// tag * 5 % 4 equals tag % 4, so corner radii cycle through 4, 7, 10 and 13; day 1 gives 4 + 1
    /// * 3 = 7.
    /// </summary>
    static float Radius(int tag) => 4 + (tag * 5 % 4) * 3;

    [Conditional("DEBUG")]
    static void Pruefe()
    {
        var b = new int[Spalten * Zeilen];
        foreach (var (x, y, w, h, tag) in Plan)
            for (int yy = y; yy < y + h; yy++)
                for (int xx = x; xx < x + w; xx++)
                    b[yy * Spalten + xx]++;
    }
    private const uint RaBlau = 0x3B8CFF;                      // der Akzent

    /// <summary>
    /// Sky gradient from near-black at the top to dark blue at the bottom, all at 0.96 opacity.
    /// </summary>
    static readonly GradientStop[] Himmel = SzenenPinsel.Stops((0f, 0x060B1C, 0.96f), (0.55f, 0x0D1D42, 0.96f), (1f, 0x16336E, 0.96f));
    static readonly GradientStop[] Horizont = SzenenPinsel.Stops((0f, RaBlau, 0.22f), (1f, RaBlau, 0f));
    static readonly GradientStop[] Papier = SzenenPinsel.Stops((0f, 0xFFFFFF, 0.12f), (.5f, 0xFFFFFF, 0f), (1f, 0x000000, 0.22f));
    static readonly GradientStop[] NischenSchatten = SzenenPinsel.Stops((0f, 0x000000, 0.75f), (.6f, 0x000000, 0.15f), (1f, 0x000000, 0));
    static readonly GradientStop[] Innenlicht = SzenenPinsel.Stops((0f, 0x9CC5FF, 0.35f), (1f, RaBlau, 0));
    /// <summary>
    /// Bright burst that Nische spreads from the centre of a door just opened.
    /// </summary>
    static readonly GradientStop[] Stoss = SzenenPinsel.Stops((0f, 0xFFFFFF, 0.95f), (.35f, 0xA9CCFF, 0.7f), (1f, RaBlau, 0));
    static readonly GradientStop[] Funkeln = SzenenPinsel.Stops((0f, 0xFFFFFF, 0.8f), (1f, 0xFFFFFF, 0));
    static readonly GradientStop[][] Birnen =
    {
        SzenenPinsel.Stops((0f, RaBlau, 0.9f), (1f, RaBlau, 0)),
        SzenenPinsel.Stops((0f, 0xE6F0FF, 0.9f), (1f, 0xE6F0FF, 0)),
        SzenenPinsel.Stops((0f, 0xFFD27A, 0.9f), (1f, 0xFFD27A, 0)),
        SzenenPinsel.Stops((0f, 0x7FD6FF, 0.9f), (1f, 0x7FD6FF, 0)),
    };
    /// <summary>
    /// Bulb core colours, in the same order as the glow stops in Birnen, so one index picks both.
    /// </summary>
    static readonly uint[] BirnenFarben = { RaBlau, 0xE6F0FF, 0xFFD27A, 0x7FD6FF };
    static readonly Color4[] FunkenFarben = { Theme.FromHex(0xFFFFFF, 1), Theme.FromHex(0xA9CCFF, 1), Theme.FromHex(RaBlau, 1), Theme.FromHex(0xFFD27A, 1) };

    /// <summary>
    /// One entry per day, index = day − 1; Plan supplies every rectangle.
    /// </summary>
    private readonly Tuer[] _t = new Tuer[24];
    /// <summary>
    /// Rewards of doors opened in this session, kept until Setze sees the server report them as
    /// claimed.
    /// </summary>
    private readonly Dictionary<int, V2Belohnung> _lokalGeholt = new();   // MONOTON bis Setze kommt
    private bool _textDirty = true;
    private int? _heute;
    private int _laeuft;
    private bool _geladen;
    /// <summary>
    /// Size the layout was last computed for; a change rebuilds all geometry.
    /// </summary>
    private SizeF _layoutFuer;
    private IDWriteTextFormat _fmtZahl = null!, _fmtKlein = null!;
    private ID2D1StrokeStyle _perforation = null!;
    private readonly SzenenPinsel _p = new();
    private readonly Partikel _funken = new(40) { Schwerkraft = 170, Bremse = 1.2f };
    /// <summary>
    /// The fixed seed makes stars, snow and sparks follow the same random sequence on every run.
    /// </summary>
    private readonly Random _rnd = new(24);
    private readonly Flocke[] _schnee = new Flocke[60];
    /// <summary>
    /// Points of the light wire, the bulb positions and the stars in the top strip.
    /// </summary>
    private readonly Vector2[] _draht = new Vector2[65], _birnen = new Vector2[22], _sterne = new Vector2[18];
    /// <summary>
    /// _animStart starts 10 s in the past, so no opening animation runs before the first Geoeffnet.
    /// </summary>
    private double _lastT = -1, _animStart = -10;
    private int _hover = -1, _animTag;
    private bool _animWartet;
    private Vector2 _druck;

    public AdventSzene()
    {
        for (int i = 0; i < _t.Length; i++)
            _t[i] = new Tuer { Status = "locked", Belohnung = "", Kurz = "", Icon = "gift" };
    }

    private struct Flocke { public float X, Y, V, G, Ph, A; }

    /// <summary>
    /// Rebuilds geometry only on a size change, shortens texts only when they are dirty, and
    /// creates DirectWrite formats and the stroke style once, on first use.
    /// </summary>
    private void Layout(UiContext ctx)
    {
        var size = Bounds.Size;
        if (size != _layoutFuer)
        {
            // New widths change how reward texts must be shortened, so a resize also marks them
            // dirty.
            _layoutFuer = size; _textDirty = true;
            float band = Band;
            float pad = 14, oben = band, breite = size.Width - pad * 2, hoch = size.Height - band - pad;
            // Example: 800 × 464 gives band 55.68, cell 48.25 × 43.81 px; day 7 at cell (0,0,3,2)
            // becomes x 17.5, y 59.18, 137.75 × 80.62, with 7 px gaps between doors.
            float cw = breite / Spalten, ch = hoch / Zeilen, sp = 7;
            foreach (var (gx, gy, gw, gh, tag) in Plan)
                _t[tag - 1].R = new RectangleF(pad + gx * cw + sp / 2, oben + gy * ch + sp / 2, gw * cw - sp, gh * ch - sp);

            float amp = band * 0.42f;
            for (int i = 0; i < _draht.Length; i++)
            {
                // f * 4 % 1 repeats 0..1 four times, so the wire sags in four arcs across the
                // width, up to 0.42 of the band deep.
                float f = (float)i / (_draht.Length - 1), x = 10 + f * (size.Width - 20), ph = f * 4 % 1;
                _draht[i] = new Vector2(x, 7 + amp * MathF.Sin(ph * MathF.PI));
            }
            for (int i = 0; i < _birnen.Length; i++)
            {
                // Bulbs sit at segment centres along the same four arcs, 6 px below the wire.
                float f = (i + .5f) / _birnen.Length, x = 10 + f * (size.Width - 20), ph = f * 4 % 1;
                _birnen[i] = new Vector2(x, 7 + amp * MathF.Sin(ph * MathF.PI) + 6);
            }
            for (int i = 0; i < _sterne.Length; i++)
                _sterne[i] = new Vector2((float)_rnd.NextDouble() * size.Width, 6 + (float)_rnd.NextDouble() * (band - 10));
            // Initial flakes are scattered over the full height so snow does not start as a single
            // row at the top.
            for (int i = 0; i < _schnee.Length; i++) _schnee[i] = NeueFlocke(size, (float)_rnd.NextDouble() * size.Height);
        }

        if (_textDirty)
        {
            _textDirty = false;
            for (int i = 0; i < _t.Length; i++)
                _t[i].Kurz = _t[i].Belohnung.Length == 0 ? "" : Deko.Kuerzen(ctx, _t[i].Belohnung, FontRole.Heading, _t[i].R.Width - 12);
        }

        if (_fmtZahl is null)
        {
            // Numbers are laid out at size 40 and scaled by Zahl to each door's size.
            _fmtZahl = ctx.DWrite.CreateTextFormat("Segoe UI", Vortice.DirectWrite.FontWeight.Bold, Vortice.DirectWrite.FontStyle.Normal, Vortice.DirectWrite.FontStretch.Normal, 40);
            _fmtZahl.TextAlignment = Vortice.DirectWrite.TextAlignment.Center; _fmtZahl.ParagraphAlignment = ParagraphAlignment.Center;
            _fmtKlein = ctx.DWrite.CreateTextFormat("Segoe UI", Vortice.DirectWrite.FontWeight.SemiBold, Vortice.DirectWrite.FontStyle.Normal, Vortice.DirectWrite.FontStretch.Normal, 12);
            _fmtKlein.TextAlignment = Vortice.DirectWrite.TextAlignment.Center; _fmtKlein.ParagraphAlignment = ParagraphAlignment.Center; _fmtKlein.WordWrapping = Vortice.DirectWrite.WordWrapping.NoWrap;
        }
        // A nearly zero dash with round caps and 3.2 gaps draws a dotted line, used as the
        // perforation inside each door.
        _perforation ??= ctx.D2dFactory.CreateStrokeStyle(new StrokeStyleProperties { DashStyle = Vortice.Direct2D1.DashStyle.Custom, StartCap = Vortice.Direct2D1.CapStyle.Round, EndCap = Vortice.Direct2D1.CapStyle.Round, DashCap = Vortice.Direct2D1.CapStyle.Round }, [0.1f, 3.2f]);
    }
    /// <summary>
    /// Flake speed is 16..46 px/s, radius 0.7..2.3, alpha 0.25..0.7, with a random sway phase.
    /// </summary>
    private Flocke NeueFlocke(SizeF size, float y) => new()
    {
        X = (float)_rnd.NextDouble() * size.Width, Y = y,
        V = 16 + (float)_rnd.NextDouble() * 30, G = 0.7f + (float)_rnd.NextDouble() * 1.6f,
        Ph = (float)_rnd.NextDouble() * 6.28f, A = 0.25f + (float)_rnd.NextDouble() * 0.45f,
    };

    public override unsafe void Draw(UiContext ctx)
    {
        Layout(ctx);
        double now = ctx.Time;
        // The first frame steps by 0, and later steps are capped at 0.05 s so a stalled frame does
        // not make snow and sparks jump.
        float dt = _lastT < 0 ? 0 : MathF.Min(0.05f, (float)(now - _lastT));
        _lastT = now;
        // With effects off, the start is set 10 s back, so the animation counts as finished at
        // once and StarteFunken emits nothing.
        if (_animWartet) { _animWartet = false; _animStart = Fx.Level != FxLevel.Off ? now : now - 10; StarteFunken(); }

        ID2D1DeviceContext dc = ctx.Dc;
        var basis = dc.Transform;
        dc.PushAxisAlignedClip(Bounds, AntialiasMode.PerPrimitive);
        // From here everything is drawn in widget-local coordinates, the same ones as the door
        // rectangles; every exit below restores basis and pops the clip.
        dc.Transform = Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y) * basis;
        float w = Bounds.Width, h = Bounds.Height;
        dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(0, 0, w, h), 14, 14),
            _p.Linear(ctx, Himmel, new Vector2(0, 0), new Vector2(0, h), 1));
        _p.Glow(ctx, Horizont, new Vector2(w / 2, h + h * 0.1f), w * 0.7f, h * 0.55f, 1);

        bool amb = Fx.Ambient;
        for (int i = 0; i < _sterne.Length; i++)
        {
            float a = amb ? 0.25f + 0.25f * MathF.Sin((float)now * (0.7f + i % 4 * 0.3f) + i) : 0.35f;
            dc.FillEllipse(new Ellipse(_sterne[i], 0.9f, 0.9f), _p.Voll(ctx, new Color4(0.85f, 0.92f, 1f, a)));
        }

        if (!_geladen)
        {
            Lichterkette(ctx, now, amb);
            dc.Transform = basis; dc.PopAxisAlignedClip();
            return;
        }

        float animT = (float)(now - _animStart);
        // The opening animation lasts 1.35 s; other claimed doors get t = 99, which Nische treats
        // as the resting state.
        bool animiert = _animTag > 0 && animT < 1.35f;
        for (int i = 0; i < _t.Length; i++)
        {
            ref var d = ref _t[i];
            int tag = i + 1;
            if (d.Status == "claimed") Nische(ctx, d, tag, tag == _animTag && animiert ? animT : 99);
            else
            {
                // The door being opened shakes around its centre by at most 0.025 rad; the
                // transform is restored right after its front is drawn.
                bool wackel = _laeuft == tag && Fx.Level != FxLevel.Off;
                Vector2 mitte = default;
                if (wackel)
                {
                    mitte = new Vector2(d.R.X + d.R.Width / 2, d.R.Y + d.R.Height / 2);
                    dc.Transform = Matrix3x2.CreateRotation(MathF.Sin((float)now * 38) * 0.025f, mitte) *
                                   Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y) * basis;
                }
                Front(ctx, d.R, tag, d.Status, i == _hover && Hovered);
                if (wackel) dc.Transform = Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y) * basis;
            }
        }
        // Flaps are drawn in a second pass, after every door, so a swung flap can overlap
        // neighbouring doors.
        var fluegelBasis = Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y) * basis;
        for (int i = 0; i < _t.Length; i++)
        {
            if (_t[i].Status != "claimed") continue;
            int tag = i + 1;
            // The flap swings from closed to 1.75 rad over Schwung seconds; other claimed doors
            // rest at the full angle.
            float winkel = tag == _animTag && animiert ? Easing.OutCubic(animT / Schwung) * OffenWinkel : OffenWinkel;
            Fluegel(ctx, _t[i].R, tag, winkel, fluegelBasis);
        }

        if (_heute is >= 1 and <= 24)
        {
            ref var d = ref _t[_heute.Value - 1];
            bool offen = d.Status == "open";
            // An open door for today pulses between 0.6 and 1.0; otherwise the halo stays at a
            // steady 0.55.
            float hof = offen ? 0.6f + 0.4f * Fx.Pulse(now, 3) : 0.55f;
            var ringe = new[] { (1.5f, 2.4f, 0.9f), (5f, 5f, 0.28f), (10f, 8f, 0.12f) };
            foreach (var (ausw, dicke, alpha) in ringe)
            {
                // Only the innermost ring is drawn unless today's door is still open.
                if (!offen && ausw > 2f) continue;
                dc.DrawRoundedRectangle(new RoundedRectangle(RectangleF.Inflate(d.R, ausw, ausw), Radius(_heute.Value) + ausw, Radius(_heute.Value) + ausw),
                    _p.Voll(ctx, Theme.FromHex(RaBlau, alpha * hof)), dicke);
            }
        }

        Lichterkette(ctx, now, amb);
        if (amb)
        {
            for (int i = 0; i < _schnee.Length; i++)
            {
                ref var f = ref _schnee[i];
                f.Y += f.V * dt;
                f.X += MathF.Sin((float)now * 0.8f + f.Ph) * 12 * dt;
                // A flake that falls past the bottom is replaced by a new one just above the top
                // edge.
                if (f.Y > h + 3) f = NeueFlocke(Bounds.Size, -3);
                dc.FillEllipse(new Ellipse(new Vector2(f.X, f.Y), f.G, f.G), _p.Voll(ctx, new Color4(0.92f, 0.96f, 1f, f.A)));
            }
        }
        // Sparks are stepped only while some are alive or the opening animation runs.
        if (_funken.Aktiv > 0 || animiert)
        {
            _funken.Schritt(dt, now);
            _funken.Zeichne(ctx, _p, Funkeln);
        }
        dc.Transform = basis;
        dc.PopAxisAlignedClip();
    }

    private const float Schwung = 0.75f;

    /// <summary>
    /// Paints a door front: paper colour, sheen, a motif chosen by tag % 4, the perforation, the
    /// number, then a status overlay; Fluegel reuses it with status "claimed" for the front of a
    /// swinging flap.
    /// </summary>
    private void Front(UiContext ctx, RectangleF r, int tag, string status, bool hover)
    {
        ID2D1DeviceContext dc = ctx.Dc;
        float rad = Radius(tag);
        var rr = new RoundedRectangle(r, rad, rad);
        bool hell = Hell(tag);

        dc.FillRoundedRectangle(rr, _p.Voll(ctx, Theme.FromHex(PapierFarben[(tag * 7) % PapierFarben.Length])));
        dc.FillRoundedRectangle(rr, _p.Linear(ctx, Papier, new Vector2(r.X, r.Y), new Vector2(r.Right, r.Bottom), 1));
        Color4 motiv = hell ? Theme.FromHex(RaBlau, 0.55f) : Theme.FromHex(0xDBE9FF, 0.22f);
        // tag % 4 == 1 gets a ribbon cross at 68% of the width and 36% of the height; == 3 gets
        // four dots near the top right; other days stay plain.
        if (tag % 4 == 1)
        {
            float wCut = MathF.Max(5, r.Width * 0.07f);
            dc.FillRectangle(new RectangleF(r.X + r.Width * 0.68f, r.Y, wCut, r.Height), _p.Voll(ctx, motiv));
            dc.FillRectangle(new RectangleF(r.X, r.Y + r.Height * 0.36f, r.Width, wCut), _p.Voll(ctx, motiv));
        }
        else if (tag % 4 == 3)
        {
            for (int i = 0; i < 4; i++)
                dc.FillEllipse(new Ellipse(new Vector2(r.Right - 10 - i * 7, r.Y + 9 + (i % 2) * 5), 1.6f, 1.6f), _p.Voll(ctx, motiv));
        }

        var innen = RectangleF.Inflate(r, -4.5f, -4.5f);
        dc.DrawRoundedRectangle(new RoundedRectangle(innen, MathF.Max(1, rad - 3), MathF.Max(1, rad - 3)), _p.Voll(ctx, hell ? new Color4(0.08f, 0.16f, 0.31f, 0.45f) : new Color4(0.86f, 0.92f, 1f, 0.32f)), 1.3f, _perforation);
        dc.DrawRoundedRectangle(rr, _p.Voll(ctx, new Color4(0, 0, 0, 0.45f)), 1);

        // Example: the 137.75 × 80.62 door of day 7 gives size 33.86, and 7 % 5 == 2 puts the
        // number 25.4 px left of the right edge and 22.86 px above the bottom.
        float groesse = Math.Clamp(MathF.Min(r.Width, r.Height) * 0.42f, 18, 58);
        int ecke = tag % 5;
        float abstand = groesse * Schwung;
        var liegt = ecke switch
        {
            1 => new Vector2(r.X + abstand, r.Y + abstand * 0.9f),
            2 => new Vector2(r.Right - abstand, r.Bottom - abstand * 0.9f),
            3 => new Vector2(r.Right - abstand, r.Y + abstand * 0.9f),
            4 => new Vector2(r.X + abstand, r.Bottom - abstand * 0.9f),
            _ => new Vector2(r.X + r.Width / 2, r.Y + r.Height / 2),
        };
        Zahl(ctx, tag, liegt, groesse, hell ? new Color4(0.08f, 0.16f, 0.31f, 1) : new Color4(0.92f, 0.95f, 1f, 1));

        // "missed" is dimmed more than "locked" and also gets a label when the door is taller than
        // 46 px.
        if (status is "locked" or "missed")
            dc.FillRoundedRectangle(rr, _p.Voll(ctx, new Color4(0.01f, 0.03f, 0.09f, status == "missed" ? 0.6f : 0.42f)));

        if (status == "missed" && r.Height > 46)
            dc.DrawText(Ui.I18n.T("advent.verpasst"), _fmtKlein, new Rect(r.X, r.Bottom - 22, r.Width, 16),
                _p.Voll(ctx, new Color4(0.75f, 0.8f, 0.9f, 0.75f)));

        if (status == "open")
        {
            dc.FillRoundedRectangle(rr, _p.Voll(ctx, Theme.FromHex(RaBlau, hover ? 0.22f : 0.1f)));
            if (r.Height > 46)
            {
                // The pill label changes while any door is being opened, because clicks are
                // ignored then.
                string label = _laeuft == 0 ? Ui.I18n.T("advent.oeffnen") : Ui.I18n.T("advent.oeffnet");
                var lab = new RectangleF(r.X + r.Width / 2 - 38, r.Bottom - 26, 76, 18);
                dc.FillRoundedRectangle(new RoundedRectangle(lab, 9, 9), _p.Voll(ctx, Theme.FromHex(RaBlau, 0.9f)));
                dc.DrawText(label, _fmtKlein, new Rect(lab.X, lab.Y, lab.Width, lab.Height), _p.Voll(ctx, new Color4(1, 1, 1, 1)));
            }
        }
    }

    private void Zahl(UiContext ctx, int tag, Vector2 mitte, float groesse, Color4 farbe)
    {
        ID2D1DeviceContext dc = ctx.Dc;
        var basis = dc.Transform;
        // Scales the size-40 text around the centre, so a size of 20 halves it; a dark copy offset
        // by 1.5, 2 px is drawn first as a shadow.
        dc.Transform = Matrix3x2.CreateScale(groesse / 40, mitte) * basis;
        var r = new Rect(mitte.X - 50, mitte.Y - 30, 100, 60);
        dc.DrawText(Zahlen[tag], _fmtZahl, new Rect(r.X + 1.5f, r.Y + 2, r.Width, r.Height), _p.Voll(ctx, new Color4(0, 0, 0, 0.35f)));
        dc.DrawText(Zahlen[tag], _fmtZahl, r, _p.Voll(ctx, farbe));
        dc.Transform = basis;
    }

    /// <summary>
    /// t is seconds since this door was opened, or 99 at rest. The burst glow appears only for t
    /// &lt; 2, and the icon and text fade in through sich.
    /// </summary>
    private void Nische(UiContext ctx, in Tuer d, int tag, float t)
    {
        ID2D1DeviceContext dc = ctx.Dc;
        var r = d.R;
        float rad = Radius(tag);
        var rr = new RoundedRectangle(r, rad, rad);
        var mitte = new Vector2(r.X + r.Width / 2, r.Y + r.Height / 2);
        dc.FillRoundedRectangle(rr, _p.Voll(ctx, Theme.FromHex(0x050A18, 0.97f)));
        _p.Glow(ctx, Innenlicht, mitte, r.Width * 0.6f, r.Height * 0.6f, 1);
        dc.FillRoundedRectangle(rr, _p.Linear(ctx, NischenSchatten, new Vector2(r.X, r.Y), new Vector2(r.X, r.Y + r.Height * .45f), 1));
        if (t < 2)
        {
            float eg = Easing.Glocke(t, 0, 0.9f), gr = MathF.Max(r.Width, r.Height) * (0.55f + 0.9f * Easing.OutCubic(t / 0.6f));
            _p.Glow(ctx, Stoss, mitte, gr, gr, eg);
        }

        // At rest sich is 1; during the animation it rises inside the 0.3..0.9 s window, and at 0
        // nothing beyond the dark niche is drawn.
        float sich = t >= 99 ? 1f : Easing.OutCubic(Easing.Fenster(t, 0.3f, 0.9f));
        if (sich <= 0) return;
        bool mitText = r.Height > 62 && d.Kurz.Length > 0;
        float isz = Math.Clamp(MathF.Min(r.Width, r.Height) * 0.34f, 14, 34);
        // During reveal the icon grows from 0.6 of its size with an added sine bump; at sich = 0.5
        // it is 0.8 + 0.12 = 0.92 of full size.
        float s = isz * (sich < 1 ? 0.6f + 0.4f * sich + 0.12f * MathF.Sin(sich * MathF.PI) : 1);
        // When a text line fits (door taller than 62 px and a shortened reward exists), the icon
        // moves up to leave room below it.
        float iy = mitText ? mitte.Y - s * 0.75f : mitte.Y - s / 2;
        Icon.DrawAt(ctx, mitte.X - s / 2, iy, s, IconTone.Accent, d.Icon);
        if (mitText)
            dc.DrawText(d.Kurz, _fmtKlein, new Rect(r.X + 4, iy + s + 3, r.Width - 8, 16), _p.Voll(ctx, new Color4(0.86f, 0.92f, 1f, sich)));
        dc.DrawText(Zahlen[tag], _fmtKlein, new Rect(r.X + 4, r.Y + 4, 22, 16), _p.Voll(ctx, new Color4(0.6f, 0.7f, 0.85f, 0.7f * sich)));
    }

    /// <summary>
    /// Open angle in radians: cos(1.75) ≈ −0.18, so a fully open flap shows its back side.
    /// </summary>
    private const float OffenWinkel = 1.75f;
    private void Fluegel(UiContext ctx, RectangleF r, int tag, float winkel, Matrix3x2 basis)
    {
        ID2D1DeviceContext dc = ctx.Dc;
        // Flaps hinge on the left edge, or on the right for days divisible by 3.
        bool optRechts = (tag % 3 == 0);
        float dreh = optRechts ? r.Right : r.X, mitte = r.Y + r.Height / 2;
        float c = MathF.Cos(winkel), s = MathF.Sin(winkel);
        int richtung = (optRechts ? -1 : 1) * (c >= 0 ? 1 : -1);
        // Horizontal scale by cos fakes a 3D swing around the hinge; negative cos mirrors the flap
        // past the hinge. The skew, whose sign flips with hinge side and facing, slants the flap
        // as it turns.
        dc.Transform = Matrix3x2.CreateTranslation(-dreh, -mitte) *
                       Matrix3x2.CreateScale(c, 1 + 0.1f * s) * Matrix3x2.CreateSkew(0, -richtung * 0.16f * s) *
                       Matrix3x2.CreateTranslation(dreh, mitte) * basis;
        float rad = Radius(tag);
        var rr = new RoundedRectangle(r, rad, rad);
        // While the front still faces the viewer it is redrawn and darkened by up to 0.55 as it
        // turns away; past that the back is drawn as paper lightened 25% toward white and then
        // shaded.
        if (c > 0.02f)
        {
            Front(ctx, r, tag, "claimed", false);
            dc.FillRoundedRectangle(rr, _p.Voll(ctx, new Color4(0, 0, 0, .55f * s)));
        }
        else
        {
            Color4 papier = Theme.FromHex(PapierFarben[(tag * 7) % PapierFarben.Length]);
            dc.FillRoundedRectangle(rr, _p.Voll(ctx, new Color4(papier.R + (1 - papier.R) * 0.25f, papier.G + (1 - papier.G) * 0.25f, papier.B + (1 - papier.B) * 0.25f, 1)));
            dc.FillRoundedRectangle(rr, _p.Voll(ctx, new Color4(0, 0, 0, 0.18f + 0.22f * s)));
            dc.DrawRoundedRectangle(rr, _p.Voll(ctx, new Color4(0, 0, 0, 0.5f)), 1);
        }
        dc.Transform = basis;
    }

    private void Lichterkette(UiContext ctx, double now, bool ambient)
    {
        ID2D1DeviceContext dc = ctx.Dc;
        var draht = _p.Voll(ctx, new Color4(0.42f, 0.5f, 0.66f, 0.55f));
        for (int i = 1; i < _draht.Length; i++)
            dc.DrawLine(_draht[i - 1], _draht[i], draht, 1.2f);
        for (int i = 0; i < _birnen.Length; i++)
        {
            Vector2 p = _birnen[i];
            // With ambient effects each bulb pulses at its own rate and phase; without them all
            // glow at a steady 0.85.
            float pulse = ambient ? 0.55f + 0.45f * MathF.Sin((float)now * (1.3f + i % 5 * 0.37f) + i * 1.7f) : 0.85f;
            // Bulbs cycle through the four colours by index.
            int matrize = i % Birnen.Length;
            _p.Glow(ctx, Birnen[matrize], p, 11, 11, 0.75f * pulse);
            // Small dark cap above each bulb.
            dc.FillRectangle(new RectangleF(p.X - 1.5f, p.Y - 6, 3, 3), _p.Voll(ctx, new Color4(0.2f, 0.24f, 0.32f, 1)));
            dc.FillEllipse(new Ellipse(p, 2.8f, 3.6f), _p.Voll(ctx, Theme.FromHex(BirnenFarben[matrize], 0.55f + 0.45f * pulse)));
        }
    }

    private void StarteFunken()
    {
        // Nothing is emitted with effects off or without a valid animated day.
        if (Fx.Level == FxLevel.Off || _animTag is < 1 or > 24) return;
        var r = _t[_animTag - 1].R;
        var mitte = new Vector2(r.X + r.Width / 2, r.Y + r.Height / 2);
        // Any sparks still alive from a previous opening are cleared first.
        _funken.Leeren();
        for (int i = 0; i < 40; i++)
        {
            float a = (float)(_rnd.NextDouble() * Math.PI * 2);
            // Speed is 80..280 px/s in a random direction, with 60 px/s extra upward; every third
            // spark is a star and lifetimes are 0.7..1.3 s.
            float v = 80 + (float)_rnd.NextDouble() * 200;
            _funken.Emit(new Partikel.Teil
            {
                X = mitte.X, Y = mitte.Y,
                VX = MathF.Cos(a) * v, VY = MathF.Sin(a) * v - 60,
                Dauer = 0.7f + (float)_rnd.NextDouble() * 0.6f,
                Groesse = 0.9f + (float)_rnd.NextDouble() * 1.6f,
                Farbe = FunkenFarben[i % FunkenFarben.Length],
                Stern = i % 3 == 0,
            });
        }
    }
}
