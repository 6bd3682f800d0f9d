/*
 * Covers the whole screen with a dimmed scrim and centres a card whose height follows its content.
 * The title sits at the top, the content column below it, and the buttons are right-aligned at the
 * bottom. Measure sets the inner width, Arrange computes the card's height and position, and Draw
 * paints the scrim, card and title before the children. A click closes the dialog only if its
 * press began outside the card.
 */
using System.Drawing;
namespace Hud.Ui;

// Mittige Karte über dem ganzen Bildschirm mit abgedunkelter Fläche
// dahinter. Ein Klick daneben schließt.
public sealed class Dialog : Container
{
    public string Titel;
    public Action? Geschlossen;

    private readonly Column _inhalt;
    private readonly Row _knoepfe = new() { Gap = 10 };
    private RectangleF _karte;
    public float Breite = 560;
    private const float Pad = 22, TitelH = 30;
    /// <summary>
    /// Set in OnPress and read in OnClick; true when the press began outside the card.
    /// </summary>
    private bool _aussen;

    public Dialog(string titel, Widget inhalt, params Widget[] knoepfe)
    {
        Titel = titel;
        _inhalt = new Column { Gap = 12, Children = { inhalt } };
        foreach (var k in knoepfe) _knoepfe.Children.Add(k);
        Children.Add(_inhalt);
        Children.Add(_knoepfe);
    }

    public override bool Interactive => true;

    // Der ganze Dialog ist die Trefferfläche — auch die abgedunkelte
    // Umgebung, damit ein Klick daneben schließt statt durchfällt.
    public override Widget? HitTest(float x, float y)
        => base.HitTest(x, y) ?? this;

    /// <summary>
    /// Wheel events over the scrim are likewise taken by the dialog instead of reaching widgets
    /// beneath it.
    /// </summary>
    public override Widget? HitTestWheel(float x, float y)
        => base.HitTestWheel(x, y) ?? this;

    public override void OnPress(float x, float y) => _aussen = !_karte.Contains(x, y);
    public override void OnClick()
    {
        if (_aussen) Geschlossen?.Invoke();
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        // The inner width is the card width minus both 22-pixel pads, e.g. Breite 560 on a
        // 1920-wide screen gives 516. Desired is the whole available area so the scrim fills it.
        float w = MathF.Min(Breite, available.Width - 40) - 44;
        _inhalt.Measure(ctx, new(w, available.Height - 200));
        _knoepfe.Measure(ctx, new(w, 60));
        Desired = available;
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        float w = MathF.Min(Breite, rect.Width - 40);
        // Card height stacks both pads, the title, the gaps of 12 and 16, the content and the
        // button row; the card is then centred both ways.
        float h = Pad + TitelH + 12 + _inhalt.Desired.Height + 16 + _knoepfe.Desired.Height + Pad;
        _karte = new(rect.X + (rect.Width - w) / 2, rect.Y + (rect.Height - h) / 2, w, h);
        float y = _karte.Y + Pad + TitelH + 12;
        _inhalt.Arrange(new(_karte.X + Pad, y, w - 44, _inhalt.Desired.Height));
        y += _inhalt.Desired.Height + 16;
        _knoepfe.Arrange(new(_karte.Right - Pad - _knoepfe.Desired.Width, y,
                             _knoepfe.Desired.Width, _knoepfe.Desired.Height));
    }

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        ctx.FillRounded(Bounds, 0, new(0, 0, 0, 0.55f));   // Scrim
        ctx.FillRounded(_karte, 14, th.Surface2);
        ctx.DrawRounded(_karte, 14, th.Accent, 1);
        ctx.DrawText(Titel, FontRole.Title,
                    new RectangleF(_karte.X + Pad, _karte.Y + Pad, _karte.Width - 44, TitelH),
                    th.Text);
        // Children are drawn last, so they sit on top of the card.
        base.Draw(ctx);
    }
}
