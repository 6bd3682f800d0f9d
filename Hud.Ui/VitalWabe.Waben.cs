/*
 * Draws each Tabelle entry as a hexagon cell placed by Zelle: a translucent dark outer hex, an
 * inner hex that grows with the value, a coloured outline, a letter or icon above the centre and a
 * value text below it.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

public sealed partial class VitalWabe
{
    /// <summary>Wabenform: je Wert ein Sechseck an seinem Platz, innen eine mit dem Wert wachsende Füllwabe,
    /// darüber Symbol (oder Buchstabe) und Prozent bzw. aktueller/maximaler Wert.</summary>
    private void ZeichneWaben(UiContext ctx)
    {
        var th = ctx.Theme;
        var dc = ctx.Dc;
        foreach (var (id, g) in Tabelle)
        {
            var (cx, cy, w) = Zelle(id, g);
            var (f, cur, max, farbe, icon, buchstabe, warnAb) = Mess(id);
            if (id == "blood" && BlutHeilt) farbe = HeilF;
            var fuell = Wert(farbe, f, warnAb);
            using var aussen = HexGeo(ctx, cx, cy, w);
            dc.FillGeometry(aussen, ctx.Brush(new Color4(0, 0, 0, 0.55f)));
            if (f is float v && v > 0.01f)
            {
                // The inner size follows the square root of the value, so 0.25 gives half of w − 6
                // and 1 gives the full w − 6. Values of 0.01 or less draw no inner hex.
                using var innen = HexGeo(ctx, cx, cy, (w - 6) * MathF.Sqrt(Math.Clamp(v, 0, 1)));
                dc.FillGeometry(innen, ctx.Brush(new Color4(fuell.R, fuell.G, fuell.B, 0.5f)));
            }
            dc.DrawGeometry(aussen, ctx.Brush(Verschiebbar && _greif == id ? th.Accent : fuell), Verschiebbar ? 1.6f : 1.2f);

            float gr = w * 0.22f;
            if (buchstabe != null) ctx.DrawText(buchstabe, FontRole.Small, new RectangleF(cx - 5, cy - gr - 4, 14, 16), farbe);
            else if (icon != null) Icon.DrawAt(ctx, cx - gr / 2, cy - gr - 2, gr, IconTone.Muted, icon);
            // When there is a value, cur/max is shown only if both exist and the cell is at least
            // 84 wide. Otherwise f = 0.5 shows "50 %".
            var txt = f == null ? "—" : cur is float c && max is float m && w >= 84 ? $"{c:0}/{m:0}" : $"{f * 100:0} %";
            float tw = ctx.MeasureText(txt, FontRole.Small, float.MaxValue).Width;
            ctx.DrawText(txt, FontRole.Small, new RectangleF(cx - tw / 2, cy + 2, tw + 2, 16), th.Text);
        }
    }
}
