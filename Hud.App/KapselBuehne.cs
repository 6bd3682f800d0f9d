/*
 * Draws a fixed-height animated stage around a two-shell capsule and moves it through four phases:
 * idle, loading, a timed show of Dauer seconds, and a success card. The public calls only change
 * the phase, the name, the image URL and the start time. Everything visible is derived in Draw
 * from t = _now - _start, so moving _start is how the show is started or skipped. Erfolg only sets
 * a flag, which the next Draw turns into a start time and a particle burst. The two particle pools
 * are stepped and drawn after the phase content, so they keep animating after the show ends.
 */
using System;
using System.Drawing;
using System.Numerics;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>
/// Die Auferstehung als Bühnenstück.
///
/// In Ruhe liegt die Kapsel atmend da. Beim Laden pulst und zittert sie,
/// Funken steigen auf. Bei Erfolg: Ausbruch, Lichtschacht, Beben, die
/// Schalen klappen auseinander, die Karte fährt hoch und der Text
/// erscheint. Klick überspringt die Show bzw. räumt den Erfolg auf.
/// </summary>
internal sealed class KapselBuehne : Widget
{
    /// <summary>
    /// Tints the light shaft, the outer edge of both blooms and the three glow rings around the
    /// card.
    /// </summary>
    public const uint RaBlau = 0x3B8CFF;
    /// <summary>
    /// Length of the show in seconds. Draw switches Show to Erfolg once t reaches it, and both the
    /// click skip and the no-effects start jump there by setting _start to _now - Dauer.
    /// </summary>
    private const float Dauer = 3.2f;
    private const float Hoehe = 300f;

    /// <summary>
    /// Normal cycle: Ruhe, then Laden, then Show, then Erfolg, then back to Ruhe on a click;
    /// Abbruch returns straight to Ruhe.
    /// </summary>
    private enum Phase { Ruhe, Laden, Show, Erfolg }

    private Phase _phase;
    /// <summary>
    /// Copied from ctx.Time at the top of Draw, so OnClick and Laden stamp times using the last
    /// drawn frame.
    /// </summary>
    private double _now;

    public bool Spielt => _phase is Phase.Laden or Phase.Show;

    /// <summary>Show und Erfolg: Klick überspringt bzw. räumt auf.</summary>
    public override bool Interactive => _phase is Phase.Show or Phase.Erfolg;

    public override void OnClick()
    {
        // Skipping puts t at Dauer for the next Draw, which then switches to Erfolg; clearing both
        // pools keeps the skipped burst from lingering over the card.
        if (_phase == Phase.Show)
        {
            _start = _now - Dauer;           // ans Ende vorspulen
            _glut.Leeren(); _asche.Leeren();
        }
        else if (_phase == Phase.Erfolg) _phase = Phase.Ruhe;
    }

    private double _start = -10;
    private string _name = "", _url = "", _art = "";

    /// <summary>Die Art unter dem Cursor: das Abbild am Kapselplatz in ihren Farben.</summary>
    public void Vorschau(string name, string art)
    {
        // Previews only while idle, so hovering cannot overwrite the name or image of a running
        // show or success card.
        if (_phase != Phase.Ruhe) return;
        _name = name;
        // The name is always taken, but the URL is only rebuilt when the kind actually changes.
        if (art == _art) return;
        _art = art; _url = DinoBild.Url(art);
    }

    /// <summary>Vorhang auf - ohne Rücksicht.</summary>
    public void Laden(string name, string art)
    {
        // Unlike Vorschau there is no phase check, so this restarts the loading animation from any
        // phase, even in the middle of a show.
        _name = name;
        _art = art; _url = DinoBild.Url(art);
        _phase = Phase.Laden; _start = _now;
    }

    /// <summary>
    /// Das Ding ist in der Welt. Die Inszenierung startet mit diesem Tick -
    /// startet, nicht mit dem Aufruf: der Aufruf kann aus dem Socket-Thread
    /// kommen, und Partikel laufen nur im Rollkreis.
    /// </summary>
    private bool _startWartet;
    /// <summary>
    /// The start time is left to Draw, which runs on the render thread and sets _start and fires
    /// Ausbruch in the same frame.
    /// </summary>
    public void Erfolg() { _phase = Phase.Show; _startWartet = true; }

    /// <summary>Host wurde doch nicht online - Vorhang, und die Leine ist weg.</summary>
    public void Abbruch() { _phase = Phase.Ruhe; _glut.Leeren(); }

    // -- Layout ----------------------------------------------------------

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(MathF.Max(320, available.Width), Hoehe);

    // -- Zeichnen ----------------------------------------------------------

    private readonly SzenenPinsel _p = new();
    /// <summary>
    /// Glut receives the rising sparks from Nachschub and the upward fan from Ausbruch; Abbruch
    /// clears only this pool.
    /// </summary>
    private readonly Partikel _glut = new(90) { Schwerkraft = -45, Bremse = 0.5f, Wackeln = 18 };
    /// <summary>
    /// Asche is fed only by Ausbruch, as a ring of gray flakes.
    /// </summary>
    private readonly Partikel _asche = new(30) { Schwerkraft = 22, Bremse = 0.8f, Wackeln = 10 };
    /// <summary>
    /// The fixed seed gives every instance the same random sequence of sparks.
    /// </summary>
    private readonly Random _rnd = new(7);
    /// <summary>
    /// Negative means no frame has been drawn yet, so the first frame uses dt = 0.
    /// </summary>
    private double _lastT = -1;
    public long Kapseln = -1; // -1 niemand hat es gemeldet, 0 leer, sonst Anzahl

    private static readonly GradientStop[] Grund = SzenenPinsel.Stops(
        (0, 0x0B0A10, .97f), (.7f, 0x15121C, .97f), (1, 0x1D1720, .97f));
    private static readonly GradientStop[] Glut = SzenenPinsel.Stops(
        (0, 0xFF8A2A, .75f), (.5f, 0xFF5A10, .25f), (1, 0xFF5A10, 0f));
    private static readonly GradientStop[] Kern = SzenenPinsel.Stops(
        (0, 0xFFF1D0, 1), (.35f, 0xFFA040, .85f), (1, 0xFF6010, 0));
    private static readonly GradientStop[] Bloom = SzenenPinsel.Stops(
        (0, 0xFFFFFF, .95f), (.3f, 0xB9D6FF, .6f), (1, RaBlau, 0));
    private static readonly GradientStop[] Saeule = SzenenPinsel.Stops(
        (0, RaBlau, 0), (.35f, RaBlau, .45f), (.5f, 0xEAF3FF, .95f), (.65f, RaBlau, .45f), (1, RaBlau, 0));
    private static readonly GradientStop[] SaeuleKante = SzenenPinsel.Stops(
        (0, 0x000000, .9f), (.25f, 0x000000, 0), (1, 0x000000, 0));
    private static readonly GradientStop[] Funke = SzenenPinsel.Stops(
        (0, 0xFFB347, .7f), (1, 0xFF7A1A, 0));

    // -- Farben und Risse --------------------------------------------------

    // Glutfarben: Bernstein, Orange, Gold, Eisblau
    private static readonly Color4[] GlutFarben = {
        Theme.FromHex(0xFFB347), Theme.FromHex(0xFF7A1A), Theme.FromHex(0xFFD27A), Theme.FromHex(0x9CC5FF) };

    // Risse: von der Mitte nach außen gelesen, in Einheiten des Schalenradius
    private static readonly Vector2[][] Risse =
    {
        new[] { new Vector2(0,0), new Vector2(.35f,-.4f), new Vector2(.15f,-.9f), new Vector2(.55f,-1.5f) },
        new[] { new Vector2(0,0), new Vector2(-.4f,.3f), new Vector2(-.2f,.85f), new Vector2(-.6f,1.3f) },
        new[] { new Vector2(0,0), new Vector2(-.5f,-.25f), new Vector2(-.75f,-.8f) },
    };

    /// <summary>
    /// Created lazily on the first Draw, because a UiContext is needed; they are kept for the
    /// widget's lifetime.
    /// </summary>
    private IDWriteTextFormat _fmtText, _fmtTitel;

    /// <summary>Angesammelte Bruchteile für den Funken-Nachschub.</summary>
    private float _nachschub = 0;

    public override void Draw(UiContext ctx)
    {
        _now = ctx.Time;
        // dt is capped at 50 ms: after a 200 ms stall the particles advance only 0.05 s instead of
        // jumping.
        float dt = _lastT < 0 ? 0 : (float)Math.Min(0.05, _now - _lastT);
        _lastT = _now;

        if (_startWartet)
        {
            _startWartet = false;
            // Ohne Effekte: direkt ans Ende springen, ohne Ausbruch (#115).
            _start = Hud.Ui.Fx.Level != FxLevel.Aus ? _now : _now - Dauer;
            if (Hud.Ui.Fx.Level != FxLevel.Aus) Ausbruch();
        }
        float t = (float)(_now - _start);
        // Runs before any drawing, so the frame that reaches Dauer already draws the success card.
        if (_phase == Phase.Show && t >= Dauer) _phase = Phase.Erfolg;

        _fmtTitel ??= Format(ctx, FontWeight.SemiBold, 20);
        _fmtText  ??= Format(ctx, FontWeight.Regular, 13);

        var d2d = ctx.Dc;
        // The caller's transform is saved here and restored before the clip is popped, so later
        // widgets draw unaffected.
        var basis = ((ID2D1RenderTarget)d2d).Transform;
        // The clip is pushed in the caller's coordinates before any shaking. The background below
        // overshoots by 10 px on every side, which covers the up-to-7 px shake, and the clip trims
        // the rest.
        float w = Bounds.Width, h = Bounds.Height;
        ((ID2D1RenderTarget)d2d).PushAxisAlignedClip(Bounds, AntialiasMode.PerPrimitive);

        // Erdbeben zuerst: die ganze Bühne rüttelt mit, der Hintergrund
        // inklusive; klingt im Fenster ab.
        var beben = Vector2.Zero;
        // Shakes only between t = 0.35 and 0.85. The amplitude starts at 7 px and falls to 0
        // across the window, with the vertical part at 0.6 of it. The offset is folded into the
        // stage translation, so everything drawn afterwards moves with it.
        if (_phase == Phase.Show && Hud.Ui.Fx.Ambient && t is > .35f and < .85f)
        {
            float amp = 7 * (1 - Easing.Fenster(t, .35f, .85f));
            beben = new Vector2(MathF.Sin(t * 57) * amp, MathF.Cos(t * 43) * amp * .6f);
        }
        ((ID2D1RenderTarget)d2d).Transform = Matrix3x2.CreateTranslation(Bounds.X + beben.X, Bounds.Y + beben.Y) * basis;

        // Bühne: weiches Rund mit Verlauf
        ((ID2D1RenderTarget)d2d).FillRoundedRectangle(
            new RoundedRectangle(new RectangleF(-10, -10, w + 20, h + 20), 14, 14),
            _p.Linear(ctx, Grund, new Vector2(0, 0), new Vector2(0, h), 1));

        // Quelle: unten mittig
        var kapsel = new Vector2(w / 2, h - 34);
        // Slow breathing value shared by the idle glow and the idle capsule brightness.
        float atem = Hud.Ui.Fx.Atem(_now, 4f);
        // Brightness of the floor glow: a fast pulse while loading, dimming by up to 0.4 during
        // the last 1.2 s of the show, and a soft breath otherwise.
        float kern = _phase switch
        {
            Phase.Laden => .7f + .3f * MathF.Sin(t * 9),
            Phase.Show  => 1 - .4f * Easing.Fenster(t, 2.0f, Dauer),
            _           => .35f + .2f * atem,
        };
        _p.Glow(ctx, Glut, kapsel, w * .32f, 60, kern);
        d2d.FillEllipse(new Ellipse(kapsel + new Vector2(0, 10), 150, 18),
            _p.Voll(ctx, Theme.FromHex(0x2A2530, .95f)));
        d2d.FillEllipse(new Ellipse(kapsel + new Vector2(-30, 4), 70, 10),
            _p.Voll(ctx, Theme.FromHex(0x37303D, .9f)));

        // Capsule centre. Ausbruch computes the same point independently from Bounds, so the burst
        // starts at the capsule.
        var mitte = new Vector2(w / 2, h * .47f);
        switch (_phase)
        {
            case Phase.Ruhe:
                // Die Kapsel liegt da und atmet; darunter steht, wie viele
                // Kapseln es gibt und wer bereit ist.
                Kapsel(ctx, mitte + new Vector2(0, Fx.Ambient ? MathF.Sin((float)_now * 1.6f) * 3 : 0),
                    0, 0, Kapseln > 0 ? .55f + .25f * atem : .15f, 0);
                // -1 shows the loading text and 0 the no-capsules text. Any positive count shows
                // the ready text, which includes the previewed name, or the fallback text if no
                // name has been set yet.
                string zu = Kapseln < 0 ? Hud.Ui.I18n.T("feed.loading")
                          : Kapseln == 0 ? Hud.Ui.I18n.T("kapsel.keine")
                          : _name.Length > 0 ? string.Format(Hud.Ui.I18n.T("kapsel.bereit"), _name)
                          : Hud.Ui.I18n.T("kapsel.keineToten");
                d2d.DrawText(zu, _fmtText, new Rect(0, h - 26, w, 20),
                    _p.Voll(ctx, new Color4(.75f, .72f, .82f, .9f)));
                break;

            case Phase.Laden:
                // Die Kapsel pulst und zittert, Funken steigen auf
                float lade = Easing.Fenster(t, 0, 1.4f);
                // The wobble angle grows with loading progress, from 0.015 rad to at most 0.065
                // rad, and is zero with effects off.
                float zittern = Hud.Ui.Fx.Level == FxLevel.Aus ? 0 : MathF.Sin(t * 42) * 0.05f * (.3f + lade);
                Kapsel(ctx, mitte, zittern, 0, .7f + .3f * MathF.Sin(t * 12), .55f * lade);
                // Sparks rise from the floor point, not from the capsule centre.
                Nachschub(dt, kapsel, 18);
                break;

            case Phase.Show:
                Show(ctx, t, w, h, mitte, kapsel, dt);
                break;

            case Phase.Erfolg:
                // Same centre and full scale as the end of the rise in Show, so the switch to
                // Erfolg does not make the card jump.
                Karte(ctx, new Vector2(w / 2, h * .42f), 1, 1);
                ErfolgText(ctx, w, h, 1);
                d2d.DrawText(Hud.Ui.I18n.T("kapsel.weiter"), _fmtText,
                    new Rect(0, h - 22, w, 18),
                    _p.Voll(ctx, new Color4(.6f, .58f, .68f, .8f)));
                break;
        }

        // Glut und Asche malen sich noch zu Ende, auch nach der Show
        if (_glut.Aktiv > 0 || _asche.Aktiv > 0 || _phase is Phase.Laden or Phase.Show)
        {
            // Runs whenever either pool still holds particles or the phase emits new ones, which
            // lets sparks die out after Abbruch or after the card appears.
            _glut.Schritt(dt, _now); _asche.Schritt(dt, _now);
            _asche.Zeichne(ctx, _p, null);
            _glut.Zeichne(ctx, _p, Funke);
        }
        ((ID2D1RenderTarget)d2d).Transform = basis;
        ((ID2D1RenderTarget)d2d).PopAxisAlignedClip();
    }

    /// <summary>
    /// Timeline, in seconds of t: until 0.35 the capsule shakes while cracks grow; until 1.1 it
    /// opens and fades; a light shaft lasts from 0.5 to 2.7; the card rises from 0.9 to 2.2; text
    /// fades in from 2.4 to 3.0; sparks are added until 2.6.
    /// </summary>
    private void Show(UiContext ctx, float t, float w, float h, Vector2 mitte, Vector2 boden, float dt)
    {
        var d2d = ctx.Dc;

        // Blitz: heller Schacht über die ganze Höhe, dazu ein Bloom am Boden
        float blitz = Easing.Glocke(t, 0.50f, 2.7f);
        if (blitz > 0)
        {
            // The shaft is 7 % of the width on each side of centre and widens by up to another 6 %
            // during its early part.
            float br = w * 0.07f + w * .06f * Easing.Glocke(t, .5f, 1.2f);
            var band = new RectangleF(mitte.X - br, 0, 2 * br, h);
            d2d.FillRectangle(band, _p.Linear(ctx, Saeule, new Vector2(band.X, 0), new Vector2(band.Right, 0), blitz));
            // A second pass over the same band with a black-to-clear vertical gradient darkens the
            // top of the shaft.
            d2d.FillRectangle(band, _p.Linear(ctx, SaeuleKante, new Vector2(0, 0), new Vector2(0, h * .5f), blitz));
            _p.Glow(ctx, Bloom, boden, br * 2.4f, 30, blitz * .8f);
        }

        // Kapsel: bäumt sich, dann bricht sie
        if (t < 0.35f)
            Kapsel(ctx, mitte, MathF.Sin(t * 60) * 0.07f, 0, 1, .55f + .45f * t / .35f);
        else if (t < 1.10f)
            Kapsel(ctx, mitte, 0, Easing.OutCubic(Easing.Fenster(t, .35f, 1.1f)), 1 - Easing.Fenster(t, .35f, 1.1f), 1);

        // Kernfeuer: Bloom um die Bruchstelle
        float kernFeuer = Easing.Glocke(t, .3f, .95f);
        // The bloom around the breaking point widens from 25 % to 75 % of the width while it peaks
        // and fades.
        _p.Glow(ctx, Bloom, mitte, w * (.25f + .5f * Easing.Fenster(t, .3f, .8f)), h * .9f, kernFeuer * .9f);

        // Karte: fährt vom Boden bis zur Mitte hoch
        float hoch = Easing.OutCubic(Easing.Fenster(t, .9f, 2.2f));
        if (hoch > 0)
        {
            var unten = new Vector2(w / 2, h * .42f);
            // The card starts 60 px below the floor and is fully opaque once the rise passes
            // 0.625; its scale goes from 0.85 to 1.
            Karte(ctx, Vector2.Lerp(boden + new Vector2(0, 60), unten, hoch), Math.Min(1, hoch * 1.6f), .85f + .15f * hoch);
        }

        ErfolgText(ctx, w, h, Easing.Fenster(t, 2.4f, 3.0f));
        // More than twice the loading rate of sparks during the show.
        if (t < 2.6f) Nachschub(dt, boden, 40);
    }

    /// <summary>Funken aus der Quelle, <paramref name="rate"/> je Sekunde.</summary>
    private void Nachschub(float dt, Vector2 boden, float rate)
    {
        // With effects off nothing is accumulated, so switching effects back on does not release a
        // backlog of sparks.
        if (Hud.Ui.Fx.Level == FxLevel.Aus) return;
        _nachschub += dt * rate;
        // Emits every whole spark accumulated so far and keeps the remainder, e.g. dt = 0.05 at 40
        // per second gives exactly 2 sparks.
        while (_nachschub >= 1f)
        {
            _nachschub -= 1f;
            _glut.Emit(new Partikel.Teil
            {
                X = boden.X + ((float)_rnd.NextDouble() - .5f) * 220,
                Y = boden.Y + 4, VX = ((float)_rnd.NextDouble() - .5f) * 20,
                VY = -30 - (float)_rnd.NextDouble() * 50,
                Dauer = 1.4f + (float)_rnd.NextDouble() * 1.4f,
                Groesse = .8f + (float)_rnd.NextDouble() * 1.4f,
                Phase = (float)_rnd.NextDouble() * 6.28f,
                Farbe = GlutFarben[_rnd.Next(3)],
            });
        }
    }

    /// <summary>
    /// Einmaliger Ausbruch aus der Kapselmitte: Glut fächert nach oben,
    /// Asche fliegt rundum.
    /// </summary>
    private void Ausbruch()
    {
        // Despite its name, this is the capsule centre at 47 % of the height, matching mitte in
        // Draw.
        var boden = new Vector2(Bounds.Width / 2, Bounds.Height * .47f);
        // Clearing first means a repeated start never stacks two bursts.
        _glut.Leeren(); _asche.Leeren();
        for (int i = 0; i < 60; i++)
        {
            // Angles lie within ±1.3 rad of straight up, a fan of about 149°, at 90 to 310 px/s.
            float a = -MathF.PI / 2 + ((float)_rnd.NextDouble() - .5f) * 2.6f;
            float v = 90 + (float)_rnd.NextDouble() * 220;
            _glut.Emit(new Partikel.Teil
            {
                X = boden.X, Y = boden.Y, VX = MathF.Cos(a) * v, VY = MathF.Sin(a) * v,
                Dauer = 1.0f + (float)_rnd.NextDouble() * 1.4f,
                Groesse = .9f + (float)_rnd.NextDouble() * 1.8f,
                Phase = (float)_rnd.NextDouble() * 6.28f,
                Farbe = GlutFarben[i % GlutFarben.Length],
                Stern = i % 7 == 0,
            });
        }
        for (int i = 0; i < 30; i++)
        {
            // Ash flies in a full circle at 40 to 160 px/s, shifted 40 px/s upward, in gray tones
            // from 0.35 to 0.6.
            float a = (float)(_rnd.NextDouble() * Math.PI * 2), v = 40 + (float)_rnd.NextDouble() * 120;
            float g = .35f + (float)_rnd.NextDouble() * .25f;
            _asche.Emit(new Partikel.Teil
            {
                X = boden.X, Y = boden.Y, VX = MathF.Cos(a) * v, VY = MathF.Sin(a) * v - 40,
                Dauer = 1.6f + (float)_rnd.NextDouble() * 1.2f,
                Groesse = 1.2f + (float)_rnd.NextDouble() * 1.6f,
                Phase = (float)_rnd.NextDouble() * 6.28f,
                Farbe = new Color4(g, g, g + .03f, .8f),
            });
        }
    }

    // -- Kapsel ------------------------------------------------------------

    /// <summary>
    /// Zwei Schalen um einen glühenden Kern. <paramref name="offen"/> klappt
    /// sie auseinander; solange sie zu ist, gibt es Boden und Risse.
    /// </summary>
    private void Kapsel(UiContext ctx, Vector2 c, float rot, float offen, float kern, float risse)
    {
        var d2d = ctx.Dc;
        var basis = d2d.Transform;
        // Opacity factor of the shells: fully visible when closed, gone when fully open.
        float dicht = 1 - offen;

        // Glut hinter dem Glas, je heller desto weiter offen
        _p.Glow(ctx, Kern, c, 30 + 26 * kern + 60 * offen, 40 + 30 * kern + 60 * offen, Math.Min(1, kern));

        for (int wand = 0; wand < 2; wand++)
        {
            bool links = wand == 0;
            // At offen = 1 the upper shell moves (-18, -90) and turns another -0.7 rad, while the
            // lower shell moves (14, 40) and turns 0.45 rad.
            var lage = links ? new Vector2(-18, -90) * offen : new Vector2(14, 40) * offen;
            float neigung = rot + (links ? -.7f : .45f) * offen;

            // Rotation is about the capsule centre, and the result is applied on top of the stage
            // transform so the shake still applies.
            d2d.Transform = Matrix3x2.CreateRotation(neigung, c)
                          * Matrix3x2.CreateTranslation(lage) * basis;
            // Two pills 46 px wide with 23 px corner radius: the upper one spans c.Y-56 to c.Y+23
            // and the lower one c.Y-23 to c.Y+56, overlapping by 46 px around the centre.
            var seite = links
                ? new RectangleF(c.X - 23, c.Y - 56, 46, 79)
                : new RectangleF(c.X - 23, c.Y - 23, 46, 79);

            var wand46 = new RoundedRectangle(seite, 23, 23);
            // Schalen in Blau, die obere heller
            d2d.FillRoundedRectangle(wand46, _p.Voll(ctx, Theme.FromHex(links ? 0x1D3F7Au : 0x16305Eu, .75f * dicht)));
            // Glut von innen
            d2d.FillRoundedRectangle(wand46, _p.Voll(ctx, Theme.FromHex(0xFF8A2A, .18f * kern * dicht)));
            d2d.DrawRoundedRectangle(wand46, _p.Voll(ctx, Theme.FromHex(0x9CC5FF, .85f * dicht)), 1.6f);
            d2d.FillRoundedRectangle(new RoundedRectangle(new RectangleF(seite.X + 8, seite.Y + 12, 5, seite.Height - 24), 2.5f, 2.5f), _p.Voll(ctx, new Color4(1, 1, 1, .22f * dicht)));
        }

        // The band and the cracks follow only the wobble, not the opening offsets.
        d2d.Transform = Matrix3x2.CreateRotation(rot, c) * basis;

        // Boden und Risse nur, solange die Kapsel zu ist
        if (offen <= 0)
        {
            d2d.FillRoundedRectangle(new RoundedRectangle(new RectangleF(c.X - 26, c.Y - 4, 52, 8), 3, 3), _p.Voll(ctx, Theme.FromHex(0x8F97A8, 1f)));

            // Risse wachsen mit risse von der Mitte aus
            if (risse > 0)
            {
                var br = _p.Voll(ctx, Theme.FromHex(0xFFE2B0, .95f));
                foreach (var riss in Risse)
                {
                    // Each crack is revealed segment by segment. With 4 points and risse = 0.5,
                    // 1.5 segments are due: segment 1 is drawn whole, segment 2 up to its middle,
                    // and segment 3 not at all.
                    for (int i = 1; i < riss.Length && i - 1 < (riss.Length - 1) * risse; i++)
                    {
                        float frac = Math.Min(1, (riss.Length - 1) * risse - (i - 1));
                        // Points are given in units of the shell radius, so they are scaled by 23
                        // px.
                        var a = c + riss[i - 1] * 23;
                        var b = c + Vector2.Lerp(riss[i - 1], riss[i], frac) * 23;
                        d2d.DrawLine(a, b, br, 1.4f);
                    }
                }
            }
        }
        d2d.Transform = basis;
    }

    // -- Heimkarte ---------------------------------------------------------

    private void Karte(UiContext ctx, Vector2 c, float alpha, float scale)
    {
        // Skips all drawing while the card is invisible, e.g. before the rise begins.
        if (alpha <= 0) return;
        var d2d = ctx.Dc;
        var basis = d2d.Transform;
        // Scaling about the card centre keeps it centred while it grows from 0.85 to 1.
        d2d.Transform = Matrix3x2.CreateScale(scale, c) * basis;

        var r = new RectangleF(c.X - 135, c.Y - 79, 270, 158);
        float puls = 0.7f + 0.3f * Hud.Ui.Fx.Pulse(_now, 3f);
        // Three halo rings, 3, 9 and 17 px outside the card, with stroke widths 6, 10 and 14 and
        // fading strengths, all pulsing together.
        foreach (var (d, b, k) in new[] { (3f, 6f, 0.35f), (9f, 10f, 0.14f), (17f, 14f, 0.06f) })
            d2d.DrawRoundedRectangle(new RoundedRectangle(RectangleF.Inflate(r, d, d), 14 + d, 14 + d),
                _p.Voll(ctx, Theme.FromHex(RaBlau, k * puls * alpha)), b);
        d2d.FillRoundedRectangle(new RoundedRectangle(r, 14, 14),
            _p.Voll(ctx, Theme.FromHex(0x100E16, .96f * alpha)));

        var bild = new RectangleF(r.X + 6, r.Y + 6, 258, 100);
        // Until the image cache returns a bitmap for _url, a paw icon is drawn in the image area.
        if (ctx.Images.Get(_url) is { } bmp) Cover(ctx, bmp, bild, alpha);
        else Hud.Ui.Icon.DrawAt(ctx, bild.X + (bild.Width - 30) / 2, bild.Y + 35, 30, IconTone.Steel, "paw");

        d2d.DrawText(_name, _fmtTitel, new Rect(r.X + 8, r.Y + 112, 254, 34),
            _p.Voll(ctx, new Color4(0.95f, 0.96f, 1f, alpha)));
        d2d.DrawRoundedRectangle(new RoundedRectangle(r, 14, 14),
            _p.Voll(ctx, Theme.FromHex(0x9CC5FF, .9f * alpha)), 1.5f);

        d2d.Transform = basis;
    }

    /// <summary>
    /// Das Bild füllt die Kachel aus und beschneidet sich selbst,
    /// statt gestaucht zu werden.
    /// </summary>
    public static void Cover(UiContext ctx, ID2D1Bitmap bmp, RectangleF ziel, float opacity)
    {
        float bw = bmp.Size.Width, bh = bmp.Size.Height;
        // Uses the larger scale so the bitmap covers the whole target and only the centre of the
        // source is shown. For a 400×200 bitmap in 258×100, s = 0.645, giving a source rectangle
        // of about 400×155 at y = 22.5, so the top and bottom are cropped.
        float s = MathF.Max(ziel.Width / bw, ziel.Height / bh);
        float w = ziel.Width / s, h = ziel.Height / s;
        ctx.Dc.DrawBitmap(bmp, new Rect(ziel.X, ziel.Y, ziel.Width, ziel.Height),
            opacity, BitmapInterpolationMode.Linear, new Rect((bw - w) / 2, (bh - h) / 2, w, h));
    }

    private void ErfolgText(UiContext ctx, float w, float h, float a)
    {
        // Alpha 0 skips the text, which keeps it hidden before 2.4 s of the show.
        if (a <= 0) return;
        ctx.Dc.DrawText(string.Format(Hud.Ui.I18n.T("kapsel.auferstanden"), _name), _fmtText, new Rect(0, h - 58, w, 22),
            _p.Voll(ctx, new Color4(1, .85f, .62f, a)));
    }

    private static IDWriteTextFormat Format(UiContext ctx, FontWeight gewicht, float groesse)
    {
        // Centred both horizontally and vertically, so every DrawText call here centres its text
        // in the given rectangle.
        var f = ctx.DWrite.CreateTextFormat("Segoe UI", gewicht, FontStyle.Normal, FontStretch.Normal, groesse);
        f.TextAlignment = TextAlignment.Center;
        f.ParagraphAlignment = ParagraphAlignment.Center;
        return f;
    }
}
