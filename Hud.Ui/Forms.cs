/*
 * Holds three widgets: a selectable pill, a collapsible section with a header, and a column of
 * speaker pills that can be dragged when enabled. Chip takes its colours from the theme, or from
 * an optional override used only while it is selected. Fold arranges and draws its content only
 * when open, toggles Open on a header click, and routes hits and wheel events to the content only
 * while open. SprecherLeiste reads parallel lists matched by index (names, border colours, titles
 * and extras), draws the own-voice chip first, and then draws one centred pill per name; shorter
 * lists leave later rows without that part.
 */
using System.Drawing;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Theme = Hud.Ui.Theme;

namespace Hud.Ui;

/// <summary>
/// Chip − eine Pille einer Auswahl-Leiste. Ausgewählt trägt sie den Akzent, sanft abgehoben.
/// </summary>
public sealed class Chip : Widget
{
    public string Text;
    public bool Selected;
    public Action? Clicked;
    public Color4? Akzent;   // abweichender Ton − null = Akzent
    private const float H = 26, PadX = 12;

    public Chip(string text, Action? clicked = null)
    {
        Text = text;
        Clicked = clicked;
    }

    /// <summary>
    /// A chip without a click handler is not interactive, so it can serve as a plain label.
    /// </summary>
    public override bool Interactive => Clicked != null;

    public override void OnClick() => Clicked?.Invoke();

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(ctx.MeasureText(Text, FontRole.Small).Width + PadX * 2, H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        // The colour override applies only while the chip is selected; unselected chips always use
        // theme colours.
        var akzent = Selected ? Akzent : null;
        // With an override, the fill uses that colour at 16 % alpha and the border at 50 %, and
        // the text uses it at full strength.
        ctx.FillRounded(Bounds, 13f, akzent is { } a ? new Color4(a.R, a.G, a.B, 0.16f) : Selected ? t.AccentSoft : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 13f, akzent is { } b ? new Color4(b.R, b.G, b.B, 0.5f) : Selected ? t.Accent : Hovered ? t.Accent : t.Line, 1f);
        ctx.DrawText(Text, FontRole.Small, new RectangleF(Bounds.X + PadX, Bounds.Y + 5, Bounds.Width - PadX * 2 + 4, 16), akzent ?? (Selected ? t.Accent2 : Hovered ? t.Text : t.Muted));
    }
}

/// <summary>
/// Klapp-Bereich.
/// </summary>
public sealed class Fold : Container
{
    public string Titel;
    public bool Open;
    private readonly Widget _inhalt;
    private const float HeadH = 32f, InnenGap = 8f;
    public float Breite;   // feste Breite; 0 = nach Inhalt
    public string Zusammenfassung = "";
    public TextRole ZusammenfassungRole = TextRole.Muted;

    public Fold(string titel, Widget inhalt, bool open = false)
    {
        Titel = titel;
        _inhalt = inhalt;
        Open = open;
        Children.Add(inhalt);
    }

    public override bool Interactive => true;

    public override void Measure(UiContext ctx, SizeF available)
    {
        var h = HeadH;
        // The content is measured even when the fold is closed, because the natural width below
        // depends on it.
        _inhalt.Measure(ctx, available);
        if (Open) h += InnenGap + _inhalt.Desired.Height;
        // Without a fixed width, the section is at least 220 px wide and never wider than the
        // available width: 180 px of content gives 220, and 400 px of content with 300 available
        // gives 300.
        var naturl = Breite > 0 ? Breite : MathF.Max(220, _inhalt.Desired.Width);
        Desired = new SizeF(MathF.Min(naturl, available.Width), h);
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        // The content is arranged only when open; while closed it keeps its old Bounds but is
        // neither drawn nor hit-tested.
        if (Open) _inhalt.Arrange(new RectangleF(rect.X, rect.Y + HeadH + InnenGap, rect.Width, _inhalt.Desired.Height));
    }

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        var kopf = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, HeadH);
        if (Hovered) ctx.FillRounded(kopf, 8f, new Color4(1, 1, 1, 0.03f));
        // Pfeil: offen im Akzent, zugeklappt gedämpft
        float x = Bounds.X + 8, cy = Bounds.Y + 16;
        // The arrow is a filled triangle, built as a new path geometry on each draw and disposed
        // after filling; it points down when open and right when closed, around x and cy.
        using (var k = ctx.D2dFactory.CreatePathGeometry())
        {
            using (var sink = k.Open())
            {
                if (Open)
                {
                    sink.BeginFigure(new System.Numerics.Vector2(x - 4.5f, cy - 2.5f), FigureBegin.Filled);
                    sink.AddLine(new System.Numerics.Vector2(x + 4.5f, cy - 2.5f));
                    sink.AddLine(new System.Numerics.Vector2(x, cy + 3.5f));
                }
                else
                {
                    sink.BeginFigure(new System.Numerics.Vector2(x - 2.5f, cy - 4.5f), FigureBegin.Filled);
                    sink.AddLine(new System.Numerics.Vector2(x + 3.5f, cy));
                    sink.AddLine(new System.Numerics.Vector2(x - 2.5f, cy + 4.5f));
                }
                sink.EndFigure(FigureEnd.Closed);
                sink.Close();
            }
            ctx.Dc.FillGeometry(k, ctx.Brush(Open ? t.Accent : t.Muted));
        }
        // der Titel weit gesperrt
        var weit = string.Join(' ', Titel.ToUpperInvariant().ToCharArray());
        // rechts ein kleiner Extrakt sichtbar machen ohne den Kopf aufzuklappen
        var zusBreit = Zusammenfassung.Length > 0 ? ctx.MeasureText(Zusammenfassung, FontRole.Small).Width + 12 : 0;
        // The title is upper-cased with a space between every character, and its rectangle is
        // narrowed by the summary width plus 12 px so it does not overlap the right-aligned
        // summary.
        ctx.DrawText(weit, FontRole.Small, new RectangleF(Bounds.X + 22, cy - 8, Bounds.Width - 22 - 4 - zusBreit, 16), t.Muted);
        if (Zusammenfassung.Length > 0)
        {
            var zb = ctx.MeasureText(Zusammenfassung, FontRole.Small).Width;
            // TextRole.Muted, and any role not listed, falls back to the muted colour.
            var zFarbe = ZusammenfassungRole switch
            {
                TextRole.Accent => t.Accent2,
                TextRole.Good => t.Good,
                TextRole.Warn => t.Warn,
                TextRole.Bad => t.Bad,
                _ => t.Muted
            };
            ctx.DrawText(Zusammenfassung, FontRole.Small, new RectangleF(Bounds.Right - zb - 6, cy - 8, zb + 4, 16), zFarbe);
        }
        // A closed section is marked by a faint 1 px divider along its bottom edge, starting under
        // the title.
        if (!Open) ctx.FillRounded(new RectangleF(Bounds.X + 22, Bounds.Bottom - 1, Bounds.Width - 22, 1), 0, new Color4(1, 1, 1, 0.05f));
        if (Open) base.Draw(ctx);
    }

    public override Widget? HitTest(float x, float y)
    {
        if (!Bounds.Contains(x, y)) return null;
        // Clicks on the 32 px header return the fold itself, which OnClick then toggles; below the
        // header, only an open fold passes hits on to its content.
        if (y <= Bounds.Y + HeadH) return this;
        return Open ? base.HitTest(x, y) : null;
    }

    public override Widget? HitTestWheel(float x, float y) => !Open || !Bounds.Contains(x, y) ? null : base.HitTestWheel(x, y);

    public override void OnClick() => Open = !Open;
}

/// <summary>
/// Sprecher-Leiste − wer gerade spricht. Pro Zeile eine Pille mit Wellen-Icon und Name; die eigene Stimme
/// steht oben mit grünem Rand.
/// Daten: <see cref="Namen"/>/<see cref="Farben"/> parallel (Anzeige-Name, optional eigene Randfarbe).
/// </summary>
public sealed class SprecherLeiste : Widget
{
    public bool Verschiebbar;                            // ziehbar − sonst klickfrei
    public Action<float, float>? Verschoben;             // neue linke obere Ecke
    private float _greifDx, _greifDy;
    public IReadOnlyList<string> Namen = Array.Empty<string>();
    public IReadOnlyList<Color4?> Farben = Array.Empty<Color4?>();
    public IReadOnlyList<string> Titel = Array.Empty<string>(), Zusatz = Array.Empty<string>();   // Titel im Akzent, Zusatz dahinter; leer = bloßer Name
    public string EigenChip = "";

    public override bool Interactive => Verschiebbar;

    /// <summary>Griffstelle merken statt die Leiste hart an den Cursor zu reißen.</summary>
    public override void OnPress(float x, float y) { _greifDx = x - Bounds.X; _greifDy = y - Bounds.Y; }

    /// <summary>
    /// The reported position is the cursor minus the grab offset stored in OnPress, so the bar
    /// keeps its place relative to the cursor. Nothing moves unless Verschoben is set, because the
    /// widget does not change its own Bounds.
    /// </summary>
    public override void OnDrag(float x, float y) { if (Verschoben != null) Verschoben(x - _greifDx, y - _greifDy); }
    private const float H = 26, GapY = 5, TeilGap = 5;

    public override void Measure(UiContext ctx, SizeF available)
    {
        var breit = 0f;
        // The row count includes the own-voice chip. The width is the widest row's text plus 46 px
        // for the icon and padding, and the height is the rows at 26 px each with 5 px gaps
        // between them, so three rows give 88 px.
        var n = Namen.Count + (EigenChip.Length > 0 ? 1 : 0);
        for (var i = 0; i < Namen.Count; i++)
            breit = MathF.Max(breit, TextBreite(ctx, Namen[i], Teil(Titel, i), Teil(Zusatz, i)));
        if (EigenChip.Length > 0) breit = MathF.Max(breit, ctx.MeasureText(EigenChip, FontRole.Small).Width);
        // Leerzeile „Sprecher" nur im Verschieben-Modus − die übliche Live-Fassung bleibt ohne Chip
        if (n == 0 && Verschiebbar) Desired = new SizeF(110, H);
        else Desired = n == 0 ? SizeF.Empty : new SizeF(breit + 46, n * H + (n - 1) * GapY);
    }

    /// <summary>
    /// Missing entries read as empty strings, so Titel and Zusatz may be shorter than Namen.
    /// </summary>
    private static string Teil(IReadOnlyList<string> liste, int i) => i < liste.Count ? liste[i] : "";

    /// <summary>Breite aller Textteile samt Abständen.</summary>
    private static float TextBreite(UiContext ctx, string name, string titel, string zusatz)
    {
        var b = ctx.MeasureText(name, FontRole.Small).Width;
        if (titel.Length > 0) b += TeilGap + ctx.MeasureText(titel, FontRole.Small).Width;
        if (zusatz.Length > 0) b += TeilGap + ctx.MeasureText(zusatz, FontRole.Small).Width;
        return b;
    }

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        if (Verschiebbar)
        {
            // die Fläche im Fenster: ein sichtbarer Kasten mit der Kante im Akzent − sonst sieht keiner, was er zieht
            ctx.DrawRounded(RectangleF.Inflate(Bounds, 5, 5), 10, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, Pressed ? 0.9f : 0.45f), 1.2f);
            if (Namen.Count == 0 && EigenChip.Length == 0)
            {
                // Platzhalter-Pille: sonst ist die noch leere Fläche nicht zu treffen
                ctx.FillRounded(Bounds, 13f, new Color4(t.PanelBg.R, t.PanelBg.G, t.PanelBg.B, 0.7f));
                ctx.DrawText("Sprecher", FontRole.Small, new RectangleF(Bounds.X + 12, Bounds.Y + 5, Bounds.Width, 16), t.Muted);
                return;
            }
        }
        var y = Bounds.Y;
        if (EigenChip.Length > 0) { Zeile(EigenChip, ich: true, rang: null, y: ref y, ctx); }
        for (var i = 0; i < Namen.Count; i++)
            Zeile(Namen[i], ich: false, rang: i < Farben.Count ? Farben[i] : null, y: ref y, titel: Teil(Titel, i), zusatz: Teil(Zusatz, i), ctx: ctx);
    }

    /// <summary>
    /// Each pill is sized to its own text plus 46 px and centred horizontally in Bounds, so pills
    /// of different widths stack as a centred column; y advances by 31 px per row.
    /// </summary>
    private void Zeile(string text, bool ich, Color4? rang, ref float y, UiContext ctx, string titel = "", string zusatz = "")
    {
        var t = ctx.Theme;
        var breit = TextBreite(ctx, text, titel, zusatz) + 46;
        var b = new RectangleF(Bounds.X + (Bounds.Width - breit) / 2, y, breit, H);
        ctx.FillRounded(b, 13f, new Color4(t.PanelBg.R, t.PanelBg.G, t.PanelBg.B, 0.88f));
        // The own chip always gets the green border; other rows use their colour from Farben at a
        // thicker stroke, or the theme line colour when no colour is given.
        ctx.DrawRounded(b, 13f, ich ? t.Good : rang ?? t.Line, rang != null ? 1.6f : 1f);
        // dezenter Puls (60 %↔100 %)
        var alpha = 0.6f + 0.4f * Fx.Pulse(ctx.Time, 5f);
        Icon.DrawAt(ctx, b.X + 9, b.Y + 5.5f, 15, IconTone.Good, "wave");
        // Text starts 30 px in, just after the 15 px wave icon drawn 9 px from the pill's left
        // edge.
        var tx = b.X + 30;
        var ty = b.Y + 5;
        Teil(text, new Color4(t.Text.R, t.Text.G, t.Text.B, alpha), ctx, ref tx, ref ty);
        // Titel im Akzent
        if (titel.Length > 0) Teil(titel, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, alpha), ctx, ref tx, ref ty);
        // der Zusatz dahinter in der üblichen Tinte
        if (zusatz.Length > 0) Teil(zusatz, new Color4(t.Text.R, t.Text.G, t.Text.B, alpha), ctx, ref tx, ref ty);
        y += H + GapY;
    }

    /// <summary>
    /// Draws one text part and advances tx by its measured width plus the 5 px part gap; ty is
    /// passed by reference but left unchanged.
    /// </summary>
    private void Teil(string s, Color4 c, UiContext ctx, ref float tx, ref float ty)
    {
        var breit = ctx.MeasureText(s, FontRole.Small).Width;
        ctx.DrawText(s, FontRole.Small, new RectangleF(tx, ty, breit + 2, 16), c);
        tx += breit + TeilGap;
    }
}
