/*
 * Parses an SVG path string into a Direct2D geometry sink. The read position `i` is shared by
 * reference with the reader helpers, so each helper picks up where the last one stopped. `Parse`
 * tracks the current point, the start of the open figure and the last control points, which it
 * needs for relative coordinates, `Z` and smooth curves. `ArcToBeziers` turns arcs into cubic
 * segments. A new figure starts only at `M`, and any figure still open is ended as open before the
 * next `M` and at the end of the string.
 */
using System.Globalization;
using System.Numerics;
using Vortice.Direct2D1;

namespace Hud.Ui;

/// <summary>
/// Parser für das d-Attribut von SVG-Pfaden:
/// M L H V C S Q T A Z, relativ wie absolut. Schreibt in jede
/// ID2D1GeometrySink. Bögen werden nach dem SVG-Endpunktformat in
/// Segmente zu höchstens 90 Grad geteilt.
/// </summary>
public static class SvgPath
{
    /// <summary>Interpretiert die d-Zeichenkette in den Sink (FillMode wie vom Aufrufer vorgegeben).</summary>
    public static void Parse(string d, ID2D1GeometrySink sink)
    {
        // Every reader helper advances this index by reference, so reads must happen in the order
        // the coordinates appear.
        int i = 0;
        Vector2 cur = Vector2.Zero, start = Vector2.Zero;
        // These hold the previous curve's control point so that `S` and `T` can mirror it. Every
        // other command clears them, so a smooth curve after a line uses the current point as its
        // first control point.
        Vector2? preCubic = null, preQuad = null;
        bool open = false;
        // Ends an open figure before starting a new one and records the start point, which `Z`
        // later returns to.
        void Begin(Vector2 p) { if (open) sink.EndFigure(FigureEnd.Open); sink.BeginFigure(p, FigureBegin.Filled); open = true; start = p; }
        char cmd = '\0';
        while (true)
        {
            SkipSeparators(d, ref i);
            if (i >= d.Length) break;
            char c = d[i];
            // If the next token is not a letter, the previous command repeats, so `L 1 2 3 4`
            // draws two lines.
            if (char.IsLetter(c)) { cmd = c; i++; SkipSeparators(d, ref i); }
            // Lowercase commands are relative: their coordinates are offsets from `cur`.
            bool rel = char.IsLower(cmd); char up = char.ToUpperInvariant(cmd);
            switch (up)
            {
                case 'M':
                    var m = ReadPoint(d, ref i, rel ? cur : Vector2.Zero); Begin(m); cur = m;
                    // After a moveto, further coordinate pairs count as linetos in the same mode,
                    // so `m 0 0 10 0` draws a relative line of 10.
                    cmd = rel ? 'l' : 'L'; preCubic = preQuad = null; break;
                case 'L':
                    var l = ReadPoint(d, ref i, rel ? cur : Vector2.Zero); sink.AddLine(cur = l);
                    preCubic = preQuad = null; break;
                case 'H':
                    float hx = ReadNumber(d, ref i) + (rel ? cur.X : 0); sink.AddLine(cur = new Vector2(hx, cur.Y));
                    preCubic = preQuad = null; break;
                case 'V':
                    float vy = ReadNumber(d, ref i) + (rel ? cur.Y : 0); sink.AddLine(cur = new Vector2(cur.X, vy));
                    preCubic = preQuad = null; break;
                case 'C':
                {
                    Vector2 o = rel ? cur : Vector2.Zero;
                    var c1 = ReadPoint(d, ref i, o); var c2 = ReadPoint(d, ref i, o); var ep = ReadPoint(d, ref i, o);
                    sink.AddBezier(new BezierSegment(c1, c2, ep));
                    preCubic = c2; preQuad = null; cur = ep; break;
                }
                case 'S':
                {
                    Vector2 o = rel ? cur : Vector2.Zero;
                    // Mirrors the previous second control point through the current point. With
                    // `cur` at (10,0) and the previous point at (8,2), `c1` is (12,-2).
                    Vector2 c1 = preCubic.HasValue ? 2 * cur - preCubic.Value : cur;
                    var c2 = ReadPoint(d, ref i, o); var ep = ReadPoint(d, ref i, o);
                    sink.AddBezier(new BezierSegment(c1, c2, ep));
                    preCubic = c2; preQuad = null; cur = ep; break;
                }
                case 'Q':
                {
                    Vector2 o = rel ? cur : Vector2.Zero;
                    var c1 = ReadPoint(d, ref i, o); var ep = ReadPoint(d, ref i, o);
                    sink.AddQuadraticBezier(new QuadraticBezierSegment { Point1 = c1, Point2 = ep });
                    preQuad = c1; preCubic = null; cur = ep; break;
                }
                case 'T':
                {
                    Vector2 o = rel ? cur : Vector2.Zero;
                    // `preQuad` stores this computed point, so a chain of `T` commands keeps
                    // mirroring the control point it derived.
                    Vector2 c1 = preQuad.HasValue ? 2 * cur - preQuad.Value : cur;
                    var ep = ReadPoint(d, ref i, o);
                    sink.AddQuadraticBezier(new QuadraticBezierSegment { Point1 = c1, Point2 = ep });
                    preQuad = c1; preCubic = null; cur = ep; break;
                }
                case 'A':
                {
                    // The rotation is given in degrees and converted to radians here.
                    float rx = ReadNumber(d, ref i), ry = ReadNumber(d, ref i), rot = ReadNumber(d, ref i) * MathF.PI / 180f;
                    bool large = ReadFlag(d, ref i), sweep = ReadFlag(d, ref i);
                    var ep = ReadPoint(d, ref i, rel ? cur : Vector2.Zero);
                    ArcToBeziers(sink, cur, ep, rx, ry, rot, large, sweep);
                    // The current point moves to the arc end even when `ArcToBeziers` only draws a
                    // line.
                    preCubic = preQuad = null; cur = ep; break;
                }
                case 'Z':
                    // A second `Z` in a row ends nothing, because `open` is already false.
                    if (open) sink.EndFigure(FigureEnd.Closed); open = false;
                    // Returning to the start point means relative coordinates after `Z` are
                    // measured from the figure's start.
                    cur = start; preCubic = preQuad = null; break;
                default:
                    // This is also reached when the string begins with a number, because `cmd` is
                    // still the null character then.
                    throw new FormatException($"SVG-Pfad: unbekannter Befehl '{cmd}' in \"{d}\"");
            }
        }
        // A figure that is never closed with `Z` is ended as open.
        if (open) sink.EndFigure(FigureEnd.Open);
    }

    /// <summary>SVG-Endpunkt-Bogen → Cubic-Beziers (W3C-Umrechnung, je bis 90 Grad teils).</summary>
    private static void ArcToBeziers(ID2D1GeometrySink sink, Vector2 from, Vector2 to,
        float rx, float ry, float rot, bool largeArc, bool sweep)
    {
        // A zero radius, or identical start and end points, produces a straight line instead of an
        // arc.
        if (rx == 0 || ry == 0 || from == to) { sink.AddLine(to); return; }   // entartete Bögen = Strecke
        rx = MathF.Abs(rx); ry = MathF.Abs(ry);
        float cos = MathF.Cos(rot), sin = MathF.Sin(rot);
        // gedrehte Mitte in Koordinaten des Ellipsensystems (x', y')
        var mid = (from - to) / 2;
        // Rotates the half chord by minus the rotation angle into the ellipse's own axes.
        var p = new Vector2(cos * mid.X + sin * mid.Y, -sin * mid.X + cos * mid.Y);
        // Radien bei Bedarf weiten (SVG F.6.6)
        float lam = p.X * p.X / (rx * rx) + p.Y * p.Y / (ry * ry);
        // A value above 1 means the radii cannot reach the end point, so both are scaled up until
        // the ellipse just fits. From (0,0) to (10,0) with radius 2: `p` is (-5,0), `lam` is 6.25,
        // and the radii become 5.
        if (lam > 1) { float s = MathF.Sqrt(lam); rx *= s; ry *= s; }
        // Mittelpunkt (C') in Ellipsen­koordinaten
        float top = rx * rx * ry * ry - rx * rx * p.Y * p.Y - ry * ry * p.X * p.X;
        float bot = rx * rx * p.Y * p.Y + ry * ry * p.X * p.X;
        float signum = largeArc == sweep ? -1 : 1;
        // After scaling, rounding can make `top` slightly negative, so it is clamped to 0. The
        // sign picks which of the two possible centres is used.
        float coef = signum * MathF.Sqrt(MathF.Max(0, top / bot));
        var cp = new Vector2(coef * rx * p.Y / ry, -coef * ry * p.X / rx);
        // Mittelpunkt in Weltkoordinaten
        var center = new Vector2(
            cos * cp.X - sin * cp.Y + (from.X + to.X) / 2,
            sin * cp.X + cos * cp.Y + (from.Y + to.Y) / 2);
        // Startwinkel (u'-Achse) und überstrichener Winkel
        var u = new Vector2((p.X - cp.X) / rx, (p.Y - cp.Y) / ry);
        var v = new Vector2((-p.X - cp.X) / rx, (-p.Y - cp.Y) / ry);
        // Start angle of the arc and the angle it sweeps, measured in the unit-circle form of the
        // ellipse.
        float theta1 = Angle(Vector2.UnitX, u);
        float dTheta = Angle(u, v);
        // Forces the swept angle to run in the direction given by the sweep flag.
        if (!sweep && dTheta > 0) dTheta -= MathF.PI * 2;
        if (sweep && dTheta < 0) dTheta += MathF.PI * 2;
        // Splits the arc into pieces of at most 90 degrees, so a half circle becomes 2 segments.
        int segs = (int)MathF.Ceiling(MathF.Abs(dTheta) / (MathF.PI / 2));
        float d = dTheta / segs;
        // For a 90-degree segment, `k` is 4/3·tan(π/8), about 0.5523.
        float k = 4f / 3f * MathF.Tan(d / 4);          // Beziers-Kappa je Segment
        // `Point` gives the rotated ellipse at angle `a`, and `Deriv` gives its tangent. Each
        // control point is a segment end moved by `k` times the tangent.
        Vector2 Point(float a) => new(center.X + rx * cos * MathF.Cos(a) - ry * sin * MathF.Sin(a),
                                      center.Y + rx * sin * MathF.Cos(a) + ry * cos * MathF.Sin(a));
        Vector2 Deriv(float a) => new(-rx * cos * MathF.Sin(a) - ry * sin * MathF.Cos(a),
                                       -rx * sin * MathF.Sin(a) + ry * cos * MathF.Cos(a));
        float a0 = theta1;
        var p0 = Point(a0);
        for (int s = 0; s < segs; s++)
        {
            float a1 = a0 + d;
            var p1 = Point(a1);
            sink.AddBezier(new BezierSegment(p0 + k * Deriv(a0), p1 - k * Deriv(a1), p1));
            a0 = a1; p0 = p1;
        }

        static float Angle(Vector2 u, Vector2 v)
        {
            // The sign comes from the 2D cross product. The cosine is clamped so that rounding
            // cannot send `Acos` to NaN.
            float sign = u.X * v.Y - u.Y * v.X < 0 ? -1 : 1;
            float dot = Vector2.Dot(u, v) / (u.Length() * v.Length());
            return sign * MathF.Acos(Math.Clamp(dot, -1f, 1f));
        }
    }

    /// <summary>
    /// Spaces, commas, tabs and line breaks all count as separators.
    /// </summary>
    private static void SkipSeparators(string d, ref int i)
    {
        while (i < d.Length && (d[i] == ' ' || d[i] == ',' || d[i] == '\t' || d[i] == '\n' || d[i] == '\r')) i++;
    }

    private static float ReadNumber(string d, ref int i)
    {
        SkipSeparators(d, ref i);
        int start = i;
        // A leading sign is taken; the loop below accepts at most one decimal point, so `0.5.5`
        // reads as 0.5 followed by .5.
        if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
        bool dot = false;
        while (i < d.Length && (char.IsDigit(d[i]) || (d[i] == '.' && !dot)))
        { if (d[i] == '.') dot = true; i++; }
        // An exponent is only read after some characters of the number have been consumed.
        if (i > start && i < d.Length && (d[i] == 'e' || d[i] == 'E'))
        {
            i++;
            if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
            while (i < d.Length && char.IsDigit(d[i])) i++;
        }
        // Throws when no characters were consumed, for example when a letter stands where a number
        // is expected.
        if (i == start) throw new FormatException($"SVG-Pfad: Zahl erwartet bei {i} in \"{d}\"");
        // Parses with the invariant culture, so the decimal point is a dot whatever the system
        // locale.
        return float.Parse(d.AsSpan(start, i - start), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A flag is exactly one character, so `11` written without separators reads as two flags.
    /// </summary>
    private static bool ReadFlag(string d, ref int i)
    {
        SkipSeparators(d, ref i);
        char c = d[i++];
        return c switch { '0' => false, '1' => true, _ => throw new FormatException($"SVG-Pfad: Flag erwartet bei {i - 1} in \"{d}\"") };
    }

    /// <summary>
    /// Reads x and then y, and adds the offset, which is `cur` for relative commands and zero for
    /// absolute ones.
    /// </summary>
    private static Vector2 ReadPoint(string d, ref int i, Vector2 offset)
        => new(ReadNumber(d, ref i) + offset.X, ReadNumber(d, ref i) + offset.Y);
}
