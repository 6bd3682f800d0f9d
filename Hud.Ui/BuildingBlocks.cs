/*
 * Provides small HUD widgets and a helper that turns an internal dino class name into a species
 * name and a res: image URL. DinoBild strips a leading BP_ and a trailing _C, renames two short
 * names, and builds the URL that Bild and GarageZeile pass to ctx.Images.Get. Both image-drawing
 * widgets scale the bitmap by the smaller of its width and height ratios, so it fits without
 * distortion, and centre it. When the cache returns null, they draw a rounded placeholder with an
 * icon instead. Checkbox toggles and reports its new state, while Glas wraps one child in a padded
 * rounded panel that claims clicks hitting no child.
 */
using System.Drawing;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Hud.Core;
using Theme = Hud.Ui.Theme;

namespace Hud.Ui;

/// <summary>
/// Dino-Bildnamen − aus dem internen Klassennamen (BP_…_C) die Art und die res:-URL des Bildes.
/// </summary>
public static class DinoBild
{
    /// <summary>
    /// The prefix and suffix are removed independently, so "BP_Anky_C" gives "Anky" and "Raptor_C"
    /// gives "Raptor", while null or empty input gives an empty string.
    /// </summary>
    public static string Kurz(string dino)
    {
        if (string.IsNullOrEmpty(dino)) return "";
        var s = dino;
        if (s.StartsWith("BP_")) s = s.Substring(3);
        if (s.EndsWith("_C")) s = s.Substring(0, s.Length - 2);
        return s;
    }

    public static string Art(string dino)
    {
        var kurz = Kurz(dino);
        // Only these two short names are renamed, ignoring case, so "anky" also becomes
        // "Ankylosaurus"; any other name passes through with its original casing.
        if (kurz.Equals("Maiasaurus", StringComparison.OrdinalIgnoreCase)) return "Maiasaura";
        if (kurz.Equals("Anky", StringComparison.OrdinalIgnoreCase)) return "Ankylosaurus";
        return kurz;
    }

    public static string Url(string dino)
    {
        var art = Art(dino);
        // An empty species yields an empty URL instead of a malformed one; for "BP_Anky_C" the
        // result is "res:dinos.Ankylosaurus.png".
        return art.Length == 0 ? "" : "res:dinos." + art + ".png";
    }
}

/// <summary>
/// Bild − ein Bild aus dem Bild-Cache, proportional eingepasst; fehlt es, ein Platzhalter mit Icon.
/// </summary>
public sealed class Bild : Widget
{
    public string Url = "";                       // res:-URL
    public string FallbackIcon = "paw";
    public float W = 120, H = 90;

    /// <summary>
    /// The desired size is fixed at W by H whatever space is offered, and Draw also centres against
    /// W and H rather than Bounds.Width and Bounds.Height.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(W, H);

    public override void Draw(UiContext ctx)
    {
        var img = ctx.Images.Get(Url);
        if (img == null)
        {
            ctx.FillRounded(Bounds, 9f, Deko.KartenBg);
            // The 22 px icon is centred in the W by H box; with the default 120 by 90 it sits 49
            // px right of and 34 px below the top-left corner.
            Icon.DrawAt(ctx, Bounds.X + (W - 22) / 2, Bounds.Y + (H - 22) / 2, 22, IconTone.Muted, FallbackIcon);
            return;
        }
        // proportional eingepasst, zentriert
        var f = MathF.Min(W / img.Size.Width, H / img.Size.Height);
        // Example: a 240 by 90 bitmap in a 120 by 90 box gives f = min(0.5, 1) = 0.5, so it is
        // drawn 120 by 45 and shifted 22.5 px down to centre it.
        var w = img.Size.Width * f;
        var h = img.Size.Height * f;
        ctx.Dc.DrawBitmap(img, new Rect(Bounds.X + (W - w) / 2, Bounds.Y + (H - h) / 2, w, h),
            1f, BitmapInterpolationMode.Linear, new Rect(0, 0, img.Size.Width, img.Size.Height));
    }
}

/// <summary>
/// Garage-Zeile − ein Dino: Bild links, Name und Untertitel, Marker rechts, optional ein Schild darunter.
/// </summary>
public sealed class GarageZeile : Widget
{
    private const float H = 52, Badge = 34;

    public string Name = "", Sub = "";
    public bool Selected, Elder, Prime;
    public float Width = 320;
    public Action? Clicked;
    public string BildUrl = "";   // res:dinos.<Art>.png, siehe DinoBild.Url
    public string Schild = "";
    public bool SchildBoost;

    public override bool Interactive => true;

    public override void OnClick() => Clicked?.Invoke();

    /// <summary>
    /// A row with shield text grows from 52 to 74 px, so the 20 px pill drawn at H − 4 fits below
    /// the two text lines.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Width, Schild.Length > 0 ? 74 : H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        // Selection takes precedence over hover for both the fill and the border.
        ctx.FillRounded(Bounds, 11, Selected ? t.AccentSoft : Hovered ? new Color4(1, 1, 1, 0.05f) : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 11, Selected || Hovered ? t.Accent : Deko.KartenRand, Selected ? 1.5f : 1f);

        // The image or badge slot is 48 by 34 px, inset 9 px from the top-left corner; the text
        // column starts 10 px to its right.
        var b = new RectangleF(Bounds.X + 9, Bounds.Y + 9, 48, Badge);
        var img = BildUrl.Length > 0 ? ctx.Images.Get(BildUrl) : null;
        if (img != null)
        {
            // Bild statt Pfoten-Badge, proportional eingepasst
            var f = MathF.Min(b.Width / img.Size.Width, b.Height / img.Size.Height);
            var w = img.Size.Width * f;
            var h = img.Size.Height * f;
            ctx.Dc.DrawBitmap(img, new Rect(b.X + (b.Width - w) / 2, b.Y + (b.Height - h) / 2, w, h),
                1f, BitmapInterpolationMode.Linear, new Rect(0, 0, img.Size.Width, img.Size.Height));
        }
        else
        {
            ctx.FillRounded(b, 9f, Selected ? t.AccentSoft : new Color4(1, 1, 1, 0.05f));
            Icon.DrawAt(ctx, b.X + (b.Width - 20) / 2, b.Y + 7, 20, Selected ? IconTone.Accent : IconTone.Muted, "paw");
        }

        var x = b.Right + 10;
        // Each active marker reserves 18 px at the right, so the name and subtitle, truncated to
        // this width by Deko.Kuerzen, never run under the icons.
        var rechteKante = Bounds.Right - 12 - (Elder ? 18 : 0) - (Prime ? 18 : 0);
        ctx.DrawText(Deko.Kuerzen(ctx, Name, FontRole.Body, rechteKante - x), FontRole.Body, new RectangleF(x, Bounds.Y + 8, rechteKante - x, 19), t.Text);
        ctx.DrawText(Deko.Kuerzen(ctx, Sub, FontRole.Small, rechteKante - x), FontRole.Small, new RectangleF(x, Bounds.Y + 28, rechteKante - x, 16), t.Muted);

        var marker = Bounds.Right - 12;
        // Prime is placed nearest the right edge; when Elder is also set, the crown moves a
        // further 18 px left.
        if (Prime) { marker -= 18; Icon.DrawAt(ctx, marker, Bounds.Y + 19, 14, IconTone.Accent, "prime"); }
        if (Elder) { marker -= 18; Icon.DrawAt(ctx, marker, Bounds.Y + 19, 14, IconTone.Warn, "crown"); }

        // Schild unter der Zeile: Boost in Grün, sonst in Eis
        if (Schild.Length > 0)
        {
            var zeile = SchildBoost ? TimerPillen.Gruen : TimerPillen.Eis;
            var anzeige = (SchildBoost ? "▲" : "❄") + " " + Schild;
            // The pill width follows the text but is capped at the remaining row width minus 20 px
            // of side padding; longer text is truncated to that cap.
            var breit = MathF.Min(ctx.MeasureText(anzeige, FontRole.Small).Width, Bounds.Right - 12 - x - 20);
            var fl = new RectangleF(x, Bounds.Y + H - 4, breit + 20, 20);
            // Only the outline is drawn, in the shield colour at 45 % alpha, while the text uses
            // the full colour.
            ctx.DrawRounded(fl, 10, new Color4(zeile.R, zeile.G, zeile.B, 0.45f), 1f);
            ctx.DrawText(Deko.Kuerzen(ctx, anzeige, FontRole.Small, breit), FontRole.Small, new RectangleF(fl.X + 10, fl.Y + 2, breit + 2, 16), zeile);
        }
    }
}

/// <summary>
/// Checkbox − Kästchen mit Haken und Beschriftung.
/// </summary>
public sealed class Checkbox : Widget
{
    public string Text;
    public bool Checked;
    public Action<bool>? Changed;
    private const float Box = 20, GapX = 10, H = 26;

    public Checkbox(string text, bool geprueft = true)
    {
        Text = text;
        Checked = geprueft;
    }

    public override bool Interactive => true;

    public override void OnClick()
    {
        // The state is toggled before Changed is invoked, so the callback receives the new value.
        Checked = !Checked;
        Changed?.Invoke(Checked);
    }

    /// <summary>
    /// The width covers the 20 px box, the 10 px gap, the measured label and 6 px of slack; the
    /// height is fixed at 26.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(Box + GapX + ctx.MeasureText(Text, FontRole.Body).Width + 6, H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        var b = new RectangleF(Bounds.X, Bounds.Y + 3, Box, Box);
        ctx.FillRounded(b, 6f, Checked ? t.AccentSoft : Deko.KartenBg);
        ctx.DrawRounded(b, 6f, Checked || Hovered ? t.Accent : t.Line, Checked ? 1.5f : 1f);
        if (Checked) Icon.DrawAt(ctx, b.X + 3, b.Y + 3, 14, IconTone.Accent, "check");
        // The label is muted only when the box is neither hovered nor checked.
        ctx.DrawText(Text, FontRole.Body, new RectangleF(Bounds.X + Box + GapX, Bounds.Y + 3.5f, Bounds.Width - Box - GapX, 19), Hovered ? t.Text : Checked ? t.Text : t.Muted);
    }
}

/// <summary>
/// Glas-Karte − ein gerundeter Panel-Hintergrund für eine Widget-Gruppe: 12 px Radius, 12 px Innenabstand.
/// </summary>
public sealed class Glas : Container
{
    private readonly Widget _inhalt;

    public Glas(Widget inhalt, float festeBreite = 0)
    {
        _inhalt = inhalt;
        FesteBreite = festeBreite;
        Children.Add(inhalt);
        Padding = 12;
    }

    /// <summary>Feste Breite unabhängig vom Inhalt; 0 = Inhaltsbreite.</summary>
    public float FesteBreite;

    public override void Measure(UiContext ctx, SizeF available)
    {
        // The child is offered the fixed width, or else the available width, minus 12 px of
        // padding on each side; with FesteBreite 300 it gets 276 px.
        var breite = (FesteBreite > 0 ? FesteBreite : available.Width) - 2 * Padding;
        _inhalt.Measure(ctx, new SizeF(breite, available.Height));
        // Without a fixed width, the panel shrinks to the child's desired width plus padding
        // instead of filling the available width.
        Desired = new SizeF(FesteBreite > 0 ? FesteBreite : _inhalt.Desired.Width + 2 * Padding,
                            _inhalt.Desired.Height + 2 * Padding);
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        _inhalt.Arrange(new RectangleF(rect.X + Padding, rect.Y + Padding,
                                       rect.Width - 2 * Padding, rect.Height - 2 * Padding));
    }

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        // The background uses the theme panel colour at 93 % opacity, so whatever lies beneath
        // shows faintly.
        ctx.FillRounded(Bounds, 12f, new Color4(t.PanelBg.R, t.PanelBg.G, t.PanelBg.B, 0.93f));
        ctx.DrawRounded(Bounds, 12f, t.Line, 1f);
        base.Draw(ctx);
    }

    public override Widget? HitTest(float x, float y)
    {
        // Outside the panel this returns null; inside, it returns a child found by the base
        // container, or else the panel itself, so clicks on the padding do not fall through.
        if (!Bounds.Contains(x, y)) return null;
        return base.HitTest(x, y) ?? (Widget)this;   // die Glasfläche selbst ist klickbar
    }

    public override bool Interactive => true;

    /// <summary>
    /// Wheel events outside the panel are dropped; inside, they go only to what the base container
    /// finds, and the panel never claims them itself.
    /// </summary>
    public override Widget? HitTestWheel(float x, float y)
        => !Bounds.Contains(x, y) ? null : base.HitTestWheel(x, y);
}
