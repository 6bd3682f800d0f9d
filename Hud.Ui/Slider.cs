using System;
using System.Drawing;
using System.Numerics;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Schieberegler: Schiene + akzentfarbene Füllung + runder Griff. Wert wird auf
/// <see cref="Step"/> gerundet und innerhalb Min/Max geklemmt. Ziehen (<see cref="OnDrag"/>)
/// setzt den Wert; <see cref="Changed"/> feuert nur, wenn sich der Wert geändert hat.
/// </summary>
public sealed class Slider : Widget
{
    public float Min = 5f, Max = 100f, Step = 5f, Value = 100f;
    public Action<float>? Changed;
    public bool Enabled = true;
    public float Width = 150f;     // feste Reglerbreite (wichtig im horizontalen Info-Strip)
    const float H = 22f;

    public override bool Interactive => Enabled;

    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Width, H);

    void SetFromX(float x)
    {
        float f = Math.Clamp((x - Bounds.X) / Bounds.Width, 0f, 1f);
        // Rounds the offset from Min to a whole number of steps. With Min 5, Max 100, Step 5 and f
        // 0.5: 47.5/5 = 9.5 rounds to 10 (round-half-to-even), giving 55.
        float nv = Min + MathF.Round((Min + f * (Max - Min) - Min) / Step) * Step;
        // Rounding can land past Max when the range is not a whole number of steps.
        nv = Math.Clamp(nv, Min, Max);
        // No event when the snapped value is unchanged, so dragging within one step stays silent.
        if (nv == Value) return;
        Value = nv;
        Changed?.Invoke(Value);
    }

    public override void OnPress(float x, float y) => SetFromX(x);
    public override void OnDrag(float x, float y) => SetFromX(x);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        // The 5 px track is centred at 11 px, half of the 22 px height.
        var track = new RectangleF(Bounds.X, Bounds.Y + 11 - 2.5f, Bounds.Width, 5f);
        ctx.FillRounded(track, 2.5f, new Color4(1, 1, 1, 0.09f));

        float f = (Value - Min) / (Max - Min);
        var fill = new RectangleF(track.X, track.Y, track.Width * f, 5f);
        ctx.FillRounded(fill, 2.5f, Enabled ? t.Accent : t.Muted);

        float cx = Bounds.X + Bounds.Width * f;
        var dc = ctx.Dc;
        // The 7 px disc under the 5.5 px knob leaves a 1.5 px Accent2 rim.
        var ring = new Vortice.Direct2D1.Ellipse(new Vector2(cx, Bounds.Y + 11), 7f, 7f);
        dc.FillEllipse(ring, ctx.Brush(Enabled ? t.Accent2 : t.Muted));
        var knob = new Vortice.Direct2D1.Ellipse(new Vector2(cx, Bounds.Y + 11), 5.5f, 5.5f);
        dc.FillEllipse(knob, ctx.Brush(Enabled ? t.Accent : t.Muted));
    }
}
