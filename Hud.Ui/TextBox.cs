using System.Drawing;
using Hud.Core;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Einzeilige Texteingabe: fokussiert sie per Klick, schluckt sie
/// alle Tastatur-Zeichen des Hosts; Enter schickt ab, Rücktaste löscht. Nur
/// eine TextBox ist je Prozess fokussiert (alle laufen in einem Host).
/// </summary>
public sealed class TextBox : Widget
{
    public string Text = "", Platzhalter = "";
    public int MaxLaenge = 500;
    public float Width = 260;
    public Action<string>? Abgeschickt;   // Enter
    public Action? Geaendert;

    /// <summary>
    /// This is static, so focusing one box unfocuses every other one.
    /// </summary>
    public static TextBox? Fokus { get; private set; }

    public override bool Interactive => true;

    public override void OnClick() => Fokus = this;

    /// <summary>Vom Host je WM_CHAR der fokussierten TextBox geschickt.</summary>
    public static void Eingabe(char c)
    {
        // Ctrl+V arrives as WM_CHAR 22 and always returns here, even with no focus or an empty
        // clipboard.
        if (c == (char)22) // Strg+V: einzeilig auf den Fokus
        {
            var z = Core.Native.Zwischenablage.Lesen();
            if (Fokus is { } f && !string.IsNullOrEmpty(z))
            {
                // CR is dropped and LF becomes a space, so pasted text stays on one line. It is
                // then truncated to MaxLaenge.
                f.Text += z.Replace("\r", "").Replace("\n", " ").Trim();
                if (f.Text.Length > f.MaxLaenge) f.Text = f.Text[..f.MaxLaenge];
                f.Geaendert?.Invoke();
            }
            return;
        }
        if (Fokus is not { } tb) return;
        if (c == (char)8)
        {
            if (tb.Text.Length > 0) tb.Text = tb.Text[..^1];
        }
        else if (c == '\r' || c == '\n')
        {
            // Only trimmed, non-blank text is sent, and whitespace-only input is ignored.
            if (tb.Text.Trim().Length > 0) tb.Abgeschickt?.Invoke(tb.Text.Trim());
            return;   // kein Geaendert: der Aufrufer leert nach dem Schicken
        }
        else if (tb.Text.Length < tb.MaxLaenge) tb.Text += c;
        tb.Geaendert?.Invoke();
    }

    /// <summary>Enter im Host: schickt die fokussierte Zeile ab.</summary>
    public static bool TasteEnter()
    {
        // This returns true whenever a box has focus, even with blank text, so the host treats
        // Enter as consumed.
        if (Fokus is not { } tb) return false;
        if (tb.Text.Trim().Length > 0) tb.Abgeschickt?.Invoke(tb.Text.Trim());
        return true;
    }

    /// <summary>Esc im Host: löst den Fokus.</summary>
    public static bool LoeseFokus()
    {
        if (Fokus is null) return false;
        Fokus = null;
        return true;
    }

    public void Leeren() => Text = "";

    private const float H = 34, PadX = 11;

    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new SizeF(Width, H);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        bool fokus = ReferenceEquals(Fokus, this);
        ctx.FillRounded(Bounds, 9, Deko.KartenBg);
        ctx.DrawRounded(Bounds, 9, fokus ? th.Accent : Hovered ? th.Accent2 : th.Line, fokus ? 1.5f : 1);
        bool leer = Text.Length == 0;
        string s = leer ? Platzhalter : Text;
        float nurtext = Bounds.Width - 2 * PadX - 8f;   // rechts bleibt der Cursor-Platz
        while (s.Length > 1 && ctx.MeasureText(s, FontRole.Body).Width > nurtext) s = s[1..];   // ab dem Textende zeigen
        ctx.DrawText(s, FontRole.Body, new RectangleF(Bounds.X + PadX, Bounds.Y + 7.5f, Bounds.Width - 2 * PadX, 19),
                     leer ? th.Muted : th.Text);
        if (fokus && Fx.Pulse(ctx.Time, 6f) > 0.5f)   // Cursor am Textende
        {
            // The cursor x is capped at nurtext so it never leaves the box.
            float x = Bounds.X + PadX + (leer ? 0 : MathF.Min(ctx.MeasureText(s, FontRole.Body).Width, nurtext)) + 1.5f;
            ctx.FillRounded(new RectangleF(x, Bounds.Y + 8, 1.5f, H - 16), 0.75f, th.Accent2);
        }
    }
}
