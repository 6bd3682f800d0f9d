/*
 * Draws a compact pill-shaped player bar with a round avatar, the name, an optional title, and a
 * second line with rank, points and online time. Measure and Draw both return early while Sichtbar
 * is false, and the measured width follows the wider of the two text lines. When Verschiebbar is
 * set, OnPress stores the grip offset inside the bar and OnDrag reports the resulting top-left
 * corner through Verschoben. The bar does not change its own Bounds, so the receiver of that
 * callback decides the new position.
 */
using System;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Die kompakte Kopfleiste: Avatar, Name und Titel, darunter Rang, Punkte und Online-Zeit.
/// </summary>
public sealed class KopfLeiste : Widget
{
    public string AvatarUrl = "";
    public string Name = "", Titel = "", Rang = "", Online = "";
    public bool Sichtbar = false;
    public long Punkte = 0;
    /// <summary>Wenn gesetzt, lässt sich die sichtbare Leiste mit der Maus verschieben.</summary>
    public bool Verschiebbar;
    /// <summary>Meldet beim Ziehen die neue linke obere Ecke der Leiste.</summary>
    public Action<float, float>? Verschoben;

    const float H = 48, PadX = 10, AvatarD = 34;

    public override bool Interactive => Verschiebbar && Sichtbar;
    float _greifDx, _greifDy;

    /// <summary>
    /// The grip offset is the press point relative to the bar's corner. Pressing at (130, 20) on a
    /// bar at (100, 10) stores (30, 10), so a later drag to (300, 50) reports (270, 40) and the bar
    /// stays put under the cursor.
    /// </summary>
    public override void OnPress(float x, float y) { _greifDx = x - Bounds.X; _greifDy = y - Bounds.Y; }
    public override void OnDrag(float x, float y) => Verschoben?.Invoke(x - _greifDx, y - _greifDy);

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
    {
        if (!Sichtbar) { Desired = System.Drawing.SizeF.Empty; return; }
        // An empty name is measured as "…", the same placeholder Draw shows, so the measured and
        // drawn widths match.
        float nw = ctx.MeasureText(Name.Length > 0 ? Name : "…", FontRole.Body, float.MaxValue).Width;
        if (Titel.Length > 0) nw += 8 + ctx.MeasureText(Titel, FontRole.Small, float.MaxValue).Width;
        float zw = ctx.MeasureText(Unterzeile(), FontRole.Small, float.MaxValue).Width;
        // The width is 54 (pad 10 + avatar 34 + pad 10), plus the wider text line, plus the right
        // pad of 10, plus 6 of slack; a 120-pixel text line gives 54 + 120 + 16 = 190.
        Desired = new System.Drawing.SizeF(54 + MathF.Max(nw, zw) + PadX + 6, H);
    }

    /// <summary>
    /// Measure and Draw both use this line, so they work on the same string; rank and points always
    /// appear, while the online part and its separator are left out when Online is empty.
    /// </summary>
    string Unterzeile() => Rang + "  ·  ⚡ " + I18n.FmtInt(Punkte) + (Online.Length > 0 ? "  ·  " + Online : "");

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        var th = ctx.Theme;
        // Ist die Leiste verschiebbar, zeigt ein äußerer Rahmen den Griff an.
        if (Verschiebbar)
            ctx.DrawRounded(System.Drawing.RectangleF.Inflate(Bounds, 5, 5), 29,
                new Color4(th.Accent.R, th.Accent.G, th.Accent.B, Pressed ? 0.9f : 0.45f), 1.2f);
        // The background alpha is 0.82 scaled by Theme.HudAlpha, so the panel colour's own alpha
        // is not used.
        ctx.FillRounded(Bounds, 24, new Color4(th.PanelBg.R, th.PanelBg.G, th.PanelBg.B, 0.82f * Theme.HudAlpha));
        ctx.DrawRounded(Bounds, 24, th.Line, 1);

        // Avatar als Kreis; ohne Bild steht der erste Buchstabe des Namens darin.
        var c = new System.Numerics.Vector2(Bounds.X + PadX + AvatarD / 2, Bounds.Y + H / 2);
        var ell = new Vortice.Direct2D1.Ellipse(ref c, AvatarD / 2, AvatarD / 2);
        var img = ctx.Images.Get(AvatarUrl);
        if (img is not null)
        {
            using var brush = ctx.Dc.CreateBitmapBrush(img, new Vortice.Direct2D1.BitmapBrushProperties
            { ExtendModeX = Vortice.Direct2D1.ExtendMode.Clamp, ExtendModeY = Vortice.Direct2D1.ExtendMode.Clamp,
              InterpolationMode = Vortice.Direct2D1.BitmapInterpolationMode.Linear });
            float s = AvatarD / MathF.Max(img.Size.Width, img.Size.Height);
            brush.Transform = System.Numerics.Matrix3x2.CreateScale(s) * System.Numerics.Matrix3x2.CreateTranslation(c.X - AvatarD / 2, c.Y - AvatarD / 2);
            ctx.Dc.FillEllipse(ell, brush);
        }
        else
        {
            ctx.Dc.FillEllipse(ell, ctx.Brush(th.AccentSoft));
            // The fallback shows the first character of the name in upper case, or "?" when there
            // is no name.
            string n = Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";
            var meas = ctx.MeasureText(n, FontRole.Body, float.MaxValue);
            ctx.DrawText(n, FontRole.Body, new System.Drawing.RectangleF(c.X - meas.Width / 2, c.Y - meas.Height / 2, meas.Width + 2, meas.Height), th.Text);
        }
        ctx.Dc.DrawEllipse(ell, ctx.Brush(th.Accent), 1.5f);

        float x = Bounds.X + PadX + AvatarD + PadX;
        // The text column starts to the right of the avatar and its width runs to the bar's right
        // edge.
        ctx.DrawText(Name.Length > 0 ? Name : "…", FontRole.Body, new System.Drawing.RectangleF(x, Bounds.Y + 6, Bounds.Width - x + Bounds.X, 19), th.Text);
        if (Titel.Length > 0)
        {
            // The title is placed 8 pixels after the measured name, which matches the 8 added to
            // the width in Measure.
            float nw = ctx.MeasureText(Name.Length > 0 ? Name : "…", FontRole.Body, float.MaxValue).Width;
            float tw = ctx.MeasureText(Titel, FontRole.Small, float.MaxValue).Width;
            ctx.DrawText(Titel, FontRole.Small, new System.Drawing.RectangleF(x + nw + 8, Bounds.Y + 8, tw + 2, 16), th.Accent);
        }
        ctx.DrawText(Unterzeile(), FontRole.Small, new System.Drawing.RectangleF(x, Bounds.Y + 26, Bounds.Width - x + Bounds.X, 16), th.Accent2);
    }
}
