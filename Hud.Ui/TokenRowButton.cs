/*
 * Draws a fixed-size token tile (Width × 48) whose clickability and colouring both come from
 * Interactive, which is true only when CanUse is set and Count is above zero. Off tiles use muted
 * colours everywhere and never show the hover highlight.
 */
using System.Drawing;
namespace Hud.Ui;

// Kachel für ein Token: Symbol mit Rahmen links, Name mit Untertitel
// darunter, rechts die Anzahl. Ausgegraut, wenn keine da sind oder das
// Token nicht nutzbar ist.
public sealed class TokenRowButton : Widget
{
    private const float H = 48, Badge = 30;
    public string IconName;
    public string Label;
    public string Subtitle = "";
    public int Count;
    public bool CanUse;
    public Action? Clicked;
    public float Width = 232;

    public TokenRowButton(string icon, string label) { IconName = icon; Label = label; }

    public override bool Interactive => CanUse && Count > 0;

    public override void OnClick() => Clicked?.Invoke();

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        bool off = !Interactive;
        ctx.FillRounded(Bounds, 11, Hovered && !off ? th.AccentSoft : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 11, Hovered && !off ? th.Accent : Deko.KartenRand, 1);

        // The 18-pixel icon at offset 6 sits centred in the 30-pixel badge.
        var b = new RectangleF(Bounds.X + 9, Bounds.Y + 9, Badge, Badge);
        ctx.FillRounded(b, 9, off ? Deko.KartenBg : th.AccentSoft);
        Icon.DrawAt(ctx, b.X + 6, b.Y + 6, 18, off ? IconTone.Muted : IconTone.Accent, IconName);

        float x = b.Right + 10;
        // Label and subtitle leave 50 pixels on the right free for the count pill.
        ctx.DrawText(Label, FontRole.Body,
                    new RectangleF(x, Bounds.Y + 7, Bounds.Width - (x - Bounds.X) - 50, 19),
                    off ? th.Muted : th.Text);
        ctx.DrawText(Subtitle, FontRole.Small,
                    new RectangleF(x, Bounds.Y + 26, Bounds.Width - (x - Bounds.X) - 50, 16), th.Muted);

        string cnt = $"×{Count}";
        float cw = ctx.MeasureText(cnt, FontRole.Small, float.MaxValue).Width;
        // Pill width is the measured count text plus 14, and its right edge sits 8 pixels inside
        // the tile. For example, text 20 pixels wide gives a 34-wide pill starting 42 pixels from
        // the right edge.
        var bad = new RectangleF(Bounds.Right - cw - 22, Bounds.Y + 14, cw + 14, 20);
        ctx.FillRounded(bad, 10, off ? new(1, 1, 1, 0.05f) : th.AccentSoft);
        ctx.DrawText(cnt, FontRole.Small, new RectangleF(bad.X + 7, bad.Y + 2, cw + 2, 16),
                    off ? th.Muted : th.Accent2);
    }
}
