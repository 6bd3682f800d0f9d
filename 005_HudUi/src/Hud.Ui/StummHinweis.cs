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
        Desired = new System.Drawing.SizeF(maxW + PadX * 2, zeilen * H + (zeilen - 1) * 6);
    }
}
