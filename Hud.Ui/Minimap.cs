using System.Drawing;
using System.Numerics;
using Hud.Core;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.Ui;

/// Mini-Map: Hintergrundbild verschiebt sich, "Ich" immer in der Mitte,
/// Norden per Switch fest oder aufs Heading gedreht.
/// Public-API Koordinaten sind normalisiert.
public sealed class Minimap : Widget
{
    public string ImageUrl = "res:gateway-v11-4096.jpg";

    public float Size = 210f; // Anzeige-Durchmesser (rund) bzw. Kantenlänge (rechteckig)
    public float RangeM = 300f;
    public float MeNx = 0.5f, MeNy = 0.5f; // normalisiert (Anzeigewert)
    public float NormProMeter = 0.000166f;
    public IReadOnlyList<MiniOther> Andere = Array.Empty<MiniOther>();
    public bool Sichtbar;
    public float MeHeadingDeg;
    public (float X, float Y)? Waypoint; // normalisiert
    public bool NordFest;
    public bool Rund;
    public bool Radar = true;
    public Color4 MeinPfeil = Theme.FromHex(0xFFFFFF);
    public ISet<string> ZonenAus = new HashSet<string>();
    private IReadOnlyList<MapZone> _zones = Array.Empty<MapZone>();
    private readonly List<(ID2D1PathGeometry Geo, string Typ)> _geos = new();

    public override bool Interactive => Verschiebbar && Sichtbar;
    public bool Verschiebbar;
    public Action<float, float>? Verschoben;
    private float _greifDx, _greifDy;
    public override void OnPress(float x, float y)
    {
        _greifDx = x - Bounds.X;
        _greifDy = y - Bounds.Y;
    }
    public override void OnDrag(float x, float y) => Verschoben?.Invoke(x - _greifDx, y - _greifDy);

    public void SetZones(UiContext ctx, IReadOnlyList<MapZone> zones)
    {
        // Same list instance means no rebuild, so editing that list in place leaves stale
        // geometry. Old geometries are disposed before new ones are made.
        if (ReferenceEquals(zones, _zones)) return;
        _zones = zones;
        foreach (var g in _geos) g.Geo.Dispose();
        _geos.Clear();
        foreach (var z in zones)
        {
            // A filled figure needs at least three points; shorter zones get no geometry.
            if (z.NormPoints.Count < 3) continue;
            var geo = ctx.D2dFactory.CreatePathGeometry();
            using (var sink = geo.Open())
            {
                sink.BeginFigure(z.NormPoints[0], FigureBegin.Filled);
                for (var i = 1; i < z.NormPoints.Count; i++) sink.AddLine(z.NormPoints[i]);
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            _geos.Add((geo, z.Type));
        }
    }

    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Size, Size);

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        var t = ctx.Theme; var dc = ctx.Dc;
        float cx = Bounds.X + Size / 2f, cy = Bounds.Y + Size / 2f;
        float rad = NordFest ? 0f : MeHeadingDeg * MathF.PI / 180f;

        // Clip-Geometrie: Kreis oder Rechteck — vor allen Kartenfarben
        ID2D1EllipseGeometry? clip = null;
        if (Rund)
        {
            clip = ctx.D2dFactory.CreateEllipseGeometry(new Ellipse(new Vector2(cx, cy), Size / 2f, Size / 2f));
            dc.PushLayer(new LayerParameters1 { ContentBounds = Bounds, GeometricMask = clip, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = 1f }, null);
        }
        else dc.PushAxisAlignedClip(Bounds, AntialiasMode.Aliased);
        ctx.FillRounded(Bounds, 12f, new Color4(0f, 0f, 0f, 0.55f * Theme.HudAlpha)); // Grundfarbe

        // Pixels per normalized unit, chosen so RangeM metres reach the display radius. Example:
        // Size 210, RangeM 300, NormProMeter 0.000166 give 105 / 0.0498 ≈ 2108.
        float s = Size / 2f / (RangeM * NormProMeter); // Anzeige-Pixel pro normalisierter Einheit

        // 1) Hintergrundbild plus Kartenkacheln
        Matrix3x2 oldT = dc.Transform;
        // Order matters: move "me" to the origin, turn the map by -heading, move to the widget
        // centre, then apply the existing transform. ToDisp must reproduce exactly this mapping.
        Matrix3x2 boardT = Matrix3x2.CreateTranslation(-MeNx * s, -MeNy * s)
                         * Matrix3x2.CreateRotation(-rad)
                         * Matrix3x2.CreateTranslation(cx, cy)
                         * oldT;
        dc.Transform = boardT;
        var bmp = ctx.Images.Get(ImageUrl);
        if (bmp != null)
        {
            // A layer is used only when the HUD is translucent, so image and tiles fade as one. At
            // full alpha it is skipped.
            bool layered = Theme.HudAlpha < 0.999f;
            if (layered) dc.PushLayer(new LayerParameters1 { ContentBounds = new Rect(-1e6f, -1e6f, 2e6f, 2e6f), MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = Theme.HudAlpha, LayerOptions = LayerOptions1.None }, null);
            dc.DrawBitmap(bmp, new Rect(0, 0, s, s), 1f, BitmapInterpolationMode.Linear,
                new Rect(0, 0, bmp.Size.Width, bmp.Size.Height));
            // The half diagonal of the view in normalized units, so the requested tile box still
            // covers the corners when the map is rotated.
            float halb = Size / MathF.Sqrt(2f) / s;
            KartenKacheln.Zeichne(ctx, 0, 0, s, MeNx - halb, MeNy - halb, MeNx + halb, MeNy + halb, 1f);
            if (layered) dc.PopLayer();
        }

        // 2) Zonen vektoriell: Füllung außer bei Nur-Umriss-Typen, Umrisslinie immer
        dc.Transform = Matrix3x2.CreateScale(s) * boardT; // Transform jetzt im Bitmap-Pixelraum
        foreach (var (geo, typ) in _geos)
        {
            if (ZonenAus.Contains(typ) || ZoneStil.NieZeigen.Contains(typ)) continue; // ausgeblendet / hier
            uint argb = ZoneStil.Farbe(typ);
            if (!ZoneStil.NurUmriss.Contains(typ))
                dc.FillGeometry(geo, ctx.Brush(Theme.FromHex(argb, 0.14f)));
            // Stroke width is divided by s so the outline stays 1.3 px after the scale transform.
            dc.DrawGeometry(geo, ctx.Brush(Theme.FromHex(argb, 0.9f)), 1.3f / s);
        }
        dc.Transform = oldT;

        float radius = Size / 2f - 12f;

        // 3) Andere Spieler
        foreach (var o in Andere)
        {
            var p = ToDisp(o.Nx, o.Ny);
            float dxm = p.X - cx, dym = p.Y - cy;
            float dist = MathF.Sqrt(dxm * dxm + dym * dym);
            // Group members are always drawn, pinned to the rim when out of range. Others are
            // drawn only inside the radius.
            if (o.Gruppe)
            {
                if (dist > radius)
                {
                    // dist > radius implies dist > 0, so this division is never by zero.
                    p = (cx + dxm / dist * radius, cy + dym / dist * radius);
                }
                DrawDirArrow(ctx, p.X, p.Y, o.HeadingDeg, t.Accent, 6.5f);
                string m = o.DistM >= 1000f ? $"{o.DistM / 1000f:0.0} km" : $"{o.DistM:0} m";
                float tw = ctx.MeasureText(m, FontRole.Small).Width;
                ctx.DrawText(m, FontRole.Small, new RectangleF(p.X - tw / 2f, p.Y + 8f, tw + 2f, 14f), t.Text);
            }
            else if (dist <= radius)
            {
                var col = o.Team ? Theme.FromHex(0xF87171) : Theme.FromHex(0xE9E5F2, 0.85f);
                dc.FillEllipse(new Ellipse(new Vector2(p.X, p.Y), 2.6f, 2.6f), ctx.Brush(col));
            }
        }

        // 4) Waypoint (normalisiert), am Rand festgehalten
        if (Waypoint is { } wp)
        {
            var p = ToDisp(wp.X, wp.Y);
            float dxm = p.X - cx, dym = p.Y - cy;
            float dist = MathF.Sqrt(dxm * dxm + dym * dym);
            if (dist > radius)
            {
                p = (cx + dxm / dist * radius, cy + dym / dist * radius);
            }
            dc.FillEllipse(new Ellipse(new Vector2(p.X, p.Y), 4.5f, 4.5f), ctx.Brush(t.Accent2));
            dc.DrawEllipse(new Ellipse(new Vector2(p.X, p.Y), 4.5f, 4.5f), ctx.Brush(new Color4(0f, 0f, 0f, 0.6f)), 1f);
        }

        // 5) "Ich"
        DrawDirArrow(ctx, cx, cy, MeHeadingDeg, MeinPfeil, 7.5f);

        // 6) Norden — nur "N" am Rand
        float nrad = -rad;
        // The N marker turns opposite to the map. With sin for x and -cos for y, angle 0 points
        // straight up.
        float nx = cx + MathF.Sin(nrad) * (Size / 2f - 11f);
        float ny = cy - MathF.Cos(nrad) * (Size / 2f - 11f);
        ctx.DrawText("N", FontRole.Small, new RectangleF(nx - 4f, ny - 8f, 12f, 16f), Theme.FromHex(0xF87171));

        // 6b) Radar-Sweep: 28 verblassende Speichen hinter dem Zeiger.
        if (Radar && Fx.An("radar"))
        {
            // The sweep turns at 1.6 rad/s and wraps at 2π. 28 spokes 0.035 rad apart give a trail
            // of about 0.98 rad, fading linearly from alpha 0.22.
            float sweep = (float)(ctx.Time * 1.6 % (2 * Math.PI));
            float rr = Size * 0.72f;
            for (int i = 0; i < 28; i++)
            {
                float a = sweep - i * 0.035f;
                float al = 0.22f * (1f - i / 28f);
                dc.DrawLine(new Vector2(cx, cy), new Vector2(cx + MathF.Sin(a) * rr, cy - MathF.Cos(a) * rr),
                    ctx.Brush(new Color4(t.Accent.R, t.Accent.G, t.Accent.B, al)), 2.2f);
            }
            dc.DrawLine(new Vector2(cx, cy), new Vector2(cx + MathF.Sin(sweep) * rr, cy - MathF.Cos(sweep) * rr),
                ctx.Brush(new Color4(t.Accent2.R, t.Accent2.G, t.Accent2.B, 0.7f)), 1.5f);
        }

        // Popped before the outline and rim effects so those are not clipped. It must match the
        // push chosen above.
        if (Rund) dc.PopLayer(); else dc.PopAxisAlignedClip();

        if (Rund)
        {
            dc.DrawEllipse(new Ellipse(new Vector2(cx, cy), Size / 2f, Size / 2f), ctx.Brush(t.Line), 1.5f);
            // 3 Bogensegmente rotieren am Rand
            if (Fx.An("rand"))
            {
                for (int seg = 0; seg < 3; seg++)
                {
                    float b = (float)(ctx.Time * 0.9 + seg * 2 * Math.PI / 3);
                    ZeichneBogen(ctx, cx, cy, Size / 2f, b, 0.9f, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, 0.85f), 2.2f);
                }
            }
            // Disposed only after PopLayer, since the layer used it as its mask. It was created in
            // the Rund branch above.
            clip!.Dispose();
        }
        else
        {
            ctx.DrawRounded(Bounds, 12f, t.Line, 1f);
            if (Fx.An("rand"))
            {
                const float W = 2f;
                // Perimeter 2·(w + h).
                float perim = W * (Bounds.Width + Bounds.Height);
                for (int seg = 0; seg < 3; seg++)
                {
                    // The three heads are a third of the perimeter apart and move 110 px/s. Adding
                    // perim before % keeps the trail position non-negative while perim exceeds 52.
                    float p = (float)((ctx.Time * 110.0 + seg * perim / 3f) % perim);
                    Vector2? prev = null;
                    for (int k = 0; k < 14; k++)
                    {
                        var pt = RandPunkt(Bounds, (p - k * 4 + perim) % perim);
                        if (prev is { } pr) dc.DrawLine(pr, pt, ctx.Brush(new Color4(t.Accent.R, t.Accent.G, t.Accent.B, 0.9f * (1f - (float)k / 14f))), 2.2f);
                        prev = pt;
                    }
                }
            }
        }

        // Drawn after the clip is popped, so the highlight may extend 5 px outside the map.
        if (Verschiebbar)
            ctx.DrawRounded(RectangleF.Inflate(Bounds, 5f, 5f), Rund ? Size / 2f + 5f : 14f, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, Pressed ? 0.9f : 0.45f), 1.2f);
    }

    /// Ein Punkt auf dem Rand eines Rechtecks — p ist die Strecke entlang des Umfangs,
    /// im Uhrzeigersinn ab der linken oberen Ecke.
    private static Vector2 RandPunkt(RectangleF b, float p)
    {
        // p is expected in [0, perimeter). Each edge subtracts its length before the next test.
        if (p < b.Width) return new Vector2(b.X + p, b.Y);
        p -= b.Width;
        if (p < b.Height) return new Vector2(b.Right, b.Y + p);
        p -= b.Height;
        if (p < b.Width) return new Vector2(b.Right - p, b.Bottom);
        p -= b.Width;
        return new Vector2(b.X, b.Bottom - p);
    }

    /// Gekrümmter Randbogen als Polylinie.
    private static void ZeichneBogen(UiContext ctx, float cx, float cy, float r, float start, float laenge, Color4 farbe, float dicke)
    {
        Vector2? prev = null;
        const int seg = 16;
        for (int i = 0; i <= seg; i++)
        {
            // The angle runs from the +x axis, unlike the north-up convention elsewhere. Alpha
            // rises along the arc, so the leading end is brightest.
            float a = start + laenge * i / seg;
            var p = new Vector2(cx + MathF.Cos(a) * r, cy + MathF.Sin(a) * r);
            if (prev is { } pr)
                ctx.Dc.DrawLine(pr, p, ctx.Brush(new Color4(farbe.R, farbe.G, farbe.B, farbe.A * i / seg)), dicke);
            prev = p;
        }
    }

    private (float X, float Y) ToDisp(float nx, float ny)
    {
        // Must stay identical to the scale and rotation used for boardT, or markers drift off the
        // image.
        float s = Size / 2f / (RangeM * NormProMeter);
        float dx = (nx - MeNx) * s, dy = (ny - MeNy) * s;
        float rad = NordFest ? 0 : MeHeadingDeg * MathF.PI / 180f;
        float cos = MathF.Cos(-rad), sin = MathF.Sin(-rad);
        return (Bounds.X + Size / 2f + cos * dx - sin * dy,
                Bounds.Y + Size / 2f + sin * dx + cos * dy);
    }

    private void DrawDirArrow(UiContext ctx, float x, float y, float richtungDeg, Color4 farbe, float groesse)
    {
        // The arrow's heading is taken relative to the map rotation. With north fixed it is the
        // raw heading.
        float rad = richtungDeg * MathF.PI / 180f - (NordFest ? 0 : MeHeadingDeg * MathF.PI / 180f);
        var old = ctx.Dc.Transform;
        ctx.Dc.Transform = Matrix3x2.CreateRotation(rad) * Matrix3x2.CreateTranslation(x, y) * old;
        using var geo = ctx.D2dFactory.CreatePathGeometry();
        using (var sink = geo.Open())
        {
            // The tip points up at 0°. The notch at 0.4·groesse forms the chevron.
            sink.BeginFigure(new Vector2(0, -groesse), FigureBegin.Filled);
            sink.AddLine(new Vector2(groesse * 0.72f, groesse * 0.8f));
            sink.AddLine(new Vector2(0, groesse * 0.4f));
            sink.AddLine(new Vector2(-groesse * 0.72f, groesse * 0.8f));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        ctx.Dc.FillGeometry(geo, ctx.Brush(farbe));
        ctx.Dc.DrawGeometry(geo, ctx.Brush(new Color4(0f, 0f, 0f, 0.6f)), 1f);
        // Restored so later drawing is not rotated.
        ctx.Dc.Transform = old;
    }
}
