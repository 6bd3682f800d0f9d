/*
 * Places children in a grid with fixed-width columns and rows of differing heights. Measure fixes
 * the column count and the height of each row, and Arrange reuses both, so Arrange depends on a
 * preceding Measure.
 */
using System.Drawing;

namespace Hud.Ui;

/// <summary>
/// Kartenraster: so viele <see cref="ZellBreite"/>-Kacheln wie in die feste <see cref="Breite"/>
/// passen, Reihen linksbündig, Abstand <c>Gap</c>. Die letzte (halb volle) Reihe bleibt linksbündig.
/// Höhe = Summe der Reihen-Höhen + Gaps.
/// </summary>
public sealed class Raster : Container
{
    /// <summary>Breite je Kachel.</summary>
    public float ZellBreite = 194f;

    /// <summary>Feste Gesamtbreite des Rasters.</summary>
    public float Breite = 806f;

    private int _spalten = 1;
    private readonly System.Collections.Generic.List<float> _reihenH = new();

    public override void Measure(UiContext ctx, SizeF available)
    {
        float usable = MathF.Min(Breite, available.Width);
        // Gap is added once because n cells need only n−1 gaps. Example: (806 + 10) / (194 + 10) =
        // 4 columns. The result is never below 1, even in a narrow space.
        _spalten = Math.Max(1, (int)((usable + Gap) / (ZellBreite + Gap)));
        _reihenH.Clear();
        float reihe = 0, gesamt = 0;
        int n = 0;
        foreach (var ch in Children)
        {
            ch.Measure(ctx, new SizeF(ZellBreite, available.Height));
            reihe = MathF.Max(reihe, ch.Desired.Height);
            // A row closes after every _spalten children and keeps the height of its tallest
            // child.
            if (++n % _spalten == 0)
            {
                _reihenH.Add(reihe);
                gesamt += reihe;
                reihe = 0;
            }
        }
        // A partially filled last row still counts as a row.
        if (n % _spalten != 0)
        {
            _reihenH.Add(reihe);
            gesamt += reihe;
        }
        if (_reihenH.Count > 1) gesamt += Gap * (_reihenH.Count - 1);
        Desired = new SizeF(usable, gesamt);
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        float y = rect.Y;
        for (int i = 0; i < Children.Count; i++)
        {
            int reihe = i / _spalten, spalte = i % _spalten;
            var ch = Children[i];
            // If the index falls outside the measured rows, for example because children changed
            // since Measure, the child's own height is used instead.
            float rowH = reihe < _reihenH.Count ? _reihenH[reihe] : ch.Desired.Height;
            // Each child gets its own desired height rather than the row height, so shorter cards
            // stay top-aligned within their row.
            ch.Arrange(new RectangleF(rect.X + spalte * (ZellBreite + Gap), y, ZellBreite, ch.Desired.Height));
            if (spalte == _spalten - 1 || i == Children.Count - 1) y += rowH + Gap;
        }
    }
}
