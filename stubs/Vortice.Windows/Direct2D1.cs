// Stand-in for Vortice.Direct2D1 (the Windows Direct2D bindings, not served off Windows): only the
// types and members the HUD calls. Drawing does nothing, except text: every DrawText is kept with its
// rectangle mapped through the current Transform into window pixels. With HUD_BILD=<file>, each EndDraw
// whose texts differ from the previous frame's appends "--- Bild N" and one "[x,y,w,h] text" line per text.
using System.Drawing;
using System.Numerics;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType { SingleThreaded, MultiThreaded }
public enum FigureBegin { Filled, Hollow }
public enum FigureEnd { Open, Closed }
public enum BitmapInterpolationMode { NearestNeighbor, Linear }
public enum AntialiasMode { PerPrimitive, Aliased }
public enum CapStyle { Flat, Square, Round, Triangle }
public enum LineJoin { Miter, Bevel, Round, MiterOrBevel }
public enum DashStyle { Solid, Dash, Dot, DashDot, DashDotDot, Custom }
public enum ExtendMode { Clamp, Wrap, Mirror }
public enum ArcSize { Small, Large }
public enum SweepDirection { CounterClockwise, Clockwise }
public enum LayerOptions1 { None }
public enum PresentOptions { None, RetainContents, Immediately }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }
public enum MapOptions { None, Read }

public struct Ellipse
{
    public Vector2 Point; public float RadiusX, RadiusY;
    public Ellipse(in Vector2 center, float radiusX, float radiusY) { Point = center; RadiusX = radiusX; RadiusY = radiusY; }
}

public struct RoundedRectangle
{
    public RectangleF Rect; public float RadiusX, RadiusY;
    public RoundedRectangle(RectangleF rect, float radiusX, float radiusY) { Rect = rect; RadiusX = radiusX; RadiusY = radiusY; }
}

public struct GradientStop { public float Position; public Color4 Color; }

public struct BezierSegment
{
    public Vector2 Point1, Point2, Point3;
    public BezierSegment(Vector2 point1, Vector2 point2, Vector2 point3) { Point1 = point1; Point2 = point2; Point3 = point3; }
}

public struct QuadraticBezierSegment { public Vector2 Point1, Point2; }

public struct ArcSegment
{
    public Vector2 Point; public Vortice.Mathematics.Size Size; public float RotationAngle;
    public SweepDirection SweepDirection; public ArcSize ArcSize;
    public ArcSegment(Vector2 point, Vortice.Mathematics.Size size, float rotationAngle, SweepDirection sweepDirection, ArcSize arcSize)
    { Point = point; Size = size; RotationAngle = rotationAngle; SweepDirection = sweepDirection; ArcSize = arcSize; }
}

public struct StrokeStyleProperties
{
    public CapStyle StartCap, EndCap, DashCap; public LineJoin LineJoin; public float MiterLimit; public DashStyle DashStyle; public float DashOffset;
}

public struct LinearGradientBrushProperties { public Vector2 StartPoint, EndPoint; }
public struct RadialGradientBrushProperties { public Vector2 Center, GradientOriginOffset; public float RadiusX, RadiusY; }

public struct BitmapBrushProperties
{
    public ExtendMode ExtendModeX, ExtendModeY; public BitmapInterpolationMode InterpolationMode;
    public BitmapBrushProperties(ExtendMode extendModeX, ExtendMode extendModeY, BitmapInterpolationMode interpolationMode)
    { ExtendModeX = extendModeX; ExtendModeY = extendModeY; InterpolationMode = interpolationMode; }
}

public struct LayerParameters1
{
    public RawRectF ContentBounds; public ID2D1Geometry? GeometricMask; public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform; public float Opacity; public ID2D1Brush? OpacityBrush; public LayerOptions1 LayerOptions;
}

public struct RenderTargetProperties
{
    public Vortice.DCommon.PixelFormat PixelFormat;
    public RenderTargetProperties(Vortice.DCommon.PixelFormat pixelFormat) => PixelFormat = pixelFormat;
}

public struct HwndRenderTargetProperties { public IntPtr Hwnd; public SizeI PixelSize; public PresentOptions PresentOptions; }

public struct BitmapProperties
{
    public Vortice.DCommon.PixelFormat PixelFormat;
    public BitmapProperties(Vortice.DCommon.PixelFormat pixelFormat) => PixelFormat = pixelFormat;
}

public struct BitmapProperties1
{
    public Vortice.DCommon.PixelFormat PixelFormat; public BitmapOptions BitmapOptions;
    public BitmapProperties1(Vortice.DCommon.PixelFormat pixelFormat, BitmapOptions bitmapOptions) { PixelFormat = pixelFormat; BitmapOptions = bitmapOptions; }
}

public struct MappedRect { public uint Pitch; public IntPtr Bits; }

/// <summary>Base of every Direct2D object: a disposable reference type.</summary>
public class ID2D1Resource : IDisposable
{
    public T QueryInterface<T>() where T : class => this as T ?? throw new InvalidCastException(typeof(T).Name);
    public virtual void Dispose() { }
}

public class ID2D1Brush : ID2D1Resource { public float Opacity { get; set; } = 1f; public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity; }
public class ID2D1SolidColorBrush : ID2D1Brush { public Color4 Color { get; set; } }
public class ID2D1LinearGradientBrush : ID2D1Brush { public Vector2 StartPoint { get; set; } public Vector2 EndPoint { get; set; } }
public class ID2D1RadialGradientBrush : ID2D1Brush
{
    public Vector2 Center { get; set; } public float RadiusX { get; set; } public float RadiusY { get; set; }
}
public class ID2D1BitmapBrush : ID2D1Brush { }
public class ID2D1GradientStopCollection : ID2D1Resource { }
public class ID2D1StrokeStyle : ID2D1Resource { }
public class ID2D1Layer : ID2D1Resource { }

public class ID2D1Bitmap : ID2D1Resource
{
    public Vortice.Mathematics.Size Size { get; internal init; }
    public SizeI PixelSize => new((int)Size.Width, (int)Size.Height);
    /// <summary>
    /// Both copy methods do nothing here, so the bitmap never holds pixels, whereas Direct2D copies
    /// the render target's or the memory's contents into it.
    /// </summary>
    public void CopyFromRenderTarget(ID2D1RenderTarget renderTarget) { }
    public void CopyFromMemory(IntPtr data, uint pitch) { }
}

public class ID2D1Bitmap1 : ID2D1Bitmap
{
    byte[]? _pixel;
    System.Runtime.InteropServices.GCHandle _halt;
    /// <summary>
    /// Map ignores its options and returns a pinned managed buffer with rows of exactly width × 4
    /// bytes, which it keeps across calls. No drawing ever reaches that buffer, so it holds zeros
    /// unless a caller wrote into it. Direct2D instead maps the bitmap's real pixels, and its rows
    /// may be longer than width × 4.
    /// </summary>
    public MappedRect Map(MapOptions options)
    {
        _pixel ??= new byte[PixelSize.Width * PixelSize.Height * 4];
        _halt = System.Runtime.InteropServices.GCHandle.Alloc(_pixel, System.Runtime.InteropServices.GCHandleType.Pinned);
        return new MappedRect { Pitch = (uint)PixelSize.Width * 4, Bits = _halt.AddrOfPinnedObject() };
    }
    public void Unmap() { if (_halt.IsAllocated) _halt.Free(); }
}

public class ID2D1Geometry : ID2D1Resource { }
public class ID2D1EllipseGeometry : ID2D1Geometry { }
public class ID2D1RectangleGeometry : ID2D1Geometry { }
public class ID2D1RoundedRectangleGeometry : ID2D1Geometry { }
public class ID2D1PathGeometry : ID2D1Geometry { public ID2D1GeometrySink Open() => new(); }

/// <summary>Receives a path figure by figure; virtual so that a caller can record what a path parser writes.</summary>
public class ID2D1GeometrySink : ID2D1Resource
{
    public virtual void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { }
    public virtual void AddLine(Vector2 point) { }
    public virtual void AddBezier(BezierSegment bezier) { }
    public virtual void AddQuadraticBezier(QuadraticBezierSegment bezier) { }
    public virtual void AddArc(ArcSegment arc) { }
    public virtual void EndFigure(FigureEnd figureEnd) { }
    public virtual void Close() { }
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType) where T : ID2D1Factory1, new() => new();
}

public class ID2D1Factory1 : ID2D1Resource
{
    public ID2D1PathGeometry CreatePathGeometry() => new();
    /// <summary>
    /// These creators ignore their arguments and return empty geometries, whereas in Direct2D the
    /// geometry holds the ellipse, rectangle or stroke it was built from.
    /// </summary>
    public ID2D1EllipseGeometry CreateEllipseGeometry(Ellipse ellipse) => new();
    public ID2D1RectangleGeometry CreateRectangleGeometry(RectangleF rectangle) => new();
    public ID2D1RoundedRectangleGeometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle) => new();
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null) => new();
    public ID2D1HwndRenderTarget CreateHwndRenderTarget(RenderTargetProperties properties, HwndRenderTargetProperties hwndProperties)
        => new() { PixelSize = hwndProperties.PixelSize };
}

/// <summary>Keeps the texts of the frame being drawn; see the file's head.</summary>
public class ID2D1RenderTarget : ID2D1Resource
{
    static readonly object Datei = new();
    static int _bildNr;

    List<(Rectangle Rechteck, string Text)> _texte = [];
    List<(Rectangle Rechteck, string Text)> _vorige = [];

    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    /// <summary>Texts of the last finished frame, in window pixels (for tests in-process).</summary>
    public IReadOnlyList<(Rectangle Rechteck, string Text)> LetzteTexte => _vorige;

    /// <summary>
    /// Here BeginDraw resets Transform to identity, whereas Direct2D keeps a transform that was set
    /// before BeginDraw. A caller that sets Transform before BeginDraw therefore finds it reset in
    /// this stub.
    /// </summary>
    public void BeginDraw() { _texte = []; Transform = Matrix3x2.Identity; }
    public void Clear(Color4? clearColor) { }

    public void EndDraw()
    {
        var neu = _texte;
        bool gleich = neu.SequenceEqual(_vorige);
        _vorige = neu;
        if (gleich || Environment.GetEnvironmentVariable("HUD_BILD") is not { Length: > 0 } pfad) return;
        var sb = new System.Text.StringBuilder();
        lock (Datei)
        {
            sb.Append("--- Bild ").Append(++_bildNr).Append('\n');
            foreach (var (r, t) in neu)
                sb.Append($"[{r.X},{r.Y},{r.Width},{r.Height}] ").Append(t.Replace("\r", "").Replace("\n", "\\n")).Append('\n');
            File.AppendAllText(pfad, sb.ToString());
        }
    }

    public ID2D1SolidColorBrush CreateSolidColorBrush(in Color4 color) => new() { Color = color };
    public ID2D1BitmapBrush CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties properties) => new();
    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops) => new();
    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties, ID2D1GradientStopCollection stops)
        => new() { StartPoint = properties.StartPoint, EndPoint = properties.EndPoint };
    public ID2D1RadialGradientBrush CreateRadialGradientBrush(RadialGradientBrushProperties properties, ID2D1GradientStopCollection stops)
        => new() { Center = properties.Center, RadiusX = properties.RadiusX, RadiusY = properties.RadiusY };
    /// <summary>
    /// Both bitmap creators keep only the size and ignore the source pixels, the pitch and the
    /// pixel format.
    /// </summary>
    public ID2D1Bitmap CreateBitmapFromWicBitmap(Vortice.WIC.IWICBitmapSource source)
        => new() { Size = new(source.Size.Width, source.Size.Height) };
    public ID2D1Bitmap CreateBitmap(SizeI size, IntPtr source, uint pitch, BitmapProperties properties) => new() { Size = new(size.Width, size.Height) };

    public void DrawText(string text, IDWriteTextFormat format, Rect layoutRect, ID2D1Brush brush)
    {
        // Direct2D places the glyphs inside this box according to the format's alignment, but the
        // stub records the box itself. A centred or right-aligned text is therefore logged at the
        // box's position and size, not at the glyphs'.
        var r = new RectangleF(layoutRect.X, layoutRect.Y, layoutRect.Width, layoutRect.Height);
        // Ein unbegrenztes Layout-Rechteck bekommt die geschätzte Textgröße.
        if (r.Width > 100000 || r.Height > 100000)
        {
            var m = IDWriteTextLayout.Schaetze(text, format, r.Width, r.Height);
            r.Size = new SizeF(MathF.Min(r.Width, m.Width), MathF.Min(r.Height, m.Height));
        }
        _texte.Add((InPixel(r), text));
    }

    Rectangle InPixel(RectangleF r)
    {
        var t = Transform;
        Span<Vector2> ecken = [Vector2.Transform(new(r.Left, r.Top), t), Vector2.Transform(new(r.Right, r.Top), t),
                               Vector2.Transform(new(r.Left, r.Bottom), t), Vector2.Transform(new(r.Right, r.Bottom), t)];
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (var e in ecken) { x0 = MathF.Min(x0, e.X); y0 = MathF.Min(y0, e.Y); x1 = MathF.Max(x1, e.X); y1 = MathF.Max(y1, e.Y); }
        return new Rectangle((int)MathF.Round(x0), (int)MathF.Round(y0), (int)MathF.Round(x1 - x0), (int)MathF.Round(y1 - y0));
    }

    public void DrawBitmap(ID2D1Bitmap bitmap, Rect destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode, Rect sourceRectangle) { }
    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth) { }
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle = null) { }
    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth) { }
    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle = null) { }
    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) { }
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) { }
    public void FillRectangle(RawRectF rect, ID2D1Brush brush) { }
    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) { }
    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode) { }
    public void PopAxisAlignedClip() { }
}

public class ID2D1DeviceContext : ID2D1RenderTarget
{
    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) { }
    public void PopLayer() { }
    public ID2D1Bitmap1 CreateBitmap(SizeI size, BitmapProperties1 properties) => new() { Size = new(size.Width, size.Height) };
}

/// <summary>Render target of a window. (On Windows it answers QueryInterface for ID2D1DeviceContext;
/// here it is one.)</summary>
public class ID2D1HwndRenderTarget : ID2D1DeviceContext
{
    public SizeI PixelSize { get; internal set; }
    internal ID2D1HwndRenderTarget() { }
    public void Resize(SizeI pixelSize) => PixelSize = pixelSize;
}
