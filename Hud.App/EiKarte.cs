/*
 * Draws an egg in a unit coordinate space and shows it on a clickable card. EiZeichner.Zeichne
 * sets a transform that scales, rotates and moves that space onto the target. It fills a cached
 * outline with a size-dependent radial gradient and adds veins or speckles, a highlight, up to
 * five cracks and an outline, then restores the previous transform. EiKarte calls it at a fixed
 * spot on each draw and lays out name, source and an info line beside the egg; clicking the card
 * runs the callback passed in.
 */
using System;
using System.Drawing;
using System.Numerics;
using Hud.Api;
using Hud.Ui;
using Vortice.Direct2D1;

namespace Hud.App;

// Zeichnet ein Ei: Form, Verlauf, Adern bzw. Sprenkel, Glanz und Risse.
internal static class EiZeichner
{
    // Grundfarbe je Grösse.
    public static uint Grundfarbe(string size) => size switch
    {
        "large" => 0x2A2134, "medium" => 0x7FA8E8, _ => 0xCFAE78,
    };

    /// <summary>
    /// Gradient stops per size, chosen in Zeichne by the same switch as Grundfarbe: "large",
    /// "medium", anything else.
    /// </summary>
    private static readonly GradientStop[] Obsidian = SzenenPinsel.Stops((0f, 0x4A3D5C, 1f), (0.55f, 0x221B2E, 1f), (1f, 0x120E19, 1f));
    private static readonly GradientStop[] Eis = SzenenPinsel.Stops((0f, 0xD6E8FF, 1f), (0.5f, 0x8FB4EC, 1f), (1f, 0x4F74B4, 1f));
    private static readonly GradientStop[] Sand = SzenenPinsel.Stops((0f, 0xF1DCB0, 1f), (0.55f, 0xCFAE78, 1f), (1f, 0x98764A, 1f));

    /// <summary>
    /// _form is shared by all callers and tied to the factory in _fuer; it is built on first use
    /// and rebuilt when a different factory appears, so geometry is not reused across factories.
    /// </summary>
    private static ID2D1PathGeometry _form;
    private static ID2D1Factory1 _fuer;
    private static ID2D1PathGeometry Form(UiContext ctx)
    {
        if (_form != null && ReferenceEquals(_fuer, ctx.D2dFactory)) return _form;
        _form?.Dispose(); _fuer = ctx.D2dFactory;
        _form = ctx.D2dFactory.CreatePathGeometry();
        using var sink = _form.Open();
        // Four Bezier curves trace a closed egg starting at the top point (0, -0.65); it spans
        // -0.5 to 0.5 horizontally and -0.65 to 0.65 vertically, widest at y 0.13, slightly below
        // center.
        sink.BeginFigure(new Vector2(0, -0.65f), FigureBegin.Filled);
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(0.32f, -0.65f), Point2 = new Vector2(0.5f, -0.234f), Point3 = new Vector2(0.5f, 0.13f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(0.5f, 0.468f), Point2 = new Vector2(0.28f, 0.65f), Point3 = new Vector2(0, 0.65f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(-0.28f, 0.65f), Point2 = new Vector2(-0.5f, 0.468f), Point3 = new Vector2(-0.5f, 0.13f) });
        sink.AddBezier(new BezierSegment { Point1 = new Vector2(-0.5f, -0.234f), Point2 = new Vector2(-0.32f, -0.65f), Point3 = new Vector2(0, -0.65f) });
        sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        return _form;
    }

    /// <summary>
    /// Each inner array is a polyline in the egg's unit space; consecutive points are joined, so a
    /// two-point entry is one segment.
    /// </summary>
    private static readonly Vector2[][] Adern =
    {
        new[] { new Vector2(-0.30f, -0.20f), new Vector2(-0.12f, -0.05f), new Vector2(-0.18f, 0.18f), new Vector2(0.02f, 0.38f) },
        new[] { new Vector2(0.22f, -0.42f), new Vector2(0.12f, -0.20f), new Vector2(0.30f, 0.02f), new Vector2(0.20f, 0.30f) },
        new[] { new Vector2(-0.12f, -0.05f), new Vector2(0.12f, -0.20f) },
        new[] { new Vector2(-0.34f, 0.30f), new Vector2(-0.18f, 0.18f) },
    };
    /// <summary>
    /// Cracks are drawn in array order, so a crack count of n shows the first n polylines.
    /// </summary>
    public static readonly Vector2[][] Risse =
    {
        new[] { new Vector2(0.02f, -0.62f), new Vector2(0.10f, -0.42f), new Vector2(-0.02f, -0.28f), new Vector2(0.08f, -0.12f) },
        new[] { new Vector2(-0.46f, 0f), new Vector2(-0.28f, 0.04f), new Vector2(-0.20f, -0.12f), new Vector2(-0.04f, -0.06f) },
        new[] { new Vector2(0.47f, 0.12f), new Vector2(0.28f, 0.06f), new Vector2(0.22f, 0.24f), new Vector2(0.06f, 0.20f) },
        new[] { new Vector2(-0.20f, 0.58f), new Vector2(-0.14f, 0.40f), new Vector2(0.02f, 0.36f), new Vector2(0.00f, 0.16f) },
        new[] { new Vector2(0.08f, -0.12f), new Vector2(0f, 0.02f), new Vector2(0.06f, 0.16f) },
    };

    // zentriert auf c (Eigeometrie um 0), Massstab b, drehung rad
    public static void Zeichne(UiContext ctx, SzenenPinsel p, string size, Vector2 c, float b, float drehung,
        int risse, float alpha, double zeit)
    {
        var rt = ctx.Dc;
        var basis = rt.Transform;
        // Order matters: scale by b, rotate around the egg center, move to c, then apply the
        // existing transform. With b 34 the egg becomes 34 px wide and 44.2 px tall, and every
        // line width below is multiplied by b too.
        rt.Transform = Matrix3x2.CreateScale(b) * Matrix3x2.CreateRotation(drehung) * Matrix3x2.CreateTranslation(c) * basis;
        var stops = size switch { "large" => Obsidian, "medium" => Eis, _ => Sand };
        rt.FillGeometry(Form(ctx), p.Radial(ctx, stops, new Vector2(-0.16f, -0.26f), 0.85f, 1f, alpha));

        // puls varies the glow alpha of large eggs over time through Fx.Atem; other sizes do not
        // use it.
        float puls = 0.65f + 0.35f * Fx.Atem(zeit, 3f);
        if (size == "large" || size == "medium") // Adern, bei large mit Glühen
        {
            var farbe = size == "large" ? Theme.FromHex(0xFF8A2A, 0.85f * puls * alpha) : Theme.FromHex(0x2F4F8F, 0.7f * alpha);
            foreach (var ader in Adern)
                for (int i = 1; i < ader.Length; i++)
                {
                    // For large eggs a wide faint line under each thin line gives the glow; both
                    // use the same points.
                    if (size == "large")
                        rt.DrawLine(ader[i - 1], ader[i], p.Voll(ctx, Theme.FromHex(0xFF8A2A, 0.22f * puls * alpha)), 0.06f);
                    rt.DrawLine(ader[i - 1], ader[i], p.Voll(ctx, farbe), 0.018f);
                }
        }
        else
        {
            for (int i = 0; i < 22; i++)
            {
                // The coordinates depend only on i, so speckles sit in the same places every
                // frame. The % 1, + 1, % 1 steps map a negative remainder into 0 to 1, e.g. -0.3
                // becomes 0.7, and subtracting 0.5 centers it.
                float x = (MathF.Sin(i * 12.9898f) * 43758.5453f % 1f + 1) % 1 - 0.5f;
                float y = (MathF.Sin(i * 78.233f) * 12345.678f % 1f + 1) % 1 - 0.5f;
                // Points outside the ellipse with squared half-axes 0.16 and 0.30 are skipped, so
                // fewer than 22 speckles may appear; kept points are stretched by 0.85 and 1.10.
                if ((x * x) / 0.16f + (y * y) / 0.30f > 1f) continue;
                rt.FillEllipse(new Ellipse(new Vector2(x * 0.85f, y * 1.10f), 0.022f + 0.012f * (i % 3), 0.020f + 0.010f * (i % 2)),
                    p.Voll(ctx, Theme.FromHex(0x6B4E2C, 0.65f * alpha)));
            }
        }
        // Glanzpunkt
        rt.FillEllipse(new Ellipse(new Vector2(-0.18f, -0.32f), 0.06f, 0.14f), p.Voll(ctx, new Vortice.Mathematics.Color4(1, 1, 1, 0.18f * alpha)));
        // Risse
        for (int r = 0; r < Math.Min(risse, Risse.Length); r++)
        {
            // risse is clamped to the number of crack polylines, so values above five draw all
            // five and zero or less draw none.
            var ader = Risse[r];
            for (int i = 1; i < ader.Length; i++)
            {
                // Each crack segment is a wide translucent stroke under a narrow opaque one.
                rt.DrawLine(ader[i - 1], ader[i], p.Voll(ctx, Theme.FromHex(0xFF8A2A, 0.45f * alpha)), 0.05f);
                rt.DrawLine(ader[i - 1], ader[i], p.Voll(ctx, Theme.FromHex(0xFFE2B0, 1f * alpha)), 0.016f);
            }
        }
        // Hülle
        rt.DrawGeometry(Form(ctx), p.Voll(ctx, Theme.FromHex(size == "large" ? 0x6A5A80U : 0xFFFFFF, 0.25f * alpha)), 0.012f);
        // Restores the caller's transform so later drawing is unaffected.
        rt.Transform = basis;
    }
}

/// <summary>
/// Card for one egg; selection state and click action are fixed at construction, so a change of
/// selection needs a new card.
/// </summary>
internal sealed class EiKarte : Widget
{
    private readonly Ei _ei;
    private readonly bool _gewaehlt;
    private readonly Action _waehle;
    private readonly SzenenPinsel _p = new();

    public EiKarte(Ei ei, bool gewaehlt, Action waehle) { _ei = ei; _gewaehlt = gewaehlt; _waehle = waehle; }
    public override bool Interactive => true;
    public override void OnClick() => _waehle();

    /// <summary>
    /// Always asks for 250 by 70, whatever space is available.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(250, 70);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        var akzent = Theme.FromHex(0x3B8CFF);
        // Selected wins over hovered, and hovered over the default card color.
        ctx.FillRounded(Bounds, 12f, _gewaehlt ? new Vortice.Mathematics.Color4(akzent.R, akzent.G, akzent.B, 0.16f)
            : Hovered ? new Vortice.Mathematics.Color4(1, 1, 1, 0.06f) : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 12f, _gewaehlt ? akzent : Hovered ? th.Accent : th.Line, _gewaehlt ? 2f : 1f);

        // The egg is centered 30 px from the left and 35 px down, half of the 70 px height, at
        // scale 34; opened eggs show all cracks.
        EiZeichner.Zeichne(ctx, _p, _ei.Size, new Vector2(Bounds.X + 30, Bounds.Y + 35), 34f, 0f,
            _ei.State == "opened" ? 5 : 0, 1f, ctx.Time);

        // Text starts 60 px in, right of the egg, and stops 8 px before the right edge.
        float x = Bounds.X + 60, w = Bounds.Right - x - 8;
        ctx.DrawText(I18n.T("ei.name." + _ei.Size), FontRole.Body, new RectangleF(x, Bounds.Y + 8, w, 20), th.Text);
        ctx.DrawText(Deko.Kuerzen(ctx, _ei.Source, FontRole.Caption, w), FontRole.Caption, new RectangleF(x, Bounds.Y + 29, w + 4, 16), th.Muted);
        // Opened eggs with a known species show its short name; otherwise the entomb and mutation
        // values are shown.
        var info = _ei.State == "opened" && _ei.Species.Length > 0
            ? string.Format(I18n.T("ei.offenArt"), DinoBild.Kurz(_ei.Species))
            : string.Format(I18n.T("ei.werte"), _ei.Entomb, _ei.Mutations);
        ctx.DrawText(Deko.Kuerzen(ctx, info, FontRole.Caption, w), FontRole.Caption, new RectangleF(x, Bounds.Y + 46, w + 4, 16),
            _ei.State == "opened" ? Theme.FromHex(0xFFD27A) : th.Muted);
    }
}
