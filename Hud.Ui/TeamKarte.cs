/*
 * Shows the newest team-level toast from the shared ToastCenter as a large card that stays until
 * its button is clicked. Measure and Draw both pick that toast through Oben and lay out the same
 * stack: an icon row, the wrapped message, then the button row. Draw stores the button rectangle
 * in _knopf. HitTest reads that rectangle to set _aufKnopf, and OnClick uses the flag to drop the
 * toast, so a Draw must come before the first hit test.
 */
using System.Drawing;
using Vortice.Mathematics;

namespace Hud.Ui;

/// <summary>
/// Die Teamnachricht als große Karte; sie verschwindet nur über ihren Knopf.
/// </summary>
public sealed class TeamKarte : Widget
{
    private const float W = 560f, Pad = 20f, Bell = 40f, BtnH = 40f;

    private readonly ToastCenter _center;
    private RectangleF _knopf;
    private bool _aufKnopf;

    public TeamKarte(ToastCenter center) => _center = center;

    /// <summary>
    /// Push appends, so the last Team entry is the newest one, and older team toasts wait beneath
    /// it.
    /// </summary>
    private Toast? Oben() => _center.Items.LastOrDefault(x => x.Level == ToastLevel.Team);

    private int Anzahl() => _center.Items.Count(x => x.Level == ToastLevel.Team);

    /// <summary>
    /// The speech-bubble emoji lies outside the Basic Multilingual Plane and takes two UTF-16
    /// chars, hence the [2..] slice.
    /// </summary>
    private static string Inhalt(Toast t)
        => t.Text.StartsWith("💬") ? t.Text[2..].TrimStart() : t.Text;

    public override bool Interactive => Oben() != null;

    public override void Measure(UiContext ctx, SizeF available)
    {
        var t = Oben();
        if (t == null) { Desired = SizeF.Empty; return; }
        const float breit = 560;
        float w = MathF.Min(breit, available.Width - 32);
        var text = ctx.MeasureText(Inhalt(t), FontRole.Body, w - 2 * 20);
        // The height is the sum of the stacked parts: 20 padding, a 40 icon row, a 12 gap, the
        // wrapped text, a 14 gap, a 40 button and 20 padding. With 500 available, the card is 468
        // wide and the text wraps at 428, which matches the width Draw uses.
        Desired = new SizeF(w, 20 + 40 + 12 + text.Height + 14 + 40 + 20);
    }

    public override void Draw(UiContext ctx)
    {
        var t = Oben();
        if (t == null) return;
        var th = ctx.Theme;
        var gold = TimerPillen.Glut;
        var r = Bounds;

        // Ein weicher Schein hinter der Karte holt den Blick aus einem vollen Dashboard.
        ctx.FillRounded(System.Drawing.RectangleF.Inflate(r, 6, 6), 22, new(gold.R, gold.G, gold.B, 0.18f));
        ctx.FillRounded(r, 16, Theme.FromHex(0x1C120C, 0.96f));
        ctx.DrawRounded(r, 16, gold, 2);

        const float pad = 20;
        var icon = new RectangleF(r.X + pad, r.Y + pad, 40, 40);
        ctx.FillRounded(icon, 12, new(gold.R, gold.G, gold.B, 0.22f));
        var ic = ctx.MeasureText("🔔", FontRole.Title, float.MaxValue);
        ctx.DrawText("🔔", FontRole.Title, new(icon.X + (40 - ic.Width) / 2, icon.Y + (40 - ic.Height) / 2, ic.Width + 2, ic.Height), gold);

        float tx = icon.Right + 12;
        ctx.DrawText(I18n.T("team.titel"), FontRole.Title, new(tx, icon.Y - 2, r.Right - pad - tx, 26), Theme.FromHex(0xFFF3E6));
        int n = Anzahl();
        var wann = DateTimeOffset.FromUnixTimeMilliseconds(t.CreatedAt).ToLocalTime();
        string zeile = I18n.T("team.um") + " " + wann.ToString("HH:mm")
                     + (n > 1 ? "  ·  " + string.Format(I18n.T("team.vonN"), 1, n) : "");
        ctx.DrawText(zeile, FontRole.Small, new(tx, icon.Y + 24, r.Right - pad - tx, 16), Theme.FromHex(0xE8C4A4));

        float ty = icon.Bottom + 12;
        var nv = ctx.MeasureText(Inhalt(t), FontRole.Body, r.Width - 2 * pad);
        ctx.DrawText(Inhalt(t), FontRole.Body, new(r.X + pad, ty, r.Width - 2 * pad, nv.Height + 2), Theme.FromHex(0xFFF3E6));

        string knopf = I18n.T("team.verstanden");
        float breitK = ctx.MeasureText(knopf, FontRole.Body, float.MaxValue).Width;
        _knopf = new RectangleF(r.Right - pad - breitK - 36, r.Bottom - pad - 40, breitK + 36, 40);
        // The highlight shows only when the pointer is over the card and the last hit test fell on
        // the button.
        bool weg = _aufKnopf && Hovered;
        ctx.FillRounded(_knopf, 10, weg ? Theme.FromHex(0xFFA257) : gold);
        ctx.DrawText(knopf, FontRole.Body, new(_knopf.X + 18, _knopf.Y + 10.5f, breitK + 2, 19), Theme.FromHex(0x1B0E04));

        ctx.DrawText(I18n.T("team.bleibt"), FontRole.Small,
            new(r.X + pad, _knopf.Y + 12, _knopf.X - r.X - 40, 16), Theme.FromHex(0xE8C4A4));
    }

    public override Widget? HitTest(float x, float y)
    {
        if (Oben() == null || !Bounds.Contains(x, y)) return null;
        // The button's hit area is 4 units larger on every side than the drawn button.
        _aufKnopf = RectangleF.Inflate(_knopf, 4, 4).Contains(x, y);
        return this;
    }

    public override void OnClick()
    {
        // Clicks elsewhere on the card do nothing. Drop removes the toast from the center, after
        // which Oben yields the next newest team toast, if there is one.
        if (_aufKnopf) { var t = Oben(); if (t != null) _center.Drop(t.Id); }
    }

}
