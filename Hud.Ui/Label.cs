/*
 * Draws one text in the chosen font role, wrapped at the available width when measured. Its colour
 * comes from mapping the TextRole onto theme colours.
 */
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>Reine Beschriftung.</summary>
public sealed class Label : Widget
{
    public string Text;
    public FontRole Font;
    public TextRole Role;

    public Label(string text, FontRole font = FontRole.Body, TextRole role = TextRole.Normal) { Text = text; Font = font; Role = role; }

    /// <summary>
    /// Normal and any value not listed fall back to the theme's text colour.
    /// </summary>
    static Color4 Resolve(Theme t, TextRole role) => role switch
    {
        TextRole.Muted => t.Muted,
        TextRole.Accent => t.Accent,
        TextRole.Good => t.Good,
        TextRole.Warn => t.Warn,
        TextRole.Bad => t.Bad,
        _ => t.Text,
    };

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
        => Desired = ctx.MeasureText(Text, Font, available.Width);

    public override void Draw(UiContext ctx)
        => ctx.DrawText(Text, Font, Bounds, Resolve(ctx.Theme, Role));
}
