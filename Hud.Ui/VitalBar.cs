/*
 * Draws one 22-high row: the label shortened to fit a 70-wide column, then the bar, then ValueText
 * in a 90-wide column at the right edge.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

// Ein beschrifteter Fortschrittsbalken: Bezeichnung links, Balken, Wert-Text rechts.
// Ohne Wert bleibt der Balken leer.
public sealed class VitalBar : Widget
{
    public string Label;
    public Color4 Fill;
    public float Width = 320;
    public float? Fraction;
    public string ValueText = "";
    private const float H = 22, LabelW = 70, WertW = 90;

    public VitalBar(string label, Color4 fill) { Label = label; Fill = fill; }

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        float y = Bounds.Y + H / 2, x = Bounds.X;
        ctx.DrawText(Deko.Kuerzen(ctx, Label, FontRole.Small, LabelW - 6), FontRole.Small, new RectangleF(x, y - 8, LabelW, 16), th.Text);
        x += LabelW;
        // The bar fills the space between the two columns. With the default width of 320 it is 320
        // − 70 − 90 = 160.
        float barW = Bounds.Right - WertW - x;
        var bar = new RectangleF(x, y - 3.5f, barW, 7);
        ctx.FillRounded(bar, 5, Deko.Spur);
        // The fill is skipped at 0.005 or less and clamped to 0..1 above that.
        if (Fraction is { } f && f > 0.005f)
            ctx.FillRounded(new(bar.X, bar.Y, barW * Math.Clamp(f, 0, 1), 7), 5, Fill);
        ctx.DrawText(ValueText, FontRole.Small, new RectangleF(bar.Right + 8, y - 8, WertW - 8, 16), th.Muted);
    }
}
