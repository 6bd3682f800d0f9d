/*
 * Draws a square icon button Size pixels wide with the icon inset 4 pixels on each side. When
 * selected or hovered, a soft accent rounded backdrop appears and the icon is tinted accent;
 * otherwise the icon uses Tone.
 */
using System;
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>Große Icon-Fläche (Quell-Pixelbild) mit Hover-Tönung und optionaler Auswahl.</summary>
public sealed class IconButton : Widget
{
    public string IconName;
    public IconTone Tone = IconTone.Muted;
    public bool Selected;
    public float Size = 24f;
    public Action? Clicked;

    public IconButton(string icon, Action? clicked = null) { IconName = icon; Clicked = clicked; }
    public override bool Interactive => true;   // immer als Hit-Ziel (Hover), auch ohne Click-Handler

    public override void OnClick() => Clicked?.Invoke();
    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Size, Size);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        if (Selected || Hovered) ctx.FillRounded(Bounds, 7f, t.AccentSoft);
        // The icon edge is Size minus the two 4-pixel insets, so the default 24 gives a 16-pixel
        // icon.
        float ins = Size - 8f;
        Icon.DrawAt(ctx, Bounds.X + 4f, Bounds.Y + 4f, ins, Selected ? IconTone.Accent : (Hovered ? IconTone.Accent : Tone), IconName);
    }
}
