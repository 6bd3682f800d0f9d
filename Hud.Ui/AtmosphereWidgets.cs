/*
 * Draws HUD decoration and a feed row, with every effect gated by the static Fx settings. FeedItem
 * lays out a category icon, an optional label, the text and a right-aligned relative-time badge.
 * Flammen keeps a pool of short-lived flame tongues and uses Rand to place each one by its
 * position and outward normal on a rounded rectangle. VorschauKachel combines Fx.Aura, Fx.Pulse
 * and its own Flammen instance into a preview. Himmel keeps flicker timers and spark positions
 * between calls, so they advance only when Draw runs. Galaktisch swaps letters through a lookup
 * table.
 */
using System;

using System.Collections.Generic;

using System.Drawing;

using System.Numerics;



namespace Hud.Ui;

/// <summary>Support-Feed-Zeile: Kategorie-Icon – Text – relative Zeit.

/// Ungelesene tragen einen Akzentstreifen links.</summary>

public sealed class FeedItem : Widget

{

    /// <summary>
    /// Key looked up in Meta; any unknown key falls back to the tool icon with the system label.
    /// </summary>
    public string Cat;

    public string Text;

    /// <summary>
    /// Unix time in milliseconds, compared against the current UTC time in FmtAgo.
    /// </summary>
    public long Ts;

    /// <summary>
    /// When set, the row shows a left accent strip instead of the outline.
    /// </summary>
    public bool Unread;

    /// <summary>
    /// Compact rows are 34 px high instead of 42, use a 15 px icon instead of 17, and hide the
    /// category label.
    /// </summary>
    public bool Compact;



    public FeedItem(string cat, string text, long ts, bool unread = false, bool compact = false)

    {

        Cat = cat;

        Text = text;

        Ts = ts;

        Unread = unread;

        Compact = compact;

    }



    /// <summary>Kategorie → (Icon, Tönung, Label-Schlüssel).</summary>

    private static (string Icon, IconTone Tone, string Label) Meta(string cat) => cat switch

    {

        "reward"  => ("coin", IconTone.Accent, "feed.cat.reward"),

        "quest"   => ("trophy", IconTone.Warn, "feed.cat.quest"),

        "perk"    => ("gift", IconTone.Accent, "feed.cat.perk"),

        "event"   => ("calendar", IconTone.Accent, "feed.cat.event"),

        "support" => ("chat", IconTone.Accent, "feed.cat.support"),

        _         => ("tool", IconTone.Muted, "feed.cat.system"),

    };



    /// <summary>Relative Zeit: unter einer Minute "jetzt", dann Minuten, Stunden und ab einem Tag Tage.</summary>

    public static string FmtAgo(long tsMs)

    {

        // A future timestamp gives a negative value, which falls under 60 000 and so shows the
        // "now" text.
        var ago = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - tsMs;

        // Integer division truncates, e.g. 150 000 ms shows "2 min" and 3 599 999 ms shows "59
        // min".
        if (ago < 3_600_000) return ago < 60_000 ? I18n.T("feed.now") : $"{ago / 60_000} min";

        // 5 400 000 ms (90 minutes) shows "1 h", because whole hours are truncated.
        if (ago < 86_400_000) return $"{ago / 3_600_000} h";

        return $"{ago / 86_400_000} d";

    }



    private float H => Compact ? 34 : 42;



    public override void Measure(UiContext ctx, SizeF available)

    {

        // Width is at least 200 even when less space is offered; the height depends only on
        // Compact.
        Desired = new SizeF(MathF.Max(available.Width, 200), H);

    }



    public override void Draw(UiContext ctx)

    {

        var t = ctx.Theme;

        var (icon, tone, label) = Meta(Cat);

        float icon_ = Compact ? 15 : 17;

        // The background is filled first so the strip or outline drawn next lies on top of it.
        ctx.FillRounded(Bounds, 8, t.Surface2);

        // The strip is 3 px wide and inset 5 px at top and bottom; unread rows get no outline.
        if (Unread) // ungelesen: Akzentstreifen links

            ctx.FillRounded(new RectangleF(Bounds.X, Bounds.Y + 5, 3, Bounds.Height - 10), 1.5f, t.Accent);

        else

            ctx.DrawRounded(Bounds, 8, t.Line);

        float x = Bounds.X + 12;

        Icon.DrawAt(ctx, x, Bounds.Y + (Bounds.Height - icon_) / 2, icon_, tone, icon);

        x += icon_ + 10;

        // Recomputed on every draw, so the badge advances only as often as the row is redrawn.
        var badge = FmtAgo(Ts);

        float badgeW = ctx.MeasureText(badge, FontRole.Small).Width;

        // Right-aligned with a 12 px margin; the 2 px extra width keeps the measured text from
        // clipping.
        ctx.DrawText(badge, FontRole.Small,

            new RectangleF(Bounds.Right - badgeW - 12, Bounds.Y + (Bounds.Height - 16) / 2, badgeW + 2, 16), t.Muted);

        // Space left for label and text: from x to the badge, minus the 12 px margin and a 12 px
        // gap.
        float maxW = Bounds.Right - badgeW - 24 - x;

        if (!Compact)

        {

            var lab = I18n.T(label);

            float labW = ctx.MeasureText(lab, FontRole.Small).Width;

            ctx.DrawText(lab, FontRole.Small,

                new RectangleF(x, Bounds.Y + (Bounds.Height - 16) / 2, labW + 2, 16), t.Muted);

            // The label and its 10 px gap are taken from the text's space as well as moving x.
            x += labW + 10;

            maxW -= labW + 10;

        }

        // The text width is clamped to at least 40 px even when maxW is smaller or negative.
        ctx.DrawText(Text, FontRole.Body,

            new RectangleF(x, Bounds.Y + (Bounds.Height - 19) / 2, MathF.Max(maxW, 40), 19), t.Text);

    }

}





// ===== Flammen =====



/// <summary>Springende Flammenzungen um ein abgerundetes Rechteck.

/// Stöße zünden in zufälligem Takt.</summary>

public sealed class Flammen

{

    /// <summary>
    /// Target tongue count at the Full level; at other levels it is halved, with at least one
    /// tongue.
    /// </summary>
    public int Anzahl;

    /// <summary>
    /// Base scale: tongue height is 1.1–2.4 times this value, and width is 0.45–0.85 times it.
    /// </summary>
    public float Tiefe;

    public bool Front = true; // mit Stoß-Takt und Glanzrand; sonst brennen die Zungen dauerhaft

    /// <summary>
    /// Fixed seed, so each instance replays the same sequence of bursts and tongue shapes.
    /// </summary>
    private readonly Random _rnd;

    private readonly List<Zunge> _zungen = new();

    /// <summary>
    /// End of the current burst in Environment.TickCount64 milliseconds.
    /// </summary>
    private long _stossBis;

    /// <summary>
    /// Start of the next burst; it begins at 0, so the first Draw in Front mode starts a burst at
    /// once.
    /// </summary>
    private long _naechsterStoss;

    /// <summary>
    /// Glow strength 0..1; it rises 0.18 per frame during a burst and falls 0.03 per frame
    /// afterwards, so speed depends on frame rate.
    /// </summary>
    private float _glanz;



    public Flammen(int seed = 7, int anzahl = 3, float tiefe = 9f)

    {

        _rnd = new Random(seed);

        Anzahl = anzahl;

        Tiefe = tiefe;

    }



    /// <summary>Punkt + nach außen zeigende Normale bei Umlaufposition t (0..1, ganzer Umfang = 1).</summary>

    public static (Vector2 P, Vector2 N) Rand(RectangleF r, float rad, float t)

    {

        // The radius is clamped to half the shorter side so the straight lengths a and b are never
        // negative.
        rad = MathF.Min(rad, MathF.Min(r.Width, r.Height) / 2);

        float a = r.Width - 2 * rad, b = r.Height - 2 * rad;

        float arc = MathF.PI * rad / 2;

        // Perimeter length, e.g. 100×50 with radius 10: a=80, b=30, arc≈15.71, d≈282.8.
        float d = 2 * a + 2 * b + 4 * arc;

        // Wraps t into [0,1) even for negative input (-0.25 becomes 0.75), then scales it to a
        // length along the outline.
        float s = ((t % 1) + 1) % 1 * d;

        // Segments run clockwise on screen: top edge, top-right arc, right edge, bottom-right arc,
        // bottom edge, bottom-left arc, left edge, top-left arc.
        if (s < a) return (new Vector2(r.X + rad + s, r.Y), new Vector2(0, -1));

        s -= a;

        // The angle sweeps from -π/2 (up) to 0 (right) around the top-right corner centre; the
        // normal is that unit direction.
        if (s < arc) { float ang = -MathF.PI / 2 + s / arc * MathF.PI / 2; var nn = new Vector2(MathF.Cos(ang), MathF.Sin(ang));

            return (new Vector2(r.Right - rad, r.Y + rad) + nn * rad, nn); }

        s -= arc;

        if (s < b) return (new Vector2(r.Right, r.Y + rad + s), new Vector2(1, 0));

        s -= b;

        if (s < arc) { float ang = s / arc * MathF.PI / 2; var nn = new Vector2(MathF.Cos(ang), MathF.Sin(ang));

            return (new Vector2(r.Right - rad, r.Bottom - rad) + nn * rad, nn); }

        s -= arc;

        if (s < a) return (new Vector2(r.Right - rad - s, r.Bottom), new Vector2(0, 1));

        s -= a;

        if (s < arc) { float ang = MathF.PI / 2 + s / arc * MathF.PI / 2; var nn = new Vector2(MathF.Cos(ang), MathF.Sin(ang));

            return (new Vector2(r.X + rad, r.Bottom - rad) + nn * rad, nn); }

        s -= arc;

        if (s < b) return (new Vector2(r.X, r.Bottom - rad - s), new Vector2(-1, 0));

        s -= b;

        // The last arc is reached without a length test, so any rounding excess lands on the
        // top-left corner.
        float ang2 = MathF.PI + s / arc * MathF.PI / 2;

        var n2 = new Vector2(MathF.Cos(ang2), MathF.Sin(ang2));

        return (new Vector2(r.X + rad, r.Y + rad) + n2 * rad, n2);

    }



    public void Draw(UiContext ctx, RectangleF rect, float eckRadius)

    {

        // Returns before any timer update, so burst timing pauses while flames are switched off.
        if (!Fx.An("flammen")) return;

        // Uses system milliseconds rather than ctx.Time, unlike the other effects in this file.
        long now = Environment.TickCount64;

        var t = ctx.Theme;



        // Stoß-Takt: ab und zu ein Stoß, dazwischen Pause

        bool stoss = true;

        if (Front)

        {

            if (now >= _naechsterStoss)

            {

                // A burst lasts 600–1049 ms, and the next one begins 2000–3499 ms after it ends.
                _stossBis = now + 600 + _rnd.Next(450);

                _naechsterStoss = _stossBis + 2000 + _rnd.Next(1500);

            }

            stoss = now < _stossBis;

            _glanz = stoss ? MathF.Min(1f, _glanz + 0.18f) : MathF.Max(0f, _glanz - 0.03f);

        }

        // E.g. Anzahl 3 below Full gives 3/2 = 1 tongue.
        int n = Fx.Level == FxLevel.Full ? Anzahl : Math.Max(1, Anzahl / 2);

        // New tongues appear only while stoss is true; between bursts the existing ones live out
        // their 500–1099 ms and the list empties.
        while (stoss && _zungen.Count < n)

            _zungen.Add(new Zunge

            {

                Pos = (float)_rnd.NextDouble(),

                Hoehe = Tiefe * (1.1f + (float)_rnd.NextDouble() * 1.3f),

                Breite = Tiefe * (0.45f + (float)_rnd.NextDouble() * 0.4f),

                Geboren = now,

                LebtBis = now + 500 + _rnd.Next(600),

                Phase = (float)_rnd.NextDouble() * 6.283f,

                Neigung = (float)_rnd.NextDouble() * 2 - 1,

            });

        // Expired tongues are dropped before drawing, so none is drawn past its end time.
        _zungen.RemoveAll(z => now > z.LebtBis);



        // Glanzfeld am eigenen Rand (restlicher Glanz klingt aus, bis er weg ist)

        if (Front && _glanz > 0.01f && Fx.Ambient)

            ctx.DrawRounded(rect, eckRadius, new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, .4f * _glanz), 1.8f);



        // Seconds modulo 100, which keeps the float sine arguments small.
        float buehne = (now % 100000) / 1000f;

        foreach (var z in _zungen)

        {

            float dauer = z.LebtBis - z.Geboren;

            // Normalised age mapped through a half sine: at half the lifetime, life is 1.
            float life = MathF.Sin((now - z.Geboren) / dauer * MathF.PI); // 0 → 1 → 0

            // Skips the nearly invisible first and last moments of each tongue.
            if (life <= 0.02f) continue;

            var (p, n0) = Rand(rect, eckRadius, z.Pos);

            // Tilts the normal upward: the top edge gives (0,-1.9) and points up, the bottom edge
            // gives (0,0.1) and still points down, and the sides lean upward.
            Vector2 dir = Vector2.Normalize(n0 + new Vector2(0, -0.9f));

            Vector2 tang = new(-dir.Y, dir.X);

            // The flicker factor ranges from about 0.38 to 1.12, with a separate phase for each
            // tongue.
            float flk = .75f + .25f * MathF.Sin(buehne * 17 + z.Phase) + .12f * MathF.Sin(buehne * 31 + z.Phase * 2);

            float h = z.Hoehe * life * flk;

            float breit = z.Breite * (.6f + .4f * life);

            float wellig = z.Neigung * .35f * MathF.Sin(buehne * 9 + z.Phase);

            // The tip is shifted sideways by wellig, so tongues sway in the direction set by
            // Neigung.
            Vector2 tip = p + dir * h + tang * (h * wellig);

            Vector2 cL = p + dir * (h * .45f) + tang * (h * wellig * .4f);

            using (var geom = ctx.D2dFactory.CreatePathGeometry())

            {

                using (var sink = geom.Open())

                {

                    // Outer flame: a base 2×breit wide, with two cubic curves meeting at the tip.
                    sink.BeginFigure(p - tang * breit, Vortice.Direct2D1.FigureBegin.Filled);

                    sink.AddBezier(new(cL - tang * (breit * .9f), tip - tang * (breit * .15f), tip));

                    sink.AddBezier(new(tip + tang * (breit * .15f), cL + tang * (breit * .9f), p + tang * breit));

                    sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);

                    sink.Close();

                }

                float alpha0 = .55f + .35f * life;

                // Only at the Full level a faint extra layer is drawn first; both fills use the
                // same geometry, so their alphas stack.
                if (Fx.Ambient)

                    ctx.Dc.FillGeometry(geom, ctx.Brush(new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, .22f * life)));

                ctx.Dc.FillGeometry(geom, ctx.Brush(new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, alpha0)));

                // Inner core: 45 % of the width and 62 % of the height, filled with the second
                // accent colour.
                using var innen = ctx.D2dFactory.CreatePathGeometry();

                using (var sink = innen.Open())

                {

                    float kr = breit * .45f;

                    var kap = p + dir * (h * .62f) + tang * (h * wellig * .6f);

                    sink.BeginFigure(p - tang * kr, Vortice.Direct2D1.FigureBegin.Filled);

                    sink.AddBezier(new(cL - tang * kr, kap - tang * (kr * .2f), kap));

                    sink.AddBezier(new(kap + tang * (kr * .2f), cL + tang * kr, p + tang * kr));

                    sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);

                    sink.Close();

                }

                ctx.Dc.FillGeometry(innen, ctx.Brush(new Vortice.Mathematics.Color4(t.Accent2.R, t.Accent2.G, t.Accent2.B, .8f * life)));

            }

        }

    }



    /// <summary>Einmaliger Stoß am Rand: Zacken schießen nach außen und klingen mit dem Fortschritt ab.</summary>

    public static void Stoss(UiContext ctx, RectangleF rect, float eckRadius, float progress, Random rnd)

    {

        var t = ctx.Theme;

        // Expects progress from 0 to 1; everything fades linearly toward 1.
        float life = 1 - progress; // 1 → 0

        // Halo drawn 6 px outside the rectangle with an 8 px stroke.
        ctx.DrawRounded(RectangleF.Inflate(rect, 6, 6), eckRadius + 6,

            new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, .35f * life), 8f);

        // 26 spikes spaced evenly around the outline, each shifted by up to ±1 % of the perimeter.
        int n = 26;

        for (int k = 0; k < n; k++)

        {

            float pos = (k + .5f) / n + (float)(rnd.NextDouble() - .5) * .02f;

            var (p, n0) = Rand(rect, eckRadius, pos);

            Vector2 dir = Vector2.Normalize(n0 + new Vector2(0, -.6f));

            // Random length of 10–32 px, scaled by remaining life and by a sine ramp that starts
            // near 0.2 and peaks near progress 0.29.
            float h = (10 + (float)rnd.NextDouble() * 22) * (.4f + .6f * life) * MathF.Sin(MathF.Min(1, progress * 3) * MathF.PI / 2 + .2f);

            Vector2 tang = new(-dir.Y, dir.X);

            // Each spike draws three random values from the caller's Random, so shapes change per
            // call unless the caller reseeds it.
            float w = 4 + (float)rnd.NextDouble() * 3;

            using var geom = ctx.D2dFactory.CreatePathGeometry();

            using (var sink = geom.Open())

            {

                sink.BeginFigure(p - tang * w, Vortice.Direct2D1.FigureBegin.Filled);

                sink.AddLine(p + dir * h);

                sink.AddLine(p + tang * w);

                sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);

                sink.Close();

            }

            ctx.Dc.FillGeometry(geom, ctx.Brush(new Vortice.Mathematics.Color4(t.Accent2.R, t.Accent2.G, t.Accent2.B, .7f * life)));

        }

    }



    /// <summary>
    /// State of one tongue: Pos is its 0..1 place on the perimeter, and the times are TickCount64
    /// milliseconds.
    /// </summary>
    private sealed class Zunge

    {

        public float Pos, Hoehe, Breite, Phase, Neigung;

        public long Geboren, LebtBis;

    }

}



/// <summary>Effekt-Einstellungen: Stufe und einzeln abgeschaltete Effektarten.</summary>

public static class Fx

{

    /// <summary>
    /// Global and mutable; every effect reads it on each draw.
    /// </summary>
    public static FxLevel Level { get; set; } = FxLevel.Full;

    /// <summary>
    /// Matched exactly with the HashSet's default comparer, so the names must match the Arten
    /// spelling.
    /// </summary>
    public static HashSet<string> Aus { get; set; } = new(); // einzeln abgeschaltete Effekte



    /// <summary>
    /// Names of the effect kinds that An checks, such as "flammen" in Flammen.Draw.
    /// </summary>
    public static readonly string[] Arten =

    {

        "glut", "funken", "flammen", "pop", "aura", "tropfen", "atmen", "rand", "radar",

    };



    /// <summary>Effektart aktiv: Stufe nicht „Aus“ und Art nicht einzeln abgeschaltet.</summary>

    public static bool An(string art) => Level != FxLevel.Off && !Aus.Contains(art);



    /// <summary>Dauerbewegung (Schimmer, Atmen, Wirbel, Radar) nur im Level „Volle Effekte“.</summary>

    public static bool Ambient => Level == FxLevel.Full;



    /// <summary>Pulsieren 0..1 im Sinus-Takt; ohne Dauerbewegung oder „atmen“ fest 1.</summary>

    public static float Pulse(double time, float speed = 2.2f)

    {

        // Range 0..1; with the default speed 2.2 one cycle takes about 2.86 s.
        if (!Ambient || !An("atmen")) return 1f;

        return .5f + .5f * MathF.Sin((float)time * speed);

    }



    /// <summary>Atemkurve 0..1 mit der Periode in Sekunden; ohne Dauerbewegung oder „atmen“ fest 0,5.</summary>

    public static float Atem(double time, float periode = 3f)

    {

        if (!Ambient || !An("atmen")) return .5f;

        // E.g. periode 3 gives one full cycle every 3 seconds of the time value.
        return .5f + .5f * MathF.Sin((float)time * MathF.Tau / periode);

    }



    /// <summary>Weicher Akzent-Schein in drei Ringen um ein abgerundetes Rechteck.</summary>

    public static void Aura(UiContext ctx, RectangleF b, float radius, double time)

    {

        if (!An("aura")) return;

        var t = ctx.Theme;

        // Strength 0.55–1.0 while breathing over 6 s; if "atmen" is off, Atem gives 0.5 and
        // strength is 0.775; below Full it is 0.75.
        float staerke = Ambient ? .55f + .45f * Atem(time, 6f) : .75f;

        // The three rings lie farther out, grow wider and get fainter, with the corner radius
        // growing by the same offset.
        foreach ((float abstand, float breite, float alpha) in new[] { (2.5f, 5f, .085f), (7f, 8f, .05f), (14f, 12f, .028f) })

        {

            var ring = new RectangleF(b.X - abstand, b.Y - abstand, b.Width + 2 * abstand, b.Height + 2 * abstand);

            ctx.DrawRounded(ring, radius + abstand,

                new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, alpha * staerke), breite);

        }

    }

}



/// <summary>Vorschau-Kachel für die Effekt-Einstellungen: Aura, pulsierender Akzent,

/// Platzhalterzeilen und Flammen am Rand.</summary>



public sealed class VorschauKachel : Widget

{

    /// <summary>
    /// Its own seed (42), 4 tongues and depth 8, so the preview keeps its own burst timing.
    /// </summary>
    private readonly Flammen _blitze = new(42, 4, 8f);



    public override void Measure(UiContext ctx, SizeF available)

    {

        // Width is capped at 560 px; height is fixed at 118.
        Desired = new SizeF(MathF.Min(available.Width, 560), 118);

    }



    public override void Draw(UiContext ctx)

    {

        var t = ctx.Theme;

        // Panel inset by 14 px horizontally and 8 px vertically, leaving room for the aura and
        // flames.
        var r = new RectangleF(Bounds.X + 14, Bounds.Y + 8, Bounds.Width - 28, Bounds.Height - 16);

        // The aura is drawn before the panel fill, which then covers the inner part of the rings.
        Fx.Aura(ctx, r, 12f, ctx.Time);

        ctx.FillRounded(r, 12, t.PanelBg);

        ctx.DrawRounded(r, 12, t.Line);

        // Akzentmarke pulsiert sanft

        float a = .65f + .35f * Fx.Pulse(ctx.Time);

        // Marker alpha 0.65–1.0; it stays at 1 when Pulse returns its fixed value.
        ctx.FillRounded(new RectangleF(r.X + 12, r.Y + 9, 4, 14), 2, new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, a));

        ctx.DrawText(I18n.T("settings.vorschau"), FontRole.Small,

            new RectangleF(r.X + 24, r.Y + 8, r.Width - 36, 16), t.Muted);

        // darunter: Trennlinie und drei Platzhalterzeilen, Flammen am Rand

        ctx.FillRounded(new RectangleF(r.X + 1, r.Y + 30, r.Width - 2, 1), 0, t.Line);

        // Each placeholder row is 11 % narrower: 62 %, 51 % and 40 % of the panel width.
        for (int i = 0; i < 3; i++)

            ctx.FillRounded(new RectangleF(r.X + 14, r.Y + 44 + i * 16, r.Width * (.62f - i * .11f), 7), 3.5f,

                new Vortice.Mathematics.Color4(1, 1, 1, .07f));

        // Flames are drawn last so they lie over the panel edge.
        _blitze.Draw(ctx, r, 12);

    }

}



/// <summary>Lebendige Umgebung: Glutschein am unteren Bildrand und

/// aufsteigende Funken, nur in „Volle Effekte“ und mit Schleier.</summary>



public sealed class Himmel : Widget

{

    /// <summary>
    /// Fixed seed, so flicker intervals and spark layout repeat on each run.
    /// </summary>
    private readonly Random _rnd = new(11);

    /// <summary>
    /// First flicker at 12 seconds of ctx.Time.
    /// </summary>
    private double _naechstesFlackern = 12;

    /// <summary>
    /// -1 means no flicker has run yet, which keeps puls at 0.
    /// </summary>
    private double _flackernStart = -1;

    /// <summary>
    /// Empty until the first Funken call, which fills it with 60 sparks.
    /// </summary>
    private Funke[] _funken = Array.Empty<Funke>();

    private double _lastT;



    private struct Funke { public float X, Y, V, S, Ph, Gr; }



    public bool Schleier;



    /// <summary>
    /// Takes all offered space, so the glow and sparks span the whole area.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available) => Desired = available;



    public override void Draw(UiContext ctx)

    {

        // _lastT is still updated while paused, so dt does not jump when effects are switched back
        // on.
        if (!Fx.Ambient) { _lastT = ctx.Time; return; } // dauerhafte Eigenbewegung nur in „Volle Effekte“

        // Capped at 0.05 s, so after a long gap sparks move as if only one short frame had passed.
        float dt = MathF.Min(0.05f, (float)(ctx.Time - _lastT));

        _lastT = ctx.Time;

        // The glow is drawn before the sparks so the sparks appear over it.
        if (Fx.An("glut") && Schleier) Glutschein(ctx);

        if (Schleier && Fx.An("funken")) Funken(ctx, dt);

    }



    private void Glutschein(UiContext ctx)

    {

        var t = ctx.Theme;

        double now = ctx.Time;

        if (now >= _naechstesFlackern)

        {

            _flackernStart = now;

            // Flickers repeat every 25–45 seconds.
            _naechstesFlackern = now + 25 + _rnd.NextDouble() * 20;

        }

        float basis = .5f + .5f * MathF.Sin((float)now * 0.6f);

        // Fades linearly from 1 to 0 over half a second after a flicker starts.
        float puls = _flackernStart >= 0 && now - _flackernStart < 0.5 ? (float)(1 - (now - _flackernStart) / 0.5) : 0;

        // Alpha ranges 0.35–0.60 from the slow breathing, plus up to 0.6 during a flicker.
        float alpha = .35f + .25f * basis + .6f * puls;

        // Three bands anchored at the bottom edge; they overlap, so the lowest 70 px is brightest.
        foreach ((float h, float a) in new[] { (70f, .06f), (150f, .03f), (240f, .014f) })

            ctx.FillRounded(new RectangleF(Bounds.X, Bounds.Bottom - h, Bounds.Width, h), 0,

                new Vortice.Mathematics.Color4(t.Accent.R, t.Accent.G, t.Accent.B, a * alpha));

    }



    private void Funken(UiContext ctx, float dt)

    {

        var t = ctx.Theme;

        if (_funken.Length == 0)

        {

            _funken = new Funke[60];

            // Initial phases step by 0.37 so the sparks start their sideways swing out of step.
            for (int i = 0; i < _funken.Length; i++) _funken[i] = Neu(i * 0.37f);

        }

        for (int i = 0; i < _funken.Length; i++)

        {

            ref var f = ref _funken[i];

            // Rises V pixels per second (45–115) and sways sideways by up to 22 px per second.
            f.Y -= f.V * dt;

            f.X += MathF.Sin((float)ctx.Time * 1.7f + f.Ph) * 22 * dt;

            f.Ph += dt * 0.1f;

            // Sparks 10 px above the top are respawned near the bottom with a new phase of 0–2.
            if (f.Y < Bounds.Y - 10) f = Neu((float)_rnd.NextDouble() * 2);

            // Life is the fraction risen over 90 % of the height, so sparks fade out as they climb
            // and are invisible beyond that.
            float life = MathF.Min(1, (Bounds.Bottom - f.Y) / (Bounds.Height * 0.9f));

            float alpha = .55f * (1 - life) * f.S;

            if (alpha <= .02f) continue;

            ctx.Dc.FillEllipse(new Vortice.Direct2D1.Ellipse(new(f.X, f.Y), f.Gr, f.Gr),

                ctx.Brush(new Vortice.Mathematics.Color4(t.Accent2.R, t.Accent2.G, t.Accent2.B, alpha)));

        }

    }



    /// <summary>
    /// Spawn point is across the full width and up to 40 px above the bottom edge; the Max guards a
    /// zero-width area.
    /// </summary>
    private Funke Neu(float phase) => new()

    {

        X = Bounds.X + (float)_rnd.NextDouble() * MathF.Max(1, Bounds.Width),

        Y = Bounds.Bottom - (float)_rnd.NextDouble() * 40,

        V = 45 + (float)_rnd.NextDouble() * 70,

        S = 0.5f + (float)_rnd.NextDouble() * 0.5f,

        Ph = phase,

        Gr = 1.2f + (float)_rnd.NextDouble() * 1.6f,

    };

}



/// <summary>Galaxia-Verzerrung: Buchstaben (auch Großbuchstaben und Umlaute) tauschen gegen

/// ihr Galaxia-Zeichen, alle anderen Zeichen gehen unverändert durch.</summary>



public static class Galaktisch

{

    /// <summary>A=ᔑ B=ʖ C=ᓵ D=↸ E=ᒷ F=⎓ G=⊣ H=⍑ I=╎ J=⋮ K=ꖌ L=ꖎ M=ᒲ N=リ O=𝙹 P=¡

    /// Q=ᑑ R=∷ S=ᓭ T=ℸ U=⚍ V=⍊ W=∴ X=⨉ Y=‖ Z=⨅.</summary>

    private static readonly Dictionary<char, string> Zeichen = new()

    {

        ['a'] = "ᔑ", ['b'] = "ʖ", ['c'] = "ᓵ", ['d'] = "↸", ['e'] = "ᒷ", ['f'] = "⎓",

        ['g'] = "⊣", ['h'] = "⍑", ['i'] = "╎", ['j'] = "⋮", ['k'] = "ꖌ", ['l'] = "ꖎ",

        ['m'] = "ᒲ", ['n'] = "リ", ['o'] = "𝙹", ['p'] = "¡", ['q'] = "ᑑ", ['r'] = "∷",

        ['s'] = "ᓭ", ['t'] = "ℸ", ['u'] = "⚍", ['v'] = "⍊", ['w'] = "∴", ['x'] = "⨉",

        ['y'] = "‖", ['z'] = "⨅",

        ['ä'] = "ᔑ", ['ö'] = "𝙹", ['ü'] = "⚍", ['ß'] = "ᓭ",

    };



    /// <summary>Verzerrt sichtbaren Text (Leerzeichen, Zahlen, Satzzeichen, Emojis bleiben).</summary>

    public static string Verzerre(string text)

    {

        // Both null and empty input give an empty string.
        if (string.IsNullOrEmpty(text)) return "";

        var sb = new System.Text.StringBuilder(text.Length + 8);

        // Works per UTF-16 char with an invariant lowercase lookup, so capitals map like small
        // letters; unmapped chars pass through, and mapped values may change the length.
        foreach (var z in text)

            sb.Append(Zeichen.TryGetValue(char.ToLowerInvariant(z), out var g) ? g : z.ToString());

        return sb.ToString();

    }

}
