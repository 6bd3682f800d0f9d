/*
 * A dig-field widget hides text labels, drawn on rotated bone shapes, under a 96 by 48 grid of
 * sand coverage values, and brushing wears that sand away. Starte resets all state and places each
 * label. Each press or drag point goes through Fege, which lowers sand under a soft round brush,
 * spawns dust and then calls PruefeFunde, which samples sand along every covered bone and marks it
 * free when little remains. Draw renders bones, sand and particles, advances particles by a
 * clamped frame time, and stores each bone's measured length for PruefeFunde's sampling span.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Grabungsfeld: die Fundtexte liegen unter einem Sandgitter und werden mit dem Pinsel
/// freigewischt. Ein Fund gilt als frei, sobald entlang seiner Achse kaum noch Sand liegt.
/// </summary>
public sealed class Grabung : Widget
{
    /// <summary>
    /// Each cell covers Bounds.Width / 96 by Bounds.Height / 48 pixels, so the grid stretches with
    /// the widget.
    /// </summary>
    private const int NX = 96, NY = 48;                    // Sandgitter
    /// <summary>
    /// Bone centres land in 0.18 to 0.82 of the field in both axes (0.18 plus up to 0.64).
    /// </summary>
    private const float Rand = 0.18f;
    private const float MinAbstand = 0.32f;
    /// <summary>
    /// List positions are the keys used by _frei, _aufgedeckt and _laengen.
    /// </summary>
    private readonly List<Knochen> _funde = new();
    private readonly HashSet<int> _frei = new();
    private readonly Dictionary<int, float> _aufgedeckt = new();   // Zeitpunkt des Aufdeckens
    /// <summary>
    /// Filled only by Draw; before the first frame PruefeFunde falls back to a half length of 65
    /// pixels.
    /// </summary>
    private readonly Dictionary<int, float> _laengen = new();      // gemessene Knochenlänge
    /// <summary>Alles, was frei liegt.</summary>
    public List<string> Freigelegt { get; } = new();

    /// <summary>
    /// A leben of -1 marks a particle not yet started; Draw turns it into 0 on its first frame.
    /// </summary>
    private readonly List<(Vector2 p, Vector2 v, float leben, float dicke, bool rauch)> _koerner = new();
    private readonly Random _rnd = new();
    private readonly float[] _sand = new float[NX * NY];           // 1 bedeckt, 0 frei
    private Vector2 _maus;
    /// <summary>
    /// Time of the last Draw; zero means no frame yet, which makes the first dt zero.
    /// </summary>
    private double _jetzt;
    /// <summary>Vorherige Maus-Position während eines Wisch-Anschlags, für die Wisch-Interpolation.</summary>
    private float _lastBrushX = float.NaN, _lastBrushY = float.NaN;

    /// <summary>Höhe des Felds.</summary>
    public float Hoehe = 300;
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(available.Width, Hoehe);
    public Grabung()
    {
        Array.Fill(_sand, 1f);
    }
    public void Starte(IReadOnlyList<string> funde)
    {
        _funde.Clear();
        _frei.Clear();
        _koerner.Clear();
        _aufgedeckt.Clear();
        _laengen.Clear();
        Freigelegt.Clear();
        Array.Fill(_sand, 1f);
        FreiAnteil = 0;
        foreach (var t in funde)
        {
            // Any tried distance beats bestD of -1, so the first try always replaces this seed.
            var best = new Knochen(.5f, .5f, 0, t);
            float bestD = -1;
            // Up to 40 random spots are tried and the one farthest from its nearest placed bone is
            // kept, stopping early once 0.32 is reached; the first bone takes its first try
            // because the distance is float.MaxValue.
            for (int k = 0; k < 40; k++)
            {
                var p = new Knochen(Rand + (float)_rnd.NextDouble() * 0.64f,
                     Rand + (float)_rnd.NextDouble() * 0.64f,
                     ((float)_rnd.NextDouble() - .5f) * .9f, t);
                float d = _funde.Count == 0 ? float.MaxValue
                     : _funde.Min(q => MathF.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)));
                if (d > bestD) { bestD = d; best = p; }
                if (d >= MinAbstand) break;
            }
            _funde.Add(best);
        }
    }
    public bool Fertig => _funde.Count > 0 && _frei.Count >= _funde.Count;
    public bool Aktiv => _funde.Count > 0;
    public int Anzahl => _funde.Count;
    /// <summary>Anteil des freigewischten Sands.</summary>
    public float FreiAnteil { get; private set; }
    /// <summary>Pinsel aktiv? Nur dann wischt Drücken und Ziehen den Sand fort.</summary>
    public bool Pinsel;
    /// <summary>
    /// Only reports interactive while the brush is on, bones exist and some remain covered.
    /// </summary>
    public override bool Interactive => Pinsel && Aktiv && !Fertig;
    public override void OnHover(float x, float y) => _maus = new Vector2(x, y);
    public override void OnPress(float x, float y)
    {
        _maus = new Vector2(x, y);
        // Starting the stroke here makes the first drag interpolate from the press point.
        _lastBrushX = x; _lastBrushY = y;
        Fege(x, y);
    }
    public override void OnDrag(float x, float y)
    {
        _maus = new Vector2(x, y);
        // A drag without a prior press, or after OnClick, starts from its own point instead of
        // from NaN.
        if (float.IsNaN(_lastBrushX)) { _lastBrushX = x; _lastBrushY = y; }
        float dx = x - _lastBrushX, dy = y - _lastBrushY;
        // Zwischenpunkte, damit schnelle Züge keine Lücken im Sand lassen
        int schritte = Math.Max(1, (int)(MathF.Sqrt(dx * dx + dy * dy) / 10.5f));
        for (int i = 1; i <= schritte; i++)
            Fege(_lastBrushX + dx * i / schritte, _lastBrushY + dy * i / schritte);
        _lastBrushX = x; _lastBrushY = y;
    }
    /// <summary>
    /// Ends the stroke so the next drag does not join up with this one.
    /// </summary>
    public override void OnClick() => _lastBrushX = float.NaN;
    private const float PinselRadius = 30;
    private void Fege(float x, float y)
    {
        if (!Pinsel) return;
        if (!Bounds.Contains(x, y)) return;
        float cw = Bounds.Width / NX, ch = Bounds.Height / NY;
        float weg = 0;
        // Only cells inside the brush's bounding square, clamped to the grid, are visited.
        int c0 = Math.Max(0, (int)((x - PinselRadius - Bounds.X) / cw));
        int c1 = Math.Min(NX - 1, (int)((x + PinselRadius - Bounds.X) / cw));
        int r0 = Math.Max(0, (int)((y - PinselRadius - Bounds.Y) / ch));
        int r1 = Math.Min(NY - 1, (int)((y + PinselRadius - Bounds.Y) / ch));
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                float px = Bounds.X + (c + .5f) * cw, py = Bounds.Y + (r + .5f) * ch;
                float d = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (d > PinselRadius) continue;
                float t = d / PinselRadius;
                // Smooth falloff: the centre cell loses 0.35 per pass, a cell at half radius about
                // 0.20, the rim nothing, so the centre clears after three passes.
                float abnahme = (1 - t * t) * (1 - t * t);
                float alt = _sand[r * NX + c];
                float neu = MathF.Max(0, alt - abnahme * .35f);
                // weg adds up the sand actually removed, so cells already at zero add nothing.
                weg += alt - neu; _sand[r * NX + c] = neu;
            }
        if (weg > .05f && Fx.Level != 0)
        {
            // Between 1 and 5 particles; removing 2.0 units of sand gives 1 + 3 = 4.
            int n = Math.Min(5, 1 + (int)(weg * 1.5f));
            for (int i = 0; i < n; i++)
            {
                // Jedes zweite Korn ist ein größeres Rauchkrümel, der Rest kleine Staubkörner.
                bool rauch = i % 2 == 0;
                float ang = (float)_rnd.NextDouble() * MathF.PI * 2;
                float rad = rauch ? 15 + (float)_rnd.NextDouble() * PinselRadius : 40 + (float)_rnd.NextDouble() * 80;
                float dicke = rauch ? 4 + (float)_rnd.NextDouble() * 5 : 1.5f + (float)_rnd.NextDouble() * 2;
                _koerner.Add((new Vector2(x + ((float)_rnd.NextDouble() - .5f) * PinselRadius, y),
                     new Vector2(MathF.Cos(ang) * rad, MathF.Sin(ang) * rad - (rauch ? 35 : 60)),
                     -1f, dicke, rauch));
            }
        }
        // Runs after every brush point, even when nothing was removed.
        PruefeFunde();
    }
    private Vector2 Mitte(Knochen k) => new(Bounds.X + k.X * Bounds.Width, Bounds.Y + k.Y * Bounds.Height);
    private void PruefeFunde()
    {
        float s = 0;
        foreach (float z in _sand) s += z;
        // Mean coverage over all 4608 cells, turned into the cleared share.
        FreiAnteil = 1 - s / _sand.Length;
        for (int i = 0; i < _funde.Count; i++) {
            if (_frei.Contains(i)) continue;
            var k = _funde[i];
            var m = Mitte(k);
            // ex runs along the bone and qx across it.
            var ex = new Vector2(MathF.Cos(k.Winkel), MathF.Sin(k.Winkel));
            var qx = new Vector2(-ex.Y, ex.X);
            float lange = _laengen.TryGetValue(i, out var L) ? L / 2 : 65;   // halbe Knochenlänge
            float sum = 0; int n = 0;
            for (float a = -lange; a <= lange; a += 10)
                for (float b = -10; b <= 10; b += 10) {
                    var p = m + ex * a + qx * b;
                    int c = (int)((p.X - Bounds.X) / Bounds.Width * NX), r = (int)((p.Y - Bounds.Y) / Bounds.Height * NY);
                    // Samples outside the grid are skipped, so only the visible part of a bone
                    // counts.
                    if (c < 0 || r < 0 || c >= NX || r >= NY) continue;
                    sum += _sand[r * NX + c]; n++;
                }
            // A bone is freed when mean sand under it drops below 0.30; with no samples inside the
            // grid it stays covered.
            if (n == 0 || sum / n >= 0.30f) continue;
            _frei.Add(i);
            // The reveal time drives the golden glow in Draw.
            _aufgedeckt[i] = (float)_jetzt;
            Freigelegt.Add(k.Text);
            if (Fx.Level != 0)
                for (int j = 0; j < 16; j++)
            {
                // Sixteen particles fly out in an even ring from the bone's centre.
                float ang = j * MathF.PI * 2 / 16;
                _koerner.Add((m, new Vector2(MathF.Cos(ang) * 110, MathF.Sin(ang) * 80 - PinselRadius), -1f, 2.2f, false));
            }
        }

    }
    private static readonly Color4 KnochenFarbe = Theme.FromHex(0xEFE3C8);
    private static readonly Color4 KnochenRand = Theme.FromHex(0x785A32, .6f);
    private static readonly Color4 Gold = Theme.FromHex(0xFFD27A);
    private static readonly Color4 Schrift = Theme.FromHex(0x5B3D1C);
    /// <summary>
    /// Deterministic per cell, so the sand texture does not flicker between frames; returns a value
    /// in 0 to 1.
    /// </summary>
    private static float Rausch(int ix, int iy)
    {
        unchecked { int h = ix * 374761393 + iy * 668265263; h = (h ^ (h >>> 13)) * 1274126177; return ((h ^ (h >>> 16)) & 0xffff) / 65535f; }
    }
    /// <summary>Knochen um den Ursprung: vier Gelenkköpfe und ein Schaft, auf Wunsch mit Rand.</summary>
    private static void ZeichneKnochen(UiContext ctx, float laenge, float dicke, Color4 fuell, Color4 rand, float randBreite)
    {
        // Example: length 100, thickness 22 gives heads of radius 13.64 centred at x = ±40.1 and y
        // = ±8.46.
        float halb = laenge / 2 - dicke * .45f;
        float kopf = dicke * .62f;
        var dc = ctx.Dc;
        float[] xs = { -halb, halb };
        float[] ys = { -kopf * .62f, kopf * .62f };
        // The rim is stroked first at double width and the fill drawn over it, leaving only the
        // outer band visible.
        if (randBreite > 0)
            foreach (float x in xs)
                foreach (float y in ys)
                    dc.DrawEllipse(new Ellipse(new Vector2(x, y), kopf, kopf), ctx.Brush(rand), randBreite * 2);
        foreach (float x in xs)
            foreach (float y in ys)
                dc.FillEllipse(new Ellipse(new Vector2(x, y), kopf, kopf), ctx.Brush(fuell));
        if (randBreite > 0)
            dc.FillRectangle(new Rect(-halb, -dicke / 2 - randBreite, 2 * halb, dicke + 2 * randBreite), ctx.Brush(rand));
        dc.FillRectangle(new Rect(-halb, -dicke / 2, 2 * halb, dicke), ctx.Brush(fuell));
    }
    private static readonly Color4 Sand = Theme.FromHex(0xC9A56A);
    private static readonly Color4 Grund = Theme.FromHex(0x3B2A18);

    public override void Draw(UiContext ctx)
    {
        // dt is capped at 0.1 seconds so a stalled frame does not fling particles far.
        float dt = _jetzt == 0 ? 0 : (float)Math.Clamp(ctx.Time - _jetzt, 0, 0.1);
        _jetzt = ctx.Time;
        var dc = ctx.Dc;
        var prev = dc.Transform;
        dc.PushAxisAlignedClip(Bounds, AntialiasMode.PerPrimitive);
        ctx.FillRounded(Bounds, 10, Grund);

        // Funde: Knochen mit Text; frisch freigelegte leuchten kurz golden nach
        for (int i = 0; i < _funde.Count; i++)
        {
            var k = _funde[i];
            // The 36 extra pixels leave 18 on each side for the heads, matching the text rectangle
            // below.
            float laenge = ctx.MeasureText(k.Text, FontRole.Small, float.MaxValue).Width + 36;
            _laengen[i] = laenge;
            bool frei = _frei.Contains(i);
            // Glow falls linearly from 1 to 0 over 1.2 seconds after the reveal.
            float glanz = frei && _aufgedeckt.TryGetValue(i, out var seit) ? MathF.Max(0, 1 - ((float)_jetzt - seit) / 1.2f) : 0;
            // Rotate about the bone's own origin, then move it to its centre, then apply the outer
            // transform.
            dc.Transform = Matrix3x2.CreateRotation(k.Winkel) * Matrix3x2.CreateTranslation(Mitte(k)) * prev;
            if (glanz > 0) ZeichneKnochen(ctx, laenge + 10 * glanz, 22 + 10 * glanz, new Color4(Gold.R, Gold.G, Gold.B, glanz * .5f), Gold, 0);
            ZeichneKnochen(ctx, laenge, 22, KnochenFarbe, frei ? Gold : KnochenRand, frei ? 1.5f : 1f);
            if (frei) ctx.DrawText(k.Text, FontRole.Small, new RectangleF(-laenge / 2 + 18, -8, laenge - 36, 16), Schrift);
            dc.Transform = prev;
        }

        // Sandgitter, leicht verrauscht
        float cw = Bounds.Width / NX, ch = Bounds.Height / NY;
        for (int r = 0; r < NY; r++)
            for (int c = 0; c < NX; c++)
            {
                float s = _sand[r * NX + c];
                // Near-empty cells are skipped; alpha is s times 1.2, so cells at 0.83 or more are
                // opaque.
                if (s < .02f) continue;
                float n = .85f + .15f * Rausch(c, r);
                // The half-pixel overlap hides seams between neighbouring cells.
                dc.FillRectangle(new Rect(Bounds.X + c * cw, Bounds.Y + r * ch, cw + .5f, ch + .5f),
                    ctx.Brush(new Color4(Sand.R * n, Sand.G * n, Sand.B * n, MathF.Min(1, s * 1.2f))));
            }

        // Staubkörner und Rauch: Start beim ersten Bild, dann Flug mit Schwerkraft bzw. Bremse
        for (int i = _koerner.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not skip the next particle.
            var (p, v, leben, dicke, rauch) = _koerner[i];
            leben = leben < 0 ? 0 : leben + dt;
            float dauer = rauch ? .9f : .6f;
            if (leben > dauer) { _koerner.RemoveAt(i); continue; }
            p += v * dt;
            // Smoke slows down each frame while dust falls with 260 pixels per second squared.
            v = rauch ? v * (1 - 2.5f * dt) : v + new Vector2(0, 260 * dt);
            _koerner[i] = (p, v, leben, dicke, rauch);
            // Both kinds fade out over their lifetime; smoke also grows with age while dust keeps
            // its size.
            float a = (1 - leben / dauer) * (rauch ? .35f : .8f), rad = rauch ? dicke * (1 + leben) : dicke / 2;
            dc.FillEllipse(new Ellipse(p, rad, rad), ctx.Brush(new Color4(Sand.R, Sand.G, Sand.B, a)));
        }

        // The brush outline appears only while brushing is possible and the pointer is over the
        // field.
        if (Interactive && Hovered)
            dc.DrawEllipse(new Ellipse(_maus, PinselRadius, PinselRadius), ctx.Brush(new Color4(1, 1, 1, .35f)), 1.5f);
        dc.PopAxisAlignedClip();
        // The border is drawn after the clip is removed so its stroke is not cut off.
        ctx.DrawRounded(Bounds, 10, KnochenRand, 1f);
    }
    /// <summary>
    /// X and Y are fractions of Bounds, Winkel is in radians.
    /// </summary>
    private sealed record Knochen(float X, float Y, float Winkel, string Text);
}
