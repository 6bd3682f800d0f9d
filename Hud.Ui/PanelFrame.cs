/*
 * Draws a panel housing: a rounded frame with a 46-pixel title row, a scrolling content column
 * below it, up to two header widgets at the right, and decorative effects. The constructor wraps
 * the given column in a ScrollView, and the header setters add widgets to Children or remove them.
 * Measure limits the scroll viewport to the space under the header, and Arrange places the header
 * widgets from the right edge leftwards. After PopStart, Draw runs a short scale pulse and flash,
 * then paints the frame and children, followed by a sliding gloss drop and flame ornaments.
 */
using System;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Das Panelgehäuse: Rahmen mit Titelzeile und Trennlinie, darunter der Inhalt in
/// einer eigenen Scrolle. <see cref="KopfRechts"/> für Symbole rechts in der
/// Titelzeile. <see cref="PopStart"/> setzen, falls ein Öffnen aufpoppen soll.
/// </summary>
public sealed class PanelFrame : Container
{
    public string Title;
    /// <summary>
    /// A negative value means no open animation, and Draw then uses dt = 999.
    /// </summary>
    public double PopStart = -1.0;   // Zeit des Öffnens; dann pulsiert das Gehäuse kurz
    readonly Column _content;
    readonly ScrollView _scroll;
    readonly System.Random _rnd = new();
    readonly Flammen _blitze;
    System.Numerics.Vector2[] _schlag = System.Array.Empty<System.Numerics.Vector2>();
    System.Numerics.Vector2[] _schlagAst = System.Array.Empty<System.Numerics.Vector2>();
    /// <summary>
    /// Starts at a value no valid PopStart can equal, because a flash only runs when PopStart ≥ 0,
    /// so the first flash always reseeds the generator.
    /// </summary>
    double _schlagFuer = -2;
    Widget? _kopfRechts;
    /// <summary>
    /// Gloss drop state: the trail points (at most 26), the position, the falling speed, the time
    /// of the last frame and the earliest start of the next drop; an empty trail means no drop is
    /// active.
    /// </summary>
    readonly System.Collections.Generic.List<System.Numerics.Vector2> _tropfSpur = new();
    float _tropfX, _tropfY, _tropfV;
    double _tropfZeit, _naechsterTropfen = 6;
    /// <summary>
    /// Reseeded from PopStart for each opening, so the same PopStart gives the same flash sequence.
    /// </summary>
    System.Random _stossRnd = new(1);

    const float HeaderH = 46, Radius = 16;

    /// <summary>Symbole rechts in der Titelzeile.</summary>
    public Widget? KopfRechts
    {
        get => _kopfRechts;
        // The previous widget is removed from Children before the new one is added, so repeated
        // assignments never leave two header widgets, and null only removes.
        set { if (_kopfRechts is not null) Children.Remove(_kopfRechts); _kopfRechts = value; if (value is not null) Children.Add(value); }
    }

    /// <summary>Weiteres Element in der Titelzeile, links neben <see cref="KopfRechts"/>.</summary>
    public Widget? Kopf2
    {
        get => _kopf2;
        set { if (_kopf2 is not null) Children.Remove(_kopf2); _kopf2 = value; if (value is not null) Children.Add(value); }
    }
    Widget? _kopf2;

    public PanelFrame(string title, Column content)
    {
        Title = title; _content = content;
        _content.Padding = 20;
        _scroll = new ScrollView(_content, 4000);
        Children.Add(_scroll);
        // Eigener Flammenschmuck je Panel: aus dem Titel wird ein stabiler Startwert gerechnet.
        int fs = 7;
        // Example seed: the title "A" gives (7·31 + 65) % 100000 = 282; the modulo keeps the
        // running value small enough not to overflow, and equal titles always get the same flame
        // pattern.
        foreach (char c in title) fs = (fs * 31 + c) % 100000;
        _blitze = new Flammen(fs, 6, 10f);
    }

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
    {
        // The viewport is the height under the header but at least 120, and the content is
        // measured with unlimited height so its full height is known.
        _scroll.ViewportHeight = MathF.Max(120, available.Height - HeaderH);
        _scroll.Measure(ctx, new System.Drawing.SizeF(available.Width, float.MaxValue));
        _kopfRechts?.Measure(ctx, available);
        _kopf2?.Measure(ctx, available);
        // The panel height is the header plus the content height, capped at the viewport. With 600
        // available the viewport is 554, so content of 900 gives 600 and content of 200 gives 246.
        Desired = new System.Drawing.SizeF(available.Width, HeaderH + MathF.Min(_content.Desired.Height, _scroll.ViewportHeight));
    }

    public override void Arrange(System.Drawing.RectangleF rect)
    {
        Bounds = rect;
        _scroll.Arrange(new System.Drawing.RectangleF(rect.X, rect.Y + HeaderH, rect.Width, rect.Height - HeaderH));
        // kx is a right-to-left cursor starting 20 pixels inside the edge; Kopf2 sits 12 pixels
        // left of KopfRechts, or at the margin if there is no KopfRechts, and both are centred
        // vertically in the header.
        float kx = rect.Right - 20;
        if (_kopfRechts is not null)
        {
            _kopfRechts.Arrange(new System.Drawing.RectangleF(kx - _kopfRechts.Desired.Width,
                rect.Y + (HeaderH - _kopfRechts.Desired.Height) / 2, _kopfRechts.Desired.Width, _kopfRechts.Desired.Height));
            kx -= _kopfRechts.Desired.Width + 12;
        }
        if (_kopf2 is not null)
            _kopf2.Arrange(new System.Drawing.RectangleF(kx - _kopf2.Desired.Width,
                rect.Y + (HeaderH - _kopf2.Desired.Height) / 2, _kopf2.Desired.Width, _kopf2.Desired.Height));
    }

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        // dt is the time in seconds since opening; without a PopStart it becomes 999, so both the
        // pulse window (0.16 s) and the flash window (0.26 s) stay closed.
        double dt = PopStart >= 0 ? ctx.Time - PopStart : 999;
        const double PopD = 0.26;
        bool blitze = Fx.Ambient && Fx.An("pop") && dt < PopD;
        bool puls = Fx.An("pop") && dt < 0.16;
        var vorher = ctx.Dc.Transform;
        if (puls)
        {
            float e = (float)(dt / 0.16);
            // The scale eases quadratically from 1.035 down to 1: at dt = 0.08, e = 0.5 and s = 1
            // + 0.035 · 0.25 ≈ 1.0088.
            float s = 1f + 0.035f * (1 - e) * (1 - e);
            float cx = Bounds.X + Bounds.Width / 2, cy = Bounds.Y + Bounds.Height / 2;
            // The panel centre is moved to the origin, scaled, moved back, and then the saved
            // transform is applied, so the panel grows about its own centre.
            ctx.Dc.Transform = System.Numerics.Matrix3x2.CreateTranslation(-cx, -cy)
                * System.Numerics.Matrix3x2.CreateScale(s)
                * System.Numerics.Matrix3x2.CreateTranslation(cx, cy) * vorher;
        }
        Fx.Aura(ctx, Bounds, Radius, ctx.Time);          // weicher Halo unter dem Rahmen
        ctx.FillRounded(Bounds, Radius, th.PanelBg);
        ctx.DrawRounded(Bounds, Radius, new Color4(th.Accent.R, th.Accent.G, th.Accent.B, 0.75f), 1.5f);
        if (puls || blitze)
        {
            // The outline fades linearly over the active window, which is 0.26 s while flashes run
            // and 0.16 s otherwise.
            float e = 1 - (float)(dt / (blitze ? PopD : 0.16));
            ctx.DrawRounded(Bounds, Radius, new Color4(th.Accent.R, th.Accent.G, th.Accent.B, 0.7f * e), 2.5f);
        }
        float akz = 0.65f + 0.35f * Fx.Pulse(ctx.Time, 2.2f);   // pulsierender Akzentbalken vor dem Titel
        ctx.FillRounded(new System.Drawing.RectangleF(Bounds.X + 20, Bounds.Y + 13, 5, 20), 2.5f,
                        new Color4(th.Accent.R, th.Accent.G, th.Accent.B, akz));

        ctx.DrawText(Title, FontRole.Title, new System.Drawing.RectangleF(Bounds.X + 34, Bounds.Y + 10, Bounds.Width - 54, 28), th.Text);
        ctx.FillRounded(new System.Drawing.RectangleF(Bounds.X + 1, Bounds.Y + HeaderH - 1, Bounds.Width - 2, 1), 0, th.Line);   // Oberlinie
        ctx.FillRounded(new System.Drawing.RectangleF(Bounds.X + Bounds.Width * 0.1f, Bounds.Y + HeaderH - 1.5f, Bounds.Width * 0.8f, 1.5f), 0.75f,
                        new Color4(th.Accent.R, th.Accent.G, th.Accent.B, 0.7f));                  // Titelzeilen-Grat

        // Children are drawn after the header so they lie above it, and they are still inside the
        // pulse transform.
        base.Draw(ctx);

        GlasTropfen(ctx);   // ein Glanztropfen gleitet die Frontseite hinab
        _blitze.Draw(ctx, Bounds, Radius);   // Flammenschmuck über dem Rahmen
        if (blitze) Blitzschlag(ctx, dt);

        // The saved transform is restored only when the pulse changed it.
        if (puls) ctx.Dc.Transform = vorher;
    }

    void Blitzschlag(UiContext ctx, double dt)
    {
        // The generator is rebuilt only when a new PopStart arrives; the seed is PopStart · 1000
        // cut to an int, so 2.5 s gives 2500.
        if (_schlagFuer != PopStart)
        {
            _schlagFuer = PopStart;
            _stossRnd = new System.Random((int)(PopStart * 1000));
        }
        // The progress runs from 0 to 1 over the 0.26-second flash window.
        Flammen.Stoss(ctx, Bounds, Radius, (float)(dt / 0.26), _stossRnd);
    }

    // Glanztropfen: erscheint an zufälliger Stelle knapp unter der Oberkante, rutscht mit
    // zunehmendem Tempo und leichtem Schlingern hinab und zieht eine kurze Spur. Unten
    // verschwindet er; der nächste folgt nach 8 bis 20 Sekunden. Nur einer gleichzeitig.
    void GlasTropfen(UiContext ctx)
    {
        // When the effect is off, the trail is cleared so that a drop does not resume halfway once
        // the effect is turned on again.
        if (!Fx.Ambient || !Fx.An("tropfen")) { _tropfSpur.Clear(); return; }
        double t = ctx.Time;
        // The step is capped at 0.05 s, so a long gap between frames, such as 2 s, moves the drop
        // only one small step instead of making it jump.
        float dtf = MathF.Min(0.05f, (float)(t - _tropfZeit));
        _tropfZeit = t;
        if (_tropfSpur.Count == 0 && t >= _naechsterTropfen)
        {
            // The start x lies between Bounds.X + 16 and the right edge − 16 (Radius 16, width
            // minus 32), away from the rounded corners.
            _tropfX = Bounds.X + Radius + (float)_rnd.NextDouble() * (Bounds.Width - 32);
            _tropfY = Bounds.Y + 6;
            _tropfV = 0;
            _tropfSpur.Add(new System.Numerics.Vector2(_tropfX, _tropfY));
        }
        if (_tropfSpur.Count == 0) return;
        // The speed grows by 55 px/s² up to 95 px/s, and the sideways wobble follows a sine of the
        // height at no more than 14 px/s.
        _tropfV = MathF.Min(_tropfV + 55f * dtf, 95f);
        _tropfY += _tropfV * dtf;
        _tropfX += MathF.Sin(_tropfY * 0.11f) * 14f * dtf;
        _tropfSpur.Add(new System.Numerics.Vector2(_tropfX, _tropfY));
        // Only the last 26 points are kept, so the trail stays short.
        if (_tropfSpur.Count > 26) _tropfSpur.RemoveAt(0);
        if (_tropfY > Bounds.Bottom - 6)
        {
            _tropfSpur.Clear();
            // The next drop follows after 8 to 20 seconds; the field starts at 6, so the first
            // drop can appear once ctx.Time reaches 6.
            _naechsterTropfen = t + 8 + _rnd.NextDouble() * 12;
            return;
        }
        // The clip keeps the trail and the drop inside the panel bounds.
        ctx.Dc.PushAxisAlignedClip(Bounds, Vortice.Direct2D1.AntialiasMode.PerPrimitive);
        var sp = ctx.Brush(new Color4(0.8f, 0.82f, 0.95f, 0.1f));
        int spn = _tropfSpur.Count;
        for (int i = 1; i < spn; i++)
            ctx.Dc.DrawLine(_tropfSpur[i - 1], _tropfSpur[i], sp, 1.6f);
        var el = new Vortice.Direct2D1.Ellipse(new System.Numerics.Vector2(_tropfX, _tropfY), 2f, 2.6f);
        ctx.Dc.FillEllipse(el, ctx.Brush(new Color4(0.85f, 0.87f, 0.98f, .3f)));
        ctx.Dc.PopAxisAlignedClip();
    }
}
