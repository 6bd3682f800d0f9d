using System.Drawing;
namespace Hud.Ui;

// Eine Auswahl-Dropdown: Aktueller Wert + eingebettete Liste. Jede Zahlen-
// oder Choice-Einstellung bekommt damit eine Reihe wählbarer Werte (auto,
// 1s, 3s, 5s …; 1080p, 1440p …) — kein Schieben, kein Tippen. Nach jedem
// Klick baut sich die Auswahl neu auf (Baue); das Dropdown klappt dann offen
// oder zu.
public sealed class AufklappWahl : Container
{
    private readonly KleinKnopf _knopf;
    private readonly string _titel;
    private readonly List<(string Wert, string Text)> _optionen;
    private readonly Column _liste = new() { Gap = 0 };
    private string _wert;
    private bool _offen;

    public string Wert => _wert;

    public string WertText =>
        _optionen.FirstOrDefault(o => o.Wert == _wert).Text ?? _wert;
    public float ListenHoehe = 220;
    public float ZeilenBreite = 320;

    public Action<string>? Gewaehlt;

    public AufklappWahl(string titel, IEnumerable<(string Wert, string Text)> optionen,
                        string wert)
    {
        Gap = 6;
        _titel = titel;
        _optionen = optionen.ToList();
        _wert = wert;
        // Every toggle rebuilds the children, and with them the arrow in the button text.
        _knopf = new KleinKnopf("", () => { _offen = !_offen; Baue(); });
        Baue();
    }

    /// <summary>
    /// Sets the value from outside without raising Gewaehlt, and closes the list.
    /// </summary>
    public void Setze(string wert)
    {
        _wert = wert;
        _offen = false;
        Baue();
    }

    private void Baue()
    {
        _knopf.Text = $"{_titel}: {WertText} {(_offen ? "▴" : "▾")}";
        Children.Clear();
        Children.Add(_knopf);
        if (!_offen) return;
        _liste.Children.Clear();
        foreach (var opt in _optionen)
        {
            var wert = opt.Wert;
            _liste.Children.Add(new TabellenZeile(opt.Text, "",
                    () => { _wert = wert; _offen = false; Baue(); Gewaehlt?.Invoke(wert); })
            { Selected = wert == _wert, NameBreite = ZeilenBreite - 20 });
        }
        // 30 per row plus 4, capped at ListenHoehe: 5 options give 154, and 10 give 304, capped at
        // 220.
        Children.Add(new ScrollView(_liste, MathF.Min(ListenHoehe, _optionen.Count * 30 + 4))
        { BalkenAussen = true });
    }

    public override void Measure(UiContext ctx, SizeF available)
    {
        // Eigene Ketten (Knopf/Liste) brauchen ihre Breite — sonst stehen sie
        // links statt mittig im Dialog.
        float w = 0, h = 0;
        foreach (var c in Children)
        {
            // Every child is measured at ZeilenBreite, whatever width is available.
            c.Measure(ctx, new(ZeilenBreite, available.Height));
            w = MathF.Max(w, c.Desired.Width);
            h += c.Desired.Height;
        }
        // Gaps go only between children, so one child adds none.
        if (Children.Count > 1) h += Gap * (Children.Count - 1);
        Desired = new(w, h);
    }

    public override void Arrange(RectangleF rect)
    {
        Bounds = rect;
        float y = rect.Y;
        foreach (var c in Children)
        {
            c.Arrange(new(rect.X, y, c.Desired.Width, c.Desired.Height));
            y += c.Desired.Height + Gap;
        }
    }
}
