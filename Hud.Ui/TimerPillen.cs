/*
 * Draws a vertical list of timer rows, each a rounded pill with a tinted symbol circle, a title, a
 * subtitle and an optional right-aligned value. Callers set Pillen. Measure takes the widest row
 * from Breite and stacks the row heights, and Draw walks the same list in the same order with the
 * same heights, so both agree on the layout. Rows with a progress value are taller and get a bar
 * under the text. TeamKarte takes its gold tone from Glut here.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Eine Zeile der Übersicht. Ein Eintrag mit <see cref="Fortschritt"/> wird zur
/// Fortschrittsleiste, die anderen bleiben schmale Pillen.
/// </summary>
public sealed record TimerPille(
    string Zeichen, Color4 Farbe, string Titel, string Unter, string Wert,
    float? Fortschritt = null, bool Heiss = false);

/// <summary>
/// Die Timer als Pillenliste.
/// </summary>
public sealed class TimerPillen : Widget
{
    public IReadOnlyList<TimerPille> Pillen = Array.Empty<TimerPille>();

    public static readonly Color4 Eis = Theme.FromHex(0x9CC5FF);
    public static readonly Color4 Gruen = Theme.FromHex(0x5FD49A);
    public static readonly Color4 Glut = Theme.FromHex(0xFF8A2A);
    public static readonly Color4 Rot = Theme.FromHex(0xFF5D5D);
    public static readonly Color4 Gold = Theme.FromHex(0xFFD27A);

    private const float MinW = 210f, H = 36f, HBalken = 46f, Gap = 6f, Ic = 22f, PadL = 7f, PadR = 12f;

    private float Breite(UiContext ctx, TimerPille p)
    {
        float nt = MathF.Max(ctx.MeasureText(p.Titel, FontRole.Small, float.MaxValue).Width, ctx.MeasureText(p.Unter, FontRole.Small, float.MaxValue).Width);
        float w = p.Wert.Length > 0 ? ctx.MeasureText(p.Wert, FontRole.Body, float.MaxValue).Width + 8f : 0f;
        // For example, a title 100 wide and a value 40 wide give 7+22+8+100+8+48+12 = 205, which
        // is raised to the 210 minimum.
        return MathF.Max(MinW, PadL + Ic + 8 + nt + 8 + w + PadR);
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        float breit = 0, hoch = 0;
        foreach (var p in Pillen)
        {
            breit = MathF.Max(breit, Breite(ctx, p));
            hoch += (p.Fortschritt.HasValue ? HBalken : H) + Gap;
        }
        // The trailing gap is removed, and an empty list yields a zero size.
        Desired = new SizeF(breit, MathF.Max(0, hoch - Gap));
    }

    public static string Uhr(long ms)
    {
        long s = Math.Max(0, ms) / 1000;
        // For example, 125,000 ms gives 2:05, 3,725,000 ms gives 1:02:05, and negative input shows
        // 0:00.
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        float y = Bounds.Y;
        foreach (var p in Pillen)
        {
            float h = p.Fortschritt.HasValue ? HBalken : H;
            var r = new RectangleF(Bounds.X, y, Bounds.Width, h);
            var farbe = p.Heiss ? Glut : p.Farbe;
            ctx.FillRounded(r, H / 2, th.PanelBg);
            ctx.DrawRounded(r, H / 2, p.Heiss ? Glut : th.Line, 1f);

            // Zeichen im getönten Kreis
            var kreis = new RectangleF(r.X + PadL, y + (H - Ic) / 2, Ic, Ic);
            ctx.FillRounded(kreis, Ic / 2, new Color4(farbe.R, farbe.G, farbe.B, 0.2f));
            var zs = ctx.MeasureText(p.Zeichen, FontRole.Small, float.MaxValue);
            ctx.DrawText(p.Zeichen, FontRole.Small, new RectangleF(kreis.X + (Ic - zs.Width) / 2, kreis.Y + (Ic - zs.Height) / 2, zs.Width, zs.Height), farbe);

            float tx = kreis.Right + 8;
            float ww = p.Wert.Length > 0 ? ctx.MeasureText(p.Wert, FontRole.Body, float.MaxValue).Width : 0f;
            // The title and subtitle width shrinks by the value's width plus 8, so the text stops
            // before the right-aligned value.
            float tw = r.Right - PadR - tx - (ww > 0 ? ww + 8 : 0);
            ctx.DrawText(p.Titel, FontRole.Small, new RectangleF(tx, y + 3, tw, 16), th.Text);
            ctx.DrawText(p.Unter, FontRole.Small, new RectangleF(tx, y + 17, tw, 16), th.Muted);
            if (ww > 0)
                ctx.DrawText(p.Wert, FontRole.Body, new RectangleF(r.Right - PadR - ww, y + (H - 20) / 2, ww, 20), farbe);

            if (p.Fortschritt is float f)
            {
                // The track sits at y+H, in the 10 extra units a progress row has over a plain
                // one, and the fill fraction is clamped to 0..1.
                var spur = new RectangleF(r.X + PadL, y + H, r.Width - PadL - PadR, 4);
                ctx.FillRounded(spur, 2, th.Line);
                ctx.FillRounded(new RectangleF(spur.X, spur.Y, spur.Width * Math.Clamp(f, 0f, 1f), spur.Height), 2, farbe);
            }
            y += h + Gap;
        }
    }
}
