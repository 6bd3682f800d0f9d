using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Eine Tabellenzeile: in festen Spaltenbreiten werden die Kinder
/// nebeneinander gelegt, je in ihrer Spalte links eingerückt und senkrecht
/// zentriert. Die Kopfzeile (Kopf=true) bekommt einen leisen Hintergrund.
/// </summary>
public sealed class TabZeile : Container
{
    private readonly float[] _sp;
    public bool Kopf;

    public TabZeile(float[] spalten, bool kopf, params Widget[] zellen)
    {
        _sp = spalten; Kopf = kopf; Gap = 0;
        foreach (var z in zellen) Children.Add(z);
    }

    public static TabZeile KopfZeile(float[] spalten, params string[] titel)
        => new(spalten, true, titel.Select(t => (Widget)new Label(t, FontRole.Small, TextRole.Muted)).ToArray());

    private const float PadY = 6, PadX = 8;

    public override void Measure(UiContext ctx, SizeF available)
    {
        float h = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            // A child beyond the column array falls back to 80 px. Its content width is the column
            // minus 2 * PadX, but at least 10, so a 120 px column gives 104.
            Children[i].Measure(ctx, new(MathF.Max(10, (i < _sp.Length ? _sp[i] : 80) - 2 * PadX), available.Height));
            h = MathF.Max(h, Children[i].Desired.Height);
        }
        // The width sums only the declared columns, so fallback columns are not counted. The
        // minimum height is 20 for the header and 30 otherwise, and 18 px of content gives 18 + 12
        // = 30.
        Desired = new SizeF(_sp.Sum(), MathF.Max(Kopf ? 20f : 30f, h + 2 * PadY));
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        float x = rect.X;
        for (int i = 0; i < Children.Count; i++)
        {
            float col = i < _sp.Length ? _sp[i] : 80f;
            var c = Children[i];
            // in die Spalte links einrücken, senkrecht mittig
            float w = MathF.Min(c.Desired.Width, col - 2 * PadX);
            c.Arrange(new(x + PadX, rect.Y + (rect.Height - c.Desired.Height) / 2, w, c.Desired.Height));
            x += col;
        }
    }

    public override void Draw(UiContext ctx)
    {
        if (Kopf) ctx.FillRounded(Bounds, 6, new Color4(1f, 1f, 1f, 0.04f));
        // Push and Pop must stay paired around base.Draw, or the clip leaks into later drawing.
        ctx.Dc.PushAxisAlignedClip(Bounds, Vortice.Direct2D1.AntialiasMode.Aliased);  // nichts ragt aus der Zeile
        base.Draw(ctx);
        ctx.Dc.PopAxisAlignedClip();
        // The 1 px separator is drawn after the pop, so the clip does not cut it.
        ctx.FillRounded(new(Bounds.X, Bounds.Bottom - 1, Bounds.Width, 1f), 0f, new Color4(1f, 1f, 1f, 0.06f));
    }
}
