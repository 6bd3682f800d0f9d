/*
 * Provides three home-screen widgets: a clickable quest-type card, a daily usage line with dots,
 * and a location image with an optional enlarge button. The card and the usage line cap their
 * width at 520. The image caps at MaxW with a 16:9 height. The card forwards clicks only while it
 * is not locked. The image draws the loaded picture cropped to fit, or a globe placeholder, and
 * then draws its button on top of the frame.
 */
using System.Collections.Concurrent;
using System.Drawing;
using Vortice.Mathematics;
using Hud.Ui;

namespace Hud.App;

/// <summary>Auswahlkarte für eine Quest-Art: Icon, Titel, Text und optionaler Chip rechts.</summary>
internal sealed class QuestArtKarte : Widget
{
    /// <summary>
    /// Gesperrt blocks hover and clicks and mutes the icon and title.
    /// </summary>
    public bool Selected, Gesperrt;
    public string ChipText = "";
    private readonly string _icon, _titel, _text;
    private readonly Action _klick;
    private const float H = 64;

    public QuestArtKarte(string icon, string titel, string text, Action klick)
    {
        _icon = icon; _titel = titel; _text = text; _klick = klick;
    }

    public override bool Interactive => !Gesperrt;
    public override void OnClick() { if (!Gesperrt) _klick(); }

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(MathF.Min(available.Width, 520f), H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        var r = new RectangleF(Bounds.X, Bounds.Y, MathF.Min(Bounds.Width, 520f), H);
        // A selected card gets an accent fill at 12% alpha. Its border is accent when selected or
        // hovered while unlocked.
        ctx.FillRounded(r, 12, Selected ? new Color4(t.Accent.R, t.Accent.G, t.Accent.B, 0.12f) : Deko.KartenBg);
        ctx.DrawRounded(r, 12, Selected || (Hovered && !Gesperrt) ? t.Accent : t.Line);

        var ico = new RectangleF(r.X + 10, r.Y + 10, 44, 44);
        ctx.FillRounded(ico, 12, Gesperrt ? Deko.Spur : t.AccentSoft);
        Icon.DrawAt(ctx, ico.X + 11, ico.Y + 11, 22,
            Gesperrt ? IconTone.Muted : IconTone.Accent, _icon);

        // Width reserved for the chip, including 20 of padding. It is subtracted from the text
        // width below.
        var rechts = 0f;
        if (ChipText.Length > 0)
        {
            rechts = ctx.MeasureText(ChipText, FontRole.Small, float.MaxValue).Width + 20;
            var chip = new RectangleF(r.Right - 12 - rechts, r.Y + 21, rechts, 22);
            ctx.DrawRounded(chip, 11, t.Line);
            ctx.DrawText(ChipText, FontRole.Small,
                new RectangleF(chip.X + 10, chip.Y + 3, rechts - 16, 16), in t.Muted);
        }
        // 66 clears the icon (10 inset + 44 icon + 12 gap) and 24 is the right padding. For
        // example, a width of 520 with an 80-wide chip leaves 350 for text.
        var breite = r.Width - 66 - 24 - rechts;
        ctx.DrawText(Deko.Kuerzen(ctx, _titel, FontRole.Bold, breite), FontRole.Bold,
            new RectangleF(r.X + 66, r.Y + 12, breite, 20), Gesperrt ? t.Muted : t.Text);
        ctx.DrawText(Deko.Kuerzen(ctx, _text, FontRole.Small, breite), FontRole.Small,
            new RectangleF(r.X + 66, r.Y + 34, breite, 18), in t.Muted);
    }
}

/// <summary>„n von m heute genutzt" mit gefüllten Punkten.</summary>
internal sealed class LimitLeiste : Widget
{
    public int Genutzt, Limit;
    private const float H = 34;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(MathF.Min(available.Width, 520f), H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        var breite = MathF.Min(Bounds.Width, 520f);
        ctx.FillRounded(new RectangleF(Bounds.X, Bounds.Y, breite, 1), 0f, t.Line);
        ctx.DrawText(string.Format(I18n.T("quest.heute"), Genutzt, Limit), FontRole.Small,
            new RectangleF(Bounds.X, Bounds.Y + 12, breite - 120, 18), in t.Muted);
        // At most 10 dots are drawn. A Genutzt of 10 or more fills them all.
        var n = Math.Clamp(Limit, 0, 10);
        // The dots are right-aligned: each is 18 wide with a 22 step, so for n = 5 the last dot
        // ends exactly at the right edge.
        var x = Bounds.X + breite - n * 22 + 4;
        for (var i = 0; i < n; i++, x += 22)
            ctx.FillRounded(new RectangleF(x, Bounds.Y + 18, 18, 6), 3, i < Genutzt ? t.Accent : Deko.Spur);
    }
}

/// <summary>Ortsbild für Karte und Erinnerung: zuschneiden statt stauchen, Globus als Platzhalter.</summary>
internal sealed class OrtBild : Container
{
    public string Url = "";
    public float MaxW = 560;
    private readonly Button? _gross;

    /// <summary>
    /// Without a callback no button is created and _gross stays null, which Measure and Arrange
    /// allow for.
    /// </summary>
    public OrtBild(Action? gross)
    {
        if (gross == null) return;
        _gross = new Button(I18n.T("ent.gross"), gross);
        Children.Add(_gross);
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        var b = MathF.Min(available.Width, MaxW);
        // The height follows 16:9 of the capped width. For example, 560 gives 315.
        Desired = new SizeF(b, b * 9 / 16);
        _gross?.Measure(ctx, available);
    }

    /// <summary>
    /// The drawing area uses the measured height, not the arranged one, so the image keeps its 16:9
    /// shape.
    /// </summary>
    private RectangleF Flaeche => new(Bounds.X, Bounds.Y, MathF.Min(Bounds.Width, Desired.Width), Desired.Height);

    public override void Arrange(RectangleF rect)
    {
        base.Arrange(rect);
        if (_gross == null) return;
        var bereich = Flaeche;
        // The enlarge button sits in the bottom-right corner with an 8 margin.
        _gross.Arrange(new RectangleF(bereich.Right - _gross.Desired.Width - 8,
            bereich.Bottom - _gross.Desired.Height - 8,
            _gross.Desired.Width, _gross.Desired.Height));
    }

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        var b = Flaeche;
        // When no image is available for the URL, a placeholder with a centred globe icon is drawn
        // instead.
        var bild = ctx.Images.Get(Url);
        if (bild != null)
            KapselBuehne.Cover(ctx, bild, b, 1);
        else
        {
            ctx.FillRounded(b, 10, in Deko.KartenBg);
            Icon.DrawAt(ctx, b.X + b.Width / 2 - 14, b.Y + b.Height / 2 - 14, 28, IconTone.Muted, "globe");
        }
        ctx.DrawRounded(b, 10, th.Line);
        base.Draw(ctx);   // Kinder (Großbutton) liegen über dem Rahmen
    }
}
