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

    public override void OnPress(float x, float y) => _aufKnopf = _knopf.Contains(x, y) && KnopfText.Length > 0;

    public override void OnClick()
    {
        if (_aufKnopf)
        {
            if (KnopfAktiv) KnopfClicked?.Invoke();
            return;
        }
        Clicked?.Invoke();
    }

    private float KopfH => BildUrl.Length > 0 ? BildH : IconH;

    private float TextH => 22 + (Meta.Length > 0 ? 17 : 0) + (Meta2.Length > 0 ? 17 : 0)
                        + (Meta3.Length > 0 ? 17 : 0) + 10;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(Width, KopfH + TextH + FussH);

    /// <summary>Plakette rechtsbündig an <paramref name="rechts"/>: Rahmen + Text; liefert die Breite.</summary>
    private static float Plakette(UiContext ctx, string text, float rechts, float y, Color4 farbe, Color4 rand)
    {
        float w = ctx.MeasureText(text, FontRole.Small, float.MaxValue).Width + PadX;
        var r = new RectangleF(rechts - w, y, w, 16f);
        ctx.DrawRounded(r, 5f, rand, 1f);
        ctx.DrawText(text, FontRole.Small, new RectangleF(r.X + PadX / 2f, r.Y, w, 16f), farbe);
        return w;
    }
}
