/*
 * Lays out three panels in a row (left, centre and right), and each side panel can be hidden.
 * Measure works out the centre width and a shared side width from the available width and stores
 * them for Arrange, so Measure must run first. Draw, HitTest and HitTestWheel skip hidden side
 * panels, and Arrange moves hidden ones far off-screen with a zero size.
 */
using System;

namespace Hud.Ui;

/// <summary>
/// Drei Panels nebeneinander: in der Mitte das Zentrum, links und rechts je ein
/// schmaleres Seitenpanel. Die Seitenpanels lassen sich einzeln ausblenden.
/// </summary>
public sealed class PanelGruppe : Container
{
    public readonly PanelFrame Links, Mitte, Rechts;
    public bool LinksAn = true, RechtsAn = true;
    // Wunschbreiten der Seitenpanels und des Zentrums sowie der Abstand dazwischen.
    public float SeitenBreite = 380, MitteBreite = 720, Luft = 20;
    // Beim Messen ermittelte Breiten der Seitenpanels und des Zentrums.
    float _seiteW, _mitteW;
    /// <summary>
    /// Setting this starts the open animation on all three panels with the same start time.
    /// </summary>
    public double PopStart { set { Mitte.PopStart = value; Links.PopStart = value; Rechts.PopStart = value; } }

    public PanelGruppe(PanelFrame links, PanelFrame mitte, PanelFrame rechts) { Links = links; Mitte = mitte; Rechts = rechts; Children.Add(mitte); Children.Add(links); Children.Add(rechts); }

    public override void Measure(UiContext ctx, System.Drawing.SizeF available)
    {
        float luft2 = 2 * Luft;
        // The centre leaves at least 480 pixels for the sides and gaps. With 1600 available and
        // Luft 20: centre = min(720, 1080) = 720, side = min(380, 420) = 380, and the desired
        // width is 720 + 760 + 40 = 1520.
        _mitteW = MathF.Min(MitteBreite, available.Width - luft2 - 480);
        _seiteW = MathF.Min(SeitenBreite, (available.Width - _mitteW - luft2) / 2);
        Mitte.Measure(ctx, new System.Drawing.SizeF(_mitteW, available.Height));
        if (LinksAn) Links.Measure(ctx, new System.Drawing.SizeF(_seiteW, available.Height));
        if (RechtsAn) Rechts.Measure(ctx, new System.Drawing.SizeF(_seiteW, available.Height));
        // The height is that of the tallest visible panel, capped at the available height.
        float h = Mitte.Desired.Height;
        if (LinksAn) h = MathF.Max(h, Links.Desired.Height);
        if (RechtsAn) h = MathF.Max(h, Rechts.Desired.Height);
        Desired = new System.Drawing.SizeF(_mitteW + 2 * _seiteW + luft2, MathF.Min(h, available.Height));
    }

    public override void Arrange(System.Drawing.RectangleF rect)
    {
        Bounds = rect;
        float x = rect.X;
        if (LinksAn) Links.Arrange(new System.Drawing.RectangleF(x, rect.Y, _seiteW, MathF.Min(Links.Desired.Height, rect.Height)));
        else Links.Arrange(new System.Drawing.RectangleF(-10000, -10000, 0, 0));   // unsichtbar = nicht gezeichnet
        // The left slot is reserved even when the left panel is hidden, so the centre does not
        // shift when a side panel is toggled.
        x += _seiteW + Luft;
        Mitte.Arrange(new System.Drawing.RectangleF(x, rect.Y, _mitteW, MathF.Min(Mitte.Desired.Height, rect.Height)));
        x += _mitteW + Luft;
        if (RechtsAn) Rechts.Arrange(new System.Drawing.RectangleF(x, rect.Y, _seiteW, MathF.Min(Rechts.Desired.Height, rect.Height)));
        else Rechts.Arrange(new System.Drawing.RectangleF(-10000, -10000, 0, 0));
    }

    public override void Draw(UiContext ctx) { if (LinksAn) Links.Draw(ctx); Mitte.Draw(ctx); if (RechtsAn) Rechts.Draw(ctx); }

    public override Widget? HitTest(float x, float y)
    {
        // Hits are tested left, then centre, then right, and the first non-null result wins.
        if (LinksAn) { var h = Links.HitTest(x, y); if (h is not null) return h; }
        var mm = Mitte.HitTest(x, y); if (mm is not null) return mm;
        if (RechtsAn) { var h = Rechts.HitTest(x, y); if (h is not null) return h; }
        return null;
    }

    public override Widget? HitTestWheel(float x, float y)
    {
        if (LinksAn) { var h = Links.HitTestWheel(x, y); if (h is not null) return h; }
        var m = Mitte.HitTestWheel(x, y); if (m is not null) return m;
        if (RechtsAn) { var h = Rechts.HitTestWheel(x, y); if (h is not null) return h; }
        return null;
    }
}
