/*
 * Holds the UI's mutable colour values, shared through `Current`. `SetAccent` and `SetPanelAlpha`
 * both finish by calling `Hintergrund`, which re-tints the two background colours with 16 % of the
 * stored accent at the current panel opacity. Until one of the setters runs, the backgrounds keep
 * their untinted default values. The static helpers convert hex RGB to colours and map rank names
 * to colours.
 */
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Farbtokens der Oberfläche: Panel-, Linien-, Text- und Akzentfarben,
/// die wählbaren Sektorfarben und die Farben je Rangstufe.
/// </summary>
public sealed class Theme
{
    /// <summary>Wählbare Sektorfarben: Anzeigename und RGB.</summary>
    public static readonly (string Name, uint Rgb)[] RankColors =
    {
        ("Aschtürkis", 0x5E9C98), ("Violett", 0x8B5CF6), ("Azur", 0x3B82F6), ("Cyan", 0x06B6D4),
        ("Smaragd", 0x10B981), ("Gold", 0xEAB308), ("Karmesin", 0xDC2626), ("Magenta", 0xD946EF), ("Silber", 0x94A3B8),
    };

    public static Theme Current { get; set; } = new();
    public Color4 PanelBg = FromHex(0x14121B, 0.86f);
    public Color4 Surface2 = FromHex(0x241F31, 0.92f);
    public Color4 Line = FromHex(0x322C42);
    public Color4 Text = FromHex(0xE9E5F2);
    public Color4 Muted = FromHex(0xA29AB8);
    public Color4 Accent = FromHex(StandardAccent);
    public Color4 AccentSoft = FromHex(StandardAccent, 0.28f);
    public Color4 Accent2 = Lighten(FromHex(StandardAccent));   // etwas hellerer Farbton
    /// <summary>
    /// These status colours are read-only and do not follow the accent colour.
    /// </summary>
    public readonly Color4 Good = FromHex(0x4ADE80), Warn = FromHex(0xFBBF24), Bad = FromHex(0xF87171);

    /// <summary>Die Standard-Akzentfarbe (Aschtürkis).</summary>
    public const uint StandardAccent = 0x5E9C98;

    /// <summary>Tönt PanelBg und Surface2 mit 16 % der Akzentfarbe, in der aktuellen Panel-Deckkraft.</summary>
    private void Hintergrund()
    {
        var a = FromHex(_accentRgb);
        var bs = FromHex(0x14121B); var ss = FromHex(0x241F31);
        // Mixes each channel 16 % of the way towards the accent. A base of 0.1 and an accent of
        // 0.6 give 0.18.
        PanelBg = new Color4(bs.R + (a.R - bs.R) * 0.16f, bs.G + (a.G - bs.G) * 0.16f, bs.B + (a.B - bs.B) * 0.16f, PanelAlpha);
        // `Surface2` is 0.06 more opaque than the panel, capped at 1. At the default 0.86 this
        // gives 0.92.
        Surface2 = new Color4(ss.R + (a.R - ss.R) * 0.16f, ss.G + (a.G - ss.G) * 0.16f, ss.B + (a.B - ss.B) * 0.16f, MathF.Min(1f, PanelAlpha + 0.06f));
    }

    /// <summary>Deckkraft der Panels (0.2..1), wirkt auf PanelBg und Surface2.</summary>
    public void SetPanelAlpha(float a)
    {
        // Values outside the range are clamped, so 0.1 becomes 0.2.
        PanelAlpha = Math.Clamp(a, 0.2f, 1f);
        Hintergrund();
    }
    public float PanelAlpha { get; private set; } = 0.86f;

    /// <summary>
    /// Stored so that changing only the opacity can still re-tint the backgrounds with the current
    /// accent.
    /// </summary>
    private uint _accentRgb = StandardAccent;
    public void SetAccent(uint rgb)
    {
        _accentRgb = rgb;
        Accent = FromHex(rgb);
        AccentSoft = FromHex(rgb, 0.28f);
        Accent2 = Lighten(Accent);
        Hintergrund();
    }

    /// <summary>
    /// Moves each channel 55 % of the way towards white and forces full opacity. A channel of 0.2
    /// becomes 0.64.
    /// </summary>
    private static Color4 Lighten(Color4 c, float amount = 0.55f)
        => new(c.R + (1 - c.R) * amount, c.G + (1 - c.G) * amount, c.B + (1 - c.B) * amount, 1f);   // Opake Füllfarbe

    /// <summary>Farbe je Rangstufe (Phoenix, Flame, Feather), sonst null.</summary>
    public static readonly Color4 FeatherFarbe = FromHex(0xD1D5DB);
    public static readonly Color4 FlameFarbe = FromHex(0xF97316), PhoenixFarbe = FromHex(0xA855F7);
    /// <summary>
    /// Matching uses case-insensitive substring tests; the lowercased switch value is not used. The
    /// first match wins in the order phoenix, flame, feather, so a name containing both "flame" and
    /// "phoenix" gets the phoenix colour. A null name yields null.
    /// </summary>
    public static Color4? RangFarbe(string stufe) =>
        (stufe ?? "").ToLowerInvariant() switch
        {
            _ when (stufe ?? "").Contains("phoenix", StringComparison.OrdinalIgnoreCase) => PhoenixFarbe,
            _ when (stufe ?? "").Contains("flame",   StringComparison.OrdinalIgnoreCase) => FlameFarbe,
            _ when (stufe ?? "").Contains("feather", StringComparison.OrdinalIgnoreCase) => FeatherFarbe,
            _ => null,
        };

    public static float HudAlpha { get; set; } = 1f;   // 0..1

    /// <summary>
    /// Splits the RGB value into its byte channels, each scaled to 0..1. For example, 0xFF8000
    /// gives (1, about 0.502, 0).
    /// </summary>
    public static Color4 FromHex(uint rgb, float alpha = 1f)
        => new(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, alpha);
}
