/*
 * Draws a round avatar of a fixed square size: a bitmap from the image store if it is already
 * loaded, otherwise a soft accent disc with initials, and in both cases an accent outline.
 */
using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;

namespace Hud.Ui;

public sealed class Avatar : Widget
{
	public float Size;
	public string Url = "";
	public string Fallback = "";

	public Avatar(float size = 56) => Size = size;

	public override void Measure(UiContext ctx, SizeF available) => Desired = new(Size, Size);

	public override void Draw(UiContext ctx)
	{
		var t = ctx.Theme;
		var c = new Vector2(Bounds.X + Size / 2, Bounds.Y + Size / 2);
		var kreis = new Ellipse(c, Size / 2, Size / 2);

		var bmp = ctx.Images.Get(Url);
		if (bmp is not null)
		{
			// Fits the longer bitmap side to the diameter: a 112×80 bitmap at size 56 gives 0.5,
			// so it is drawn at 56×40, and clamping stretches the edge pixels over the rest of the
			// circle.
			var s = Size / MathF.Max(bmp.Size.Width, bmp.Size.Height);
			using var brush = ctx.Dc.CreateBitmapBrush(bmp, new(ExtendMode.Clamp, ExtendMode.Clamp, BitmapInterpolationMode.Linear));
			brush.Transform = Matrix3x2.CreateScale(s) * Matrix3x2.CreateTranslation(Bounds.X, Bounds.Y);
			ctx.Dc.FillEllipse(kreis, brush);
		}
		else
		{
			ctx.Dc.FillEllipse(kreis, ctx.Brush(t.AccentSoft));
			// Takes up to two initials, e.g. "ada  lovelace x" gives "AL"; RemoveEmptyEntries
			// keeps empty words from reaching w[0] when spaces are doubled.
			var ini = string.Concat(Fallback.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
			if (ini.Length > 0)
			{
				var s = ctx.MeasureText(ini, FontRole.Title, float.MaxValue);
				ctx.DrawText(ini, FontRole.Title, new(c.X - s.Width / 2, c.Y - s.Height / 2, s.Width + 2, s.Height), t.Text);
			}
		}
		ctx.Dc.DrawEllipse(kreis, ctx.Brush(t.Accent), 1.5f);
	}
}
