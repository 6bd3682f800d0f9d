using System.Drawing;

namespace Hud.Ui;

/// <summary>Das Magneten-Einrasten, von fast jedem Fenster genutzt.</summary>
public static class Magnet
{
	public const float Schwelle = 6f;

	/// <summary>Welche Verrückung rastet das Rechteck am nächsten an einer Bildschirmkante oder an
	/// den Rändern der anderen Fenster ein? Beide Kanten werden gegen beide Ränder geprüft, weil
	/// «die rechte Kante an einen Rand» sich von «die linke Kante an einen Rand» unterscheidet.</summary>
	public static (float X, float Y) Fang(RectangleF r, SizeF screen)
	{
		var bestX = Naechste(r.Left, r.Right, 0, screen.Width, o => (o.Left, o.Right));
		var bestY = Naechste(r.Top, r.Bottom, 0, screen.Height, o => (o.Top, o.Bottom));
		return (bestX, bestY);
	}

	static float Naechste(float a, float b, float randA, float randB,
		Func<RectangleF, (float A, float B)> kanten)
	{
		var best = 0f;
		// Only offsets strictly below Schwelle snap. Otherwise 0 is returned. On ties the earlier
		// check wins.
		var bestAbs = Schwelle;
		void Pruefe(float eigene, float ziel)
		{
			var d = ziel - eigene;
			var ad = MathF.Abs(d);
			if (ad < bestAbs) { bestAbs = ad; best = d; }
		}
		// A screen edge is only tried while that edge of the rectangle is still inside the screen.
		if (a >= randA) Pruefe(a, randA);
		if (b <= randB) Pruefe(b, randB);
		foreach (var o in Rects)
		{
			var (oa, ob) = kanten(o);
			Pruefe(a, ob); Pruefe(b, oa); Pruefe(a, oa); Pruefe(b, ob);
		}
		return best;
	}

	/// <summary>Die Rechtecke der Fenster, an deren Rändern eingerastet wird.</summary>
	public static readonly List<RectangleF> Rects = new();
}
