/*
 * Draws a zoomable, pannable map widget in which every position is a map fraction from 0 to 1,
 * turned into pixels by scaling with PixPerNorm and offsetting so that (_cx, _cy) sits at the
 * widget centre. SetZones turns zone outlines into rounded Direct2D path geometries once per new
 * list, and Draw reuses them every frame through a scale-and-translate transform. OnPress, OnDrag
 * and OnClick share the stored pointer position and the _moved flag: a press followed by small
 * movement counts as a click, and larger movement pans. Draw paints in a fixed order inside a
 * clip: background, bitmap, tiles, zones, zone names, teleports, waypoints, markers and players,
 * so later layers cover earlier ones.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Color4 = Vortice.Mathematics.Color4;
using Ellipse = Vortice.Direct2D1.Ellipse;
using Matrix3x2 = System.Numerics.Matrix3x2;
using RawRectF = Vortice.RawRectF;
using Size = Vortice.Mathematics.Size;

namespace Hud.Ui;

/// <summary>
/// Die Zonenkarte: gezoomt und verschoben, der eigene Spieler als Pfeil
/// mit Blickrichtung, Teleport-Punkte klickbar. Alles in Karten-Anteilen (0..1);
/// Weltkoordinaten werden über <see cref="WorldToNorm"/> umgerechnet.
/// </summary>
public sealed class MapView : Widget
{
    /// <summary>
    /// Draw looks this up in ctx.Images every frame; while no bitmap is returned, a loading text is
    /// shown and tiles are skipped.
    /// </summary>
    public string ImageUrl = "res:gateway-v11-4096.jpg";
    public IReadOnlyList<MapPlayer> Players = Array.Empty<MapPlayer>();
    public IReadOnlyList<MapTeleport> Teleports = Array.Empty<MapTeleport>();
    public IReadOnlyList<MapWaypoint> Waypoints = Array.Empty<MapWaypoint>();
    public IReadOnlyList<MapMarkerV> Markers = Array.Empty<MapMarkerV>();
    /// <summary>Ausgeblendete Zonenarten (Schaltflächen der Zonenleiste).</summary>
    public ISet<string> ZonenAus = new HashSet<string>();
    /// <summary>
    /// These are matched against teleport Ids in Draw: the selected one gets a pulsing ring, and a
    /// hovered one gets a steady ring; either shows its name.
    /// </summary>
    public string? SelectedId, ExternalHoverId;
    /// <summary>
    /// OnHover clears this first and then sets it to the first teleport in list order within a 14
    /// px box around the pointer.
    /// </summary>
    public string? HoverTeleportId { get; private set; }
    public float Height = 640;
    public Action<string>? TeleportClicked;
    /// <summary>Weltkoordinaten in Karten-Anteile; vom Aufrufer an die Kartengrenzen gebunden.</summary>
    public Func<float, float, (float, float)> WorldToNorm = (_, _) => (0.5f, 0.5f);

    /// <summary>
    /// _cx and _cy are kept within 0..1 by Klemmen; _zoom stays in 1..24 through OnWheel, and
    /// CenterOn raises it to at least 4.
    /// </summary>
    private float _cx = 0.5f, _cy = 0.5f, _zoom = 1f;  // Mitte in Anteilen, Zoomstufe
    private IReadOnlyList<MapZone> _zones = Array.Empty<MapZone>();
    /// <summary>
    /// Holds one entry per zone whose rounded ring has at least three points; Mid is the plain
    /// average of the unrounded points and anchors the label. The widget owns these geometries and
    /// disposes them when SetZones replaces them.
    /// </summary>
    private readonly List<(ID2D1PathGeometry Geo, string Type, string Name, Vector2 Mid)> _zoneGeos = new();
    /// <summary>
    /// Created lazily on the first Draw that has zones, then reused.
    /// </summary>
    private ID2D1StrokeStyle? _dash;

    private static IReadOnlyDictionary<string, uint> ZoneColor => ZoneStil.Farben;
    private static ISet<string> OutlineTypes => ZoneStil.NurUmriss;
    private static ISet<string> DashedTypes => ZoneStil.Gestrichelt;

    /// <summary>Zonen einmalig bauen: abgerundete Ecken, zum Zeitpunkt des Datenwechsels (nicht im Frame).</summary>
    public void SetZones(UiContext ctx, IReadOnlyList<MapZone> zones)
    {
        // Only the list reference is compared, so passing the same instance after changing its
        // contents rebuilds nothing, while a new list with equal content does rebuild.
        if (ReferenceEquals(zones, _zones)) return;
        _zones = zones;
        // Old geometries are disposed before the list is cleared, because they would not be
        // reachable afterwards.
        foreach (var g in _zoneGeos) g.Geo.Dispose();
        _zoneGeos.Clear();
        foreach (var z in zones)
        {
            var pts = RoundRing(z.NormPoints, 0.28f, 6);
            // Zones with fewer than three points come back from RoundRing unchanged and are
            // skipped here, which also keeps the average below from dividing by zero.
            if (pts.Count < 3) continue;
            var geo = ctx.D2dFactory.CreatePathGeometry();
            using (var sink = geo.Open())
            {
                sink.BeginFigure(pts[0], FigureBegin.Filled);
                for (int i = 1; i < pts.Count; i++) sink.AddLine(pts[i]);
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            Vector2 mid = Vector2.Zero;
            foreach (var p in z.NormPoints) mid += p;
            _zoneGeos.Add((geo, z.Type, z.Name, mid / z.NormPoints.Count));
        }
    }

    /// <summary>
    /// Jede Ecke des Vielecks wird durch einen Bogen ersetzt.
    /// cut: abgerundeter Anteil der kürzeren Nachbarseite (max 0,5),
    /// steps: Punkte je Ecke.
    /// </summary>
    private static List<Vector2> RoundRing(IReadOnlyList<Vector2> points, float cut = 0.28f, int steps = 6)
    {
        int n = points.Count;
        // With fewer than three points there are no corners to round, so a plain copy is returned.
        if (n < 3) return points.ToList();
        // Each corner normally adds steps + 1 points, for example 4 corners × 7 = 28.
        var ring = new List<Vector2>(n * (steps + 1));
        for (int i = 0; i < n; i++)
        {
            var prev = points[(i - 1 + n) % n];
            var cur = points[i];
            var next = points[(i + 1) % n];
            var a = prev - cur; var b = next - cur;
            float la = a.Length(), lb = b.Length();
            // A repeated point gives a zero-length edge; it is kept as a sharp corner so that a /
            // la does not divide by zero.
            if (la == 0 || lb == 0) { ring.Add(cur); continue; }
            // The rounding distance comes from the shorter neighbouring edge: with edges 10 and 4
            // and cut 0.28 it is 1.12 along each edge. Capping cut at 0.5 keeps the two arcs on a
            // shared edge from crossing, because together they use at most the whole edge.
            float rmax = MathF.Min(la, lb) * MathF.Min(cut, 0.5f);
            var p1 = cur + a / la * rmax;
            var p2 = cur + b / lb * rmax;
            for (int s = 0; s <= steps; s++)            // quadratische Bézier: p1 → Ecke → p2
            {
                // At t = 0 the curve starts at p1 and at t = 1 it ends at p2; the corner is only
                // the control point, so the curve passes inside it.
                float t = s / (float)steps, u = 1 - t;
                ring.Add(u * u * p1 + 2 * u * t * cur + t * t * p2);
            }
        }
        return ring;
    }

    public override bool Interactive => true;

    /// <summary>
    /// The width is WidthFix when it is positive, otherwise the available width but never less than
    /// 300; the height comes from the Height field.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(WidthFix > 0 ? WidthFix : MathF.Max(available.Width, 300), Height);
    /// <summary>Feste Breite (links); 0 = volle Breite.</summary>
    public float WidthFix;

    /// <summary>
    /// Gives the pixels per whole map unit, which is also the side of the drawn square image; for
    /// example, bounds of 800×640 at zoom 2 give 1280.
    /// </summary>
    private float PixPerNorm() => MathF.Min(Bounds.Width, Bounds.Height) * _zoom;
    private (float X, float Y) NormToScreen(float nx, float ny)
    {
        float ppn = PixPerNorm();
        // With _cx = 0.5, nx = 0.6 and ppn = 1280 the point lands 128 px right of the widget
        // centre.
        return (Bounds.X + Bounds.Width / 2 + (nx - _cx) * ppn, Bounds.Y + Bounds.Height / 2 + (ny - _cy) * ppn);
    }

    public override void OnWheel(float x, float y, float delta)
    {
        float ppn = PixPerNorm();
        // The map fraction under the pointer is computed before the zoom changes.
        float nxBefore = _cx + (x - Bounds.X - Bounds.Width / 2) / ppn;
        float nyBefore = _cy + (y - Bounds.Y - Bounds.Height / 2) / ppn;
        // Each wheel unit multiplies the zoom by 1.25, so delta 2 gives ×1.5625 and negative
        // deltas zoom out; the result is clamped to 1..24.
        _zoom = Math.Clamp(_zoom * MathF.Pow(1.25f, delta), 1f, 24f);
        float ppn2 = PixPerNorm();
        // The centre is solved so that the fraction from before stays under the pointer; clamping
        // afterwards can shift it near the map edges.
        _cx = nxBefore - (x - Bounds.X - Bounds.Width / 2) / ppn2;       // Zeigepunkt bleibt
        _cy = nyBefore - (y - Bounds.Y - Bounds.Height / 2) / ppn2;
        Klemmen();
    }

    private float _dragX, _dragY;
    private bool _dragging, _moved;
    /// <summary>Setzen-Modus (Haken am Zonenplan): der nächste Klick setzt einen Messpunkt.</summary>
    public bool PlaceMode;
    /// <summary>Klick auf die Karte im Setzen-Modus – mit Karten-Anteilen unter dem Zeiger.</summary>
    public Action<float, float>? MapClicked;
    /// <summary>Eigene Pfeilfarbe (Spielerstandort); null = Akzent.</summary>
    public Color4? MeinPfeil;
    /// <summary>
    /// The press position is stored because OnClick uses it as the click point.
    /// </summary>
    public override void OnPress(float x, float y) { _dragging = true; _moved = false; _dragX = x; _dragY = y; }
    public override void OnDrag(float x, float y)
    {
        if (!_dragging) return;
        // The 3 px threshold is measured against the previous drag event, because _dragX and
        // _dragY are updated below.
        if (MathF.Abs(x - _dragX) + MathF.Abs(y - _dragY) > 3) _moved = true;
        float ppn = PixPerNorm();
        // Subtracting the pointer movement moves the content with the pointer.
        _cx -= (x - _dragX) / ppn; _cy -= (y - _dragY) / ppn;            // der Griff zieht mit
        _dragX = x; _dragY = y;
        Klemmen();
    }
    public override void OnClick()
    {
        _dragging = false;
        // Any drag that panned is not treated as a click.
        if (_moved) return;
        if (PlaceMode)
        {
            float ppn = PixPerNorm();
            // Place mode converts the last press or drag position into map fractions and takes
            // precedence over teleport hits.
            float nx = _cx + (_dragX - Bounds.X - Bounds.Width / 2) / ppn;
            float ny = _cy + (_dragY - Bounds.Y - Bounds.Height / 2) / ppn;
            MapClicked?.Invoke(nx, ny);
            return;
        }
        // The first teleport in list order within a 14 px box around the click wins.
        foreach (var t in Teleports)
        {
            var (px, py) = NormToScreen(t.Nx, t.Ny);
            if (MathF.Abs(px - _dragX) < 14 && MathF.Abs(py - _dragY) < 14)
            { TeleportClicked?.Invoke(t.Id); return; }
        }
    }

    public override void OnHover(float x, float y)
    {
        HoverTeleportId = null;
        foreach (var t in Teleports)
        {
            var (px, py) = NormToScreen(t.Nx, t.Ny);
            if (MathF.Abs(px - x) < 14 && MathF.Abs(py - y) < 14) { HoverTeleportId = t.Id; return; }
        }
    }

    /// <summary>Mittig zeigen – den Spielerstandort im Blick lassen.</summary>
    public void CenterOn(float nx, float ny)
    {
        _cx = nx; _cy = ny;
        if (_zoom < 4) _zoom = 4;           // mindestens Zoomstufe 4
        Klemmen();
    }
    /// <summary>
    /// Only the centre is clamped, so at the edges up to half the widget can show area outside the
    /// map.
    /// </summary>
    private void Klemmen() { _cx = Math.Clamp(_cx, 0, 1); _cy = Math.Clamp(_cy, 0, 1); }

    public override Widget? HitTestWheel(float x, float y) => Bounds.Contains(x, y) ? this : null;

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme; var dc = ctx.Dc;
        // Everything below is clipped to Bounds until PopAxisAlignedClip, over a 45% black
        // background.
        dc.PushAxisAlignedClip((RawRectF)Bounds, AntialiasMode.Aliased);
        dc.FillRectangle((RawRectF)Bounds, ctx.Brush(new Color4(0f, 0f, 0f, 0.45f)));

        float ppn = PixPerNorm();
        // This is the screen position of map corner (0,0); the whole bitmap is stretched into a
        // ppn × ppn square from there.
        var (ox, oy) = NormToScreen(0, 0);
        var bmp = ctx.Images.Get(ImageUrl);
        if (bmp != null)
            dc.DrawBitmap(bmp, new Rect(ox, oy, ppn, ppn), 1f,
                BitmapInterpolationMode.Linear, new Rect(0, 0, bmp.Size.Width, bmp.Size.Height));
        else
            ctx.DrawText(I18n.T("map.loading"), FontRole.Body, new RectangleF(Bounds.X + 20, Bounds.Y + 20, 300, 20), th.Muted);

        // Kacheln im Karten-Anteil-Rahmen nachziehen, nur der sichtbare Ausschnitt
        if (bmp != null)
            KartenKacheln.Zeichne(ctx, ox, oy, ppn,
                _cx - Bounds.Width / 2 / ppn, _cy - Bounds.Height / 2 / ppn,
                _cx + Bounds.Width / 2 / ppn, _cy + Bounds.Height / 2 / ppn);

        // Zonen: Füllung und Umriss in Zonenfarbe, danach die Namen
        if (_zoneGeos.Count > 0)
        {
            _dash ??= ctx.D2dFactory.CreateStrokeStyle(new StrokeStyleProperties
            {
                DashStyle = DashStyle.Dash, StartCap = CapStyle.Round,
                EndCap = CapStyle.Round, LineJoin = LineJoin.Round
            });
            var saved2 = dc.Transform;
            // The transform scales fractions to pixels, moves them to the map origin and then
            // applies the existing transform, so geometries built once in fractions fit any zoom
            // or pan.
            dc.Transform = Matrix3x2.CreateScale(ppn) * Matrix3x2.CreateTranslation(ox, oy) * saved2;
            foreach (var (geo, type, name, _) in _zoneGeos)
            {
                if (ZonenAus.Contains(type) || ZoneStil.NieZeigen.Contains(type)) continue;
                // Unknown zone types fall back to a default colour; outline-only types skip the
                // 16% fill.
                uint warm = ZoneColor.GetValueOrDefault(type, 0xEF4444u);
                var farbe = Theme.FromHex(warm, 1f);
                if (!OutlineTypes.Contains(type))
                    dc.FillGeometry(geo, ctx.Brush(Theme.FromHex(warm, 0.16f)));
                // Strich in Zonenfarbe – unabhängig vom Zoom gleich dick
                dc.DrawGeometry(geo, ctx.Brush(farbe), 1.6f / ppn,
                    DashedTypes.Contains(type) ? _dash! : IconCache.Stroke(ctx));
            }
            // The transform is restored before the labels, because NormToScreen already returns
            // screen pixels.
            dc.Transform = saved2;
            // Namen in der Zonenmitte, nur wenn diese im Bild liegt
            foreach (var (_, type, name, nm) in _zoneGeos)
            {
                // Hidden, never-shown, outline-only and unnamed zones get no label.
                if (ZonenAus.Contains(type) || ZoneStil.NieZeigen.Contains(type) || OutlineTypes.Contains(type) || name.Length == 0) continue;
                var (sx, sy) = NormToScreen(nm.X, nm.Y);
                if (sx < Bounds.X || sx > Bounds.Right || sy < Bounds.Y || sy > Bounds.Bottom) continue;
                var tw = ctx.MeasureText(name, FontRole.Small, float.MaxValue).Width;
                // A dark copy offset by 1 px is drawn first to act as a shadow behind the coloured
                // text.
                ctx.DrawText(name, FontRole.Small, new RectangleF(sx - tw / 2 + 1, sy - 7 + 1, tw + 2, 16), new Color4(0, 0, 0, 0.75f));
                ctx.DrawText(name, FontRole.Small, new RectangleF(sx - tw / 2, sy - 7, tw + 2, 16),
                    Theme.FromHex(ZoneColor.GetValueOrDefault(type, 0xFFFFFFu), 1f));
            }
        }

        // Teleport-Punkte: Ortsmarker mit hellem Punkt
        foreach (var t in Teleports)
        {
            var (px, py) = NormToScreen(t.Nx, t.Ny);
            // The 20 px margin lets markers that only partly overlap the edge still draw.
            if (px < Bounds.X - 20 || px > Bounds.Right + 20 || py < Bounds.Y - 20 || py > Bounds.Bottom + 20) continue;
            bool sel = t.Id == SelectedId, hov = t.Id == ExternalHoverId || t.Id == HoverTeleportId;
            // PatenReturn takes priority over Water when choosing the colour.
            var fill = t.PatenReturn ? Theme.FromHex(0xFBBF24) : t.Water ? Theme.FromHex(0x38BDF8) : Theme.FromHex(0x22D3EE);
            if (sel || hov)                                   // Ring in Akzentfarbe, ausgewählt pulsierend
            {
                // For a selected teleport the ring alpha follows the time, while a hovered one
                // uses a fixed 0.8.
                float pulse = sel ? 0.55f + 0.45f * Fx.Pulse(ctx.Time, 3f) : 0.8f;
                dc.DrawEllipse(new Ellipse(new Vector2(px, py), 12, 12), ctx.Brush(new Color4(th.Accent.R, th.Accent.G, th.Accent.B, pulse)), 2);
            }
            float headR = (sel || hov) ? 7f : 5.5f;          // kopf-förmiger Marker, Spitze unten
            // The pin geometry is created and disposed again for each visible teleport in every
            // frame.
            using (var pin = ctx.D2dFactory.CreatePathGeometry())
            {
                using (var s = pin.Open())
                {
                    s.BeginFigure(new Vector2(px, py), FigureBegin.Filled);
                    s.AddLine(new Vector2(px - headR * 0.9f, py - headR * 1.4f));
                    // The tip is at (px, py), and a large arc of radius headR closes the head
                    // above it, where the white dot is drawn at 1.55 × headR.
                    s.AddArc(new ArcSegment(new Vector2(px + headR * 0.9f, py - headR * 1.4f), new Size(headR, headR), 0, SweepDirection.Clockwise, ArcSize.Large));
                    s.EndFigure(FigureEnd.Closed);
                    s.Close();
                }
                dc.FillGeometry(pin, ctx.Brush(fill));
                dc.DrawGeometry(pin, ctx.Brush(new Color4(0, 0, 0, 0.55f)), 1f);
            }
            dc.FillEllipse(new Ellipse(new Vector2(px, py - headR * 1.55f), headR * 0.42f, headR * 0.42f),
                ctx.Brush(new Color4(1, 1, 1, 0.9f)));
            // Name erst bei Hervorhebung (Wunsch: nicht immer ein Namensgewitter)
            if (sel || hov) ctx.DrawText(t.Name, FontRole.Small, new RectangleF(px + 12, py - 8, 180, 16), th.Text);
        }

        // Wegpunkte: kleine Markierungen, kein Text (Wunsch)
        foreach (var w in Waypoints)
        {
            var (px, py) = NormToScreen(w.Nx, w.Ny);
            if (px < Bounds.X - 20 || px > Bounds.Right + 20 || py < Bounds.Y - 20 || py > Bounds.Bottom + 20) continue;
            using (var pin = ctx.D2dFactory.CreatePathGeometry())
            {
                using (var s = pin.Open())
                {
                    s.BeginFigure(new Vector2(px, py), FigureBegin.Filled);
                    s.AddLine(new Vector2(px - 5, py - 9));
                    s.AddLine(new Vector2(px + 5, py - 9));
                    s.EndFigure(FigureEnd.Closed);
                    s.Close();
                }
                dc.FillGeometry(pin, ctx.Brush(th.Accent2));
                dc.FillEllipse(new Ellipse(new Vector2(px, py - 12), 5.5f, 5.5f), ctx.Brush(th.Accent2));
                dc.DrawEllipse(new Ellipse(new Vector2(px, py - 12), 5.5f, 5.5f), ctx.Brush(new Color4(0, 0, 0, 0.55f)), 1);
            }
        }

        // Markierungen: Symbol mit Beschriftung
        foreach (var m in Markers)
        {
            var (px, py) = NormToScreen(m.Nx, m.Ny);
            if (px < Bounds.X - 24 || px > Bounds.Right + 24 || py < Bounds.Y - 24 || py > Bounds.Bottom + 24) continue;
            Icon.DrawAt(ctx, px - 8, py - 8, 16, IconTone.Accent, m.IconName);
            // Beschriftung mit Schatten
            if (m.Label.Length > 0)
            {
                float tw = ctx.MeasureText(m.Label, FontRole.Small, float.MaxValue).Width;
                ctx.DrawText(m.Label, FontRole.Small, new RectangleF(px - tw / 2 + 1, py + 9, tw + 2, 15), new Color4(0, 0, 0, 0.75f));
                ctx.DrawText(m.Label, FontRole.Small, new RectangleF(px - tw / 2, py + 8, tw + 2, 15), th.Text);
            }
        }

        // Spieler: eigener als Pfeil mit Blickrichtung, andere als Punkt
        foreach (var p in Players)
        {
            var (nx, ny) = WorldToNorm(p.X, p.Y);
            // Players more than 5% beyond the map on any side are skipped before the screen check.
            if (nx < -0.05f || nx > 1.05f || ny < -0.05f || ny > 1.05f) continue; // off map
            var (px, py) = NormToScreen(nx, ny);
            if (px < Bounds.X - 20 || px > Bounds.Right + 20 || py < Bounds.Y - 20 || py > Bounds.Bottom + 20) continue;
            if (p.IsMe)
            {
                float rad = p.Heading * MathF.PI / 180f;
                var savedM = dc.Transform;
                // Heading is in degrees; the arrow tip points up at 0, and with screen y pointing
                // down 90 turns it to the right, rotating about the player point.
                dc.Transform = Matrix3x2.CreateRotation(rad) * Matrix3x2.CreateTranslation(px, py) * savedM;
                using (var pin = ctx.D2dFactory.CreatePathGeometry())
                {
                    using (var s = pin.Open())
                    {
                        s.BeginFigure(new Vector2(0, -9), FigureBegin.Filled);
                        s.AddLine(new Vector2(6.5f, 7));
                        s.AddLine(new Vector2(0, 3.5f));
                        s.AddLine(new Vector2(-6.5f, 7));
                        s.EndFigure(FigureEnd.Closed);
                        s.Close();
                    }
                    dc.FillGeometry(pin, ctx.Brush(MeinPfeil ?? th.Accent));
                    dc.DrawGeometry(pin, ctx.Brush(Theme.FromHex(0xFFFFFF)), 1.2f);
                }
                // The transform is restored so that the following players and the border are drawn
                // untransformed.
                dc.Transform = savedM;
            }
            else
            {
                // Team players are red and others a pale, slightly transparent colour.
                var f = p.Team ? Theme.FromHex(0xF87171, 1f) : Theme.FromHex(0xE9E5F2, 0.9f);
                dc.FillEllipse(new Ellipse(new Vector2(px, py), 3.4f, 3.4f), ctx.Brush(f));
                dc.DrawEllipse(new Ellipse(new Vector2(px, py), 3.4f, 3.4f), ctx.Brush(new Color4(0, 0, 0, 0.55f)), 1);
            }
        }

        dc.PopAxisAlignedClip();
        // The border is drawn after the clip is removed, so it is not cut off at Bounds.
        ctx.DrawRounded(Bounds, 0, th.Line);
    }
}
