/*
 * Draws one clickable row with a fixed 30-pixel height across the full given width. The name sits
 * on the left in a column NameBreite wide, the description to its right, and a faint separator
 * runs along the bottom. A selected row's highlight takes precedence over hover, and disabled rows
 * show muted text and ignore clicks.
 */
using System.Drawing;
namespace Hud.Ui;

// Eine Zeile der Ansichtstabelle: links der Name, rechts die Beschreibung.
// Die Namensspalte ist NameBreite breit.
public sealed class TabellenZeile : Widget
{
    public string Name;
    public string Beschreibung;
    public bool Selected;
    public Action? Clicked;
    private const float H = 30, PadX = 10;
    public bool Enabled = true;
    public float NameBreite = 210;

    public TabellenZeile(string name, string beschreibung, Action? clicked = null)
    {
        Name = name; Beschreibung = beschreibung; Clicked = clicked;
    }

    public override bool Interactive => Enabled;

    public override void OnClick()
    {
        if (Enabled) Clicked?.Invoke();
    }

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(available.Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        if (Selected)
            ctx.FillRounded(Bounds, 6, th.AccentSoft);
        else if (Hovered && Enabled)
            ctx.FillRounded(Bounds, 6, new(1, 1, 1, 0.05f));
        // Disabled wins over selected, so a selected but disabled name is still drawn muted.
        var nameCol = !Enabled ? th.Muted : Selected ? th.Accent2 : th.Text;
        ctx.DrawText(Name, FontRole.Body,
                    new RectangleF(Bounds.X + PadX, Bounds.Y + 5.5f, NameBreite - PadX, 19), nameCol);
        // The description starts at NameBreite and takes the rest of the width minus the right
        // padding; disabled rows draw it at half alpha.
        ctx.DrawText(Beschreibung, FontRole.Small,
                    new RectangleF(Bounds.X + NameBreite, Bounds.Y + 7,
                                   Bounds.Width - NameBreite - PadX, 16),
                    Enabled ? th.Muted : new(th.Muted.R, th.Muted.G, th.Muted.B, 0.5f));
        // Trenner
        ctx.FillRounded(new(Bounds.X, Bounds.Bottom - 1, Bounds.Width, 1), 0,
                        new(1, 1, 1, 0.05f));
    }
}
