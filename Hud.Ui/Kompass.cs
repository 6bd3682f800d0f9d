using System.Drawing;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.Ui;

/// Kompass-Leiste: Richtungsstriche alle 15° linear um das Heading verteilt,
/// ±90° sichtbar, dazu der Waypoint-Marker mit Entfernung.
public sealed class Kompass : Widget
{
    public bool Sichtbar;
    public float Breite = 320f;
    public float HeadingDeg;
    public float? WpBearingDeg;
    public float WpDistM;
    private const float H = 40f;

    public bool Verschiebbar;
    public Action<float, float>? Verschoben;
    private float _greifDx, _greifDy;
    public override bool Interactive => Verschiebbar && Sichtbar;
    public override void OnPress(float x, float y)
    {
        // Storing the grab offset keeps the widget from jumping so its corner sits under the
        // cursor.
        _greifDx = x - Bounds.X;
        _greifDy = y - Bounds.Y;
    }
    public override void OnDrag(float x, float y) => Verschoben?.Invoke(x - _greifDx, y - _greifDy);

    /// <summary>
    /// Folds any angle difference into [-180, 180). The +540 keeps the dividend positive while d
    /// &gt; -540, because C# % keeps the sign of the dividend. Example: Wickel(350) = (890 % 360) -
    /// 180 = -10.
    /// </summary>
    private static float Wickel(float d) => ((d + 540f) % 360f) - 180f;

    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Breite, H);

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        var t = ctx.Theme;
        float cx = Bounds.X + Bounds.Width / 2f;
        float halb = Bounds.Width / 2f - 14f;
        var fade = new Color4(0f, 0f, 0f, 0.65f);
        if (Verschiebbar)
            ctx.DrawRounded(RectangleF.Inflate(Bounds, 5f, 5f), 12f, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, Pressed ? 0.9f : 0.45f), 1.2f);
        for (int i = 0; i < 360; i += 15)
        {
            float off = Wickel(i - HeadingDeg);
            if (MathF.Abs(off) > 90) continue;
            // Linear mapping: ±90° lands at ±halb, leaving 14 px free at each edge. Example:
            // Breite 320 gives halb 146, so a tick at off = 45 sits 73 px right of centre.
            float x = cx + off / 90f * halb;
            bool major = i % 90 == 0;
            float len = major ? 9f : i % 45 == 0 ? 6f : 4f;
            ctx.FillRounded(new RectangleF(x - 1.4f, Bounds.Y + 4.4f, 2.8f, len + 1.2f), 1.4f, fade);
            ctx.FillRounded(new RectangleF(x - 0.75f, Bounds.Y + 5f, 1.5f, len), 0.75f, major ? Theme.FromHex(0xE9E5F2, 0.95f) : new Color4(1f, 1f, 1f, 0.5f));
            if (major)
            {
                // Only multiples of 90 reach this line, so the default case is 270.
                string lbl = i switch { 0 => "N", 90 => "O", 180 => "S", _ => "W" };
                float tw = ctx.MeasureText(lbl, FontRole.Small).Width;
                // The shadow copy is drawn first, 1 px offset, so the real label sits on top.
                ctx.DrawText(lbl, FontRole.Small, new RectangleF(x - tw / 2f + 1, Bounds.Y + 17f, tw + 2f, 16f), fade);
                ctx.DrawText(lbl, FontRole.Small, new RectangleF(x - tw / 2f, Bounds.Y + 16f, tw + 2f, 16f), i == 0 ? Theme.FromHex(0xF87171) : Theme.FromHex(0xE9E5F2, 0.8f));
            }
        }
        // Ich-Markierung oben mittig
        ctx.FillRounded(new RectangleF(cx - 1f, Bounds.Y + 3f, 2f, 12f), 1f, t.Accent);
        // Waypoint-Marker
        if (WpBearingDeg is { } wb)
        {
            // Clamped so that a waypoint behind the player stays pinned at the nearer edge instead
            // of vanishing.
            float off = Math.Clamp(Wickel(wb - HeadingDeg), -90f, 90f);
            float wx = cx + off / 90f * halb;
            ctx.Dc.FillEllipse(new Ellipse(new Vector2(wx, Bounds.Y + 9f), 3.5f, 3.5f), ctx.Brush(t.Accent2));
            string txt = WpDistM >= 1000f ? $"{WpDistM / 1000f:0.0} km" : $"{WpDistM:0} m";
            float tw = ctx.MeasureText(txt, FontRole.Small).Width;
            ctx.DrawText(txt, FontRole.Small, new RectangleF(wx - tw / 2f, Bounds.Y + 20f, tw + 2f, 15f), t.Accent2);
        }
    }
}
