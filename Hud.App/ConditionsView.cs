/*
 * Draws a horizontal cold-to-hot colour bar with a white pointer at the current heat and three
 * small labels beneath it. Heat is clamped to 0..1 and mapped across the bar, whose width is
 * capped at 560. The gradient is built from 64 thin segments, each coloured by interpolating
 * between fixed stops.
 */
using System.Drawing;
using Vortice.Mathematics;
using Hud.Ui;

namespace Hud.App;

/// <summary>Farbverlauf von kalt bis heiß mit Zeiger für die aktuelle Wärme.</summary>
internal sealed class WaermeLeiste : Widget
{
    public float Heat;
    private const float H = 34;

    private static readonly (float, Color4)[] Stops =
    [
        (0.00f, Theme.FromHex(0x3B6FD6)),
        (0.45f, Theme.FromHex(0x9CC5FF)),
        (0.75f, Theme.FromHex(0xFFD27A)),
        (1.00f, Theme.FromHex(0xFF8A2A)),
    ];

    /// <summary>
    /// Finds the first stop whose position is at or above p and blends linearly from the stop
    /// before it. For example, p = 0.6 lies between 0.45 and 0.75, so f = 0.15 / 0.3 = 0.5, halfway
    /// between those two colours. A p above 1 falls through to the last stop's colour.
    /// </summary>
    private static Color4 Farbe(float p)
    {
        for (var i = 1; i < Stops.Length; i++)
            if (p <= Stops[i].Item1)
            {
                var (p0, c0) = Stops[i - 1];
                var (p1, c1) = Stops[i];
                var f = (p - p0) / (p1 - p0);
                return new(c0.R + (c1.R - c0.R) * f, c0.G + (c1.G - c0.G) * f,
                           c0.B + (c1.B - c0.B) * f, 1);
            }
        return Stops[^1].Item2;
    }

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(MathF.Min(available.Width, 560), H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        var w = MathF.Min(Bounds.Width, 560);
        const int N = 64;
        var sw = w / N;
        // Each segment is drawn 0.6 wider than its step so neighbours overlap and no gaps show.
        // Only the first and last segments get rounded ends, with radius 3.
        for (var i = 0; i < N; i++)
            ctx.FillRounded(new RectangleF(Bounds.X + i * sw, Bounds.Y + 4, sw + 0.6f, 8),
                i is 0 or N - 1 ? 3 : 0, Farbe((i + 0.5f) / N));

        // Zeiger
        var posX = Bounds.X + Math.Clamp(Heat, 0f, 1f) * (w - 4);
        // The pointer is 4 wide, and heat was scaled by w - 4, so at heat 1 the pointer ends flush
        // with the bar's right edge.
        ctx.FillRounded(new RectangleF(posX, Bounds.Y, 4, 16), 2, Theme.FromHex(0xFFFFFF));

        // kalt · warm · heiß
        var y = Bounds.Y + 18;
        ctx.DrawText(I18n.T("ent.kalt"), FontRole.Small, new RectangleF(Bounds.X, y, 80, 16), in th.Muted);
        var mid = I18n.T("ent.warm");
        // The middle label is centred using its measured width. The hot label below is
        // right-aligned the same way.
        var mw = ctx.MeasureText(mid, FontRole.Small, float.MaxValue).Width;
        ctx.DrawText(mid, FontRole.Small, new RectangleF(Bounds.X + (w - mw) / 2, y, mw + 4, 16), in th.Muted);
        var hot = I18n.T("ent.heiss");
        var hw = ctx.MeasureText(hot, FontRole.Small, float.MaxValue).Width;
        ctx.DrawText(hot, FontRole.Small, new RectangleF(Bounds.X + w - hw, y, hw + 4, 16), in th.Muted);
    }
}
