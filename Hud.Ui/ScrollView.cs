/*
 * Shows a fixed-height window onto a taller child and shifts the child vertically by Offset. The
 * child is measured with unbounded height, and the offset is clamped between zero and the content
 * height minus the viewport height on every scroll and arrange. Drawing clips the child to Bounds,
 * then adds a thin scrollbar whenever there is something to scroll. Wheel events inside the view
 * go to a child first and otherwise scroll this view.
 */
using System.Drawing;
using Vortice.Direct2D1;

namespace Hud.Ui;

/// <summary>
/// Schneidet den Inhalt auf die Sichtkachel zu und rückt ihn per Scrollen ein.
/// </summary>
public sealed class ScrollView : Container
{
    public float Offset { get; private set; }
    public float ViewportHeight;
    /// <summary>Balken NEBEN dem Inhalt statt drüber.</summary>
    public bool BalkenAussen;
    private readonly Widget _content;
    private const float Step = 48f;

    public ScrollView(Widget content, float viewportHeight)
    {
        _content = content;
        ViewportHeight = viewportHeight;
        Children.Add(content);
    }

    private float MaxOffset => MathF.Max(0, _content.Desired.Height - ViewportHeight);

    /// <summary>
    /// A positive delta scrolls up by 48 px per step: from offset 100, a delta of 1 gives 52, and a
    /// delta of 3 gives 0 after clamping.
    /// </summary>
    public void Scroll(float raststufen) => Offset = Math.Clamp(Offset - raststufen * Step, 0, MaxOffset);

    public override void Measure(UiContext ctx, SizeF available)
    {
        _content.Measure(ctx, available with { Height = float.MaxValue });
        Desired = new SizeF(_content.Desired.Width + (BalkenAussen ? 12 : 0), MathF.Min(ViewportHeight, _content.Desired.Height));
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        // Clamping again here keeps the offset valid when the content has shrunk since the last
        // scroll.
        Offset = Math.Clamp(Offset, 0, MaxOffset);
        _content.Arrange(new RectangleF(rect.X, rect.Y - Offset, rect.Width - (BalkenAussen ? 12 : 0), _content.Desired.Height));
    }

    public override void Draw(UiContext ctx)
    {
        ctx.Dc.PushAxisAlignedClip(Bounds, AntialiasMode.Aliased);
        _content.Draw(ctx);
        ctx.Dc.PopAxisAlignedClip();
        if (MaxOffset > 0)
        {
            var t = ctx.Theme;
            // Griff sitzt am rechten Rand
            var h = Bounds.Height - 4;
            // The thumb is proportional to the visible fraction but at least 24 px long, and it
            // travels over the track minus its own length; with Bounds 200 high and 800 px of
            // content, the thumb is 49 px in a 196 px track.
            var griff = MathF.Max(24, h * (ViewportHeight / _content.Desired.Height));
            var y = Bounds.Y + 2 + (h - griff) * (Offset / MaxOffset);
            ctx.FillRounded(new RectangleF(Bounds.Right - 5, Bounds.Y + 2, 3, h), 1.5f, t.Line);
            ctx.FillRounded(new RectangleF(Bounds.Right - 5, y, 3, griff), 1.5f, t.Accent);
        }
    }

    public override Widget? HitTest(float x, float y) => Bounds.Contains(x, y) ? base.HitTest(x, y) : null; // geschnittener Inhalt klickt nicht ins leere hinein

    public override Widget? HitTestWheel(float x, float y) => !Bounds.Contains(x, y) ? null : base.HitTestWheel(x, y) ?? this;

    public override void OnWheel(float x, float y, float delta) => Scroll(delta);
}
