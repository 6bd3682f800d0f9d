/*
 * Draws into a window through a Direct2D HWND render target that is sized to the window and never
 * smaller than 1×1 pixel. RenderFrame follows the window size, draws one frame through the exposed
 * device context and, when a mirror window is set, copies the finished frame through CPU memory
 * into a second HWND render target. SpiegelSetzen and SpiegelEntfernen attach and drop that
 * mirror. Its two bitmaps are created lazily and discarded on resize.
 */
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Hud.Core;

/// <summary>Zeichnet in ein Fenster über ein Direct2D-HWND-Renderziel. Optional wird jedes Bild
/// zusätzlich in ein Spiegelfenster kopiert (für Aufnahmeprogramme, die das Overlay nicht sehen).</summary>
public sealed class Compositor : IDisposable
{
    private readonly IUiFenster _fenster;
    private readonly ID2D1HwndRenderTarget _ziel;
    /// <summary>
    /// Premultiplied BGRA is shared by both targets and every bitmap, so the mirror copy needs no
    /// pixel conversion.
    /// </summary>
    private static readonly Vortice.DCommon.PixelFormat Format32 = new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
    /// <summary>
    /// The size last applied to the targets; RenderFrame compares against it to detect a resize.
    /// </summary>
    private int _breite, _hoehe;

    private ID2D1HwndRenderTarget? _spiegel;
    /// <summary>
    /// A CPU-readable copy in the main context, plus its counterpart owned by the mirror target.
    /// </summary>
    private ID2D1Bitmap1? _kopie;
    private ID2D1Bitmap? _spiegelBild;

    public ID2D1Factory1 D2dFactory { get; }
    public IDWriteFactory DWriteFactory { get; }
    public ID2D1DeviceContext D2dContext { get; }

    public Compositor(IUiFenster fenster)
    {
        _fenster = fenster;
        // A single-threaded factory does no locking, so all drawing must stay on one thread.
        D2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.SingleThreaded);
        DWriteFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
        // Clamped to 1, so a zero-sized window still gives a non-zero pixel size.
        _breite = Math.Max(1, fenster.Width);
        _hoehe = Math.Max(1, fenster.Height);
        _ziel = ErzeugeZiel(fenster.Hwnd, _breite, _hoehe);
        D2dContext = _ziel.QueryInterface<ID2D1DeviceContext>();
    }

    /// <summary>
    /// Immediately makes EndDraw present without waiting for the display refresh.
    /// </summary>
    private ID2D1HwndRenderTarget ErzeugeZiel(IntPtr hwnd, int w, int h)
        => D2dFactory.CreateHwndRenderTarget(new RenderTargetProperties(Format32),
            new HwndRenderTargetProperties { Hwnd = hwnd, PixelSize = new SizeI(w, h), PresentOptions = PresentOptions.Immediately });

    /// <summary>Ein Bild: Größe nachführen, BeginDraw, optional transparent löschen, zeichnen, EndDraw.</summary>
    public void RenderFrame(Action<ID2D1DeviceContext> draw, bool clear)
    {
        int w = Math.Max(1, _fenster.Width), h = Math.Max(1, _fenster.Height);
        // On resize both targets follow, and both mirror bitmaps are dropped so Spiegeln recreates
        // them at the new size.
        if (w != _breite || h != _hoehe)
        {
            _breite = w; _hoehe = h;
            _ziel.Resize(new SizeI(w, h));
            _kopie?.Dispose(); _kopie = null;
            _spiegel?.Resize(new SizeI(w, h));
            _spiegelBild?.Dispose(); _spiegelBild = null;
        }
        D2dContext.BeginDraw();
        // Clearing to alpha 0 leaves undrawn areas fully transparent.
        if (clear) D2dContext.Clear(new Color4(0, 0, 0, 0));
        draw(D2dContext);
        D2dContext.EndDraw();
        // Mirrors after EndDraw so the copy holds the finished frame.
        if (_spiegel is not null) Spiegeln();
    }

    /// <summary>Kopiert das fertige Bild über den Hauptspeicher ins Spiegelfenster (die beiden
    /// Renderziele teilen kein Gerät).</summary>
    private void Spiegeln()
    {
        var groesse = new SizeI(_breite, _hoehe);
        // CpuRead together with CannotDraw is what allows Map; Map does not work on a drawable
        // bitmap.
        _kopie ??= D2dContext.CreateBitmap(groesse, new BitmapProperties1(Format32, BitmapOptions.CannotDraw | BitmapOptions.CpuRead));
        _kopie.CopyFromRenderTarget(D2dContext);
        var karte = _kopie.Map(MapOptions.Read);
        // Created once from the first mapped pixels; later frames only copy new pixels in, using
        // Pitch as the row stride.
        _spiegelBild ??= _spiegel!.CreateBitmap(groesse, karte.Bits, karte.Pitch, new BitmapProperties(Format32));
        _spiegelBild.CopyFromMemory(karte.Bits, karte.Pitch);
        _kopie.Unmap();
        _spiegel!.BeginDraw();
        // Opaque black replaces the transparent background, since the mirror window shows no
        // desktop behind it.
        _spiegel.Clear(new Color4(0, 0, 0, 1));
        _spiegel.DrawBitmap(_spiegelBild, new Rect(0, 0, _breite, _hoehe), 1f, BitmapInterpolationMode.Linear, new Rect(0, 0, _breite, _hoehe));
        _spiegel.EndDraw();
    }

    /// <summary>Setzt (oder ersetzt) das Spiegelfenster. false, wenn sein Renderziel nicht entsteht.</summary>
    public bool SpiegelSetzen(IntPtr hwnd)
    {
        // Any old mirror is released first; if creation fails, _spiegel stays null and RenderFrame
        // skips mirroring.
        SpiegelEntfernen();
        try
        {
            _spiegel = ErzeugeZiel(hwnd, _breite, _hoehe);
            return true;
        }
        catch
        {
            _spiegel = null;
            return false;
        }
    }

    public void SpiegelEntfernen()
    {
        _spiegelBild?.Dispose(); _spiegelBild = null;
        _spiegel?.Dispose(); _spiegel = null;
    }

    public void Dispose()
    {
        // The mirror goes first, then the copy bitmap, context and factories.
        SpiegelEntfernen();
        _kopie?.Dispose();
        D2dContext.Dispose();
        DWriteFactory.Dispose();
        D2dFactory.Dispose();
    }
}
