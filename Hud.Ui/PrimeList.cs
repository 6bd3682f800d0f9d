/*
 * Draws one 20-high row per Zeile, going down from Bounds.Y. Measure reports Zeilen.Count × 20, so
 * an empty list is zero high.
 */
using System.Drawing;

namespace Hud.Ui;

// Liste der Prime-Bedingungen: Haken oder Kreis, Bezeichnung, rechts der Stand
// ("3/5") der offenen. Hervorgehobene Zeilen stehen in Akzentfarbe.
public sealed class PrimeList : Widget
{
    public sealed record Zeile(bool Erledigt, string Label, string? Stand, bool Hervorheben);

    public IReadOnlyList<Zeile> Zeilen = Array.Empty<Zeile>();
    public float Width = 320;
    private const float H = 20;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(Width, Zeilen.Count * H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        float y = Bounds.Y;
        foreach (var z in Zeilen)
        {
            ctx.DrawText(z.Erledigt ? "✓" : "○", FontRole.Small, new RectangleF(Bounds.X, y + 2, 16, 16), z.Erledigt ? th.Good : th.Muted);
            float sw = z.Stand is { Length: > 0 } s ? ctx.MeasureText(s, FontRole.Small, float.MaxValue).Width : 0;
            // The label gets the width left after the 22-wide mark column and, when Stand is
            // non-empty, after Stand plus an 8 gap. A width of 320 with a Stand 30 wide leaves 320
            // − 22 − 38 = 260.
            float lw = Bounds.Width - 22 - (sw > 0 ? sw + 8 : 0);
            // Hervorheben takes the accent colour even when the row is finished.
            ctx.DrawText(Deko.Kuerzen(ctx, z.Label, FontRole.Small, lw), FontRole.Small, new RectangleF(Bounds.X + 22, y + 2, lw, 16),
                z.Hervorheben ? th.Accent : z.Erledigt ? th.Muted : th.Text);
            if (sw > 0)
                ctx.DrawText(z.Stand!, FontRole.Small, new RectangleF(Bounds.Right - sw, y + 2, sw + 2, 16), th.Muted);
            y += H;
        }
    }
}
