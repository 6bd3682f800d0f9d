using System.Drawing;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>Basisklasse des Ui-Kits. Layout rekursiv: Container messen und legen ihre Kinder ab;
/// Eingaben und Zeichnen werden durch den Baum gereicht.</summary>
public abstract class Widget
{
    /// <summary>Die von Layout zugewiesene Fläche (in Fensterkoordinaten).</summary>
    public RectangleF Bounds { get; protected set; }
    /// <summary>Die gewünschte Größe nach Measure.</summary>
    public SizeF Desired { get; protected set; }
    public bool Hovered { get; internal set; }
    public bool Pressed { get; internal set; }   // aktuell geklickt (gehalten)

    public virtual void Measure(UiContext ctx, SizeF available) { }
    public virtual void Arrange(RectangleF rect) => Bounds = rect;
    public abstract void Draw(UiContext ctx);

    /// <summary>Hit-Test rekursiv. Gibt das getroffene interaktive Widget zurück (nicht-interaktive lässt es durch).</summary>
    public virtual Widget? HitTest(float x, float y) => Interactive && Bounds.Contains(x, y) ? this : null;
    public virtual bool Interactive => false;
    /// <summary>Mausrad-Hit-Test; standardmäßig nimmt ein Widget das Rad nicht an.</summary>
    public virtual Widget? HitTestWheel(float x, float y) => null;
    public virtual void OnWheel(float x, float y, float delta) { }

    public virtual void OnClick() { }
    public virtual void OnHover(float x, float y) { }
    public virtual void OnPress(float x, float y) { }   // Mouse down
    public virtual void OnDrag(float x, float y) { }    // fortlaufende absolute Mausposition
}

/// <summary>Container verteilen ihren Kindern Platz. Alle sind selbst Widget.</summary>
public abstract class Container : Widget
{
    public List<Widget> Children { get; } = new();
    public float Gap = 8f;
    public float Padding;

    public override void Draw(UiContext ctx) { foreach (var c in Children) c.Draw(ctx); }

    public override Widget? HitTest(float x, float y)
    {
        // A child reaching outside its container's bounds is not hit there, because the container
        // returns null first.
        if (!Bounds.Contains(x, y)) return null;
        // Children are tested from last to first, so the one drawn last, which sits on top, gets
        // the hit.
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var hit = Children[i].HitTest(x, y);
            if (hit != null) return hit;
        }
        return null;
    }

    public override Widget? HitTestWheel(float x, float y)
    {
        if (!Bounds.Contains(x, y)) return null;
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var hit = Children[i].HitTestWheel(x, y);
            if (hit != null) return hit;
        }
        return null;
    }
}

/// <summary>Vertikale Form: Kinder stapeln sich untereinander und nutzen die innere Breite.</summary>
public sealed class Column : Container
{
    /// <summary>Hängt ein Kind an; verkettbar.</summary>
    public Column Add(Widget w) { Children.Add(w); return this; }

    public override void Measure(UiContext ctx, SizeF available)
    {
        // Children get the inner width but the full height; they are stacked, so their heights are
        // only summed.
        var inner = new SizeF(available.Width - 2 * Padding, available.Height);
        float maxW = 0, totalH = 0;
        foreach (var w in Children)
        {
            w.Measure(ctx, inner);
            maxW = MathF.Max(maxW, w.Desired.Width);
            totalH += w.Desired.Height;
        }
        // Gaps lie only between children: three children add two gaps, and one child or none adds
        // nothing.
        if (Children.Count > 1) totalH += Gap * (Children.Count - 1);
        Desired = new(maxW + 2 * Padding, totalH + 2 * Padding);
    }

    public override void Arrange(RectangleF rect)
    {
        base.Arrange(rect);  // bounds setzen
        float y = rect.Y + Padding;
        foreach (var w in Children)
        {
            // Every child is stretched to the full inner width, whatever width it asked for; only
            // the height comes from Desired.
            w.Arrange(new(rect.X + Padding, y, rect.Width - 2 * Padding, w.Desired.Height));
            y += w.Desired.Height + Gap;
        }
    }
}

/// <summary>Horizontale Form: Kinder stehen nebeneinander, senkrecht zentriert (mit Oben an der Oberkante).</summary>
public sealed class Row : Container
{
    public bool Oben;  // Kinder an die Oberkante ziehen

    /// <summary>Hängt ein Kind an; verkettbar.</summary>
    public Row Add(Widget w) { Children.Add(w); return this; }
    /// <summary>Hängt mehrere Kinder an; verkettbar.</summary>
    public Row Has(params Widget[] ws) { Children.AddRange(ws); return this; }
    /// <summary>Baut die Zeile in einem Zug weiter (Kinder anhängen, Werte setzen); verkettbar.</summary>
    public Row Also(Action<Row> bau) { bau(this); return this; }

    public override void Measure(UiContext ctx, SizeF available)
    {
        float totalW = 0, maxH = 0;
        foreach (var w in Children)
        {
            // Unlike Column, children are measured against the full available size, with neither
            // padding nor already used width taken off.
            w.Measure(ctx, available);
            totalW += w.Desired.Width;
            maxH = MathF.Max(maxH, w.Desired.Height);
        }
        if (Children.Count > 1) totalW += Gap * (Children.Count - 1);
        Desired = new(totalW + 2 * Padding, maxH + 2 * Padding);
    }

    public override void Arrange(RectangleF rect)
    {
        base.Arrange(rect);
        float x = rect.X + Padding;
        foreach (var w in Children)
        {
            // The offset is clamped at 0, so a child taller than the row starts at the top padding
            // instead of above the row.
            float y = rect.Y + Padding + (Oben ? 0 : MathF.Max(0, (rect.Height - 2 * Padding - w.Desired.Height) / 2));
            w.Arrange(new(x, y, w.Desired.Width, w.Desired.Height));
            x += w.Desired.Width + Gap;
        }
    }
}
