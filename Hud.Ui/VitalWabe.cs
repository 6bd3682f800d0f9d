/*
 * Draws the survival values either as a hexagon layout or, with Hex off, as a bar panel, and lets
 * the user rearrange them while Verschiebbar is set. Each cell's centre comes from its Tabelle
 * offset, measured from the bottom-right anchor, plus a per-id entry in Anpassung holding X/Y
 * offset and scale. OnPress records the grabbed cell in _greif and the pointer's grab offset.
 * OnDrag then moves that single cell with edge snapping, the whole block, or the bar panel, and
 * OnWheel scales a cell. Every edit writes into Anpassung or BalkenX/BalkenY and then raises
 * Geaendert.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static Hud.Ui.Icon;

namespace Hud.Ui;

/// <summary>Waben-Anzeige der Überlebenswerte: Ausdauer, Hunger, Durst, Lipide, Kohlenhydrate,
/// Proteine, HP, Blut, Wachstum und Sauerstoff. Mit Hex = false erscheinen die Werte stattdessen
/// als klassische Balkenliste. Im verschiebbaren Zustand lassen sich die Waben ziehen, anschnappen,
/// als Block verschieben und per Mausrad skalieren.</summary>
public sealed partial class VitalWabe : Widget
{

public bool Sichtbar;
public bool Verschiebbar;
/// <summary>
/// Raised after every drag step and wheel change, once the new position or scale has been stored.
/// </summary>
public System.Action? Geaendert;
public float? Hp, Stam, Hunger, Durst, Blut, Grow, Carbs, Protein, Lipid, Oxy,
       HpCur, HpMax, StamCur, StamMax, HungerCur, HungerMax, DurstCur, DurstMax,
       BlutCur, BlutMax, OxyCur, OxyMax;

    private static readonly Color4 StamF = Theme.FromHex(0x5FD4C8, 1f), HungerF = Theme.FromHex(0xE7A54F, 1f),
                        DurstF = Theme.FromHex(0x6AA9F0, 1f), CarbsF = Theme.FromHex(0xF0A3C0, 1f),
                        ProteinF = Theme.FromHex(0xE7CF7A, 1f), LipidF = Theme.FromHex(0x8EC8F0, 1f),
                        HpF = Theme.FromHex(0xEF4D5E, 1f), BlutF = Theme.FromHex(0xC96BB8, 1f),
                        GrowF = Theme.FromHex(0x7DD67D, 1f), OxyF = Theme.FromHex(0x9AD8F0, 1f),
                        WarnF = Theme.FromHex(0xFBBF24, 1f), HeilF = Theme.FromHex(0x4ADE80, 1f);
    /// <summary>
    /// A pointy-top hexagon of width w is w/K tall, so a width of 123 gives a height of about
    /// 142.03.
    /// </summary>
    private const float K = 0.86602540f;  // √3/2

    /// <summary>Geometrie im Referenzbild: Abstand des Wabenmittelpunkts vom rechten (R) und
    /// unteren (U) Anker sowie die Kantenbreite (W).</summary>
    private sealed record Geo(float R, float U, float W);
    /// <summary>
    /// Order matters: Treffer scans from the end, so later entries win where hull rectangles
    /// overlap. Stamina's default centre is Right−190.5, Bottom−166.5, since AnkerR and AnkerU are
    /// added to R and U.
    /// </summary>
    private static readonly (string Id, Geo G)[] Tabelle =
    [
        ("stamina", new(185.5f, 119.5f, 123)), ("hunger", new(124.5f, 202.5f, 84)),
        ("thirst", new(83.5f, 130.5f, 84)), ("lipid", new(56.5f, 210.5f, 57)),
        ("carbs", new(85.5f, 258.5f, 57)), ("protein", new(29.5f, 257.5f, 57)),
        ("health", new(248.5f, 223.5f, 123)), ("blood", new(281.5f, 132.5f, 70)),
        ("grow", new(56.5f, 306.5f, 57)), ("oxygen", new(352.5f, 223.5f, 70)),
    ];

    public bool Hex = true;
    public Dictionary<string, float[]> Anpassung = new();  // je Kennung: ΔX, ΔY, Skalenfaktor
    /// <summary>
    /// Stored as the panel's top-left corner; BalkenRect clamps it when reading, so a stored value
    /// may lie outside the widget.
    /// </summary>
    public float BalkenX = float.NaN, BalkenY = float.NaN;  // eigene Position (Ziehen); NaN = Standard
    public bool BlutHeilt;  // Blutung heilt: Blutbalken in Heilfarbe
    private const float AnkerR = 5, AnkerU = 47;  // Anker: Abstand vom rechten bzw. unteren Rand
    /// <summary>
    /// Id of the grabbed cell, "balken" for the bar panel, or null when the press hit nothing, in
    /// which case OnDrag does nothing.
    /// </summary>
    private string? _greif;
    /// <summary>
    /// Pointer minus cell centre, or minus the panel's top-left corner, so the grabbed spot stays
    /// under the pointer while dragging.
    /// </summary>
    private float _greifDx, _greifDy;
    /// <summary>
    /// Null until the first block-drag step after a press; both a new press and a single-cell drag
    /// step reset it.
    /// </summary>
    private Dictionary<string, float[]>? _blockStart;  // Startversatz aller Waben beim Blockverschieben
    private float _blockX, _blockY;

    /// <summary>
    /// Swaps the meaning of Shift: when true, a plain drag moves the whole block and Shift moves
    /// one cell.
    /// </summary>
    public bool BlockStandard;
    public override void Measure(UiContext ctx, System.Drawing.SizeF available) => Desired = available;

    /// <summary>
    /// Warning colour only when both a threshold and a value exist and the value is below it, e.g.
    /// 0.2 with threshold 0.25 gives WarnF; a null value keeps the base colour.
    /// </summary>
    private static Color4 Wert(Color4 basis, float? f, float? warnAb = null) =>
        warnAb is float w && f is float v && v < w ? WarnF : basis;

    /// <summary>
    /// Returns the live array stored in Anpassung, so callers that write into it change the saved
    /// layout directly. A missing entry, or one with fewer than three values, is replaced by the
    /// neutral entry [0, 0, 1].
    /// </summary>
    private float[] Anp(string id) => Anpassung.TryGetValue(id, out var a) && a.Length >= 3
        ? a : Anpassung[id] = [0f, 0f, 1f];  // ΔX, ΔY, Faktor

    /// <summary>Wabenmitte + Kantenbreite (ab Anker mit Anpassung).</summary>
    private (float X, float Y, float W) Zelle(string id, Geo geo)
    {
        var a = Anp(id);
        // The scale is clamped to 0.5–1.8 on every read, so a stored factor of 2 still draws
        // stamina at 123 × 1.8 = 221.4 wide.
        return (Bounds.Right - AnkerR - geo.R + a[0], Bounds.Bottom - AnkerU - geo.U + a[1],
                geo.W * Math.Clamp(a[2], 0.5f, 1.8f));
    }

    private RectangleF BalkenRect()
    {
        // Fixed panel size; nine rows of 19 pixels starting 9 pixels down fit within the height of
        // 187.
        float w = 214, h = 187;
        float x = float.IsNaN(BalkenX) ? Bounds.X + 14 : Math.Clamp(BalkenX, 0, Bounds.Width - w);
        float y = float.IsNaN(BalkenY) ? Bounds.Bottom - AnkerU - h : Math.Clamp(BalkenY, 0, Bounds.Height - h);
        return new(x, y, w, h);
    }

    public override bool Interactive => Verschiebbar && Sichtbar;

    /// <summary>Die Wabe unter dem Punkt (Hüllrechteck der Wabe).</summary>
    private string? Treffer(float x, float y)
    {
        if (!Hex)
            return BalkenRect().Contains(x, y) ? "balken" : null;
        for (int i = Tabelle.Length - 1; i >= 0; i--)
        {
            var (id, g) = Tabelle[i];
            var (cx, cy, w) = Zelle(id, g);
            // Tests the hexagon's bounding rectangle rather than its outline, so presses just
            // outside a slanted edge still count as a hit.
            if (MathF.Abs(x - cx) <= w / 2 && MathF.Abs(y - cy) <= w / K / 2) return id;  // schnelle Hülle
        }
        return null;
    }

    public override Widget? HitTest(float x, float y) => Interactive && Treffer(x, y) != null ? this : null;
    /// <summary>
    /// The wheel is taken only in hex mode, because the bar panel has no scale.
    /// </summary>
    public override Widget? HitTestWheel(float x, float y) => Interactive && Hex && Treffer(x, y) != null ? this : null;
    public override void OnPress(float x, float y)
    {
        _greif = Treffer(x, y);
        _blockStart = null;
        if (_greif == null) return;
        if (_greif == "balken") { var b = BalkenRect(); _greifDx = x - b.X; _greifDy = y - b.Y; return; }
        // _greif is a Tabelle id at this point, so First finds a match.
        var g = Tabelle.First(t => t.Id == _greif).G;
        var (cx, cy, _) = Zelle(_greif, g);
        _greifDx = x - cx;
        _greifDy = y - cy;
    }

    /// <summary>Blockrahmen aller Waben (Startversatz plus Verschiebung, je halbe Breite/Höhe)
    /// für das Anschnappen.</summary>
    private RectangleF BlockRect(Dictionary<string, float[]> start, float dx, float dy)
    {
        // Starting from extreme values lets the first cell set every edge of the rectangle.
        float x1 = float.MaxValue, y1 = x1, x2 = float.MinValue, y2 = x2;
        foreach (var (id, g) in Tabelle)
        {
            var a = start[id];
            // Sizes come from the start snapshot, because the block move never changes the scale.
            float w = g.W * Math.Clamp(a[2], 0.5f, 1.8f), h = w / K;
            float cx = Bounds.Right - AnkerR - g.R + a[0] + dx;
            float cy = Bounds.Bottom - AnkerU - g.U + a[1] + dy;
            x1 = MathF.Min(x1, cx - w / 2);
            x2 = MathF.Max(x2, cx + w / 2);
            y1 = MathF.Min(y1, cy - h / 2);
            y2 = MathF.Max(y2, cy + h / 2);
        }
        return new(x1, y1, x2 - x1, y2 - y1);
    }

    public override void OnDrag(float x, float y)
    {
        if (_greif == null) return;
        bool shift = (User32Lite.GetAsyncKeyState(0x10) & 0x8000) != 0;  // Umschalttaste gedrückt
        // The bar panel always moves alone, whatever the Shift state.
        bool multi = (BlockStandard ^ shift) && _greif != "balken";
        if (multi)
        {
            if (_blockStart == null)
            {
                // Cloned, because the loop below writes into the live Anp arrays and would
                // otherwise shift its own reference point. The movement is measured from the
                // pointer position at this first block step.
                _blockStart = Tabelle.ToDictionary(t => t.Id, t => (float[])Anp(t.Id).Clone());
                _blockX = x; _blockY = y;
            }
            float dx = x - _blockX, dy = y - _blockY;
            // The correction Magnet.Fang returns for the moved bounding rectangle is added to
            // every cell, so the block keeps its shape.
            var (sx, sy) = Magnet.Fang(BlockRect(_blockStart, dx, dy), new(Bounds.Width, Bounds.Height));
            foreach (var (id, _) in Tabelle)
            {
                var start = _blockStart[id];
                var a = Anp(id);
                a[0] = start[0] + dx + sx; a[1] = start[1] + dy + sy;
            }
            Geaendert?.Invoke();
            return;
        }
        _blockStart = null;
        if (_greif == "balken")
        {
            // The raw position is stored first so that BalkenRect clamps it; the snap correction
            // is then applied to the clamped rectangle.
            BalkenX = x - _greifDx; BalkenY = y - _greifDy;
            var r = BalkenRect();
            var (sx, sy) = Magnet.Fang(r, new(Bounds.Width, Bounds.Height));
            BalkenX = r.X + sx; BalkenY = r.Y + sy;
            Geaendert?.Invoke();
            return;
        }
        var geo = Tabelle.First(t => t.Id == _greif).G;
        var a0 = Anp(_greif);
        float selfW = geo.W * Math.Clamp(a0[2], 0.5f, 1.8f);
        float xT = x - _greifDx, yT = y - _greifDy;  // einzelne Wabe an Nachbarkanten anschnappen
        // The threshold shrinks to each accepted distance, so the nearest matching neighbour edge
        // wins.
        float snap = 12f;
        float bestX = xT, bestY = yT;
        foreach (var (id, g) in Tabelle)
        {
            if (id == _greif) continue;
            var (cx, cy, cw) = Zelle(id, g);
            // sum is the centre distance at which the two cells' flat sides touch (half of each
            // width). flat is half the sum of both edge lengths (w/√3 each), so two 57-wide cells
            // give 57 and about 16.45.
            float sum = (selfW + cw) / 2, flat = (selfW + cw) / (2 * MathF.Sqrt(3));
            for (int k = 0; k < 6; k++)
            {
                // The six directions at 60° steps are the face normals of a pointy-top hexagon,
                // starting with the right side at 0°.
                float ang = k * MathF.PI / 3, c = MathF.Cos(ang), s = MathF.Sin(ang);
                float dx = xT - cx, dy = yT - cy;
                // Rotates the offset into the face frame: u runs along the normal, v along the
                // face.
                float u = dx * c + dy * s, v = -dx * s + dy * c;  // Koordinaten entlang/quer zur Kantenrichtung
                // Skips faces the dragged cell is behind, or past the ends of the shared edge.
                if (u <= 0 || MathF.Abs(v) > flat) continue;
                float du = MathF.Abs(u - sum);
                if (du >= snap) continue;
                snap = du;
                // h0 is the dragged cell's edge length; ±side lines up one end of both edges. For
                // 57 against 123 that is 32.9 and 71.0, so side is about 19.05.
                float h0 = selfW / MathF.Sqrt(3), side = (cw / MathF.Sqrt(3) - h0) / 2;
                // Within 9 pixels, the sideways offset locks to centred or to either end-aligned
                // position.
                foreach (var hold in new[] { 0f, side, -side })  // Querversatz einrasten
                    if (MathF.Abs(v - hold) < 9) { v = hold; break; }
                // Rotates (sum, v) back into widget coordinates around the neighbour's centre.
                bestX = cx + c * sum - s * v;
                bestY = cy + s * sum + c * v;
            }
        }
        // Converts the snapped centre back into an offset from the cell's default table position.
        a0[0] = bestX - (Bounds.Right - AnkerR - geo.R);
        a0[1] = bestY - (Bounds.Bottom - AnkerU - geo.U);
        Geaendert?.Invoke();
    }

    public override void OnWheel(float x, float y, float delta)
    {
        var id = Treffer(x, y);
        if (id == null || id == "balken") return;
        var a = Anp(id);
        // Each wheel unit changes the scale by 0.05, e.g. 1.0 with delta +1 becomes 1.05, kept
        // within 0.5–1.8.
        a[2] = Math.Clamp(a[2] + delta * 0.05f, 0.5f, 1.8f);
        Geaendert?.Invoke();
    }

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        if (!Hex) { ZeichneBalken(ctx); return; }
        ZeichneWaben(ctx);
    }

    /// <summary>
    /// Groups each id's fraction, current/max pair, colour, icon or letter, and warning threshold.
    /// Any unknown id falls to growth.
    /// </summary>
    private (float? F, float? Cur, float? Max, Color4 Farbe, string? Icon, string? Buchstabe, float? WarnAb) Mess(string id) => id switch
    {
        "stamina" => (Stam, StamCur, StamMax, StamF, "bolt", null, 0.2f),
        "hunger" => (Hunger, HungerCur, HungerMax, HungerF, "meat", null, 0.2f),
        "thirst" => (Durst, DurstCur, DurstMax, DurstF, "drop", null, 0.2f),
        "lipid" => (Lipid, null, null, LipidF, null, "γ", null),
        "carbs" => (Carbs, null, null, CarbsF, null, "α", null),
        "protein" => (Protein, null, null, ProteinF, null, "β", null),
        "health" => (Hp, HpCur, HpMax, HpF, "heart", null, 0.3f),
        "blood" => (Blut, BlutCur, BlutMax, BlutF, "drop", null, 0.3f),
        "oxygen" => (Oxy, OxyCur, OxyMax, OxyF, "wave", null, 0.3f),
        _ => (Grow, null, null, GrowF, "grow", null, null),
    };

    private ID2D1PathGeometry HexGeo(UiContext ctx, float cx, float cy, float w)
    {
        // Sechseck mit Spitze oben: Breite w, Höhe w/K
        var g = ctx.D2dFactory.CreatePathGeometry();
        // The sink is closed explicitly and disposed by using. The geometry itself is returned
        // open to the caller, who must release it.
        using var sink = g.Open();  // using: sonst bleibt die Geometrie-Senke offen
        // rx is half the width; ry is half the height w/K, and the slanted corners sit at ±ry/2.
        float rx = w / 2, ry = w / K / 2;
        Span<Vector2> p = stackalloc Vector2[6];
        p[0] = new(cx, cy - ry); p[1] = new(cx + rx, cy - ry / 2);
        p[2] = new(cx + rx, cy + ry / 2); p[3] = new(cx, cy + ry);
        p[4] = new(cx - rx, cy + ry / 2); p[5] = new(cx - rx, cy - ry / 2);
        sink.BeginFigure(p[0], Vortice.Direct2D1.FigureBegin.Filled);
        for (int i = 1; i < 6; i++) sink.AddLine(p[i]);
        sink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);
        sink.Close();
        return g;
    }

    /// <summary>Standardform: klassischer Balken, Werte eng untereinander.</summary>
    private void ZeichneBalken(UiContext ctx)
    {
        var th = ctx.Theme;
        // Growth is not among the bar rows. Only the blood row uses the heal flag.
        var reihen = new (string Icon, float? F, Color4 Farbe, bool Heilt)[]
        {
            ("heart", Hp, HpF, false), ("bolt", Stam, StamF, false), ("meat", Hunger, HungerF, false),
            ("drop", Durst, DurstF, false), ("drop", Blut, BlutF, BlutHeilt), ("wave", Oxy, OxyF, false),
            ("α", Carbs, CarbsF, false), ("β", Protein, ProteinF, false), ("γ", Lipid, LipidF, false),
        };
        var rahmen = BalkenRect();
        // The edit frame is drawn only while movable, and brighter while the panel is grabbed.
        if (Verschiebbar)
            ctx.DrawRounded(RectangleF.Inflate(rahmen, 5, 5), 12, new(th.Accent.R, th.Accent.G, th.Accent.B,
                _greif == "balken" ? 0.9f : 0.45f), 1.2f);
        ctx.FillRounded(rahmen, 10, new(0, 0, 0, 0.55f));
        float y = rahmen.Y + 9;
        foreach (var (icon, f, farbe, heilt) in reihen)
        {
            // Single-character entries are Greek letters drawn as text; the others are icon names.
            if (icon.Length == 1) ctx.DrawText(icon, FontRole.Small, new(rahmen.X + 11, y - 2, 14, 16), farbe);
            else Icon.DrawAt(ctx, rahmen.X + 10, y, 13, IconTone.Muted, icon);
            var balken = new RectangleF(rahmen.X + 30, y + 3.5f, rahmen.Width - 84, 6);
            ctx.FillRounded(balken, 3, new(1, 1, 1, 0.12f));
            // Fills below 1% are skipped; values above 1 are clamped to a full bar.
            if (f != null && f > 0.01f)
                ctx.FillRounded(new(balken.X, balken.Y, balken.Width * Math.Clamp(f.Value, 0, 1), 6), 3,
                    heilt ? HeilF : Wert(farbe, f, 0.25f));
            // Rounds to whole percent, e.g. 0.456 shows "46 %". A healing value gets a ▲ prefix,
            // and a missing value shows a dash.
            var txt = f != null ? $"{(heilt ? "▲" : "")}{f * 100:0} %" : "—";
            // The measured width right-aligns the text 10 pixels from the panel edge.
            float tw = ctx.MeasureText(txt, FontRole.Small, float.MaxValue).Width;
            ctx.DrawText(txt, FontRole.Small, new(rahmen.Right - 10 - tw, y - 2, tw + 2, 16),
                heilt ? HeilF : th.Text);
            y += 19;
        }
    }
}
