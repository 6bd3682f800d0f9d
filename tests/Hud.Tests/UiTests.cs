/*
 * Tests the UI layer on a compositor built for a window that only reports a size and mouse events.
 * Covered are the layout of rows and columns, text placement at scale 2, click handling across
 * widgets, the theme's alpha and accent rules, translation fallback and SVG path parsing. Drawn
 * text is read back from the list of texts recorded by the render target. Path parsing is checked
 * through a geometry sink that writes each segment as a short token.
 */
using System.Drawing;
using System.Numerics;
using Hud.Core;
using Hud.Ui;
using Vortice.Direct2D1;

namespace Hud.Tests;

public class UiTests
{
    /// <summary>Ein Fenster ohne Fenster: liefert nur Größe und Mausereignisse.</summary>
    private sealed class TestFenster : IUiFenster
    {
        /// <summary>
        /// Zero handle and a fixed 800×600 size; Druecke sends a move before the press, so hit
        /// testing already has the position.
        /// </summary>
        public IntPtr Hwnd => IntPtr.Zero;
        public int Width => 800;
        public int Height => 600;
        public event Action<int, int>? MouseMoved, MouseDown, MouseUp;
        public event Action<int, int, float>? MouseWheel;
        public event Action<bool>? ClickThroughChanged;
        public void Druecke(int x, int y) { MouseMoved?.Invoke(x, y); MouseDown?.Invoke(x, y); }
        public void Lasse(int x, int y) => MouseUp?.Invoke(x, y);
        public void Klick(int x1, int y1, int x2, int y2) { Druecke(x1, y1); Lasse(x2, y2); }
        public void Durchklick(bool an) => ClickThroughChanged?.Invoke(an);
    }

    /// <summary>
    /// Creates the compositor and a UI context that uses its device context and factories; the
    /// caller disposes the compositor.
    /// </summary>
    private static (Compositor, UiContext) Zeichenflaeche(IUiFenster f)
    {
        var comp = new Compositor(f);
        return (comp, new UiContext(comp.D2dContext, comp.D2dFactory, comp.DWriteFactory));
    }

    [Fact]
    public void SpalteAusLabelsErscheintImBild()
    {
        var (comp, ctx) = Zeichenflaeche(new TestFenster());
        using var _ = comp;
        // At scale 2, the recorded pixel rectangles are twice the DIP layout values.
        ctx.Scale = 2;
        var spalte = new Column { Gap = 4, Padding = 10 }.Add(new Label("Hallo")).Add(new Label("Welt", FontRole.Small));
        spalte.Measure(ctx, new SizeF(300, 300));
        spalte.Arrange(new RectangleF(20, 30, 300, 300));
        comp.RenderFrame(dc => { dc.Transform = Matrix3x2.CreateScale(ctx.Scale); spalte.Draw(ctx); }, true);

        var texte = ((ID2D1RenderTarget)comp.D2dContext).LetzteTexte;
        Assert.Equal(["Hallo", "Welt"], texte.Select(t => t.Text));
        float h = ctx.MeasureText("Hallo", FontRole.Body).Height;
        // Arranged at (20,30) with padding 10, the text starts at (30,40) DIP, which is (60,80)
        // px; its width is 300 − 2·10 = 280 DIP, which is 560 px.
        Assert.Equal(new Rectangle(60, 80, 560, (int)MathF.Round(2 * h)), texte[0].Rechteck);
        // The second label starts at 40 + the first label's height + gap 4, doubled.
        Assert.Equal((int)MathF.Round(2 * (40 + h + 4)), texte[1].Rechteck.Y);
    }

    [Fact]
    public void ZeileUndSpalteLegenKinderAb()
    {
        var (comp, ctx) = Zeichenflaeche(new TestFenster());
        using var _ = comp;
        Spacer a = new(30, 10), b = new(50, 20);
        var zeile = new Row { Gap = 5, Padding = 2 }.Has(a, b);
        zeile.Measure(ctx, new SizeF(500, 500));
        // Desired size of the row: both widths plus the gap plus 2×padding wide, and the tallest
        // child plus 2×padding high.
        Assert.Equal(new SizeF(30 + 5 + 50 + 4, 20 + 4), zeile.Desired);
        zeile.Arrange(new RectangleF(0, 0, 200, 40));
        Assert.Equal(new RectangleF(2, 15, 30, 10), a.Bounds);        // senkrecht zentriert
        // b starts at x = 2 + 30 + 5 = 37, and (40 − 20)/2 = 10 centres it vertically.
        Assert.Equal(new RectangleF(37, 10, 50, 20), b.Bounds);
        // With Oben set, children sit at the top padding instead of being centred.
        zeile.Also(r => r.Oben = true).Arrange(new RectangleF(0, 0, 200, 40));
        Assert.Equal(2, a.Bounds.Y);                                   // an der Oberkante

        Spacer c = new(h: 10), d = new(h: 20);
        var spalte = new Column { Gap = 3, Padding = 4 }.Add(c).Add(d);
        spalte.Measure(ctx, new SizeF(100, 500));
        // The spacers have no width, so the column is 2×4 = 8 wide; its height is 10 + 3 + 20 +
        // 2×4.
        Assert.Equal(new SizeF(8, 10 + 3 + 20 + 8), spalte.Desired);
        spalte.Arrange(new RectangleF(10, 10, 100, 500));
        Assert.Equal(new RectangleF(14, 14, 92, 10), c.Bounds);       // volle innere Breite
        // d starts at y = 14 + 10 + 3 = 27.
        Assert.Equal(new RectangleF(14, 27, 92, 20), d.Bounds);
    }

    [Fact]
    public void KlickZaehltNurBeiDruckUndLoslassenAufDemselbenWidget()
    {
        var f = new TestFenster();
        var (comp, ctx) = Zeichenflaeche(f);
        using var _ = comp;
        int eins = 0, zwei = 0, oben = 0;
        Button b1 = new("Eins", () => eins++), b2 = new("Zwei", () => zwei++), b3 = new("Oben", () => oben++);
        var spalte = new Column { Gap = 0 }.Add(b1).Add(b2);
        var root = new UiRoot(f) { Scale = 2 };
        root.Children.Add(spalte);
        root.Children.Add(b3);
        spalte.Measure(ctx, new SizeF(200, 400));
        spalte.Arrange(new RectangleF(0, 0, 200, 400));
        b3.Measure(ctx, new SizeF(200, 400));
        b3.Arrange(new RectangleF(150, 0, 50, b1.Desired.Height));     // liegt über b1s rechtem Ende

        int y1 = (int)(2 * b1.Bounds.Y + 4), y2 = (int)(2 * b2.Bounds.Y + 4);   // Pixel = 2 × DIP
        f.Klick(20, y1, 30, y1);
        Assert.Equal((1, 0), (eins, zwei));
        f.Klick(20, y1, 20, y2);                                       // gedrückt auf b1, losgelassen auf b2
        Assert.Equal((1, 0), (eins, zwei));
        Assert.False(b1.Pressed);
        f.Klick(20, y2, 20, y2);
        Assert.Equal((1, 1), (eins, zwei));
        // 310 px is 155 DIP, which lies inside both b1 and b3.
        f.Klick(310, y1, 310, y1);                                     // vorderstes Kind gewinnt
        Assert.Equal((1, 1, 1), (eins, zwei, oben));

        f.Klick(20, y1, 20, y1 + 1000);                                // Druck auf leere Fläche bleibt folgenlos
        Assert.Equal(1, eins);
        // A press and release at 900 px (450 DIP) lies below every button and changes no counter.
        f.Klick(20, 900, 20, 900);
        Assert.Equal((1, 1, 1), (eins, zwei, oben));
    }

    [Fact]
    public void DurchklickWechselLoestGedruecktesWidget()
    {
        var f = new TestFenster();
        var (comp, ctx) = Zeichenflaeche(f);
        using var _ = comp;
        int n = 0;
        var b = new Button("A", () => n++);
        var root = new UiRoot(f);
        root.Children.Add(b);
        b.Measure(ctx, new SizeF(200, 200));
        b.Arrange(new RectangleF(0, 0, 100, 30));
        f.Druecke(5, 5);
        Assert.True(b.Pressed);
        f.Durchklick(true);                                            // Wechsel mitten im Klick
        Assert.False(b.Pressed);
        f.Lasse(5, 5);
        // The release after the switch must not fire the button.
        Assert.Equal(0, n);
    }

    /// <summary>
    /// The requested alpha is clamped to 0.2…1; the surface alpha is the panel alpha plus 0.06,
    /// capped at 1 (0.5 → 0.56, 1.5 → 1).
    /// </summary>
    [Theory]
    [InlineData(0.05f, 0.2f, 0.26f)]
    [InlineData(0.5f, 0.5f, 0.56f)]
    [InlineData(1.5f, 1f, 1f)]
    public void PanelDeckkraftWirdBegrenzt(float wunsch, float panel, float flaeche)
    {
        var t = new Theme();
        t.SetPanelAlpha(wunsch);
        Assert.Equal(panel, t.PanelAlpha, 3);
        Assert.Equal(panel, t.PanelBg.A, 3);
        Assert.Equal(flaeche, t.Surface2.A, 3);
    }

    [Fact]
    public void AkzentFaerbtAkzentUndHintergrund()
    {
        var t = new Theme();
        var vorher = t.PanelBg;
        // The accent sets a soft accent with alpha 0.28 and tints the panel background red while
        // keeping its alpha.
        t.SetAccent(0xFF0000);
        Assert.Equal(Theme.FromHex(0xFF0000), t.Accent);
        Assert.Equal(0.28f, t.AccentSoft.A, 3);
        Assert.True(t.PanelBg.R > vorher.R && t.PanelBg.G < vorher.G);   // 16 % Rot eingemischt
        Assert.Equal(vorher.A, t.PanelBg.A, 3);
    }

    [Fact]
    public void UebersetzungFaelltAufDenSchluesselZurueck()
    {
        Assert.Equal("Abmelden", I18n.T("konto.logout"));
        // An unknown key is returned unchanged.
        Assert.Equal("gibt.es.nicht", I18n.T("gibt.es.nicht"));
    }

    private sealed class Mitschrift : ID2D1GeometrySink
    {
        public readonly List<string> Teile = [];
        public override void BeginFigure(Vector2 p, FigureBegin b) => Teile.Add($"M{p.X},{p.Y}");
        public override void AddLine(Vector2 p) => Teile.Add($"L{p.X},{p.Y}");
        /// <summary>
        /// A Bézier records only its end point, rounded to 3 places; adding 0f turns −0 into 0, so
        /// the tokens stay stable.
        /// </summary>
        public override void AddBezier(BezierSegment s) => Teile.Add($"C{MathF.Round(s.Point3.X, 3) + 0f},{MathF.Round(s.Point3.Y, 3) + 0f}");
        public override void AddQuadraticBezier(QuadraticBezierSegment s) => Teile.Add($"Q{s.Point1.X},{s.Point1.Y} {s.Point2.X},{s.Point2.Y}");
        /// <summary>
        /// Closed figures end with Z, open figures with E.
        /// </summary>
        public override void EndFigure(FigureEnd e) => Teile.Add(e == FigureEnd.Closed ? "Z" : "E");
    }

    /// <summary>
    /// Pairs after a relative m continue as relative lines: from (2,2), m3 0 gives (5,2), and the
    /// pair 2 2 then gives (7,4); T reflects the last control point, so (12,12) around (14,10)
    /// becomes (16,8).
    /// </summary>
    [Theory]
    [InlineData("M2 3 h4 v5 l-1 1 z", "M2,3 L6,3 L6,8 L5,9 Z")]
    [InlineData("M10,10 Q12,12 14,10 T18,10", "M10,10 Q12,12 14,10 Q16,8 18,10 E")]
    [InlineData("M1 1 L2 2 m3 0 2 2", "M1,1 L2,2 E M5,2 L7,4 E")]
    [InlineData("M0 0 A5 5 0 0 1 10 0", "M0,0 C5,-5 C10,0 E")]              // Halbkreis: zwei 90°-Stücke
    [InlineData("M0 0 A0 5 0 0 1 10 0", "M0,0 L10,0 E")]                    // entarteter Bogen = Strecke
    [InlineData("M1e1 2E-1 h5", "M10,0.2 L15,0.2 E")]                      // Exponenten, wie Vektorprogramme sie schreiben
    public void SvgPfadWirdInFigurenZerlegt(string d, string erwartet)
    {
        var sink = new Mitschrift();
        SvgPath.Parse(d, sink);
        Assert.Equal(erwartet, string.Join(" ", sink.Teile));
    }

    /// <summary>
    /// An unknown command letter and a command without its coordinates both throw FormatException.
    /// </summary>
    [Theory]
    [InlineData("M0 0 X5")]
    [InlineData("M0 0 L")]
    public void SvgPfadMitFehlerWirftFormatException(string d)
        => Assert.Throws<FormatException>(() => SvgPath.Parse(d, new Mitschrift()));
}
