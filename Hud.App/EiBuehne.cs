/*
 * Drives an egg-hatching stage through its Phase values. In Ruhe, clicks count hits: five hits, or
 * a single hit at the Still effect level, switch to Warten and raise Oeffnen. Platzen then starts
 * Show, and the next Draw seeds the splinters, the particle burst and the start time. Draw moves
 * Show on to Karte once ShowDauer has passed, and Erfolg adds a scale pulse and a second burst.
 * _now is written only in Draw, so OnClick and Erfolg stamp their times with the last frame's
 * time.
 */
using System;
using System.Drawing;
using System.Numerics;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>
/// Bühne für das Ei: antippen, aufbrechen, Karte des geschlüpften Tiers zeigen
/// </summary>
internal sealed class EiBuehne : Widget
{
    /// <summary>
    /// Leer has no egg, Ruhe is clickable, Warten follows the last hit, Show plays the break
    /// animation, Karte shows the card, and Erfolg marks the hatched state.
    /// </summary>
    public enum Phase
    {
        Leer,
        Ruhe,
        Warten,
        Show,
        Karte,
        Erfolg
    }

    public Phase Zustand { get; private set; }
    /// <summary>
    /// Raised from OnClick when the hit threshold is reached; the stage then stays in Warten until
    /// another state method is called.
    /// </summary>
    public Action? Oeffnen;

    /// <summary>Garage voll – Holen-Eier zum Öffnen gesperrt</summary>
    public bool Gesperrt;

    private string _size = "small";
    private string _art = "";
    private string _zeile = "";
    private int _treffer;
    /// <summary>
    /// Starts at -10 so the first frame's shake age, 0 - (-10) = 10 s, is far past the 0.45 s jolt
    /// window and the egg does not twitch.
    /// </summary>
    private double _wackel = -10;
    private double _start;
    private double _now;
    /// <summary>
    /// -1 means no previous frame, so the first dt is 0.
    /// </summary>
    private double _lastT = -1;
    /// <summary>
    /// Setup is deferred to Draw, which knows the current time and Bounds.
    /// </summary>
    private bool _startWartet;
    private readonly SzenenPinsel _p = new();
    private readonly Partikel _glut = new(80){Schwerkraft = -45, Bremse = .5f, Wackeln = 16};
    /// <summary>
    /// The fixed seed makes splinter and burst layouts repeat identically for each new instance.
    /// </summary>
    private readonly Random _rnd = new(5);
    /// <summary>
    /// One entry per shell splinter: its offset from the centre, its total spin and its size.
    /// </summary>
    private readonly (Vector2 dir, float spin, float len)[] _splitter = new (Vector2, float, float)[14];

    private const float Hoehe = 300;

    private static readonly GradientStop[] Grund = SzenenPinsel.Stops((0, 0x0B0A10, .97f), (.7f, 0x15121C, .97f), (1, 0x1D1720, .97f));
    private static readonly GradientStop[] Glut = SzenenPinsel.Stops((0, 0xFF8A2A, .7f), (.5f, 0xFF5A10, .22f), (1, 0xFF5A10, 0f));
    private static readonly GradientStop[] Bloom = SzenenPinsel.Stops((0, 0xFFFFFF, .95f), (.3f, 0xFFD9A0, .6f), (1, 0xFF8A2A, 0));
    private static readonly GradientStop[] Saeule = SzenenPinsel.Stops((0, 0x3B8CFF, 0f), (.35f, 0x3B8CFF, .45f), (.5f, 0xEAF3FF, .95f), (.65f, 0x3B8CFF, .45f), (1, 0x3B8CFF, 0f));
    private static readonly GradientStop[] Funke = SzenenPinsel.Stops((0, 0xFFB347, .7f), (1, 0xFF7A1A, 0));
    private static readonly Color4[] GlutFarben = { Theme.FromHex(0xFFB347, 1f), Theme.FromHex(0xFF7A1A, 1f), Theme.FromHex(0xFFD27A, 1f) };
    /// <summary>
    /// Length of the Show phase in seconds.
    /// </summary>
    private const float ShowDauer = 1.6f;

    /// <summary>
    /// Resets hits and particles; offen jumps straight to the card and skips the egg.
    /// </summary>
    public void Zeige(string size, bool offen, string art, string zeile)
    {
        _size = size; _art = art; _zeile = zeile;
        _treffer = 0;
        _glut.Leeren();
        Zustand = offen ? Phase.Karte : Phase.Ruhe;
    }

    public void Leeren()
    {
        Zustand = Phase.Leer;
        _glut.Leeren();
    }

    /// <summary>
    /// Does not set _start; Draw does that through _startWartet.
    /// </summary>
    public void Platzen(string art, string zeile)
    {
        _art = art;_zeile = zeile;
        Zustand = Phase.Show;
        _startWartet = true;
    }

    public void Zurueck()
    {
        Zustand = Phase.Ruhe;
        // Caps hits at 4, so after returning from the threshold of 5, one more click reaches 5 and
        // raises Oeffnen again.
        _treffer = Math.Min(_treffer, 4);
    }

    public void Erfolg()
    {
        Zustand = Phase.Erfolg;
        // t restarts at 0 here, which drives the card's scale pulse in Draw.
        _start = _now;
        Ausbruch(new Vector2(Bounds.Width / 2, Bounds.Height * .45f), 40);
    }

    public override bool Interactive => Zustand == Phase.Ruhe && !Gesperrt;

    public override void OnClick()
    {
        if (!Interactive) return;
        _treffer++;
        _wackel = _now;
        // At the Still level the first click opens the egg.
        if (_treffer >= 5 || Fx.Level == FxLevel.Still)
        {
            // Pins the count at the threshold even when a single Still click triggered it.
            _treffer = 5;
            Zustand = Phase.Warten;
            _start = _now;
            Oeffnen?.Invoke();
        }
    }

    /// <summary>
    /// Width is at least 320, and height is fixed at Hoehe.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(Math.Max(320, available.Width), Hoehe);

    private void Ausbruch(Vector2 c, int n)
    {
        // The Still level emits no particles.
        if (Fx.Level == FxLevel.Still) return;
        for (var i = 0; i < n; i++)
        {
            // Angles centre on -π/2, which points up with y pointing down, and spread ±1.4 rad;
            // speeds range from 80 to 280.
            var winkel = -MathF.PI / 2 + ((float)_rnd.NextDouble() - .5f) * 2.8f;
            var v = 80 + (float)_rnd.NextDouble() * 200;
            _glut.Emit(new Partikel.Teil
            {
                X = c.X, Y = c.Y,
                VX = MathF.Cos(winkel) * v, VY = MathF.Sin(winkel) * v,
                Dauer = 1f + (float)_rnd.NextDouble() * 1.3f,
                Groesse = .9f + (float)_rnd.NextDouble() * 1.7f,
                Phase = (float)_rnd.NextDouble() * 6.28f,
                Farbe = GlutFarben[i % GlutFarben.Length],
                Stern = i % 6 == 0
            });
        }
    }

    public override void Draw(UiContext ctx)
    {
        _now = ctx.Time;
        // dt is clamped to 0.05 s so a stalled frame cannot make particles jump.
        var dt = _lastT < 0 ? 0f : Math.Min(.05f, (float)(_now - _lastT));
        _lastT = _now;
        var w = Bounds.Width;
        var h = Bounds.Height;
        var mitte = new Vector2(w / 2, h * .45f);

        if (_startWartet)
        {
            _startWartet = false;
            _start = Fx.Level == FxLevel.Still ? _now - ShowDauer : _now;
            // Splitter
            for (var i = 0; i < _splitter.Length; i++)
            {
                // The 14 splinters sit about 25.7° apart with up to 0.3 rad of jitter; their
                // offsets fall on an ellipse 90–190 wide and 70–150 high, lifted by 40, with spin
                // ±5 and size 6–14.
                var a = i * MathF.PI * 2 / _splitter.Length + (float)_rnd.NextDouble() * .3f;
                _splitter[i] = (new Vector2(MathF.Cos(a) * (90 + (float)_rnd.NextDouble() * 100),
                                            MathF.Sin(a) * (70 + (float)_rnd.NextDouble() * 80) - 40),
                                ((float)_rnd.NextDouble() - .5f) * 10, 6 + (float)_rnd.NextDouble() * 8);
            }
            Ausbruch(mitte, 60);
        }

        // Time since _start; in Ruhe it is stale, but there only Warten's tremble reads it.
        var t = (float)(_now - _start);
        if (Zustand == Phase.Show && t >= ShowDauer) Zustand = Phase.Karte;

        var dc = ctx.Dc;
        var alt = dc.Transform;
        // The clip uses screen Bounds before the translation makes all later drawing local; both
        // are undone in reverse order at the end.
        dc.PushAxisAlignedClip(Bounds, AntialiasMode.PerPrimitive);
        dc.Transform = Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y) * alt;

        dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(0, 0, w, h), 14, 14),
            _p.Linear(ctx, Grund, Vector2.Zero, new Vector2(0, h)));

        // Glow, der hinter dem Ei atmet
        var gr = new Vector2(w / 2, h - 40);
        // Warten holds the glow at a steady 0.8; otherwise it breathes on a 4 s cycle.
        _p.Glow(ctx, Glut, gr, w * .30f, 50, Zustand == Phase.Warten ? .8f : .3f + .2f * Fx.Atem(_now, 4f));
        dc.FillEllipse(new Vortice.Direct2D1.Ellipse(gr + new Vector2(0, 8), 120, 14), _p.Voll(ctx, Theme.FromHex(0x2A2530, .95f)));

        var beschriftung = "";
        switch (Zustand)
        {
            case Phase.Leer:
                beschriftung = I18n.T("ei.keine");
                break;
            case Phase.Ruhe:
            case Phase.Warten:
            {
                var wackel = (float)(_now - _wackel);
                // The jolt is a fast sine whose amplitude falls linearly from 0.14 to 0 over the
                // 0.45 s after the last click.
                var ruck = Fx.Level != FxLevel.Still && wackel < .45f ? MathF.Sin(wackel * 38) * .14f * (1 - wackel / .45f) : 0;
                // Warten replaces the click jolt with a constant small tremble.
                if (Zustand == Phase.Warten && Fx.Level != FxLevel.Still) ruck = MathF.Sin(t * 40) * .05f;
                var hub = Fx.Ambient && Zustand == Phase.Ruhe ? MathF.Sin((float)_now * 1.6f) * 3 : 0;
                EiZeichner.Zeichne(ctx, _p, _size, mitte + new Vector2(0, hub), 120, ruck, _treffer, Gesperrt ? .55f : 1f, _now);
                // Priority runs locked, then opening, then first hint, then remaining hits; after
                // 2 hits the label reads 5 - 2 = 3.
                beschriftung = Gesperrt ? I18n.T("ei.garageVoll")
                             : Zustand == Phase.Warten ? I18n.T("ei.oeffnet")
                             : _treffer == 0 ? I18n.T(Fx.Level != FxLevel.Still ? "ei.klick" : "ei.klickEins") : string.Format(I18n.T("ei.noch"), 5 - _treffer);
                break;
            }
            case Phase.Show:
                Show(ctx, t, w, h, mitte);
                break;
            case Phase.Karte:
                Karte(ctx, mitte, 1, 1, false);
                beschriftung = I18n.T("ei.waehle");
                break;
            case Phase.Erfolg:
                Karte(ctx, mitte, 1, 1 + .04f * Easing.Glocke(t, 0, .6f), true);
                beschriftung = I18n.T("ei.geschluepft");
                break;
        }

        // Particles keep stepping while any are alive, and for the whole of Show.
        if (_glut.Aktiv > 0 || Zustand == Phase.Show) { _glut.Schritt(dt, _now); _glut.Zeichne(ctx, _p, Funke); }

        if (beschriftung.Length > 0)
        {
            var bw = ctx.MeasureText(beschriftung, FontRole.Caption, float.MaxValue).Width;
            // Only a locked egg at rest gets the warning colour.
            ctx.DrawText(beschriftung, FontRole.Caption, new RectangleF((w - bw) / 2, h - 24, bw + 4, 18), Gesperrt && Zustand == Phase.Ruhe ? ctx.Theme.Warn : new Color4(.8f, .77f, .86f, .9f));
        }

        dc.Transform = alt;
        dc.PopAxisAlignedClip();
    }

    private void Show(UiContext ctx, float t, float w, float h, Vector2 mitte)
    {
        var dc = ctx.Dc;
        // The light column fades in and out between 0.1 s and 2.2 s.
        var b = Easing.Glocke(t, .1f, 2.2f);
        if (b > 0)
        {
            // Half width is 7% of w plus up to 5% at the bulge; for w = 400 it grows from 28 to
            // 48.
            var brWert = w * .07f + w * .05f * Easing.Glocke(t, .1f, .8f);
            var halb = new RectangleF(mitte.X - brWert, 0, 2 * brWert, h);
            dc.FillRectangle(halb, _p.Linear(ctx, Saeule, new Vector2(halb.X, 0), new Vector2(halb.Right, 0), b));
        }

        // Bloom hinter dem Ei
        _p.Glow(ctx, Bloom, mitte, w * (.2f + .45f * Easing.Fenster(t, 0, .5f)), h * .8f, Easing.Glocke(t, 0, .7f) * .9f);

        // Schalenreste wegdrehen
        if (t < .9f && Fx.Level != FxLevel.Still)
        {
            // Splinters fly only for the first 0.9 s: u eases them outward, colour fades linearly,
            // and the 120·t² term adds a falling drop.
            var u = Easing.OutCubic(t / .9f);
            var col = Theme.FromHex(EiZeichner.Grundfarbe(_size), 1 - t / .9f);
            var glasKanteEinbrandFarb = Theme.FromHex(0xFFDCA0, .5f * (1 - t / .9f));
            var alt = dc.Transform;
            foreach (var (d, spin, len) in _splitter)
            {
                // Rotation comes first so each splinter spins about its own centre before it is
                // moved.
                dc.Transform = Matrix3x2.CreateRotation(spin * u) * Matrix3x2.CreateTranslation(mitte + d * u + new Vector2(0, 120 * t * t)) * alt;
                // A fresh path is built for every splinter on every frame and disposed at the end
                // of the iteration.
                using var p = ctx.D2dFactory.CreatePathGeometry();
                using (var s = p.Open())
                {
                    s.BeginFigure(new Vector2(-len, -len * .4f), FigureBegin.Filled);
                    s.AddLine(new Vector2(len * .8f, -len * .7f));
                    s.AddLine(new Vector2(len * .2f, len * .8f));
                    s.EndFigure(FigureEnd.Closed);
                    s.Close();
                }
                dc.FillGeometry(p, _p.Voll(ctx, col));
                dc.DrawGeometry(p, _p.Voll(ctx, glasKanteEinbrandFarb), 1);
            }
            dc.Transform = alt;
        }

        // Between 0.45 s and ShowDauer the card rises from 70 px below; a·1.5 brings alpha to full
        // at two thirds of the way, while scale goes from 0.85 to 1.
        var a = Easing.OutCubic(Easing.Fenster(t, .45f, ShowDauer));
        if (a > 0)
        {
            // Karte steigt von unten in die Mitte
            var hub = Vector2.Lerp(mitte + new Vector2(0, 70), mitte, a);
            Karte(ctx, hub, MathF.Min(1, a * 1.5f), .85f + .15f * a, false);
        }
    }

    private void Karte(UiContext ctx, Vector2 c, float alpha, float scale, bool fertig)
    {
        var dc = ctx.Dc;
        var alt = dc.Transform;
        // Scaling about c keeps the card centred while it grows.
        dc.Transform = Matrix3x2.CreateScale(scale, c) * alt;

        // The card is 270×168 and centred on c.
        var kartenRechteck = new RectangleF(c.X - 135, c.Y - 84, 270, 168);

        // Goldener Schimmerrand
        var gold = fertig ? 0xFFD27Au : 0xFF8A2Au;
        var puls = .7f + .3f * Fx.Pulse(_now, 3);
        // Three halos, each wider and fainter further out, all pulsing together.
        foreach (var (ex, bw, op) in new[] { (3f, 6f, .35f), (9f, 10f, .14f), (17f, 14f, .06f) })
            dc.DrawRoundedRectangle(new RoundedRectangle(RectangleF.Inflate(kartenRechteck, ex, ex), 14 + ex, 14 + ex), _p.Voll(ctx, Theme.FromHex(gold, op * puls * alpha)), bw);
        dc.FillRoundedRectangle(new RoundedRectangle(kartenRechteck, 14, 14), _p.Voll(ctx, Theme.FromHex(0x100E16, .96f * alpha)));

        // Bild oben, Text darunter
        var bildRechteck = new RectangleF(kartenRechteck.X + 6, kartenRechteck.Y + 6, 258, 96);
        var img = ctx.Images.Get(DinoBild.Url(_art));
        // Shows a paw icon while the image is unavailable.
        if (img != null) KapselBuehne.Cover(ctx, img, bildRechteck, alpha);
        else Icon.DrawAt(ctx, bildRechteck.X + (bildRechteck.Width - 30) / 2, bildRechteck.Y + 33, 30, IconTone.Muted, "paw");

        var name = string.Format(I18n.T("ei.juvi"), DinoBild.Kurz(_art));
        var nb = ctx.MeasureText(name, FontRole.BodyBold, float.MaxValue).Width;
        ctx.DrawText(name, FontRole.BodyBold, new RectangleF(c.X - nb / 2, kartenRechteck.Y + 108, nb + 4, 26), new Color4(.95f, .96f, 1, alpha));
        var zb = ctx.MeasureText(_zeile, FontRole.Caption, float.MaxValue).Width;
        ctx.DrawText(_zeile, FontRole.Caption, new RectangleF(c.X - zb / 2, kartenRechteck.Y + 138, zb + 4, 16), Theme.FromHex(0xFFD27A, alpha));

        // Außenrand der Karte
        dc.DrawRoundedRectangle(new RoundedRectangle(kartenRechteck, 14, 14), _p.Voll(ctx, Theme.FromHex(0xFFD9A0, .8f * alpha)), 1.5f);
        dc.Transform = alt;
    }
}
