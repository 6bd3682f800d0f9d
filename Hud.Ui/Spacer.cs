/*
 * An empty widget that reserves a fixed width and height, both zero by default, and draws nothing.
 */
using System.Drawing;

namespace Hud.Ui;

public sealed class Spacer : Widget
{
    private readonly SizeF _size;
    public Spacer(float w = 0, float h = 0) { _size = new SizeF(w, h); }
    public override void Measure(UiContext ctx, SizeF available) => Desired = _size;
    public override void Draw(UiContext ctx) { }
}
