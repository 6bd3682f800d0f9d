/*
 * Reusable UI widgets drawn through a Direct2D device context: a dock bar of toggle buttons, a
 * settings row, an on/off switch, a segmented choice, a small button, a section helper and an HSV
 * colour picker. Each widget sets Desired in Measure and paints into Bounds in Draw; Dock and the
 * settings row also override Arrange to place their children from those Desired sizes. The dock's
 * nested separators and buttons read its Skalierung, Active, Zaehler and Versteckt fields whenever
 * they measure or draw, and a button click goes through Dock.Toggle, which raises ActiveChanged or
 * CloseClicked. The input widgets report changes through their Changed, Clicked or Geaendert
 * callbacks. The colour picker caches gradient brushes for one device context and disposes and
 * rebuilds them when a different context arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Vortice.Mathematics;

namespace Hud.Ui
{
    /// <summary>Ein Eintrag der Dock-Leiste: Ziel-Schlüssel, Text-Schlüssel für I18n, Symbolname; NeueGruppe setzt davor einen Trenner.</summary>
    public sealed record DockItem(string Key, string LabelKey, string IconName, bool NeueGruppe = false);

    /// <summary>Die Dock-Leiste: eine Reihe von Symbolknöpfen, die jeweils ein Ziel an- oder abschalten. Der Stil entscheidet über die Deko der Leiste:
    ///   · NACHTWANDEL: Aura, abgerundete Pille mit Inselrand und Rune-Naht.
    ///   · sonst: schlichte Kachel mit Hairline-Kante und feiner Naht.
    /// Am Ende steht immer ein Schließen-Knopf (`__close`), der <see cref="CloseClicked"/> auslöst und `Active` nicht ändert.</summary>
    public sealed class Dock : Container
    {
        /// <summary>
        /// Drawn at the end of Draw, after the children, so it lies over the icons; its corner
        /// radius follows the bar style.
        /// </summary>
        private readonly Flammen _blitze = new(3, 3, 8);

        /// <summary>Die Leisten-Deko: Nachtwandel trägt Aura und Rand, der andere Stil bleibt schlicht.</summary>
        public DockStil Stil = DockStil.Nachtwandel;

        /// <summary>Größen-Faktor der Leiste: Icons, Schrift und Abstände wachsen mit.</summary>
        public float Skalierung = 1f;

        /// <summary>Anzahl neuer Meldungen je Ziel (Key → Zähler): solange der Wert > 0 ist, zeigt der Knopf einen roten Zähl-Punkt.</summary>
        public readonly Dictionary<string, int> Zaehler = new();

        /// <summary>Die vorübergehend ausgeblendeten Dock-Ziele: Measure zählt sie nicht, Arrange legt sie außer Sicht.</summary>
        public ISet<string> Versteckt = new HashSet<string>();

        /// <summary>
        /// Toggle checks this key before anything else, so the close button can never become
        /// Active; any DockItem given this key would act as a close button too.
        /// </summary>
        internal const string CloseKey = "__close";

        /// <summary>Zusätzliche Höhe über der Leiste im Nachtwandel-Stil.</summary>
        public const float InselLuft = 14f;

        /// <summary>
        /// Only Toggle writes this; it holds a single Key or null, so selecting a second item
        /// replaces the first.
        /// </summary>
        public string? Active { get; private set; }

        /// <summary>Meldet das neu aktive Ziel (oder null, wenn keines mehr aktiv ist).</summary>
        public event Action<string?>? ActiveChanged;

        /// <summary>Der Schließen-Knopf am Ende der Leiste wurde geklickt.</summary>
        public event Action? CloseClicked;

        /// <summary>
        /// Only DockButtons can be hidden; separators and any other children count as visible, so
        /// hiding a button leaves the separators around it in place.
        /// </summary>
        private bool Sichtbar(Widget c) => c is not DockButton db || !Versteckt.Contains(db.Key);

        /// <summary>
        /// Adds the Desired widths of the visible children plus one Gap between each pair; e.g.
        /// three visible children 50 wide with Gap 2 give 150 + 4 = 154. Measure and Arrange both
        /// call it, so children must be measured first for the value to be current.
        /// </summary>
        private float ContentW()
        {
            var w = 0f; var n = 0;
            foreach (var c in Children) if (Sichtbar(c)) { w += c.Desired.Width; n++; }
            if (n > 1) w += Gap * (n - 1);
            return w;
        }

        /// <summary>
        /// A separator goes in front of a NeueGruppe item only when a child already exists, so the
        /// flag on the first item adds nothing; an empty item list still yields a separator and the
        /// close button.
        /// </summary>
        public Dock(IEnumerable<DockItem> items)
        {
            foreach (var it in items)
            {
                if (it.NeueGruppe && Children.Count > 0) Children.Add(new Trenner(this));
                Children.Add(new DockButton(this, it));
            }
            // Der Schließen-Knopf steht immer am Ende der Leiste, mit eigenem Trenner davor.
            Children.Add(new Trenner(this));
            Children.Add(new DockButton(this, new DockItem(CloseKey, "dock.close", "close", false)));
            // Gap and Padding belong to the base container and are read by ContentW, Measure and
            // Arrange, so a change only takes effect after the next Measure.
            Gap = 2f; Padding = 9f;
        }

        /// <summary>
        /// Selecting the active key again clears it; e.g. Active "a": Toggle("a") sets null,
        /// Toggle("b") sets "b". ActiveChanged fires on every non-close call, including the
        /// clearing one.
        /// </summary>
        public void Toggle(string key)
        {
            if (key == CloseKey) { CloseClicked?.Invoke(); return; }
            Active = Active == key ? null : key;
            ActiveChanged?.Invoke(Active);
        }

        /// <summary>Die belegte Höhe der Leiste, im Nachtwandel-Stil einschließlich <see cref="InselLuft"/>.</summary>
        public float Band => Desired.Height + (Stil == DockStil.Nachtwandel ? InselLuft : 0f);

        /// <summary>
        /// Every child is measured, hidden ones too, so their Desired stays valid; hidden buttons
        /// still count towards the height, but only visible ones towards the width.
        /// </summary>
        public override void Measure(UiContext ctx, SizeF available)
        {
            var maxH = 0f;
            foreach (var c in Children) { c.Measure(ctx, available); maxH = MathF.Max(maxH, c.Desired.Height); }
            Desired = new SizeF(ContentW() + 2 * Padding, maxH + 2 * Padding);
        }

        public override void Arrange(RectangleF rect)
        {
            Bounds = rect;
            // Centres the row when there is room and otherwise starts at Padding, so a too-narrow
            // rect lets the row overflow to the right; e.g. width 400 and content 300 start 50 in,
            // width 300 starts at 9.
            var x = rect.X + MathF.Max(Padding, (rect.Width - ContentW()) / 2);
            foreach (var c in Children)
            {
                // A hidden child gets an empty rect far off-screen; DockButton.Draw sees the zero
                // width and paints nothing.
                if (!Sichtbar(c)) { c.Arrange(new RectangleF(-1000, -1000, 0, 0)); continue; }
                // Each child keeps its Desired size and is centred vertically inside the rect.
                c.Arrange(new RectangleF(x, rect.Y + (rect.Height - c.Desired.Height) / 2, c.Desired.Width, c.Desired.Height));
                x += c.Desired.Width + Gap;
            }
        }

        /// <summary>
        /// Order matters: bar decoration first, then the children through base.Draw, then _blitze
        /// on top.
        /// </summary>
        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            if (Stil == DockStil.Nachtwandel)
            {
                Fx.Aura(ctx, Bounds, 16, ctx.Time);
                ctx.FillRounded(Bounds, 16, t.PanelBg);
                ctx.DrawRounded(Bounds, 16, new Color4(t.Accent.R, t.Accent.G, t.Accent.B, 0.80f), 3f);   // Inselrand accent.80, 3 px
                // The seam covers the middle 84% of the width and sits astride the top edge, one
                // unit above and one below.
                Naht(ctx, new RectangleF(Bounds.X + Bounds.Width * 0.08f, Bounds.Y - 1, Bounds.Width * 0.84f, 2f));
            }
            else
            {
                // Schlichte Kachel: Fläche, eine Hairline-Kante oben und eine feinere Naht.
                ctx.FillRounded(Bounds, 0, t.PanelBg);
                // A one-unit line along the top edge of the plain tile.
                ctx.FillRounded(new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, 1), 0, t.Line);
                Naht(ctx, new RectangleF(Bounds.X + Bounds.Width * 0.08f, Bounds.Y - 0.5f, Bounds.Width * 0.84f, 1.5f));
            }
            base.Draw(ctx);                       // die Icons liegen in Bounds
            _blitze.Draw(ctx, Bounds, Stil == DockStil.Nachtwandel ? 16 : 0);
        }

        /// <summary>Die Rune-Naht: ein zur Mitte hin kräftigeres Band, über das bei aktiver Umgebungsanimation ein Glanz wandert; ohne Animation bleibt es statisch etwas heller.</summary>
        private void Naht(UiContext ctx, RectangleF r)
        {
            // Splits the band into 22 segments whose alpha follows a sine arch, near 0.07 × the
            // base at the ends and the full base in the middle.
            var t = ctx.Theme;
            const int n = 22;
            var w = r.Width / n;
            // The phase advances 0.14 per time unit and wraps at 1, so one pass of the glint takes
            // about 7.1 time units; -1 marks the static case.
            var phase = Fx.Ambient ? (float)((ctx.Time * 0.14) % 1) : -1f;   // langsam wandernder Glanz
            for (var i = 0; i < n; i++)
            {
                var fx = (i + 0.5f) / n;
                var halb = MathF.Sin(fx * MathF.PI);
                var alpha = 0.55f * halb;
                if (phase >= 0)
                {
                    // The distance is taken around the wrap, so the glint leaves one end and comes
                    // back in at the other; it adds light only where dd < 1/6, a third of the
                    // band.
                    var dd = MathF.Abs(fx - phase); dd = MathF.Min(dd, 1 - dd);
                    alpha += 0.45f * halb * MathF.Max(0, 1 - dd * 6);
                }
                else
                {
                    // Without animation each segment ends up at 0.8 × the arch, between the base
                    // and the peak of a passing glint.
                    alpha += 0.25f * halb;
                }
                // Example: alpha 0.55 becomes 13.2 / 24, which rounds to 13/24 ≈ 0.542.
                alpha = MathF.Round(alpha * 24) / 24;   // Treppe in 24 Stufen
                // Segments this faint are left undrawn.
                if (alpha <= 0.01f) continue;
                // Each segment is half a unit wider than its step, so neighbouring rectangles
                // overlap instead of leaving gaps.
                ctx.FillRounded(new RectangleF(r.X + i * w, r.Y, w + 0.5f, r.Height), 0f,
                    new Color4(t.Accent2.R, t.Accent2.G, t.Accent2.B, alpha));
            }
        }

        /// <summary>Der Gruppentrenner der Leiste: eine dünne senkrechte Linie in line.</summary>
        private sealed class Trenner : Widget
        {
            private readonly Dock _dock;
            public Trenner(Dock dock) => _dock = dock;

            /// <summary>
            /// 13 × 40 at scale 1, growing with Skalierung like the buttons.
            /// </summary>
            public override void Measure(UiContext ctx, SizeF available) =>
                Desired = new SizeF(13f * _dock.Skalierung, 40f * _dock.Skalierung);

            public override void Draw(UiContext ctx)
            {
                var t = ctx.Theme;
                // A one-unit line at the horizontal middle, covering the middle 60% of the height.
                ctx.FillRounded(new RectangleF(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height * 0.2f, 1f, Bounds.Height * 0.6f), 0.5f, t.Line);
            }
        }

        /// <summary>
        /// One dock target; it holds no state of its own apart from its item and reads Active,
        /// Zaehler and Skalierung from the dock each time.
        /// </summary>
        private sealed class DockButton : Widget
        {
            private readonly Dock _dock;
            private readonly DockItem _item;
            public override bool Interactive => true;
            /// <summary>
            /// Every click is routed to the dock, which decides between toggling and closing.
            /// </summary>
            public override void OnClick() => _dock.Toggle(_item.Key);
            public string Key => _item.Key;

            // Alle Maße wachsen mit der Skalierung der Leiste.
            private float K => _dock.Skalierung;
            private float IconS => 21f * K;
            private float PadX => 10f * K;
            private float PadTop => 9f * K;
            private float PadBottom => 7f * K;
            private float LabelGap => 5f * K;

            public DockButton(Dock dock, DockItem item) { _dock = dock; _item = item; }

            public override void Measure(UiContext ctx, SizeF available)
            {
                // The label is measured at its base font size and scaled by K by hand, because
                // Draw enlarges it through a transform rather than a larger font.
                var lb = ctx.MeasureText(I18n.T(_item.LabelKey), FontRole.Small, float.MaxValue);
                // Example at K = 1 with a label 30 × 14: width max(30, 21) + 20 = 51, height 9 +
                // 21 + 5 + 14 + 7 = 56.
                Desired = new SizeF(MathF.Max(lb.Width * K, IconS) + 2 * PadX, PadTop + IconS + LabelGap + lb.Height * K + PadBottom);
            }

            public override void Draw(UiContext ctx)
            {
                // Hidden targets were given a zero-size rect by Dock.Arrange.
                if (Bounds.Width <= 0) return;   // ausgeblendetes Ziel
                var t = ctx.Theme;
                var active = _dock.Active == _item.Key;
                // The soft background appears for the active target and under the pointer.
                if (active || Hovered) ctx.FillRounded(Bounds, 11f, t.AccentSoft);
                Icon.DrawAt(ctx, Bounds.X + (Bounds.Width - IconS) / 2, Bounds.Y + PadTop, IconS,
                    active ? IconTone.Akzent : IconTone.Halbton, _item.IconName);
                var label = I18n.T(_item.LabelKey);
                var lb = ctx.MeasureText(label, FontRole.Small, float.MaxValue);
                // Die Beschriftung wird über die Transform mit der Skalierung vergrößert.
                var oldT = ctx.Dc.Transform;
                // Scale, then translation, then the existing transform: text drawn at the local
                // origin comes out K times larger, centred below the icon.
                ctx.Dc.Transform = Matrix3x2.CreateScale(K) * Matrix3x2.CreateTranslation(Bounds.X + (Bounds.Width - lb.Width * K) / 2,
                    Bounds.Y + PadTop + IconS + LabelGap) * oldT;
                // Two units of slack keep the measured text from being clipped in its own box.
                ctx.DrawText(label, FontRole.Small, new RectangleF(0, 0, lb.Width + 2, lb.Height),
                    active || Hovered ? t.Text : t.Muted);
                // Restoring the transform keeps the badge and later widgets from being scaled
                // twice.
                ctx.Dc.Transform = oldT;
                // Der rote Zähl-Punkt an der oberen rechten Ecke, solange neue Meldungen vorliegen.
                if (_dock.Zaehler.TryGetValue(_item.Key, out var n) && n > 0)
                {
                    // Counts above 9 are shown as "9+" so the badge stays small.
                    var label2 = n > 9 ? "9+" : n.ToString();
                    var sb = ctx.MeasureText(label2, FontRole.Small, float.MaxValue);
                    var d = 16f * K;
                    // The badge is at least d wide and grows with wider text; with d/2 as radius
                    // it is a circle or a pill.
                    var w = MathF.Max(d, (sb.Width + 8) * K);
                    // Placed 2·K in from the top and right edges of the button.
                    var blitz = new RectangleF(Bounds.Right - w - 2 * K, Bounds.Y + 2 * K, w, d);
                    ctx.FillRounded(blitz, d / 2, t.Bad);
                    var oldT2 = ctx.Dc.Transform;
                    ctx.Dc.Transform = Matrix3x2.CreateScale(K) * Matrix3x2.CreateTranslation(blitz.X + (w - sb.Width * K) / 2,
                        blitz.Y + (d - sb.Height * K) / 2) * oldT2;
                    ctx.DrawText(label2, FontRole.Small, new RectangleF(0, 0, sb.Width + 2, sb.Height), new Color4(0.08f, 0.02f, 0.03f, 1f));
                    ctx.Dc.Transform = oldT2;
                }
            }
        }
    }

    /// <summary>Die Einstellungszeile: links der Name mit optionalem einzeiligem Hinweis darunter, rechts das Steuerelement; die Zeile ist bis zu <see cref="Width"/> breit, hat 9 px Luft oben und unten und eine feine Linie an der Unterkante.</summary>
    public sealed class EinstellungZeile : Widget
    {
        /// <summary>
        /// The hint is read through Length, so an empty string, not null, means no hint.
        /// </summary>
        private readonly string _name, _hinweis;
        private readonly Widget _steuer;
        private const float PadY = 9;

        public float Width = 640;   // Kartenbreite

        public EinstellungZeile(string name, string hinweis, Widget steuer) { _name = name; _hinweis = hinweis; _steuer = steuer; }

        public override void Measure(UiContext ctx, SizeF available)
        {
            _steuer.Measure(ctx, available);
            // 19 for the name line, plus 16 when a hint line follows.
            var lineH = 19 + (_hinweis.Length > 0 ? 16 : 0);
            // Width caps the row and the available width can narrow it; example with a hint and a
            // 24-high control: max(35, 24) + 18 = 53.
            Desired = new SizeF(MathF.Min(Width, available.Width), MathF.Max(lineH, _steuer.Desired.Height) + 2 * PadY);
        }

        public override void Arrange(RectangleF rect)
        {
            Bounds = rect;
            var s = _steuer.Desired;
            // The control is flush right and centred vertically.
            _steuer.Arrange(new RectangleF(rect.Right - s.Width, rect.Y + (rect.Height - s.Height) / 2, s.Width, s.Height));
        }

        /// <summary>
        /// Hit tests go only to the control, so the name and hint area does not react to the
        /// pointer.
        /// </summary>
        public override Widget? HitTest(float x, float y) => _steuer.HitTest(x, y);
        public override Widget? HitTestWheel(float x, float y) => _steuer.HitTestWheel(x, y);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            var textX = Bounds.X;
            // The text column ends 16 units before the control.
            var textW = Bounds.Width - _steuer.Desired.Width - 16;
            // Without a hint the single name line is centred vertically; with one, both lines
            // start at the top padding.
            var y = Bounds.Y + PadY + (_hinweis.Length > 0 ? 0 : (Bounds.Height - 2 * PadY - 19) / 2);
            ctx.DrawText(_name, FontRole.Body, new RectangleF(textX, y, textW, 19), t.Text);
            if (_hinweis.Length > 0)
                ctx.DrawText(_hinweis, FontRole.Small, new RectangleF(textX, y + 19, textW, 16), t.Muted);
            // Die feine Trennlinie unter der Zeile.
            ctx.FillRounded(new RectangleF(Bounds.X, Bounds.Bottom - 1, Bounds.Width, 1), 0f, new Color4(1f, 1f, 1f, 0.06f));
            // The control is drawn after the text and the divider line.
            _steuer.Draw(ctx);
        }
    }

    /// <summary>Der Ein/Aus-Schalter: eine Pille (44×24) mit einer Kugel, die beim Einschalten nach rechts springt.</summary>
    public sealed class Schalter : Widget
    {
        public bool An;
        public bool Enabled = true;
        public Action<bool>? Changed;
        private const float W = 44, H = 24;

        public Schalter(bool an = false, Action<bool>? changed = null) { An = an; Changed = changed; }

        /// <summary>
        /// A disabled switch is not interactive, and OnClick checks Enabled as well.
        /// </summary>
        public override bool Interactive => Enabled;
        /// <summary>
        /// Flips the state first, then reports the new value.
        /// </summary>
        public override void OnClick() { if (!Enabled) return; An = !An; Changed?.Invoke(An); }
        public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(W, H);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            var bahn = An ? t.Accent : new Color4(1, 1, 1, 0.10f);
            // Disabled halves only the track's alpha; the border and knob keep their colours.
            if (!Enabled) bahn = new Color4(bahn.R, bahn.G, bahn.B, bahn.A * 0.5f);
            ctx.FillRounded(Bounds, H / 2, bahn);
            // Der Rand: accent beim An und bei Hover, sonst line.
            ctx.DrawRounded(Bounds, H / 2, An
                    ? t.Accent
                    : Hovered
                        ? t.Accent
                        : t.Line,
                1f);
            // Knob centre sits H/2 + 1 from the left or right edge; with a 44-wide Bounds that is
            // 13 from the edge.
            var kx = An ? Bounds.Right - H / 2 - 1 : Bounds.X + H / 2 + 1;
            var dc = ctx.Dc;
            // Radius H/2 - 4 = 8, leaving a 4-unit margin inside the 24-high track.
            dc.FillEllipse(new Vortice.Direct2D1.Ellipse(new Vector2(kx, Bounds.Y + H / 2), (float)H / 2 - 4, (float)H / 2 - 4),
                ctx.Brush(An ? Theme.FromHex(0xFFFFFF) : t.Muted));
        }
    }

    /// <summary>Die Mehrfach-Wahl: Optionen nebeneinander, getrennt durch feine Linien; die aktuelle Wahl ist hinterlegt und in accent2.</summary>
    public sealed class Wahl : Widget
    {
        /// <summary>
        /// Index is not range-checked; a value outside the options highlights nothing.
        /// </summary>
        public int Index;
        public bool Enabled = true;
        public Action<int>? Changed;
        private readonly string[] _optionen;
        /// <summary>
        /// Empty until the first Measure; Draw indexes it per option, so Measure must run before
        /// Draw.
        /// </summary>
        private float[] _breiten = Array.Empty<float>();
        private const float H = 28, PadX = 12;

        public Wahl(string[] optionen, int index = 0, Action<int>? changed = null) { _optionen = optionen; Index = index; Changed = changed; }

        public override bool Interactive => Enabled;

        public override void Measure(UiContext ctx, SizeF available)
        {
            // Each segment is its text width plus 12 on each side; the widget is their sum wide.
            _breiten = _optionen.Select(o => ctx.MeasureText(o, FontRole.Small, float.MaxValue).Width + 2 * PadX).ToArray();
            Desired = new SizeF(_breiten.Sum(), H);
        }

        /// <summary>
        /// Walks the segments from the left; x left of Bounds hits 0 and x past the end the last
        /// one. Example widths [60, 80]: x = Bounds.X + 70 fails 70 &lt; 60, then passes 70 &lt;
        /// 140, giving 1. With no options it returns -1.
        /// </summary>
        private int TrefferIndex(float x)
        {
            var ox = Bounds.X;
            for (var i = 0; i < _breiten.Length; i++)
            {
                if (x < ox + _breiten[i]) return i;
                ox += _breiten[i];
            }
            return _breiten.Length - 1;
        }

        private float _pressX;
        /// <summary>
        /// OnClick receives no coordinates, so the press position is stored here for it.
        /// </summary>
        public override void OnPress(float x, float y) => _pressX = x;   // merken, OnClick kennt x nicht
        public override void OnClick()
        {
            if (!Enabled) return;
            var i = TrefferIndex(_pressX);
            // Clicking the current option does not raise Changed.
            if (i == Index) return;
            Index = i; Changed?.Invoke(i);
        }

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            ctx.FillRounded(Bounds, 8, Deko.KartenBg);
            ctx.DrawRounded(Bounds, 8, Hovered ? t.Accent : t.Line, 1f);
            var ox = Bounds.X;
            for (var i = 0; i < _optionen.Length; i++)
            {
                var r = new RectangleF(ox, Bounds.Y, _breiten[i], H);
                // The highlight is inset 2 units inside its segment.
                if (i == Index) ctx.FillRounded(RectangleF.Inflate(r, -2, -2), 6, t.AccentSoft);
                ctx.DrawText(_optionen[i], FontRole.Small, new RectangleF(r.X + PadX, r.Y + 6, r.Width - 2 * PadX + 4, 16),
                    i == Index ? t.Accent2 : t.Muted);
                // A divider at each segment's right edge, except after the last.
                if (i < _optionen.Length - 1) ctx.FillRounded(new RectangleF(r.Right, r.Y + 6, 1, 16), 0, new Color4(1, 1, 1, 0.08f));   // feine Teilung
                ox += _breiten[i];
            }
        }
    }

    /// <summary>Der kleine Knopf: Rand in line (bei Hover accent), Text in text; `gefaehrlich`: Rand und Text in bad.</summary>
    public sealed class KleinKnopf : Widget
    {
        public string Text;
        public bool Enabled = true;
        public Action? Clicked;
        public bool Gefaehrlich;
        private const float PadX = 12, H = 28;

        public KleinKnopf(string text, Action? clicked = null, bool gefaehrlich = false) { Text = text; Clicked = clicked; Gefaehrlich = gefaehrlich; }

        public override bool Interactive => Enabled;
        public override void OnClick() { if (Enabled) Clicked?.Invoke(); }
        public override void Measure(UiContext ctx, SizeF available) =>
            Desired = new SizeF(ctx.MeasureText(Text, FontRole.Small, float.MaxValue).Width + 2 * PadX, H);

        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            // Priority: disabled, then dangerous (whatever the hover), then hover, else line.
            var rand = !Enabled ? t.Line : Gefaehrlich ? t.Bad : Hovered ? t.Accent : t.Line;
            // The hover tint appears only while enabled.
            ctx.FillRounded(Bounds, 8, Hovered && Enabled ? new Color4(1, 1, 1, 0.06f) : Deko.KartenBg);
            ctx.DrawRounded(Bounds, 8, rand, 1f);
            ctx.DrawText(Text, FontRole.Small, new RectangleF(Bounds.X + PadX, Bounds.Y + 6, Bounds.Width - 2 * PadX + 4, 16),
                !Enabled ? t.Muted : Gefaehrlich ? t.Bad : t.Text);
        }
    }

    /// <summary>Helfer zum Aufbau der Einstellungsabschnitte.</summary>
    public static class Einstellung
    {
        /// <summary>Ein Abschnitt: Überschrift, 4 px Abstand, dann die Zeilen.</summary>
        public static Column Abschnitt(string titel, params Widget[] zeilen)
        {
            // Gap 0 leaves the 4-high spacer as the only space between heading and rows; rows keep
            // the order given.
            var c = new Column { Gap = 0f };
            c.Children.Add(Deko.H3(titel));
            c.Children.Add(new Spacer(1, 4));
            foreach (var z in zeilen) c.Children.Add(z);
            return c;
        }

        /// <summary>Eine Einstellungszeile mit der gewünschten Breite (Standard 640 px).</summary>
        public static EinstellungZeile Zeile(string name, string hinweis, Widget steuer, float width = 640) =>
            new(name, hinweis, steuer) { Width = width };
    }

    /// <summary>Der HSV-Farbwähler: ein Feld für Sättigung × Wert über einem Farbton-Balken.</summary>
    public sealed class FarbPicker : Widget
    {
        /// <summary>
        /// H is in degrees 0 to 360 as set by dragging; S and V run from 0 to 1.
        /// </summary>
        public float H, S = 0.8f, V = 0.8f;
        public float Breite = 300;
        public Action? Geaendert;
        /// <summary>
        /// Field 150, gap 10 and hue bar 16 make the widget 176 high.
        /// </summary>
        private const float FeldH = 150, HueH = 16, Luft = 10;

        // Verlaufspinsel: je Farbton-Fach ein waagrechter Weiß→Farbe-Verlauf, dazu der senkrechte Schwarz-Verlauf und der Farbton-Balken.
        private readonly Dictionary<int, Vortice.Direct2D1.ID2D1LinearGradientBrush> _svCache = new();
        /// <summary>
        /// Created lazily on first draw and kept until LeereCache.
        /// </summary>
        private Vortice.Direct2D1.ID2D1LinearGradientBrush? _schwarz, _hue;
        // Die Pinsel gehören zu einem Gerätekontext; wechselt er, wird der Cache geleert.
        private Vortice.Direct2D1.ID2D1DeviceContext? _dc;
        public override bool Interactive => true;

        public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(Breite, FeldH + Luft + HueH);

        /// <summary>
        /// Hue is folded into [0, 360) first, negatives included: -30 becomes 330. Example h = 120,
        /// s = v = 1: c = 1, h/60 % 2 = 0 so x = 0, and the 120–180 branch gives (0, 1, 0), green.
        /// </summary>
        public static (float R, float G, float B) HsvZuRgb(float h, float s, float v)
        {
            h = (h % 360 + 360) % 360;
            var c = v * s; var x = c * (1 - MathF.Abs(h / 60 % 2 - 1)); var m = v - c;
            (float R, float G, float B) = h < 60 ? (c, x, 0f) : h < 120 ? (x, c, 0f) : h < 180 ? (0f, c, x) :
                h < 240 ? (0f, x, c) : h < 300 ? (x, 0f, c) : (c, 0f, x);
            return (R + m, G + m, B + m);
        }

        /// <summary>
        /// Greys (d = 0) get hue 0 and black gets saturation 0. Example (1, 0.5, 0): mx = r, 60 ×
        /// 0.5 = 30, result (30, 1, 1); (1, 0, 0.5) gives -30, which the return folds to 330.
        /// </summary>
        public static (float H, float S, float V) RgbZuHsv(float r, float g, float b)
        {
            var mx = MathF.Max(r, MathF.Max(g, b)); var mn = MathF.Min(r, MathF.Min(g, b));
            var d = mx - mn;
            float h = d == 0 ? 0 : mx == r ? 60 * (((g - b) / d) % 6) : mx == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
            return ((h % 360 + 360) % 360, mx == 0 ? 0 : d / mx, mx);
        }

        private RectangleF Feld => new(Bounds.X, Bounds.Y, Bounds.Width, FeldH);
        private RectangleF HueBalken => new(Bounds.X, Bounds.Y + FeldH + Luft, Bounds.Width, HueH);

        private bool _imHue;

        /// <summary>
        /// The press decides once whether this drag edits the hue or the field, allowing 4 units
        /// above the bar; the choice holds for the whole drag even if the pointer leaves that area.
        /// </summary>
        public override void OnPress(float x, float y) { _imHue = y >= HueBalken.Y - 4; Setze(x, y); }
        public override void OnDrag(float x, float y) => Setze(x, y);   // Ziehen mit gedrückter Maus

        private void Setze(float x, float y)
        {
            // Hue follows the horizontal fraction, clamped so dragging past either end stops at 0
            // or 360.
            if (_imHue) H = Math.Clamp((x - Bounds.X) / Bounds.Width, 0f, 1f) * 360f;
            else
            {
                S = Math.Clamp((x - Bounds.X) / Bounds.Width, 0f, 1f);
                // V is flipped: the top of the field is 1 and the bottom 0.
                V = 1f - Math.Clamp((y - Bounds.Y) / FeldH, 0f, 1f);
            }
            // Geaendert fires on each press and drag step, even if nothing changed.
            Geaendert?.Invoke();
        }

        /// <summary>
        /// Disposes every cached brush so they can be recreated on another device context.
        /// </summary>
        private void LeereCache()
        {
            foreach (var b in _svCache.Values) b.Dispose();
            _svCache.Clear();
            _schwarz?.Dispose(); _schwarz = null;
            _hue?.Dispose(); _hue = null;
        }

        public override void Draw(UiContext ctx)
        {
            // Neuer Gerätekontext: die alten Pinsel sind ungültig.
            if (!ReferenceEquals(_dc, ctx.Dc)) { LeereCache(); _dc = ctx.Dc; }
            var t = ctx.Theme;
            var f = Feld;
            // Sättigungsfläche: je Farbton-Fach ein waagrechter Weiß→Vollfarbe-Verlauf.
            var slot = (int)(H / 6);   // Farbton-Schritt 6°
            if (!_svCache.TryGetValue(slot, out var brush))
            {
                var (hr, hg, hb) = HsvZuRgb(slot * 6, 1f, 1f);
                // The stop collection is only needed to create the brush and is disposed right
                // after.
                using var stops = ctx.Dc.CreateGradientStopCollection(new[]
                {
                    new Vortice.Direct2D1.GradientStop { Position = 0f, Color = new Vortice.Mathematics.Color4(1, 1, 1, 1) },
                    new Vortice.Direct2D1.GradientStop { Position = 1f, Color = new Vortice.Mathematics.Color4(hr, hg, hb, 1) },
                });
                _svCache[slot] = brush = ctx.Dc.CreateLinearGradientBrush(new Vortice.Direct2D1.LinearGradientBrushProperties(), stops);
            }
            // Brushes are created with default properties, so their end points are set every draw
            // from the current Bounds.
            brush.StartPoint = new Vector2(f.X, f.Y);
            brush.EndPoint = new Vector2(f.Right, f.Y);
            ctx.Dc.FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(f, 8, 8), brush);
            // Der Wert: ein senkrechter Verlauf von transparent oben nach schwarz unten.
            if (_schwarz == null)
            {
                using var stops = ctx.Dc.CreateGradientStopCollection(new[]
                {
                    new Vortice.Direct2D1.GradientStop { Position = 0f, Color = new Vortice.Mathematics.Color4(0, 0, 0, 0) },
                    new Vortice.Direct2D1.GradientStop { Position = 1f, Color = new Vortice.Mathematics.Color4(0, 0, 0, 1) },
                });
                _schwarz = ctx.Dc.CreateLinearGradientBrush(new Vortice.Direct2D1.LinearGradientBrushProperties(), stops);
            }
            _schwarz.StartPoint = new Vector2(f.X, f.Y);
            _schwarz.EndPoint = new Vector2(f.X, f.Bottom);
            // The black overlay on top of the white-to-hue gradient gives saturation across and
            // value down.
            ctx.Dc.FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(f, 8, 8), _schwarz);
            ctx.DrawRounded(f, 8, t.Line, 1);
            // Der Cursor: dunkler Ring unter einem hellen Ring, auf jeder Fläche lesbar.
            var cx = f.X + S * f.Width; var cy = f.Y + (1 - V) * f.Height;
            ctx.Dc.DrawEllipse(new Vortice.Direct2D1.Ellipse(new Vector2(cx, cy), 7, 7), ctx.Brush(new Color4(0, 0, 0, 0.8f)), 3f);
            ctx.Dc.DrawEllipse(new Vortice.Direct2D1.Ellipse(new Vector2(cx, cy), 7, 7), ctx.Brush(new Color4(1, 1, 1, 0.95f)), 1.5f);
            // Farbton-Balken: sieben Regenbogen-Stops von 0° bis 360°.
            var balken = HueBalken;
            if (_hue == null)
            {
                // Seven stops 60° apart from 0 to 360; the first and last are both red.
                var hs = new Vortice.Direct2D1.GradientStop[7];
                for (var i = 0; i <= 6; i++)
                {
                    var (r, g, b) = HsvZuRgb(i * 60, 1f, 1f);
                    hs[i] = new Vortice.Direct2D1.GradientStop { Position = i / 6f, Color = new Vortice.Mathematics.Color4(r, g, b, 1) };
                }
                using var stops = ctx.Dc.CreateGradientStopCollection(hs);
                _hue = ctx.Dc.CreateLinearGradientBrush(new Vortice.Direct2D1.LinearGradientBrushProperties(), stops);
            }
            _hue.StartPoint = new Vector2(balken.X, balken.Y);
            _hue.EndPoint = new Vector2(balken.Right, balken.Y);
            ctx.Dc.FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(balken, 8, 8), _hue);
            ctx.DrawRounded(balken, 8, t.Line, 1);
            // The hue marker is centred at balken.Y + 8, the middle of the 16-high bar.
            var hx = balken.X + H / 360 * balken.Width;
            ctx.Dc.DrawEllipse(new Vortice.Direct2D1.Ellipse(new Vector2(hx, balken.Y + 8), 8, 8), ctx.Brush(new Color4(1, 1, 1, 0.95f)), 2);
        }
    }
}
