/*
 * A pill-shaped tab with a label and an optional count badge at its right end that runs its
 * callback when clicked. Measure and Draw both use ZahlW, so the space reserved for the badge
 * matches where it is drawn.
 */
using System;
using System.Drawing;
using System.Numerics;
using Hud.Ui;

namespace Hud.App;

// Kapsel-Reiter mit Zähler-Plakette.
internal sealed class ZahlTab : Widget
{
    private readonly Action _klick;
    private const float H = 30f, PadX = 14f;

    public string Text;
    public int Zahl;
    public bool Selected;

    public ZahlTab(string text, Action klick) { Text = text; _klick = klick; }
    public override bool Interactive => true;
    public override void OnClick() => _klick();

    // Breite der Zähler-Plakette samt Abstand, 0 ohne Zahl
    private float ZahlW(UiContext ctx) => Zahl <= 0 ? 0
        : MathF.Max(18f, ctx.MeasureText(Zahl > 9 ? "9+" : $"{Zahl}", FontRole.Caption, float.MaxValue).Width + 10f) + 8f;
    /// <summary>
    /// Width is the label plus 14 px padding on each side plus the badge width; height is fixed at
    /// 30.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(ctx.MeasureText(Text, FontRole.Body, float.MaxValue).Width + PadX * 2 + ZahlW(ctx), H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        ctx.FillRounded(Bounds, 15f, Selected ? th.AccentSoft : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 15f, (Selected || Hovered) ? th.Accent : th.Line);
        ctx.DrawText(Text, FontRole.Body, new RectangleF(Bounds.X + PadX, Bounds.Y + 5, Bounds.Width, 20), Selected ? th.Text : th.Muted);

        if (Zahl > 0)
        {
            // Counts above 9 show as "9+", the same text ZahlW measured.
            var txt = Zahl > 9 ? "9+" : $"{Zahl}";
            // ZahlW includes an 8 px gap, removed here. For Zahl 3 with text width 7, max(18, 17)
            // gives 18, ZahlW returns 26, and the pill spans 18 px ending 10 px before the right
            // edge.
            float w = ZahlW(ctx) - 8f;
            var pill = new RectangleF(Bounds.Right - PadX - w + 4f, Bounds.Y + 6, w, 18);
            ctx.FillRounded(pill, 9, th.Bad);
            float tw = ctx.MeasureText(txt, FontRole.Caption, float.MaxValue).Width;
            // The count is centered horizontally in the pill.
            ctx.DrawText(txt, FontRole.Caption, new RectangleF(pill.X + (w - tw) / 2, pill.Y + 1, tw + 2, 16),
                new Vortice.Mathematics.Color4(0.08f, 0.02f, 0.03f, 1));
        }
    }
}
