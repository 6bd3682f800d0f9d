/*
 * Lays out one status row left to right at fixed pixel widths, with the bar taking whatever width
 * remains. The token pill on the right is drawn only when HasToken is set. Its rectangle is stored
 * during Draw and is the only area HitTest accepts, so clicks depend on the last painted frame.
 */
using System.Drawing;
using Vortice.Mathematics;
namespace Hud.Ui;

// Eine Statuszeile: Icon + Bezeichnung + Fortschritt + Prozentzahl, und
// rechts — auf derselben Höhe — optional ein Token mit Anzahl.
public sealed class VitalRow : Widget
{
    public string IconName;
    public string Label;
    public float Width = 782;
    private const float H = 26, IconS = 16, LabelW = 66, PctW = 38, SlotW = 74;
    private RectangleF _mini;

    public VitalRow(string icon, string label) { IconName = icon; Label = label; }

    // Fortschritt 0…1, oder kein Wert (leere Leiste, "—").
    public float? Fraction;
    public Color4 Fill;
    public bool HasToken;
    public int Count;
    public bool CanUse;
    public Action? Clicked;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        float y = Bounds.Y + H / 2, x = Bounds.X;

        Icon.DrawAt(ctx, x, y - IconS / 2, IconS, IconTone.Accent, IconName);
        x += IconS + 8;
        ctx.DrawText(Label, FontRole.Small,
                   new RectangleF(x, y - IconS / 2, LabelW, IconS), th.Text);
        x += SlotW;

        // The bar gets what remains after reserving space for the percent text, the pill slot and
        // margins. With Width 782 at x 0, the bar starts at 98 and is 556 wide, and the pill then
        // spans 708 to 766.
        float barW = Bounds.Right - SlotW - PctW - IconS - x;
        var bar = new RectangleF(x, y - 3.5f, barW, 7);
        ctx.FillRounded(bar, 5, Deko.Spur);
        // Values below 0.5 % draw no fill; all others are clamped to 0…1.
        if (Fraction is { } f && f > 0.005f)
            ctx.FillRounded(new(bar.X, bar.Y, barW * Math.Clamp(f, 0, 1), 7), 5, Fill);
        x += barW + 8;
        // The percentage is rounded to a whole number, e.g. 0.456 shows "46%"; null shows "—".
        ctx.DrawText(Fraction is { } pct ? $"{pct * 100:0}%" : "—", FontRole.Small,
                   new RectangleF(x, y - IconS / 2, PctW, IconS), th.Muted);
        x += PctW + 8;

        // Reset every frame, so a row without a token keeps no stale hit area.
        _mini = RectangleF.Empty;
        if (!HasToken) return;
        bool off = Count == 0 || !CanUse;
        _mini = new(x, y - 11, 58, 22);
        ctx.FillRounded(_mini, 7, off ? Deko.KartenBg : th.AccentSoft);
        ctx.DrawRounded(_mini, 7, Hovered && !off ? th.Accent : Deko.KartenRand, 1);
        Icon.DrawAt(ctx, _mini.X + 6, y - 7, 14, off ? IconTone.Muted : IconTone.Accent, "ticket");
        ctx.DrawText($"×{Count}", FontRole.Small,
                   new RectangleF(_mini.X + 24, y - IconS / 2, 34, IconS),
                   off ? th.Muted : th.Text);
    }

    // Nur das Token-Mini trifft — nicht die ganze Zeile.
    public override Widget? HitTest(float x, float y)
        => HasToken && Count > 0 && CanUse && _mini.Contains(x, y) ? this : null;
    /// <summary>
    /// Always true, because HitTest already limits hits to a usable token pill with a non-zero
    /// count.
    /// </summary>
    public override bool Interactive => true;
    public override void OnClick() => Clicked?.Invoke();
}
