/*
 * Stacks the non-team toasts of the shared ToastCenter as cards with a close icon, adds a
 * countdown line and bar where one is set, and optionally lets the whole stack be dragged. Draw
 * rebuilds _closeRects each frame, HitTest reads them to pick a toast into _pendingClose, and
 * OnClick drops that toast, so the rectangles always come from the last drawn frame. OnPress
 * stores the grab offset. OnDrag reports the new top-left through Verschoben, but only while
 * Verschiebbar is set and the press did not land on a close icon.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

public sealed class ToastHost : Widget
{
    private const float CardW = 400f, PadX = 14f, PadY = 10f, IconS = 18f, CloseS = 16f, Gap = 8f;

    private readonly ToastCenter _center;
    /// <summary>
    /// Holds the id of the toast whose close icon was hit last. 0 means none, which works because
    /// ToastCenter ids start at 1.
    /// </summary>
    private int _pendingClose;

    /// <summary>
    /// Lässt die Meldungsliste ziehen; ist sie leer, steht dann ein Platzhalter da.
    /// </summary>
    public bool Verschiebbar;

    /// <summary>Gibt die neue linke obere Ecke weiter, wenn gezogen wurde.</summary>
    public System.Action<float, float>? Verschoben;

    private float _greifDx, _greifDy;

    public ToastHost(ToastCenter center) => _center = center;

    public override bool Interactive => true;

    public override void OnPress(float x, float y)
    {
        // Keeps the grabbed point under the pointer while dragging.
        _greifDx = x - Bounds.X;
        _greifDy = y - Bounds.Y;
    }

    public override void OnDrag(float x, float y)
    {
        if (Verschiebbar && _pendingClose == 0) Verschoben?.Invoke(x - _greifDx, y - _greifDy);
    }
    private readonly List<(RectangleF Rect, int Id)> _closeRects = new();

    public override void Measure(UiContext ctx, SizeF available)
    {
        float h = 0;
        foreach (var t in Kleine()) h += CardHeight(ctx, t) + 8;
        // Leer, aber verschiebbar: eine Leiste, an der man die Karte greift und abzieht
        if (h == 0 && Verschiebbar) h = 48;
        // Each card adds its height plus 8, and the last gap is taken off. The empty movable strip
        // of 48 thus becomes 40, the placeholder's height.
        Desired = new SizeF(CardW, MathF.Max(0, h - 8));
    }

    private static (Color4 Color, string Icon) Stil(Theme t, ToastLevel l) => l switch
    {
        ToastLevel.Warn => (t.Warn, "alert"),
        ToastLevel.Error => (t.Bad, "close"),
        ToastLevel.Success => (t.Good, "check"),
        ToastLevel.Team => (t.Accent2, "chat"),
        _ => (t.Accent, "spark"),
    };

    /// <summary>
    /// Was auf die kleinen Meldungen soll: die Teamnachricht hat eine eigene, größere Karte.
    /// </summary>
    private IEnumerable<Toast> Kleine() => _center.Items.Where(x => x.Level != ToastLevel.Team);

    private float CardHeight(UiContext ctx, Toast t)
    {
        const float innen = 320; // Text-Wickelbreite in Designpunkten
        var size = ctx.MeasureText(t.Text, FontRole.Body, innen);
        float countdown = t.CountdownTo != 0 ? 16 : 0;
        // For example, text 36 tall with a countdown gives 36 + 20 + 16 = 72, and short text still
        // reserves 18.
        return MathF.Max(size.Height, 18) + 20 + countdown;
    }

    public override void Draw(UiContext ctx)
    {
        _closeRects.Clear();
        var t = ctx.Theme;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        float y = Bounds.Y;
        if (Verschiebbar)
        {
            ctx.DrawRounded(RectangleF.Inflate(Bounds, 5, 5), 12, new(t.Accent.R, t.Accent.G, t.Accent.B, Pressed ? 0.9f : 0.45f), 1.2f);
            if (!Kleine().Any())
            {
                var zettel = new RectangleF(Bounds.X, y, CardW, 40);
                ctx.FillRounded(zettel, 10, new(t.PanelBg.R, t.PanelBg.G, t.PanelBg.B, 0.7f));
                ctx.DrawText("Meldungen erscheinen hier — zum Verschieben ziehen", FontRole.Small,
                    new(zettel.X + 14, zettel.Y + 12, zettel.Width - 24, 16), t.Muted);
            }
        }

        foreach (var toast in Kleine().ToList())
        {
            float ch = CardHeight(ctx, toast);
            var card = new RectangleF(Bounds.X, y, CardW, ch);
            var (accent, icon) = Stil(t, toast.Level);
            // Warnungen und Fehler pulsieren am Rand.
            float pulse = toast.Level is ToastLevel.Error or ToastLevel.Warn
                ? 0.75f + 0.25f * Fx.Pulse(ctx.Time, 3.5f) : 1f;
            ctx.FillRounded(card, 10, t.PanelBg);
            ctx.DrawRounded(card, 10, new(accent.R, accent.G, accent.B, pulse), 1.5f);
            ctx.FillRounded(new(card.X, card.Y + 6, 4, ch - 12), 2, accent);

            float iconSize = 18;
            Icon.DrawAt(ctx, card.X + 14, card.Y + 10, iconSize, ToneFor(toast.Level), icon);

            float textX = card.X + 14 + iconSize + 10;
            // 400 minus the 42 left inset minus 30 for the close icon leaves 328.
            float textW = CardW - (textX - card.X) - 16 - 14;
            string text = toast.Text;
            if (toast.CountdownTo != 0)
            {
                long left = Math.Max(0, toast.CountdownTo - now);
                // Shows the remaining time as whole minutes and seconds, so 125,000 ms left shows
                // 2:05.
                text = $"{toast.Text} — {left / 60000:0}:{left / 1000 % 60:00}";
            }
            ctx.DrawText(text, FontRole.Body, new(textX, card.Y + 10, textW, ch - 20), t.Text);

            if (toast.CountdownTo != 0)
            {
                // The at-least-1 total keeps a target equal to CreatedAt from dividing by zero.
                // For example, created at 0, target 600,000 and now 150,000 give a bar that is
                // 0.75 full.
                long total = Math.Max(1, toast.CountdownTo - toast.CreatedAt);
                float frac = Math.Clamp((float)(toast.CountdownTo - now) / total, 0, 1);
                var bar = new RectangleF(textX, card.Y + ch - 15, textW, 4);
                ctx.FillRounded(bar, 2, t.Line);
                ctx.FillRounded(new(bar.X, bar.Y, bar.Width * frac, 4), 2, accent);
            }

            const float x = 16;
            var closeRect = new RectangleF(card.Right - x - 10, card.Y + 10, 16, 16);
            Icon.DrawAt(ctx, closeRect.X, closeRect.Y, 16, IconTone.Muted, "close");
            // Recorded after drawing, so HitTest uses exactly the icons shown in this frame.
            _closeRects.Add((closeRect, toast.Id));
            y += ch + 8;
        }
    }

    private static IconTone ToneFor(ToastLevel l) => l switch
    {
        ToastLevel.Warn => IconTone.Warn,
        ToastLevel.Error => IconTone.Bad,
        ToastLevel.Success => IconTone.Good,
        _ => IconTone.Accent,
    };

    public override Widget? HitTest(float x, float y)
    {
        foreach (var (rect, id) in _closeRects)
        {
            var big = RectangleF.Inflate(rect, 5, 5);
            // Close targets are checked first and enlarged by 5 on each side, so a hit near the
            // icon closes the toast instead of starting a drag.
            if (big.Contains(x, y)) { _pendingClose = id; return this; }
        }
        // Inside a movable stack, the host takes the press for dragging with no close pending.
        // Otherwise the point passes through.
        if (Verschiebbar && Bounds.Contains(x, y)) { _pendingClose = 0; return this; }
        return null;
    }

    public override void OnClick()
    {
        // Resets after every click, so a later drag is not blocked by a stale id.
        if (_pendingClose != 0) _center.Drop(_pendingClose);
        _pendingClose = 0;
    }
}
