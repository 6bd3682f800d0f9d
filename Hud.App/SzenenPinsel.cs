/*
 * Caches Direct2D brushes for one device context and discards them all when a different context
 * shows up. Each public method first calls Pruefe, then reuses or creates its brush. It then
 * overwrites the per-call properties, such as color, points, radii and opacity. A returned brush
 * therefore reflects only the latest call.
 */
using System.Collections.Generic;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>Pinsel für die Szene; werden bei neuem Gerätekontext neu angelegt.</summary>
internal sealed class SzenenPinsel
{
    private ID2D1DeviceContext _dc;

    private ID2D1SolidColorBrush _solid;

    /// <summary>
    /// Keyed by array identity. Reusing one stops array reuses its brush, while a new array with
    /// equal contents gets its own entry.
    /// </summary>
    private readonly Dictionary<GradientStop[], ID2D1LinearGradientBrush> _linear = new Dictionary<GradientStop[], ID2D1LinearGradientBrush>();

    private readonly Dictionary<GradientStop[], ID2D1RadialGradientBrush> _radial = new Dictionary<GradientStop[], ID2D1RadialGradientBrush>();

    private void Pruefe(Hud.Ui.UiContext ctx)
    {
        // A changed context leaves every cached brush unusable, so all are disposed and the caches
        // emptied before _dc is updated.
        if (_dc != ctx.Dc)
        {
            foreach (ID2D1LinearGradientBrush value in _linear.Values)
            {
                value.Dispose();
            }
            foreach (ID2D1RadialGradientBrush value2 in _radial.Values)
            {
                value2.Dispose();
            }
            _linear.Clear();
            _radial.Clear();
            _solid?.Dispose();
            _solid = null;
            _dc = ctx.Dc;
        }
    }

    public ID2D1SolidColorBrush Voll(Hud.Ui.UiContext ctx, in Color4 farbe)
    {
        Pruefe(ctx);
        if (_solid == null)
        {
            // A single solid brush serves all colors. Each call recolors it, so a brush obtained
            // earlier also shows the new color.
            _solid = ctx.Dc.CreateSolidColorBrush(farbe);
        }
        _solid.Color = farbe;
        return _solid;
    }

    public ID2D1LinearGradientBrush Linear(Hud.Ui.UiContext ctx, GradientStop[] stops, System.Numerics.Vector2 von, System.Numerics.Vector2 bis, float opacity = 1f)
    {
        Pruefe(ctx);
        if (!_linear.TryGetValue(stops, out var value))
        {
            using var value2 = ctx.Dc.CreateGradientStopCollection(stops);
            // Created with default properties; start, end and opacity are set below on every call.
            value = (_linear[stops] = ctx.Dc.CreateLinearGradientBrush(default(LinearGradientBrushProperties), value2));
        }
        value.StartPoint = von;
        value.EndPoint = bis;
        value.Opacity = opacity;
        return value;
    }

    public ID2D1RadialGradientBrush Radial(Hud.Ui.UiContext ctx, GradientStop[] stops, System.Numerics.Vector2 mitte, float rx, float ry, float opacity = 1f)
    {
        Pruefe(ctx);
        if (!_radial.TryGetValue(stops, out var value))
        {
            using var value2 = ctx.Dc.CreateGradientStopCollection(stops);
            value = (_radial[stops] = ctx.Dc.CreateRadialGradientBrush(default(RadialGradientBrushProperties), value2));
        }
        value.Center = mitte;
        value.RadiusX = rx;
        value.RadiusY = ry;
        value.Opacity = opacity;
        return value;
    }

    public void Glow(Hud.Ui.UiContext ctx, GradientStop[] stops, System.Numerics.Vector2 mitte, float rx, float ry, float opacity)
    {
        // Skips nearly invisible glows: opacity at or below 0.003, or a radius under half a pixel,
        // draws nothing.
        if (!(opacity <= 0.003f) && !(rx < 0.5f) && !(ry < 0.5f))
        {
            ctx.Dc.FillEllipse(new Ellipse(in mitte, rx, ry), Radial(ctx, stops, mitte, rx, ry, opacity));
        }
    }

    /// <summary>
    /// Produces one stop per tuple, in the given order.
    /// </summary>
    public static GradientStop[] Stops(params (float Position, uint Hex, float Alpha)[] s)
    {
        GradientStop[] stops = new GradientStop[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            stops[i] = new GradientStop
            {
                Position = s[i].Position,
                Color = Hud.Ui.Theme.FromHex(s[i].Hex, s[i].Alpha)
            };
        }
        return stops;
    }
}
