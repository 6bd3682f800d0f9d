/*
 * Draws a fixed-height (42) teleport entry with an icon, a name and a subtitle. The background
 * prefers the selected look, then the highlight from pointer or map hover, then the default card.
 * A cooldown or unusable state dims the icon and the name, but OnClick still invokes Clicked.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Eine Teleport-Zeile auf der Weltkarte: Icon, Name, Preis (und Wasser-Hinweis).<br/>
/// Helle Karten-Zelle, Hover-Akzent, ausgewähltes Ziel mit Akzentrand;<br/>
/// gesperrt (Cooldown) gedämpft, Restzeit als Warnung.
/// </summary>
public sealed class TeleportRow : Widget
{
    public string Name = "";
    public long Price;
    public bool Water;
    public bool PatenReturn;
    public long CooldownMs;
    public bool CanUse;
    public bool Selected;
    public bool MapHover;
    public float Width = 236f;

    /// <summary>Klick-Handler (Teleport-Start).</summary>
    public Action? Clicked;

    private const float H = 42f;

    public override bool Interactive => true;

    public override void OnClick() => Clicked?.Invoke();

    public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Width, H);

    public override void Draw(UiContext ctx)
    {
        var t = ctx.Theme;
        // A row is locked while its cooldown is still running or while it cannot be used.
        bool locked = CooldownMs > 0 || !CanUse;
        // MapHover lets hovering over the map marker highlight the row just like pointer hover
        // does.
        bool lit = Hovered || MapHover;
        ctx.FillRounded(Bounds, 10f,
            Selected ? t.AccentSoft
            : lit ? new Color4(t.Accent.R, t.Accent.G, t.Accent.B, 0.14f)
            : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 10f, Selected || lit ? t.Accent : Deko.KartenRand, Selected ? 1.5f : 1f);
        Icon.DrawAt(ctx, Bounds.X + 10f, Bounds.Y + 13f, 16f, locked ? IconTone.Muted : IconTone.Accent,
            PatenReturn ? "route" : Water ? "wave" : "bolt");
        float tx = Bounds.X + 34f;
        ctx.DrawText(Name, FontRole.Bold,
            new RectangleF(tx, Bounds.Y + 5f, Bounds.Width - (tx - Bounds.X) - 8f, 18f),
            locked ? t.Muted : t.Text);
        string sub;
        TextRole sr;
        // The subtitle shows the cooldown first, then the return hint, and otherwise the price.
        if (CooldownMs > 0)
        {
            // Whole minutes come from integer division, and the seconds are padded to two digits.
            // Example: 125000 ms gives 2:05.
            sub = $"{I18n.T("map.tpLocked")} {CooldownMs / 60000}:{CooldownMs / 1000 % 60:00}";
            sr = TextRole.Warn;
        }
        else if (PatenReturn)
        {
            sub = I18n.T("map.tpReturnHint");
            sr = TextRole.Muted;
        }
        else
        {
            sub = "⚡ " + I18n.FmtInt(Price) + (Water ? " · " + I18n.T("map.tpWater") : "");
            sr = TextRole.Muted;
        }
        Color4 sc = sr == TextRole.Warn ? t.Warn : t.Muted;
        ctx.DrawText(sub, FontRole.Small,
            new RectangleF(tx, Bounds.Y + 23f, Bounds.Width - (tx - Bounds.X) - 8f, 15f), sc);
    }
}
