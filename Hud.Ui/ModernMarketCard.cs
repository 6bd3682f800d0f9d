/*
 * Draws a marketplace card from top to bottom: a header holding the image scaled to fit or a
 * centred icon, up to three badges in the header's top-right corner, a title, up to three optional
 * meta lines, and a footer with the price on the left and an optional button on the right. Measure
 * computes the height from the same header and text rules that Draw lays out, so the two must be
 * changed together. Draw stores the button rectangle in _knopf. OnPress tests the press point
 * against that rectangle, and OnClick then invokes either the button handler or Clicked, so
 * hit-testing always uses the rectangle from the most recent Draw.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Marktplatz-Asset: Bildbereich (108) mit Bild-URL → sonst Icon-Bereich (56).
/// Titel + bis zu drei Meta-Zeilen + Alters-Plakette + Preis + Knopf im Fuß.
/// </summary>
public sealed class MarktKarte : Widget
{
    public string Titel = "";
    public string Meta = "";
    public string Meta2 = "";
    public string Meta3 = "";
    public string Alter = "";
    public string Preis = "";
    public string BildUrl = "";
    public string IconName = "";
    public string KnopfText = "";
    public bool KnopfAktiv = true;
    public Color4? Kante;
    public bool Prime, Elder;
    public bool KnopfGefaehrlich;
    public System.Action? Clicked;

    /// <summary>Klick auf den Knopf (nur wenn <see cref="KnopfAktiv"/>).</summary>
    public System.Action? KnopfClicked;

    public float Width = 194f;

    private const float BildH = 108f;
    private const float IconH = 56f;
    private const float FussH = 38f;
    private const float PadX = 10f;

    private RectangleF _knopf;
    private bool _aufKnopf;

    public override bool Interactive => true;

    /// <summary>
    /// The press only counts as a button press when it lands inside the last drawn button rectangle
    /// and button text exists.
    /// </summary>
    public override void OnPress(float x, float y) => _aufKnopf = _knopf.Contains(x, y) && KnopfText.Length > 0;

    public override void OnClick()
    {
        // A press on a disabled button is swallowed here, so neither KnopfClicked nor Clicked
        // fires.
        if (_aufKnopf)
        {
            if (KnopfAktiv) KnopfClicked?.Invoke();
            return;
        }
        Clicked?.Invoke();
    }

    /// <summary>
    /// The header height depends only on whether a URL is set, not on whether the image loaded. A
    /// URL whose image is not available therefore still reserves 108 and centres the icon in that
    /// space.
    /// </summary>
    private float KopfH => BildUrl.Length > 0 ? BildH : IconH;

    /// <summary>
    /// This matches Draw's 22 title step plus 17 per non-empty meta line. Example: Meta and Meta3
    /// set gives 22 + 17 + 17 + 10 = 66, so with a URL the card is 108 + 66 + 38 = 212 tall.
    /// </summary>
    private float TextH => 22 + (Meta.Length > 0 ? 17 : 0) + (Meta2.Length > 0 ? 17 : 0)
                        + (Meta3.Length > 0 ? 17 : 0) + 10;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(Width, KopfH + TextH + FussH);

    /// <summary>Plakette rechtsbündig an <paramref name="rechts"/>: Rahmen + Text; liefert die Breite.</summary>
    private static float Plakette(UiContext ctx, string text, float rechts, float y, Color4 farbe, Color4 rand)
    {
        // The badge width is the text width plus PadX, and the text is inset by half of PadX,
        // leaving equal space on each side.
        float w = ctx.MeasureText(text, FontRole.Small, float.MaxValue).Width + PadX;
        var r = new RectangleF(rechts - w, y, w, 16f);
        ctx.DrawRounded(r, 5f, rand, 1f);
        ctx.DrawText(text, FontRole.Small, new RectangleF(r.X + PadX / 2f, r.Y, w, 16f), farbe);
        return w;
    }

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        ctx.FillRounded(Bounds, 10f, Hovered ? new Color4(1, 1, 1, 0.06f) : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 10f, Kante ?? (Hovered ? t.Accent : Deko.KartenRand), 1f);

        // Kopf: Bild, proportional eingepasst, sonst das Symbol
        var kopf = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, KopfH);
        var img = BildUrl.Length > 0 ? ctx.Images.Get(BildUrl) : null;
        if (img != null)
        {
            // Taking the smaller ratio makes the whole image fit while keeping its aspect ratio.
            // Example: 400x100 into 194x108 gives f = 0.485, so the image is drawn 194x48.5 and
            // centred with 29.75 above and below.
            var f = MathF.Min(kopf.Width / img.Size.Width, kopf.Height / img.Size.Height);
            float w = img.Size.Width * f, h = img.Size.Height * f;
            ctx.Dc.DrawBitmap(img, new Rect(kopf.X + (kopf.Width - w) / 2, kopf.Y + (kopf.Height - h) / 2, w, h),
                1f, Vortice.Direct2D1.BitmapInterpolationMode.Linear, new Rect(0, 0, img.Size.Width, img.Size.Height));
        }
        else Icon.DrawAt(ctx, kopf.X + (kopf.Width - 28) / 2, kopf.Y + (kopf.Height - 28) / 2, 28, IconTone.Accent, IconName);

        // Plaketten oben rechts: Alter, Prime, Elder
        float rechts = Bounds.Right - 8;
        // Each badge moves the right edge left by its width plus a 4px gap so the next badge sits
        // to its left. Elder is drawn last, so its width is not subtracted.
        if (Alter.Length > 0) rechts -= Plakette(ctx, Alter, rechts, kopf.Y + 8, t.Muted, t.Line) + 4;
        if (Prime) rechts -= Plakette(ctx, "Prime", rechts, kopf.Y + 8, Theme.FromHex(0xFFD27A), Theme.FromHex(0xFFD27A, 0.5f)) + 4;
        if (Elder) Plakette(ctx, "Elder", rechts, kopf.Y + 8, t.Accent2, t.Accent);

        float y = kopf.Bottom + 6, tw = Bounds.Width - 2 * PadX;
        ctx.DrawText(Deko.Kuerzen(ctx, Titel, FontRole.Body, tw), FontRole.Body, new RectangleF(Bounds.X + PadX, y, tw, 20), t.Text);
        y += 22;
        foreach (var m in new[] { Meta, Meta2, Meta3 })
        {
            if (m.Length == 0) continue;
            ctx.DrawText(Deko.Kuerzen(ctx, m, FontRole.Small, tw), FontRole.Small, new RectangleF(Bounds.X + PadX, y, tw, 16), t.Muted);
            y += 17;
        }

        // Fuß: Preis links, Knopf rechts
        float fuss = Bounds.Bottom - FussH;
        ctx.DrawText(Preis, FontRole.Body, new RectangleF(Bounds.X + PadX, fuss + (FussH - 20) / 2, tw, 20), t.Accent2);
        // Clearing _knopf when there is no button stops a rectangle from an earlier draw from
        // still being hit.
        if (KnopfText.Length == 0) { _knopf = RectangleF.Empty; return; }
        float kw = ctx.MeasureText(KnopfText, FontRole.Small, float.MaxValue).Width + 2 * PadX;
        // The button is right-aligned with a PadX margin and inset 6 at the top and bottom of the
        // 38 footer, which leaves a height of 26.
        _knopf = new RectangleF(Bounds.Right - PadX - kw, fuss + 6, kw, FussH - 12);
        var farbe = !KnopfAktiv ? t.Muted : KnopfGefaehrlich ? t.Bad : t.Accent;
        // The fill alpha rises from 0.16 to 0.3 only while the press started on the button.
        ctx.FillRounded(_knopf, 7f, new Color4(farbe.R, farbe.G, farbe.B, Pressed && _aufKnopf ? 0.3f : 0.16f));
        ctx.DrawRounded(_knopf, 7f, farbe, 1f);
        ctx.DrawText(KnopfText, FontRole.Small, new RectangleF(_knopf.X + PadX, _knopf.Y + (_knopf.Height - 16) / 2, kw, 16), farbe);
    }
}
