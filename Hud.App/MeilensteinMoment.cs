using System;
using System.Drawing;
using System.Numerics;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>Kurzes Banner beim Erreichen eines Meilensteins: Titel, Zeile und hochzählende Punkte, dazu ein Hof
/// und Funken, solange Effekte nicht abgeschaltet sind. Nach Ablauf hat das Widget die Höhe 0.</summary>
internal sealed class MeilensteinMoment : Widget
{
    private readonly SzenenPinsel _p = new();

    // Funken (Partikel): steigen von der unteren Kante auf.
    private readonly Partikel _funken = new(60) { Schwerkraft = -40f, Bremse = 0.6f, Wackeln = 14f };
    /// <summary>
    /// A fixed seed gives the same spark pattern on every run.
    /// </summary>
    private readonly Random _rnd = new(11);
    private string _zeile = ""; private long _punkte; private uint _farbe = 0xFF8A2A;
    /// <summary>
    /// _start at -100 makes the age far beyond Dauer, so the banner has height 0 before the first
    /// Zeige.
    /// </summary>
    private double _start = -100, _lastT = -1;
    private bool _startWartet;
    private const float Dauer = 4.5f, H = 70f;

    // Hof hinter dem Banner und Farbverlauf der Funken.
    private static readonly GradientStop[] Hof = SzenenPinsel.Stops(
        (0f, 0xFF8A2Au, 0.45f), (1f, 0xFF8A2Au, 0f));
    private static readonly GradientStop[] Funke = SzenenPinsel.Stops(
        (0f, 0xFFB347u, 0.70f), (1f, 0xFF7A1Au, 0f));

    public void Zeige(string zeile, long punkte, uint farbe)
    {
        _zeile = zeile; _punkte = punkte; _farbe = farbe;
        _startWartet = true;   // Start erst beim nächsten Measure aus der Render-Zeit
    }

    private float Alter(UiContext ctx) => (float)(ctx.Time - _start);

    // Nach Ablauf Höhe 0, damit das Banner keinen Platz mehr belegt.
    public override void Measure(UiContext ctx, SizeF available)
    {
        // The start time is taken from render time here, not in Zeige. Old sparks are cleared on
        // each new show.
        if (_startWartet) { _startWartet = false; _start = ctx.Time; _funken.Leeren(); }
        Desired = new SizeF(available.Width, Alter(ctx) < Dauer ? H : 0f);
    }

    public override void Draw(UiContext ctx)
    {
        float t = Alter(ctx);
        // dt is capped at 0.05 s, so a long gap between frames cannot make sparks jump or spawn in
        // a burst. The first frame uses 0. _lastT is updated before the early return, so timing
        // stays current while the banner is hidden.
        float dt = _lastT < 0 ? 0f : (float)Math.Min(0.05, ctx.Time - _lastT); _lastT = ctx.Time;
        if (t >= Dauer || Bounds.Height < 1) return;
        // Fade-in window from 0 to 0.3 s, multiplied by fade-out window from 4.0 s to Dauer.
        float life = Easing.Fenster(t, 0f, 0.3f) * (1f - Easing.Fenster(t, 4.0f, Dauer));
        var dc = ctx.Dc;
        dc.PushAxisAlignedClip(Bounds, AntialiasMode.PerPrimitive);
        ctx.FillRounded(Bounds, 12f, Theme.FromHex(0x15121C, 0.95f * life));

        // Hof und Funken nur mit Effekten.
        if (Fx.Level != FxLevel.Still)
        {
            _p.Glow(ctx, Hof, new Vector2(Bounds.X + Bounds.Width / 2, Bounds.Bottom), Bounds.Width * 0.45f, H, life);
            // Neue Funken nur in den ersten 2.6 s.
            if (t < 2.6f) for (int i = 0; i < 2; i++)
                if (_rnd.NextDouble() < dt * 14) _funken.Emit(new Partikel.Teil
                {
                    X = Bounds.X + Bounds.Width * (0.25f + 0.5f * (float)_rnd.NextDouble()), Y = Bounds.Bottom - 4,
                    VX = ((float)_rnd.NextDouble() - 0.5f) * 30, VY = -40 - (float)_rnd.NextDouble() * 50,
                    Dauer = 1.1f + (float)_rnd.NextDouble(), Groesse = 0.9f + (float)_rnd.NextDouble() * 1.3f,
                    Phase = (float)_rnd.NextDouble() * 6.28f,
                    Farbe = Theme.FromHex(i == 0 ? 0xFFD27Au : 0xFF8A2Au)
                });
            _funken.Schritt(dt, ctx.Time); _funken.Zeichne(ctx, _p, Funke);
        }

        ctx.DrawRounded(Bounds, 12f, Theme.FromHex(_farbe, 0.65f * life), 1.5f);
        // Without effects the full points show at once. Otherwise they count up between 0.2 and
        // 1.1 s.
        long gezeigt = (long)MathF.Round(_punkte * (Fx.Level != FxLevel.Still ? Easing.OutCubic(Easing.Fenster(t, 0.2f, 1.1f)) : 1f));
        ctx.DrawText(I18n.T("fb.momentTitel"), FontRole.Heading, new RectangleF(Bounds.X + 18, Bounds.Y + 10, Bounds.Width - 140, 26), Theme.FromHex(0xFFD27A, life));
        ctx.DrawText(_zeile, FontRole.Small, new RectangleF(Bounds.X + 18, Bounds.Y + 40, Bounds.Width - 140, 18), Theme.FromHex(0xFFE2B0, life));
        string zahl = "+" + I18n.FmtInt(gezeigt);
        float zw = ctx.MeasureText(zahl, FontRole.Score).Width;
        ctx.DrawText(zahl, FontRole.Score, new RectangleF(Bounds.Right - zw - 20, Bounds.Y + 20, zw + 4, 32), Theme.FromHex(0xFFD27A, life));
        dc.PopAxisAlignedClip();
    }
}
