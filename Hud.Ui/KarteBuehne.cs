using Hud.Core;
using System.Drawing;

namespace Hud.Ui;

/// <summary>
/// Bühne für die Karte: die Karte füllt die ganze Breite in fester Höhe,
/// darüber liegt ein Widget links oben und eines rechts unten, je mit 12 px
/// Abstand zum Rand.
/// </summary>
public sealed class KarteBuehne : Container
{
    private readonly MapView _map;
    private readonly Widget _links, _rechtsUnten;

    /// <summary>Die Höhe der Bühne (und damit der Karte).</summary>
    public float Hoehe = 640f;

    public KarteBuehne(MapView map, Widget links, Widget rechtsUnten)
    {
        _map = map; _links = links; _rechtsUnten = rechtsUnten;
        Children.Add(map); Children.Add(links); Children.Add(rechtsUnten);
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        _map.WidthFix = available.Width;
        // The map is sized to the full stage height here, and Desired below reports the same
        // Hoehe.
        _map.Height = Hoehe;                  // hier darf die Karte wachsen
        _map.Measure(ctx, available);
        // The overlays get the height minus 24, which leaves a 12 px margin above and below. With
        // the default 640 that is 616.
        _links.Measure(ctx, new SizeF(available.Width, Hoehe - 24f));
        _rechtsUnten.Measure(ctx, new SizeF(available.Width, Hoehe - 24f));
        Desired = new SizeF(available.Width, Hoehe);
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        _map.Arrange(rect);
        // The height is capped at rect.Height - 24, so the top-left widget ends at least 12 px
        // above the bottom.
        _links.Arrange(new(rect.X + 12, rect.Y + 12,
            _links.Desired.Width, MathF.Min(_links.Desired.Height, rect.Height - 24)));
        _rechtsUnten.Arrange(new(
            rect.Right - _rechtsUnten.Desired.Width - 12, rect.Bottom - _rechtsUnten.Desired.Height - 12,
            _rechtsUnten.Desired.Width, _rechtsUnten.Desired.Height));
    }
}
