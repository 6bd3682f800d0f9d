// Stand-in for Vortice.DirectWrite (the Windows DirectWrite bindings, not served off Windows): only the
// types and members the HUD calls. Text metrics are estimated from the text's length and the font size,
// wrapping at the layout's maximum width.
namespace Vortice.DirectWrite;

public enum FactoryType { Shared, Isolated }
public enum FontWeight { Normal = 400, Regular = 400, SemiBold = 600, Bold = 700 }
public enum FontStyle { Normal, Oblique, Italic }
public enum FontStretch { Normal = 5 }
public enum TextAlignment { Leading, Trailing, Center, Justified }
public enum ParagraphAlignment { Near, Far, Center }
public enum WordWrapping { Wrap, NoWrap }

public struct TextMetrics { public float Left, Top, Width, WidthIncludingTrailingWhitespace, Height, LayoutWidth, LayoutHeight; public uint LineCount; }

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory, new() => new();
}

public class IDWriteFactory : IDisposable
{
    /// <summary>
    /// Style and stretch are dropped, so the format keeps only family, weight and size, unlike
    /// DirectWrite, which keeps all of them.
    /// </summary>
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize)
        => new(fontFamilyName, fontWeight, fontSize);
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight)
        => new(text, textFormat, maxWidth, maxHeight);
    public void Dispose() { }
}

public class IDWriteTextFormat : IDisposable
{
    internal IDWriteTextFormat(string family, FontWeight weight, float size) { FontFamilyName = family; FontWeight = weight; FontSize = size; }
    public string FontFamilyName { get; }
    public FontWeight FontWeight { get; }
    public float FontSize { get; }
    public TextAlignment TextAlignment { get; set; }
    public ParagraphAlignment ParagraphAlignment { get; set; }
    public WordWrapping WordWrapping { get; set; }
    public void Dispose() { }
}

public class IDWriteTextLayout : IDisposable
{
    internal IDWriteTextLayout(string text, IDWriteTextFormat format, float maxWidth, float maxHeight)
        => Metrics = Schaetze(text, format, maxWidth, maxHeight);
    public TextMetrics Metrics { get; }
    public void Dispose() { }

    /// <summary>Estimate: each character about half the font size wide (a bit more when bold), lines 1.33 × size high;
    /// words wrap at <paramref name="maxWidth"/> unless the format says NoWrap.</summary>
    internal static TextMetrics Schaetze(string text, IDWriteTextFormat format, float maxWidth, float maxHeight)
    {
        float zeichen = format.FontSize * (format.FontWeight >= FontWeight.SemiBold ? 0.56f : 0.52f);
        float zeile = format.FontSize * 1.33f, breite = 0;
        uint zeilen = 0;
        foreach (var absatz in text.Replace("\r", "").Split('\n'))
        {
            float x = 0;
            zeilen++;
            foreach (var wort in absatz.Split(' '))
            {
                float w = wort.Length * zeichen, mitRaum = x > 0 ? x + zeichen + w : w;
                if (x > 0 && mitRaum > maxWidth && format.WordWrapping != WordWrapping.NoWrap)
                {
                    breite = MathF.Max(breite, x);
                    zeilen++;
                    x = w;
                }
                else x = mitRaum;
            }
            breite = MathF.Max(breite, x);
        }
        // Left and Top always stay 0 here, whatever the format's alignment, whereas DirectWrite
        // shifts them by the alignment offset within the layout box.
        return new TextMetrics { Width = breite, WidthIncludingTrailingWhitespace = breite, Height = zeilen * zeile,
            LayoutWidth = maxWidth, LayoutHeight = maxHeight, LineCount = zeilen };
    }
}
