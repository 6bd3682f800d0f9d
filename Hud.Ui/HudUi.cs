/*
 * Supplies Direct2D drawing and mouse routing for the HUD widgets. UiContext wraps the device
 * context, caching one solid brush per packed ARGB colour and one text format per font role, and
 * offers text and rounded-rectangle helpers. UiRoot subscribes to the window's mouse events and
 * divides pixel coordinates by Scale. It hit-tests the children from last to first and tracks a
 * hovered and a pressed widget, sending moves, presses, drags, wheel turns and clicks to them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using GeoPoint = System.Drawing.PointF;


namespace Hud.Ui;

public sealed class UiContext : IDisposable
{
    public ID2D1DeviceContext Dc { get; }
    public ID2D1Factory1 D2dFactory { get; }
    public IDWriteFactory DWrite { get; }
    public Theme Theme => Theme.Current;
    public ImageStore Images { get; }
    public double Time;
    public float Scale = 1f;

    /// <summary>
    /// Brushes are created on first use and kept until Dispose.
    /// </summary>
    private readonly Dictionary<uint, ID2D1SolidColorBrush> _brushes = [];
    private readonly Dictionary<FontRole, IDWriteTextFormat> _formats = [];

    public UiContext(ID2D1DeviceContext dc, ID2D1Factory1 d2dFactory, IDWriteFactory dwrite)
    {
        Dc = dc;
        D2dFactory = d2dFactory;
        DWrite = dwrite;
        Images = new ImageStore(dc);
        // All four roles are filled here, so Format and the text helpers find every role defined
        // in this constructor.
        _formats[FontRole.Title] = dwrite.CreateTextFormat("Segoe UI", FontWeight.SemiBold, FontStyle.Normal, FontStretch.Normal, 20);
        _formats[FontRole.Body] = dwrite.CreateTextFormat("Segoe UI", FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, 14);
        _formats[FontRole.Small] = dwrite.CreateTextFormat("Segoe UI", FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, 12);
        _formats[FontRole.Value] = dwrite.CreateTextFormat("Segoe UI", FontWeight.Bold, FontStyle.Normal, FontStretch.Normal, 22);
    }

    public IDWriteTextFormat Format(FontRole role) => _formats[role];

    public ID2D1SolidColorBrush Brush(in Color4 c)
    {
        // Each channel is truncated to 8 bits, so colours that differ by less than 1/255 share a
        // brush. For example, (R 0.5, G 0, B 1, A 1) packs to 0xFF7F00FF, because 0.5 × 255 =
        // 127.5 truncates to 127.
        uint key = ((uint)(c.A * 255) << 24) | ((uint)(c.R * 255) << 16) | ((uint)(c.G * 255) << 8) | (uint)(c.B * 255);
        if (!_brushes.TryGetValue(key, out var b)) _brushes[key] = b = Dc.CreateSolidColorBrush(c);
        return b;
    }

    public System.Drawing.SizeF MeasureText(string text, FontRole role, float maxWidth = float.MaxValue)
    {
        // Height is unbounded, so the returned height is the wrapped text's full height. The
        // default maxWidth means the text does not wrap.
        using var l = DWrite.CreateTextLayout(text, _formats[role], maxWidth, float.MaxValue);
        var m = l.Metrics;
        return new System.Drawing.SizeF(m.Width, m.Height);
    }

    public void DrawText(string text, FontRole role, System.Drawing.RectangleF rect, in Color4 color)
        => Dc.DrawText(text, _formats[role], new Rect(rect.X, rect.Y, rect.Width, rect.Height), Brush(color));

    public void FillRounded(System.Drawing.RectangleF rect, float radius, in Color4 color)
        => Dc.FillRoundedRectangle(new RoundedRectangle(rect, radius, radius), Brush(color));

    public void DrawRounded(System.Drawing.RectangleF rect, float radius, in Color4 color, float width = 1f)
        => Dc.DrawRoundedRectangle(new RoundedRectangle(rect, radius, radius), Brush(color), width);

    /// <summary>
    /// Only the caches and images are released; the device context and factories passed in are not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        Images.Dispose();
        foreach (var b in _brushes.Values) b.Dispose();
        foreach (var f in _formats.Values) f.Dispose();
        _brushes.Clear();
        _formats.Clear();
    }
}

/// <summary>Hit-testet Mausereignisse gegen die Widget-Bäume. Koordinaten im DIP-Raum
/// des Zeichnens, geteilt durch <see cref="Scale"/>.</summary>
public sealed class UiRoot
{
    public List<Widget> Children { get; } = [];
    public float Scale = 1f;
    private Widget? _hovered, _pressed;

    public UiRoot(Hud.Core.IUiFenster window)
    {
        window.MouseMoved += OnMove;
        window.MouseDown += OnDown;
        window.MouseUp += OnUp;
        window.MouseWheel += OnWheel;
        window.ClickThroughChanged += _ => ClearMouseState();
    }

    /// <summary>Oberster Treffer unter den Kindern, von hinten nach vorne geprüft.</summary>
    private Widget? Hit(float px, float py)
    {
        var p = new GeoPoint(px / Scale, py / Scale);
        // Children are drawn first to last, so the last child is on top and is tested first.
        for (int i = Children.Count - 1; i >= 0; i--)
            if (Children[i].HitTest(p.X, p.Y) is { } h) return h;
        return null;
    }

    private void OnWheel(int px, int py, float delta)
    {
        var p = new GeoPoint(px / Scale, py / Scale);
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            // Wheel events use their own hit test, and only the first widget that claims them
            // receives the turn.
            if (Children[i].HitTestWheel(p.X, p.Y) is { } h)
            {
                h.OnWheel(p.X, p.Y, delta);
                return;
            }
        }
    }

    private void OnMove(int x, int y)
    {
        // While a widget is held, every move goes to it as a drag, and hover is not updated until
        // release.
        if (_pressed is { } p) { p.OnDrag(x / Scale, y / Scale); return; }
        var h = Hit(x, y);
        h?.OnHover(x / Scale, y / Scale);
        // OnHover fires on every move, but the Hovered flags change only when the widget under the
        // cursor changes.
        if (ReferenceEquals(h, _hovered)) return;
        if (_hovered is not null) _hovered.Hovered = false;
        _hovered = h;
        if (_hovered is not null) _hovered.Hovered = true;
    }

    private void OnDown(int x, int y)
    {
        _pressed = Hit(x, y);
        if (_pressed is not null) { _pressed.Pressed = true; _pressed.OnPress(x / Scale, y / Scale); }
        else LeerFlaecheGedrueckt?.Invoke(x / Scale, y / Scale);
    }

    private void OnUp(int x, int y)
    {
        var p = _pressed;
        _pressed = null;
        if (p is null) return;
        p.Pressed = false;
        // The click fires only when the release lands on the same widget that was pressed;
        // releasing elsewhere just clears Pressed.
        if (ReferenceEquals(p, Hit(x, y))) p.OnClick();
    }

    /// <summary>Setzt beim Wechsel des Durchklick-Zustands Hover- und Druck-Zustand zurück.</summary>
    private void ClearMouseState()
    {
        // This prevents widgets from staying flagged as hovered or pressed when the click-through
        // state changes.
        if (_hovered is not null) _hovered.Hovered = false;
        if (_pressed is not null) _pressed.Pressed = false;
        _hovered = _pressed = null;
    }

    /// <summary>Aufgerufen bei Klick auf leere Fläche.</summary>
    public Func<float, float, bool>? LeerFlaecheGedrueckt;

    public void Draw(UiContext ctx)
    {
        foreach (var c in Children) c.Draw(ctx);
    }
}
