/*
 * Provides shared card colours, letter-spaced uppercase headings, and text shortening to a given
 * width that ends in an ellipsis.
 */
using Vortice.Mathematics;
namespace Hud.Ui;

// Gemeinsame Bausteine für die Karten: Überschriften und gekürzte Texte,
// die in die Breite passen müssen.
public static class Deko
{
    /// <summary>
    /// Near-transparent white at 3 % and 7 % alpha, which only faintly lightens whatever lies
    /// beneath.
    /// </summary>
    public static readonly Color4 KartenBg = new(1, 1, 1, 0.03f);
    public static readonly Color4 KartenRand = new(1, 1, 1, 0.07f);
    public static readonly Color4 Spur = new(1, 1, 1, 0.07f);

    // Überschrift mit gesperrten Buchstaben
    public static Label H3(string text)
        => new(Sperren(text.ToUpperInvariant()), FontRole.Small, TextRole.Muted);

    public static string Kuerzen(UiContext ctx, string text, FontRole role, float maxW)
    {
        if (text.Length == 0 || ctx.MeasureText(text, role, float.MaxValue).Width <= maxW)
            return text;
        int n = text.Length;
        while (n > 1)
        {
            // Shrinks by a tenth per step, at least one character, e.g. 50 → 45 → 41. Once a
            // candidate fits, the inner loop grows it one character at a time to the longest
            // prefix that still fits.
            n -= Math.Max(1, n / 10);
            string kand = text[..n].TrimEnd() + "…";
            if (ctx.MeasureText(kand, role, float.MaxValue).Width <= maxW)
            {
                while (n < text.Length &&
                       ctx.MeasureText(text[..(n + 1)].TrimEnd() + "…", role, float.MaxValue)
                          .Width <= maxW) n++;
                return text[..n].TrimEnd() + "…";
            }
        }
        // Reached only when even one character plus the ellipsis is too wide.
        return "…";
    }

    /// <summary>
    /// Inserts a hair space (U+200A) between every two characters.
    /// </summary>
    private static string Sperren(string s) => string.Join("\u200A", s.ToCharArray());
}
