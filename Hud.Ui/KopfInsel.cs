/*
 * Draws a fixed-height status bar whose right side is laid out from the right edge inward. Measure
 * asks for Breite × 76 only while Sichtbar is set and otherwise for an empty size, and Draw also
 * returns at once when hidden. Draw paints the frame and accent line, then a round logo: the image
 * scaled into a 56-pixel circle, or the letters "RA" on a soft fill when no image is available.
 * After that come the server name with an optional version, a centred event block, and the online
 * and voice entries placed leftwards from the right edge.
 */
using System;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Statusleiste oben im HUD: links Logo, Servername und Version, mittig das aktuelle
/// Event (bei <see cref="EventLaeuft"/> hervorgehoben), rechts die Online-Anzeige
/// (User-Icon) und die Voice-Welle samt Verbindungszustand.
/// </summary>
public sealed class KopfInsel : Widget
{
    public string LogoUrl = "res:logo.png";
    public string ServerName = "Rising Ash", Version = "";
    public string VoiceText = "", OnlineText = "";
    public string EventTitel = "", EventZeit = "";
    public bool VoiceOk = false;
    public bool Sichtbar = false;
    public bool EventLaeuft = false;
    public float Breite = 760;

    /// <summary>
    /// H is the bar height, Pad the side margin and LogoD the logo circle diameter, so the logo
    /// centre sits Pad + LogoD/2 from the left edge and H/2 from the top.
    /// </summary>
    const float H = 76f, Pad = 18f, LogoD = 56f;

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
        => Desired = Sichtbar ? new System.Drawing.SizeF(Breite, H) : System.Drawing.SizeF.Empty;

    public override void Draw(UiContext ctx)
    {
        if (!Sichtbar) return;
        var th = ctx.Theme;
        Fx.Aura(ctx, Bounds, 16, ctx.Time);
        ctx.FillRounded(Bounds, 16, th.PanelBg);
        ctx.DrawRounded(Bounds, 16, new Color4(th.Accent.R, th.Accent.G, th.Accent.B, 0.8f), 3);
        // Feine Leiste am unteren Rand.
        ctx.FillRounded(new System.Drawing.RectangleF(Bounds.X + Bounds.Width * 0.08f, Bounds.Bottom - 1, Bounds.Width * 0.84f, 2), 1,
                        th.Accent2);

        var logoC = new System.Numerics.Vector2(Bounds.X + Pad + LogoD / 2, Bounds.Y + H / 2);
        var logoE = new Vortice.Direct2D1.Ellipse(ref logoC, LogoD / 2, LogoD / 2);
        var img = ctx.Images.Get(LogoUrl);
        if (img is not null)
        {
            using var brush = ctx.Dc.CreateBitmapBrush(img, new Vortice.Direct2D1.BitmapBrushProperties
            { ExtendModeX = Vortice.Direct2D1.ExtendMode.Clamp, ExtendModeY = Vortice.Direct2D1.ExtendMode.Clamp,
              InterpolationMode = Vortice.Direct2D1.BitmapInterpolationMode.Linear });
            // The scale factor fits the longer image side to the diameter: a 112×80 bitmap gets s
            // = 56/112 = 0.5 and becomes 56×40, and the clamp extend mode repeats the edge pixels
            // over the rest of the circle.
            float s = (LogoD / MathF.Max(img.Size.Width, img.Size.Height));
            // The bitmap is scaled first and then moved to the top-left corner of the circle's
            // bounding square, so its origin lands there rather than at the centre.
            brush.Transform = System.Numerics.Matrix3x2.CreateScale(s) * System.Numerics.Matrix3x2.CreateTranslation(logoC.X - LogoD / 2, logoC.Y - LogoD / 2);
            ctx.Dc.FillEllipse(logoE, brush);
        }
        else
        {
            ctx.Dc.FillEllipse(logoE, ctx.Brush(th.AccentSoft));
            // The text is measured without a width limit so it can be centred on the logo centre,
            // and its rectangle is 2 pixels wider than the measured width to leave slack.
            var meas = ctx.MeasureText("RA", FontRole.Small, float.MaxValue);
            ctx.DrawText("RA", FontRole.Small, new System.Drawing.RectangleF(logoC.X - meas.Width / 2, logoC.Y - meas.Height / 2, meas.Width + 2, meas.Height), th.Text);
        }
        ctx.Dc.DrawEllipse(logoE, ctx.Brush(th.Accent), 1.5f);

        float nameX = Bounds.X + Pad + LogoD + 10;
        ctx.DrawText(ServerName, FontRole.Body, new System.Drawing.RectangleF(nameX, Bounds.Y + 28.5f, 240, 19), th.Text);
        if (Version.Length > 0)
        {
            // The version follows the name, but the name width is capped at 240, the width of the
            // name rectangle, so a long name does not push the version further right than that.
            float nameW = MathF.Min(240, ctx.MeasureText(ServerName, FontRole.Body, float.MaxValue).Width);
            ctx.DrawText(Version, FontRole.Small, new System.Drawing.RectangleF(nameX + nameW + 10, Bounds.Y + 30 + 1, 120, 16), th.Muted);
        }
        if (EventTitel.Length > 0)
        {
            const float evMax = 228f;
            // The event block uses a 250-pixel column centred in the bar, and mitte is its left
            // edge: for a bar at X 0 and 760 wide, that is (760 − 250)/2 = 255.
            float mitte = Bounds.X + (Bounds.Width - 250f) / 2;
            string evTitel = Deko.Kuerzen(ctx, EventTitel, FontRole.Body, evMax);
            string evZeit = Deko.Kuerzen(ctx, EventZeit, FontRole.Small, 250f);
            // tw adds 22 pixels for the calendar icon and gap, so icon and title are centred
            // together, with the icon at mitte + (250 − tw)/2 and the title 22 pixels further
            // right; the title is shortened to 228 = 250 − 22 so the pair fits the column.
            float tw = ctx.MeasureText(evTitel, FontRole.Body, float.MaxValue).Width + 22;
            float zw = ctx.MeasureText(evZeit, FontRole.Small, float.MaxValue).Width;
            float evY = Bounds.Y + 19.5f;
            // Kalender-Symbol vor dem Titel, golden solange das Event läuft.
            Icon.DrawAt(ctx, mitte + (250f - tw) / 2, evY + 2, 14, EventLaeuft ? IconTone.Gold : default, "calendar");
            ctx.DrawText(evTitel, FontRole.Body, new System.Drawing.RectangleF(mitte + (250 - tw) / 2 + 22, evY, tw, 19), th.Text);
            // The time line is centred on its own width under the title, and its colour switches
            // with EventLaeuft.
            ctx.DrawText(evZeit, FontRole.Small, new System.Drawing.RectangleF(mitte + (250 - zw) / 2, evY + 21, zw + 2, 16), EventLaeuft ? th.Good : th.Accent2);
        }

        // Von rechts: Online ganz außen (Personen), davor Voice (Welle) — mit Abstand.
        float rx = Bounds.Right - Pad;
        // rx is a cursor moving leftwards: each entry subtracts its text width and draws the text,
        // then subtracts Pad for the icon position and Pad again as a gap before the next entry.
        if (OnlineText.Length > 0)
        {
            float onW = ctx.MeasureText(OnlineText, FontRole.Small, float.MaxValue).Width;
            // Example: with Bounds.Right 760 and a text width of 40, rx starts at 742, the text is
            // drawn at 702, the users icon at 684, and the voice block ends at 666.
            rx -= onW;
            ctx.DrawText(OnlineText, FontRole.Small, new System.Drawing.RectangleF(rx, Bounds.Y + 30, onW + 2, 16), th.Text);
            rx -= Pad;
            Icon.DrawAt(ctx, rx, Bounds.Y + 31, 14, IconTone.Muted, "users");
            rx -= Pad;
        }
        // Without online text the voice block starts right at the margin; its text and wave icon
        // take the good colour and the gold tone only while VoiceOk is set.
        if (VoiceText.Length > 0)
        {
            float voW = ctx.MeasureText(VoiceText, FontRole.Small, float.MaxValue).Width;
            rx -= voW;
            ctx.DrawText(VoiceText, FontRole.Small, new System.Drawing.RectangleF(rx, Bounds.Y + 30, voW + 2, 16), VoiceOk ? th.Good : th.Muted);
            rx -= Pad;
            Icon.DrawAt(ctx, rx, Bounds.Y + 31, 14, VoiceOk ? IconTone.Gold : IconTone.Muted, "wave");
        }
    }
}
