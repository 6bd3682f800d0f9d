// Stand-in for Vortice.WIC (the Windows Imaging Component bindings, not served off Windows): only the
// types and members the HUD calls. Decoding reads the picture's size from a PNG, JPEG, GIF or BMP header;
// the pixels themselves are not needed because drawing does nothing here.
using System.Buffers.Binary;
using Vortice.Mathematics;

namespace Vortice.WIC;

public enum DecodeOptions { CacheOnDemand, CacheOnLoad }

public static class PixelFormat
{
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}

public class IWICBitmapSource : IDisposable
{
    public SizeI Size { get; protected set; }
    public virtual void Dispose() { }
}

public class IWICStream : IDisposable
{
    internal readonly byte[] Daten;
    internal IWICStream(Stream quelle) { using var ms = new MemoryStream(); quelle.CopyTo(ms); Daten = ms.ToArray(); }
    public void Dispose() { }
}

public class IWICBitmapFrameDecode : IWICBitmapSource
{
    internal IWICBitmapFrameDecode(SizeI groesse) => Size = groesse;
}

public class IWICBitmapDecoder : IDisposable
{
    readonly SizeI _groesse;
    internal IWICBitmapDecoder(byte[] d) => _groesse = Groesse(d) ?? throw new NotSupportedException("WINCODEC_ERR_COMPONENTNOTFOUND");
    /// <summary>
    /// The index is ignored and every call gives a frame of the same size, whereas WIC fails for an
    /// index past the image's frame count.
    /// </summary>
    public IWICBitmapFrameDecode GetFrame(int index) => new(_groesse);
    public void Dispose() { }

    static SizeI? Groesse(byte[] d)
    {
        var s = d.AsSpan();
        if (s.Length >= 24 && s[..8].SequenceEqual("\x89PNG\r\n\x1a\n"u8.ToArray()))
            return new(BinaryPrimitives.ReadInt32BigEndian(s[16..]), BinaryPrimitives.ReadInt32BigEndian(s[20..]));
        if (s.Length >= 10 && (s[..6].SequenceEqual("GIF89a"u8) || s[..6].SequenceEqual("GIF87a"u8)))
            return new(BinaryPrimitives.ReadUInt16LittleEndian(s[6..]), BinaryPrimitives.ReadUInt16LittleEndian(s[8..]));
        if (s.Length >= 26 && s[0] == 'B' && s[1] == 'M')
            return new(BinaryPrimitives.ReadInt32LittleEndian(s[18..]), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(s[22..])));
        if (s.Length >= 4 && s[0] == 0xFF && s[1] == 0xD8)
        {
            // JPEG: Segmente bis zum ersten Start-of-Frame (C0..CF ohne C4, C8, CC) durchgehen.
            int i = 2;
            while (i + 9 < s.Length && s[i] == 0xFF)
            {
                byte m = s[i + 1];
                int len = BinaryPrimitives.ReadUInt16BigEndian(s[(i + 2)..]);
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    return new(BinaryPrimitives.ReadUInt16BigEndian(s[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(s[(i + 5)..]));
                i += 2 + len;
            }
        }
        return null;
    }
}

public class IWICFormatConverter : IWICBitmapSource
{
    /// <summary>
    /// Only the size is copied and the target pixel format is ignored, since no pixels are
    /// converted, unlike WIC's format converter.
    /// </summary>
    public void Initialize(IWICBitmapSource source, Guid dstFormat) => Size = source.Size;
}

public class IWICImagingFactory : IDisposable
{
    public IWICStream CreateStream(Stream stream) => new(stream);
    public IWICBitmapDecoder CreateDecoderFromStream(IWICStream stream, DecodeOptions options) => new(stream.Daten);
    public IWICFormatConverter CreateFormatConverter() => new();
    public void Dispose() { }
}
