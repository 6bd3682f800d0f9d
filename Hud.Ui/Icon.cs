/*
 * Draws icons defined as SVG markup fragments by turning their path, circle, ellipse and rect
 * elements into Direct2D geometries that are cached per name. An Icon widget measures itself as a
 * square of its Size and draws through DrawAt, which gets the layers from IconCache.Get. Get looks
 * in Icons.Extra before Icons.Data, parses the optional fill fragment and the line fragment once,
 * and keeps the result. DrawAt scales the 24-unit icon space to the requested size, then paints
 * the fill layer and the line layer.
 */
using System.Drawing;
using System.Numerics;
using System.Text.RegularExpressions;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Lucide-Icon, gezeichnet über ihre SVG-path-Daten — kein Font, kein Bitmap.
/// 24x24-Koordinatenraum, zwei Ebenen: gefüllte Flächen und Linien.
/// </summary>
public sealed class Icon : Widget
{
    public string Name;
    public float Size;
    public IconTone Tone;

    public Icon(string name, float size = 18f, IconTone tone = IconTone.Accent)
    {
        Name = name;
        Size = size;
        Tone = tone;
    }

    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Size, Size);

    public override void Draw(UiContext ctx) => DrawAt(ctx, Bounds.X, Bounds.Y, Size, Tone, Name);

    public static void DrawAt(UiContext ctx, float x, float y, float size, IconTone tone, string name)
    {
        if (name.Length == 0) return;
        var l = IconCache.Get(ctx, name);
        if (l is null) return;

        var th = ctx.Theme;
        var (lineArgb, dotArgb) = tone switch
        {
            IconTone.Muted => (th.Muted, th.Muted),
            IconTone.Good => (th.Good, th.Good),
            IconTone.Warn => (th.Warn, th.Warn),
            IconTone.Bad => (th.Bad, th.Bad),
            _ => (th.Accent, th.Accent2),
        };
        // The fill layer uses the line colour at alpha 0.35, so filled areas sit fainter than the
        // strokes drawn over them.
        var fillArgb = new Color4(lineArgb.R, lineArgb.G, lineArgb.B, 0.35f);

        var dc = ctx.Dc;
        var prev = dc.Transform;
        // Example: size 18 gives k = 0.75, so the 24-unit box becomes 18 pixels. Scaling comes
        // before translation, so x and y stay unscaled in the caller's coordinates, and the
        // previous transform applies last.
        float k = size / 24f;
        dc.Transform = Matrix3x2.CreateScale(k) * Matrix3x2.CreateTranslation(x, y) * prev;

        foreach (var shape in l.Fill)
            dc.FillGeometry(shape.Geometry, ctx.Brush(in fillArgb));
        foreach (var shape in l.Line)
        {
            // Strokes and dots both use dotArgb, so for the default tone they take Accent2 and
            // lineArgb only sets the fill colour.
            if (shape.Dot) dc.FillGeometry(shape.Geometry, ctx.Brush(in dotArgb));
            else dc.DrawGeometry(shape.Geometry, ctx.Brush(in dotArgb), 1.6f, IconCache.Stroke(ctx));
        }

        // Restoring the saved transform keeps the scale and offset from leaking into later drawing
        // on the same context.
        dc.Transform = prev;
    }
}

/// <summary>Geometrien pro Icon-Name — path-Daten sind konstant.</summary>
internal static class IconCache
{
    /// <summary>Striche enden rund, Ecken laufen spitz zusammen.</summary>
    private static ID2D1StrokeStyle? _stroke;

    internal sealed record Shape(ID2D1Geometry Geometry, bool Dot);
    internal sealed record Layers(System.Collections.Generic.List<Shape> Fill, System.Collections.Generic.List<Shape> Line);

    /// <summary>
    /// Built lazily from the first context's factory and then reused for every stroke, whatever
    /// context later asks.
    /// </summary>
    internal static ID2D1StrokeStyle Stroke(UiContext ctx) => _stroke ??= ctx.D2dFactory.CreateStrokeStyle(new StrokeStyleProperties
    {
        StartCap = CapStyle.Round,
        EndCap = CapStyle.Round,
        LineJoin = Vortice.Direct2D1.LineJoin.Miter,
    });

    /// <summary>
    /// Unknown names are stored as null, so the error message is printed only once per name.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Layers?> Cache = new();

    /// <summary>
    /// Only self-closing elements match, and the attribute text is captured up to the first slash.
    /// </summary>
    private static readonly Regex ElementRx =
        new(@"<(path|circle|rect|ellipse)([^/]*)/>", RegexOptions.Compiled);
    private static readonly Regex AttrRx = new(@"([a-zA-Z-]+)=""([^""]*)""", RegexOptions.Compiled);

    private struct Attrs { public System.Collections.Generic.Dictionary<string, string> attrs; }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same under any locale; a missing attribute yields
    /// the fallback, 0 by default.
    /// </summary>
    private static float Attr(ref Attrs a, string key, float fallback = 0) =>
        a.attrs.TryGetValue(key, out var s)
            ? float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)
            : fallback;

    internal static Layers? Get(UiContext ctx, string name)
    {
        if (Cache.TryGetValue(name, out var hit)) return hit;
        if (!Icons.Extra.TryGetValue(name, out var def) && !Icons.Data.TryGetValue(name, out def))
        { System.Console.Error.WriteLine($"Icon '{name}' existiert nicht."); return Cache[name] = null; }

        return Cache[name] = new Layers(
            def.Fill is not null ? ParseFragment(ctx, def.Fill) : new(),
            ParseFragment(ctx, def.Line));
    }

    private static System.Collections.Generic.List<Shape> ParseFragment(UiContext ctx, string fragment)
    {
        var factory = ctx.D2dFactory;
        var result = new System.Collections.Generic.List<Shape>();

        foreach (Match m in ElementRx.Matches(fragment))
        {
            var a = new Attrs { attrs = new() };
            foreach (Match kv in AttrRx.Matches(m.Groups[2].Value))
                a.attrs[kv.Groups[1].Value] = kv.Groups[2].Value;
            // An element with fill currentColor and stroke none is marked as a dot, which DrawAt
            // fills solid instead of stroking.
            bool dot = a.attrs.GetValueOrDefault("fill") == "currentColor"
                       && a.attrs.GetValueOrDefault("stroke") == "none";

            ID2D1Geometry? geom = m.Groups[1].Value switch
            {
                "path" => Path(),
                "circle" => factory.CreateEllipseGeometry(new Ellipse(new(Attr(ref a, "cx"), Attr(ref a, "cy")), Attr(ref a, "r"), Attr(ref a, "r"))),
                "ellipse" => factory.CreateEllipseGeometry(new Ellipse(new(Attr(ref a, "cx"), Attr(ref a, "cy")), Attr(ref a, "rx"), Attr(ref a, "ry"))),
                "rect" => Rect(),
                _ => null,
            };
            if (geom is null) continue;
            result.Add(new Shape(geom, dot));

            ID2D1Geometry Path()
            {
                var g = factory.CreatePathGeometry();
                // The sink must be closed before the geometry is used, and disposing it afterwards
                // releases it.
                using (var sink = g.Open()) { SvgPath.Parse(a.attrs["d"], sink); sink.Close(); }
                return g;
            }

            ID2D1Geometry Rect()
            {
                var r = new RectangleF(Attr(ref a, "x"), Attr(ref a, "y"), Attr(ref a, "width"), Attr(ref a, "height"));
                float rx = Attr(ref a, "rx");
                // Only rx is read, and it serves as both corner radii; a missing or zero rx gives
                // a plain rectangle.
                return rx > 0
                    ? factory.CreateRoundedRectangleGeometry(new RoundedRectangle(r, rx, rx))
                    : factory.CreateRectangleGeometry(r);
            }
        }

        return result;
    }
}
