/*
 * Draws one nutrient card: a rounded background, the label on the left and the percentage on the
 * right, a track bar filled by Fraction, and below that a small token box showing Count. Draw
 * stores the token box in _mini and HitTest reads it back, so clicks are tested against the layout
 * of the last Draw.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

// Kachel eines Nährstoffs: Bezeichnung, Prozent, Balken und darunter das
// passende Token mit Anzahl. Ein Klick aufs Token (vorhanden und nutzbar) löst Clicked aus.
public sealed class NutrientTile : Widget
{
    public string Label;
    public Color4 Fill;
    public float Width = 150;
    /// <summary>
    /// Null means no value: the text shows "—" and the bar stays empty. A value of 0.456 shows
    /// "46%".
    /// </summary>
    public float? Fraction;
    public int Count;
    public bool CanUse;
    public Action? Clicked;
    private const float H = 74;
    /// <summary>
    /// Stays empty until the first Draw, so HitTest finds nothing before then.
    /// </summary>
    private RectangleF _mini;

    public NutrientTile(string label, Color4 fill) { Label = label; Fill = fill; }

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        ctx.FillRounded(Bounds, 9, Deko.KartenBg);
        ctx.DrawRounded(Bounds, 9, Deko.KartenRand, 1);
        float x = Bounds.X + 10, w = Bounds.Width - 20;
        ctx.DrawText(Label, FontRole.Small, new RectangleF(x, Bounds.Y + 7, w, 16), th.Text);
        var pct = Fraction is { } p ? $"{p * 100:0}%" : "—";
        float pw = ctx.MeasureText(pct, FontRole.Small, float.MaxValue).Width;
        ctx.DrawText(pct, FontRole.Small, new RectangleF(Bounds.Right - 10 - pw, Bounds.Y + 7, pw + 2, 16), th.Muted);
        var bar = new RectangleF(x, Bounds.Y + 28, w, 6);
        ctx.FillRounded(bar, 3, Deko.Spur);
        // Values of 0.005 or less draw no fill. Larger values are clamped to 0..1 only for the bar
        // width, so 1.3 fills the bar while the text still reads 130%.
        if (Fraction is { } f && f > 0.005f)
            ctx.FillRounded(new(bar.X, bar.Y, w * Math.Clamp(f, 0, 1), 6), 3, Fill);

        bool off = Count == 0 || !CanUse;
        _mini = new(x, Bounds.Y + 42, 58, 22);
        ctx.FillRounded(_mini, 7, off ? Deko.KartenBg : th.AccentSoft);
        ctx.DrawRounded(_mini, 7, Hovered && !off ? th.Accent : Deko.KartenRand, 1);
        Icon.DrawAt(ctx, _mini.X + 6, _mini.Y + 4, 14, off ? IconTone.Muted : IconTone.Accent, "ticket");
        ctx.DrawText($"×{Count}", FontRole.Small, new RectangleF(_mini.X + 24, _mini.Y + 3, 34, 16), off ? th.Muted : th.Text);
    }

    // Nur das Token trifft.
    public override Widget? HitTest(float x, float y)
        => Count > 0 && CanUse && _mini.Contains(x, y) ? this : null;
    public override bool Interactive => true;
    public override void OnClick() => Clicked?.Invoke();
}
