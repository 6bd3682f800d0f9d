/*
 * Draws a rounded text button sized to its unwrapped text plus fixed padding. An enabled primary
 * button fills with the accent colour, uses white text and has no outline. Every other button uses
 * the secondary surface with an outline that turns accent on hover. Clicks reach Clicked only
 * while Enabled, which also decides whether the button is interactive.
 */
using System;
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Abgerundeter Button. Primär (Akzent, weiße Schrift) für die Hauptaktion; sonst Fläche + Rand.
/// </summary>
public sealed class Button : Widget
{
    public string Text;
    public bool Primary;
    public Action? Clicked;
    public bool Enabled = true;

    const float PadX = 14f, PadY = 8f;

    public Button(string text, Action? clicked = null, bool primary = false)
    { Text = text; Clicked = clicked; Primary = primary; }

    public override bool Interactive => Enabled;

    public override void OnClick()
    {
        if (Enabled) Clicked?.Invoke();
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        var t = ctx.MeasureText(Text, FontRole.Body, float.MaxValue);
        // Padding is added on both sides, so text measuring 60 by 16 gives an 88 by 32 button.
        Desired = new SizeF(t.Width + PadX * 2, t.Height + PadY * 2);
    }

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        Color4 bg = Primary && Enabled ? th.Accent : th.Surface2;
        if (Enabled)
        {
            // Pressed is checked first, so it wins over hover. It darkens each colour channel by
            // 20 percent, while hover brightens by 25 percent capped at 1, and alpha is kept.
            if (Pressed) bg = new Color4(bg.R * 0.8f, bg.G * 0.8f, bg.B * 0.8f, bg.A);
            else if (Hovered) bg = new Color4(MathF.Min(bg.R * 1.25f, 1), MathF.Min(bg.G * 1.25f, 1), MathF.Min(bg.B * 1.25f, 1), bg.A);
        }
        ctx.FillRounded(Bounds, 8f, bg);
        if (!Primary || !Enabled) ctx.DrawRounded(Bounds, 8f, Enabled && Hovered ? th.Accent : th.Line);

        var tr = new RectangleF(Bounds.X + PadX, Bounds.Y + PadY - 0f, Bounds.Width - PadX * 2, Bounds.Height - PadY * 2);
        ctx.DrawText(Text, FontRole.Body, tr, !Enabled ? th.Muted : (Primary ? Theme.FromHex(0xFFFFFF) : th.Text));
    }
}
