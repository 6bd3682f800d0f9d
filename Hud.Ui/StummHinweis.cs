/*
 * Shows up to two red pill-shaped hint lines: one when the sound is muted, and a second for either
 * the noclip lock or, only when that is not set, the muted microphone. Measure and Draw check the
 * same flags in the same order, so the measured height matches the drawn lines, and with no flag
 * set the size is empty.
 */
using System;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Hinweis-Overlay: rote Zeilen, die anzeigen, ob der Ton stummgeschaltet ist und ob
/// das Mikro stumm ist oder die Noclip-Sperre greift.
/// </summary>
public sealed class StummHinweis : Widget
{
    public bool TonStumm, MikroStumm, NoclipSperre;
    static readonly Color4 Rot = Theme.FromHex(0xEF4D5E, 1);
    const float H = 34, PadX = 16;

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
    {
        if (!TonStumm && !MikroStumm && !NoclipSperre) { Desired = System.Drawing.SizeF.Empty; return; }
        float maxW = 0; int zeilen = 0;
        if (TonStumm) { maxW = MathF.Max(maxW, ctx.MeasureText(I18n.T("voice.tonStummHinweis"), FontRole.Body, float.MaxValue).Width); zeilen++; }
        if (NoclipSperre)
        {
            maxW = MathF.Max(maxW, ctx.MeasureText(I18n.T("voice.noclipHinweis"), FontRole.Body, float.MaxValue).Width);
            zeilen++;
        }
        else if (MikroStumm)
        {
            maxW = MathF.Max(maxW, ctx.MeasureText(I18n.T("voice.mikroStummHinweis"), FontRole.Body, float.MaxValue).Width);
            zeilen++;
        }
        // Lines are 34 high with a gap of 6, so two lines give 2 · 34 + 6 = 74 and one line gives
        // 34; the width is the widest text plus 16 padding on each side.
        Desired = new System.Drawing.SizeF(maxW + PadX * 2, zeilen * H + (zeilen - 1) * 6);
    }

    public override void Draw(UiContext ctx)
    {
        float y = Bounds.Y;
        if (TonStumm) { Zeile(ctx, I18n.T("voice.tonStummHinweis"), y); y += H + 6; }
        // The noclip hint takes precedence, so it and the microphone hint never appear together.
        if (NoclipSperre) Zeile(ctx, I18n.T("voice.noclipHinweis"), y);
        else if (MikroStumm) Zeile(ctx, I18n.T("voice.mikroStummHinweis"), y);
    }

    /// <summary>Eine rote Pille mit dem Hinweistext.</summary>
    private void Zeile(UiContext ctx, string text, float y)
    {
        var r = new System.Drawing.RectangleF(Bounds.X, y, Bounds.Width, H);
        // A corner radius of half the height makes the ends fully round; the fill uses the red at
        // 0.18 alpha.
        ctx.FillRounded(r, H / 2, new Color4(Rot.R, Rot.G, Rot.B, 0.18f));
        ctx.DrawRounded(r, H / 2, Rot, 1f);
        float th = ctx.MeasureText(text, FontRole.Body, float.MaxValue).Height;
        // The text is centred vertically using its measured height.
        ctx.DrawText(text, FontRole.Body, new System.Drawing.RectangleF(r.X + PadX, y + (H - th) / 2, r.Width - PadX * 2, th), Rot);
    }
}
