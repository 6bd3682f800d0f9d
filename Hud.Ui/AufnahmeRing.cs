using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;
namespace Hud.Ui;

// Fortschrittsring beim Looten. Die Leiste muss die Aktion ja nicht selbst
// zählen — sie malt einen Bogen auf den vom Spiel gemeldeten Anteil (bzw. einen
// vollen Kreis, solange die Aktion ohne Zahl läuft).
public sealed class AufnahmeRing : Widget
{
    private const float Size = 96, Stroke = 7;
    public bool Sichtbar;
    public string Art = "";
    public string Text = "";
    public float Fortschritt;
    public bool Laeuft;

    private ID2D1PathGeometry? _arc;
    private float _arcFraction = -1;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(296, 132);

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        var th = ctx.Theme;
        var center = new Vector2(Bounds.X + Bounds.Width / 2, Bounds.Y + 48);
        // 96/2 - 7/2 - 2 = 42.5. This keeps the stroke inside the 96 px ring area with a 2 px
        // margin.
        const float r = Size / 2 - Stroke / 2 - 2;

        // Spur zeichnen — nur die Form, ohne Text.
        var dc = ctx.Dc;
        dc.DrawEllipse(new(center, r, r), ctx.Brush(Deko.Spur), Stroke);

        // While Laeuft is set the ring is always full and Fortschritt is ignored. Otherwise
        // Fortschritt is clamped to 0..1, so NaN-free values outside that range still draw a valid
        // arc.
        float frac = Laeuft ? 1f : Math.Clamp(Fortschritt, 0, 1);
        // Fractions of 0.002 or less draw only the track. A zero-length arc would have identical
        // start and end points.
        if (frac > 0.002f)
        {
            // Geometrie neu bauen — aber nur wenn sich der Fortschritt merklich
            // geändert hat, nicht an jedem Frame.
            if (MathF.Abs(frac - _arcFraction) > 0.002f)
            {
                // Dispose the old geometry before replacing it. The rebuild happens only on a
                // change above 0.002: 0.500 to 0.501 reuses the arc, 0.500 to 0.503 rebuilds it.
                _arc?.Dispose();
                _arc = Bogen(ctx, frac, r);
                _arcFraction = frac;
            }

            // Nullpunkt an die Mitte, denn der Bogen ist um (0,0) gebaut.
            var altTrans = dc.Transform;
            // The translation comes first and the existing transform after it, so the arc built
            // around (0,0) lands at center within the current coordinate space.
            dc.Transform = Matrix3x2.CreateTranslation(center.X, center.Y) * altTrans;
            dc.DrawGeometry(_arc!, ctx.Brush(th.Accent), Stroke, IconCache.Stroke(ctx));
            // Restore the transform so that later drawing is not shifted.
            dc.Transform = altTrans;
        }

        // Icon in der Mitte
        string name = Art == "frucht" ? "leaf" : Art == "kadaver" ? "meat" : "";
        if (name.Length > 0)
            Icon.DrawAt(ctx, center.X - 14, center.Y - 14, 28, IconTone.Accent, name);

        // Text unterhalb
        string bottom = Laeuft ? "…" : Text;
        if (bottom.Length > 0)
        {
            var sz = ctx.MeasureText(bottom, FontRole.Body, float.MaxValue);
            ctx.DrawText(bottom, FontRole.Body,
                       new RectangleF(center.X - sz.Width / 2, center.Y + r + 10,
                                      sz.Width + 2, sz.Height), th.Text);
        }
    }

    // Bogen bei 12 Uhr, im Uhrzeigersinn bis frac. ≥99,9% ist ein Vollkreis
    // (Direct2D zeichnet einen natürlichen 360°-Bogen nicht).
    private ID2D1PathGeometry Bogen(UiContext ctx, float f, float r)
    {
        var geo = ctx.D2dFactory.CreatePathGeometry();
        using (var sink = geo.Open())
        {
            const float start = -MathF.PI / 2;
            float end = start + f * MathF.PI * 2;
            var p0 = new Vector2(r * MathF.Cos(start), r * MathF.Sin(start));
            var p1 = new Vector2(r * MathF.Cos(end), r * MathF.Sin(end));
            sink.BeginFigure(p0, FigureBegin.Hollow);
            // Start and end coincide here, so the circle is split at the opposite point into two
            // half arcs. Below this, ArcSize.Large is needed once the sweep passes 180°.
            if (f > 0.999f)
            {
                var mid = new Vector2(r * MathF.Cos(start + MathF.PI), r * MathF.Sin(start + MathF.PI));
                sink.AddArc(new ArcSegment(mid, new(r, r), 0,
                    SweepDirection.Clockwise, ArcSize.Small));
                sink.AddArc(new ArcSegment(p0, new(r, r), 0,
                    SweepDirection.Clockwise, ArcSize.Small));
            }
            else
                sink.AddArc(new ArcSegment(p1, new(r, r), 0,
                    SweepDirection.Clockwise, f > 0.5f ? ArcSize.Large : ArcSize.Small));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        return geo;
    }
}
