using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Eine Zeile der Übersicht. Ein Eintrag mit <see cref="Fortschritt"/> wird zur
/// Fortschrittsleiste, die anderen bleiben schmale Pillen.
/// </summary>
public sealed record TimerPille(
    string Zeichen, Color4 Farbe, string Titel, string Unter, string Wert,
    float? Fortschritt = null, bool Heiss = false);

/// <summary>
/// Die Timer als Pillenliste.
/// </summary>
public sealed class TimerPillen : Widget
{
    public IReadOnlyList<TimerPille> Pillen = Array.Empty<TimerPille>();

    public static readonly Color4 Eis = Theme.FromHex(0x9CC5FF);
    public static readonly Color4 Gruen = Theme.FromHex(0x5FD49A);
    public static readonly Color4 Glut = Theme.FromHex(0xFF8A2A);
    public static readonly Color4 Rot = Theme.FromHex(0xFF5D5D);
    public static readonly Color4 Gold = Theme.FromHex(0xFFD27A);

    private const float MinW = 210f, H = 36f, HBalken = 46f, Gap = 6f, Ic = 22f, PadL = 7f, PadR = 12f;

    private float Breite(UiContext ctx, TimerPille p)
    {
        float nt = MathF.Max(ctx.MeasureText(p.Titel, FontRole.Small, float.MaxValue).Width, ctx.MeasureText(p.Unter, FontRole.Small, float.MaxValue).Width);
        float w = p.Wert.Length > 0 ? ctx.MeasureText(p.Wert, FontRole.Body, float.MaxValue).Width + 8f : 0f;
        return MathF.Max(MinW, PadL + Ic + 8 + nt + 8 + w + PadR);
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        float breit = 0, hoch = 0;
        foreach (var p in Pillen)
        {
            breit = MathF.Max(breit, Breite(ctx, p));
            hoch += (p.Fortschritt.HasValue ? HBalken : H) + Gap;
        }
        Desired = new SizeF(breit, MathF.Max(0, hoch - Gap));
    }

    public static string Uhr(long ms)
    {
        long s = Math.Max(0, ms) / 1000;
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }
}
