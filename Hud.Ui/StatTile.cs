/*
 * Draws a rounded tile with a large value above a small muted caption, with the value coloured by
 * its TextRole. The tile is 64 pixels tall and at least 128 wide, growing to fit the wider of its
 * two texts.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>Kennzahl-Kachel: großer Wert + kleine Caption, Status-Farbe für den Wert.</summary>
public sealed class StatTile : Widget
{
    public string Value;
    public string Caption;
    public TextRole ValueRole;

    const float MinW = 128f, H = 64f;

    public StatTile(string value, string caption, TextRole valueRole = TextRole.Normal)
    { Value = value; Caption = caption; ValueRole = valueRole; }

    public override void Measure(UiContext ctx, SizeF available)
    {
        float vw = ctx.MeasureText(Value, FontRole.Value, float.MaxValue).Width;
        float cw = ctx.MeasureText(Caption, FontRole.Small, float.MaxValue).Width;
        // Width is the wider text plus 26, so a value 150 wide beside a caption 90 wide gives 176.
        // Texts narrower than 102 keep the 128 minimum.
        Desired = new SizeF(System.MathF.Max(MinW, System.MathF.Max(vw, cw) + 26), H);
    }

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        ctx.FillRounded(Bounds, 10f, t.Surface2);
        ctx.DrawRounded(Bounds, 10f, t.Line);
        // Muted has no case here, so a muted value takes the normal text colour.
        Color4 vc = ValueRole switch
        {
            TextRole.Accent => t.Accent,
            TextRole.Good => t.Good,
            TextRole.Warn => t.Warn,
            TextRole.Bad => t.Bad,
            _ => t.Text,
        };
        ctx.DrawText(Value, FontRole.Value, new RectangleF(Bounds.X + 12, Bounds.Y + 6, Bounds.Width - 24, 30), vc);
        ctx.DrawText(Caption, FontRole.Small, new RectangleF(Bounds.X + 12, Bounds.Y + 38, Bounds.Width - 24, 20), t.Muted);
    }
}
