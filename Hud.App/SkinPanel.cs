/*
 * Edits the per-zone skin colours, the pattern, the gender and a zombie slider for the player's
 * own character, and keeps a working set `_farben` (linear RGB) next to a confirmed baseline
 * `_basis`. Both are copied once from `SkinService.State` as soon as it has loaded. The colour
 * picker, hex box, skin code, templates, pattern dropdown and gender chips only change local
 * fields and stamp `_dirtySeit`. `Update` runs on every call, debounces those edits and sends them
 * through `SkinService.Anwenden`: free clients get a final apply, everyone else a preview that
 * must be confirmed or discarded. Server calls run on the thread pool through `Tu`, and their
 * error strings come back through a concurrent queue that `Update` turns into toasts.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Drawing;
using Hud.Api;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>
/// Builds two panels: the editor `Panel` and the template list `VorlagenPanel`. Widgets that depend
/// on rank or account state are inserted or removed at anchor spacers later, in `Update`.
/// </summary>
internal sealed class SkinPanel
{
    private readonly SkinService _svc;
    private readonly Chip _chip = new("—");
    /// <summary>
    /// Cleared and refilled by `BaueZonen` after every colour or selection change.
    /// </summary>
    private readonly Column _zonenListe = new() { Gap = 3 };
    private readonly FarbPicker _picker = new() { Breite = 330 };
    /// <summary>
    /// Slider in percent, moved in steps of 5; `Update` divides the value by 100 before sending it.
    /// </summary>
    private readonly Slider _zombie = new() { Min = 0f, Max = 100f, Step = 5f, Value = 0f, Width = 220 };
    private readonly Label _zombieWert = new("0 %", FontRole.Small, TextRole.Muted);
    private readonly Label _status = new("", FontRole.Small, TextRole.Muted);
    private readonly Button _bestaetigen;
    private readonly Button _verwerfen;
    private readonly Row _bestaetigenZeile;
    private readonly Column _vorlagen = new() { Gap = 5 };
    private readonly Row _musterChips = new() { Gap = 6 };
    private AufklappWahl? _musterWahl;
    private readonly Label _drehHinweis = new("", FontRole.Small, TextRole.Muted);
    /// <summary>
    /// -1 differs from any count the server reports, so the first loaded state always builds the
    /// pattern dropdown.
    /// </summary>
    private int _musterAnzahl = -1;
    private int _muster;
    private readonly TextBox _tplName = new() { Platzhalter = "Vorlage speichern … (Enter)", Width = 300, MaxLaenge = 30 };
    /// <summary>
    /// Filled on worker threads by `Tu` (null on success) and drained on the UI side in `Update`.
    /// </summary>
    private readonly ConcurrentQueue<string> _fehler = new();
    /// <summary>
    /// Working colour per zone code, each a linear RGB triplet; the picker, hex box, code import
    /// and templates all write here.
    /// </summary>
    private readonly Dictionary<string, float[]> _farben = new();
    /// <summary>
    /// Last confirmed colours. `Update` compares against it to count changed zones, and `Verlassen`
    /// restores from it. It is replaced, never mutated, after a successful final apply.
    /// </summary>
    private Dictionary<string, float[]> _basis = new();
    private string _zone = "bodyColor";
    /// <summary>
    /// Stays false until the server's current colours are copied in; every edit path checks it so
    /// nothing is changed or sent before that.
    /// </summary>
    private bool _uebernommen;
    /// <summary>
    /// Tick of the last unsent edit, or 0 when nothing is pending.
    /// </summary>
    private long _dirtySeit;
    private long _zombieDirtySeit;
    private float _zombieStand;
    /// <summary>
    /// Volatile because worker tasks started by `Tu` write these while the UI reads them.
    /// </summary>
    private volatile bool _vorschauOffen;
    private volatile bool _sendet;
    /// <summary>
    /// Reference to the state object seen last; the template list is rebuilt only when
    /// `SkinService` hands out a different object.
    /// </summary>
    private SkinData? _zuletzt;
    private readonly ProfileService _profil;
    private readonly Row _geschlechtChips = new() { Gap = 6 };
    private readonly Chip _maennlich;
    private readonly Chip _weiblich;
    private readonly Column _geschlechtBlock = new() { Gap = 6 };
    private readonly Column _zombieBlock = new() { Gap = 6 };
    private readonly Column _inhalt;
    /// <summary>
    /// Empty until seeded from the server state in `Update`.
    /// </summary>
    private string _geschlecht = "";
    /// <summary>
    /// -1 matches no rank, so the first `Update` always places the rank blocks.
    /// </summary>
    private int _rangIndex = -1;

    /// <summary>Aktueller Rang des eigenen Charakters als Index in <see cref="RangLeiter"/>:
    /// 0 Ash/Fossil, 1 Feather/Knochen, 2 Flame/Bernstein, 3 Phoenix/Obsidian.</summary>
    public static int RangIndex(string tier)
    {
        // Checks ranks from the highest down, so a tier naming several ranks gets the highest one.
        // For example "Phoenix" matches at i=3 and returns 3, while a tier with no listed
        // substring falls back to 0.
        var t = tier.ToLowerInvariant();
        for (var i = RangLeiter.Length - 1; i >= 0; i--)
            foreach (var s in RangLeiter[i])
                if (t.Contains(s)) return i;
        return 0;
    }
    /// <summary>
    /// Invisible marker; the confirm/discard row is inserted directly after it.
    /// </summary>
    private readonly Spacer _bestaetigenAnker = new(1, 1);
    /// <summary>
    /// Hooks set by the host; the rename button opens and closes its dialog only through these, so
    /// nothing appears while they are null.
    /// </summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;
    private readonly KleinKnopf _tplSpeichern;
    private readonly Chip _vorlagenChip = new("—");
    /// <summary>
    /// Invisible marker; the gender and zombie blocks are inserted before it.
    /// </summary>
    private readonly Spacer _rangAnker = new(1, 1);
    private readonly TextBox _hexBox = new() { Platzhalter = "#rrggbb / r,g,b", Width = 150, MaxLaenge = 14 };

    private readonly TextBox _codeBox = new() { Platzhalter = "Skin-Code einfügen (Strg+V) …", Width = 330, MaxLaenge = 80 };
    private readonly Label _codeAnzeige = new("", FontRole.Small, TextRole.Muted);

    public PanelFrame Panel { get; }
    public PanelFrame VorlagenPanel { get; }

    public SkinPanel(SkinService svc, ProfileService profil)
    {
        _svc = svc;
        _profil = profil;
        _maennlich = new Chip("♂ " + I18n.T("skin.maennlich"), () => WaehleGeschlecht("Male"));
        _weiblich = new Chip("♀ " + I18n.T("skin.weiblich"), () => WaehleGeschlecht("Female"));
        _geschlechtChips.Children.Add(_maennlich);
        _geschlechtChips.Children.Add(_weiblich);
        _geschlechtBlock.Children.Add(Deko.H3(I18n.T("skin.geschlecht")));
        _geschlechtBlock.Children.Add(_geschlechtChips);
        // Ignored until the state is taken over. Converts picker HSV to sRGB and then to linear,
        // stores the result for the selected zone and restarts the debounce timer.
        _picker.Geaendert = () =>
        {
            if (!_uebernommen) return;
            var (r, g, b) = FarbPicker.HsvZuRgb(_picker.H, _picker.S, _picker.V);
            _farben[_zone] = SkinService.SrgbZuLin(r, g, b);
            _dirtySeit = Environment.TickCount64;
            BaueZonen();
            ZeigeHex();
        };
        // Clears the preview flag before sending a final (non-preview) apply. Only on success does
        // a copy of the working colours become the new baseline.
        _bestaetigen = new Button(I18n.T("skin.bestaetigen"), () =>
        {
            _vorschauOffen = false;
            Tu(async () =>
            {
                var fehler = await _svc.Anwenden(_farben, false, _muster, GeschlechtNeu());
                if (fehler is null) _basis = Kopie(_farben);
                return fehler;
            });
        }, primary: true);
        _verwerfen = new Button(I18n.T("skin.zurueck"), Verlassen);
        _bestaetigenZeile = new Row { Gap = 10, Children = { _bestaetigen, _verwerfen } };
        // Enter saves the current working colours under the typed name; the box is cleared before
        // the background call runs.
        _tplName.Abgeschickt = name => { _tplName.Leeren(); Tu(() => _svc.VorlageSpeichern(name, _farben)); };
        // The button trims the name and does nothing when it is empty.
        _tplSpeichern = new KleinKnopf(I18n.T("skin.tplSpeichern"), () =>
        {
            var name = _tplName.Text.Trim();
            if (name.Length == 0) return;
            _tplName.Leeren();
            Tu(() => _svc.VorlageSpeichern(name, _farben));
        }) { };
        _tplName.Width = 220;
        VorlagenPanel = new PanelFrame(I18n.T("skin.vorlagen"), new Column
        {
            Gap = 10,
            Children =
            {
                _vorlagen,
                new Row
                {
                    Gap = 10,
                    Children = { _tplName, _tplSpeichern }
                }
            }
        })
        { KopfRechts = _vorlagenChip };
        _zombieBlock.Children.Add(Deko.H3("Zombie"));
        _zombieBlock.Children.Add(new Row { Gap = 8, Children = { _zombie, _zombieWert } });
        var box = new Column { Gap = 10 };
        _inhalt = box;
        box.Children.Add(_status);
        _drehHinweis.Text = I18n.T("skin.kamera");
        box.Children.Add(_drehHinweis);
        box.Children.Add(Deko.H3(I18n.T("skin.muster")));
        box.Children.Add(_musterChips);
        box.Children.Add(Deko.H3(I18n.T("skin.zonen")));
        box.Children.Add(_zonenListe);
        box.Children.Add(Deko.H3(I18n.T("skin.farbe")));
        box.Children.Add(_picker);
        // Text that cannot be parsed is left in the box untouched. A valid colour is stored in
        // linear form, and the picker and zone list are refreshed.
        _hexBox.Abgeschickt = t =>
        {
            if (!FarbeParsen(t, out var r, out var g, out var b)) return;
            _farben[_zone] = SkinService.SrgbZuLin(r, g, b);
            _hexBox.Leeren();
            LadePicker();
            _dirtySeit = Environment.TickCount64;
            BaueZonen();
        };
        box.Children.Add(new Row { Gap = 8, Children = { _hexBox, new Label(I18n.T("skin.hexHint"), FontRole.Small, TextRole.Muted) } });
        box.Children.Add(_bestaetigenAnker); // später: Bestätigenzeile (nur im Vorschaumodus)
        _codeBox.Abgeschickt = _ => CodeImportieren();
        box.Children.Add(Deko.H3(I18n.T("skin.code")));
        box.Children.Add(new Row
        {
            Gap = 8,
            Children =
            {
                new KleinKnopf(I18n.T("skin.codeKopieren"), () =>
                {
                    // One 6-digit hex part per zone in `SkinService.Zonen` order, joined with '-'.
                    // A zone without a colour uses linear 0.5, which encodes as pow(0.5,
                    // 1/2.2)·255 ≈ 186, giving "bababa".
                    var code = string.Join("-", SkinService.Zonen.Select(z =>
                        LinZuHex(_farben.TryGetValue(z.Item1, out var f) ? f : [0.5f, 0.5f, 0.5f])));
                    // The check mark is appended only when the clipboard call reports success.
                    _codeAnzeige.Text = Hud.Core.Native.Zwischenablage.Setzen(code) ? code + "  ✓" : code;
                }, false),
                _codeBox,
                new KleinKnopf(I18n.T("skin.codeAnwenden"), CodeImportieren, false)
            }
        });
        box.Children.Add(_codeAnzeige);
        box.Children.Add(_rangAnker); // später: Geschlecht/Zombie je Rang — erst nach "Farbe"
        Panel = new PanelFrame(I18n.T("dock.skin"), box) { KopfRechts = _chip };
    }

    /// <summary>
    /// Parses "#rrggbb" or three integers split by comma, space or semicolon, and returns sRGB in
    /// 0..1 that the caller still converts to linear. Examples: "#ff8000" gives 1, 0.502, 0 and
    /// "300,-5,10" is clamped to 1, 0, 0.039.
    /// </summary>
    private static bool FarbeParsen(string t, out float r, out float g, out float b)
    {
        r = g = b = 0;
        t = t.Trim().TrimStart('#');
        if (t.Length == 6 && uint.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out var hex))
        {
            r = (hex >> 16 & 0xFF) / 255f; g = (hex >> 8 & 0xFF) / 255f; b = (hex & 0xFF) / 255f;
            return true;
        }
        // A 6-character string that is not valid hex still gets a chance here as a triple.
        var p = t.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 3 && int.TryParse(p[0], out var ri) && int.TryParse(p[1], out var gi) && int.TryParse(p[2], out var bi))
        {
            r = Math.Clamp(ri, 0, 255) / 255f; g = Math.Clamp(gi, 0, 255) / 255f; b = Math.Clamp(bi, 0, 255) / 255f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Applies gamma 1/2.2 to each clamped linear channel and rounds to two hex digits; for example
    /// linear 1 gives "ff" and 0 gives "00".
    /// </summary>
    private static string LinZuHex(float[] lin)
    {
        static string H(float v) { var s = MathF.Pow(Math.Clamp(v, 0f, 1f), 1 / 2.2f); return ((int)Math.Clamp(MathF.Round(s * 255), 0f, 255f)).ToString("x2"); }
        return H(lin[0]) + H(lin[1]) + H(lin[2]);
    }

    /// <summary>
    /// Inverse of `LinZuHex` with gamma 2.2, returning null unless there are exactly six hex
    /// digits. A round trip is not exact: "ba" (186) comes back as about 0.4995, not 0.5, so an
    /// imported code can mark zones as changed even when they look the same.
    /// </summary>
    private static float[]? HexZuLin(string hex)
    {
        static float F(uint v) => MathF.Pow(v / 255f, 2.2f);
        return hex.Length == 6 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)
            ? new[] { F(v >> 16 & 0xFF), F(v >> 8 & 0xFF), F(v & 0xFF) } : null;
    }

    /// <summary>
    /// Needs exactly one part per zone and a taken-over state. All parts are parsed into a
    /// temporary dictionary first, so one bad part leaves `_farben` unchanged and only shows the
    /// error text.
    /// </summary>
    private void CodeImportieren()
    {
        var teile = _codeBox.Text.Trim().TrimStart('#').Split('-');
        if (teile.Length != SkinService.Zonen.Length || !_uebernommen)
        {
            _codeAnzeige.Text = I18n.T("skin.codeFalsch");
            return;
        }
        var neu = new Dictionary<string, float[]>();
        for (var i = 0; i < teile.Length; i++)
        {
            var f = HexZuLin(teile[i].Trim());
            if (f is null)
            {
                _codeAnzeige.Text = I18n.T("skin.codeFalsch");
                return;
            }
            neu[SkinService.Zonen[i].Item1] = f;
        }
        // Written only after every part has parsed.
        foreach (var (z, f) in neu) _farben[z] = f;
        _codeBox.Leeren();
        _codeAnzeige.Text = "";
        LadePicker();
        BaueZonen();
        _dirtySeit = Environment.TickCount64;
    }

    /// <summary>
    /// Clones every array so the baseline and the working set never share an array instance.
    /// </summary>
    private static Dictionary<string, float[]> Kopie(Dictionary<string, float[]> q) =>
        q.ToDictionary(kv => kv.Key, kv => (float[])kv.Value.Clone());

    /// <summary>
    /// Runs the server call on the thread pool. `_sendet` is true while it runs, which holds back
    /// the debounced apply and disables the confirm button.
    /// </summary>
    private void Tu(Func<Task<string?>> fn) => Task.Run(async () =>
    {
        _sendet = true;
        try { _fehler.Enqueue(await fn()); }
        finally { _sendet = false; }
    });

    /// <summary>"Vorschau verwerfen": stellt die bestätigten Farben und das Muster
    /// wieder her und nimmt die Vorschau am Server zurück.</summary>
    public void Verlassen()
    {
        // Drops any pending edit even when no preview is open, so it is never sent.
        _dirtySeit = 0;
        if (!_vorschauOffen) return;
        _vorschauOffen = false;
        _farben.Clear();
        foreach (var (z, f) in _basis) _farben[z] = (float[])f.Clone();
        LadePicker();
        BaueZonen();
        var st = _svc.State;
        // Takes the server's pattern when the state is loaded; otherwise the local pattern counts
        // as the old one and nothing is reapplied.
        var musterAlt = st.Loaded ? st.PatternIndex : _muster;
        var musterWeg = _muster != musterAlt;
        _muster = musterAlt;
        _musterWahl?.Setze(_muster.ToString());
        // Reverts the preview on the server. If the pattern had also changed, the baseline is sent
        // once more as a final apply with the old pattern and no gender, but only when the revert
        // succeeded.
        Tu(async () =>
        {
            var fehler = await _svc.Zuruecknehmen();
            if (musterWeg && fehler is null)
                fehler = await _svc.Anwenden(_basis, false, musterAlt, null);
            return fehler;
        });
    }

    /// <summary>Picker zeigt <b>immer</b> die Farbe des ausgewählten Feldes — einzige
    /// Quelle ist _farben (bereits Lin).</summary>
    private void LadePicker()
    {
        // Falls back to mid grey for a zone without a colour, then converts linear to sRGB to HSV
        // for the picker.
        var l = _farben.TryGetValue(_zone, out var f) ? f : [0.5f, 0.5f, 0.5f];
        var (rr, gg, bb) = SkinService.LinZuSrgb(l);
        var (h, s, v) = FarbPicker.RgbZuHsv(rr, gg, bb);
        _picker.H = h; _picker.S = s; _picker.V = v;
        ZeigeHex();
    }

    private void ZeigeHex()
    {
        // Does not overwrite the box while the user is typing in it.
        if (TextBox.Fokus == _hexBox) return;
        var l = _farben.TryGetValue(_zone, out var f) ? f : [0.5f, 0.5f, 0.5f];
        _hexBox.Text = "#" + LinZuHex(l);
    }

    /// <summary>
    /// Yields a gender only when it differs from the server's loaded value; for example, server
    /// "Male" with "Male" selected gives null, meaning no change.
    /// </summary>
    private string? GeschlechtNeu() =>
        _svc.State.Loaded && _geschlecht.Length > 0 && _geschlecht != _svc.State.Gender
            ? _geschlecht : null;

    private void WaehleGeschlecht(string g)
    {
        // Ignores clicks before the takeover and repeated clicks on the chip that is already
        // selected.
        if (!_uebernommen || _geschlecht == g) return;
        _geschlecht = g;
        _maennlich.Selected = g == "Male";
        _weiblich.Selected = g == "Female";
        _dirtySeit = Environment.TickCount64;
    }

    /// <summary>
    /// Passed to `TabZeile` together with the five cells of each template row: swatches, name,
    /// apply, rename and delete.
    /// </summary>
    private static readonly float[] SpVorlage = [112f, 138f, 100f, 34f, 34f];

    /// <summary>
    /// Index order is the rank order that `RangIndex` returns; each inner array holds the lowercase
    /// substrings that identify that rank.
    /// </summary>
    private static readonly string[][] RangLeiter =
    [
        ["ash", "fossil"],
        ["feather", "knochen"],
        ["flame", "bernstein"],
        ["phoenix", "obsidian"],
    ];

    private void BaueRangBloecke(int idx)
    {
        _rangIndex = idx;
        // Removes both blocks first so a rank change never leaves one behind.
        _inhalt.Children.Remove(_geschlechtBlock);
        _inhalt.Children.Remove(_zombieBlock);
        var pos = _inhalt.Children.IndexOf(_rangAnker);
        // Both blocks go in at the same position, zombie first, which leaves gender above zombie.
        // Rank 2 shows only gender, rank 3 shows both, and ranks 0 and 1 show neither.
        if (idx >= 3) _inhalt.Children.Insert(pos, _zombieBlock);
        if (idx >= 2) _inhalt.Children.Insert(pos, _geschlechtBlock);
    }

    private void BaueMuster(int anzahl)
    {
        _musterAnzahl = anzahl;
        _musterChips.Children.Clear();
        // Keys are 0-based index strings and titles are numbered from 1; for example, 3 patterns
        // give keys "0" to "2" with titles 1 to 3.
        var optionen = Enumerable.Range(0, anzahl)
            .Select(i => (Key: i.ToString(), Titel: $"{I18n.T("skin.musterKurz")} {i + 1}")).ToList();
        // The initial selection is clamped into range in case the stored pattern exceeds the new
        // count.
        _musterWahl = new AufklappWahl(I18n.T("skin.muster"), optionen, Math.Clamp(_muster, 0, anzahl - 1).ToString()) { ZeilenBreite = 300 };
        _musterWahl.Gewaehlt = k =>
        {
            var n = int.Parse(k);
            // A rejected choice (before the takeover, or the same pattern) resets the dropdown to
            // the current pattern.
            if (!_uebernommen || _muster == n) { _musterWahl.Setze(_muster.ToString()); return; }
            _muster = n;
            _dirtySeit = Environment.TickCount64;
        };
        _musterChips.Children.Add(_musterWahl);
    }

    /// <summary>
    /// Recreates every row from scratch, so the highlight and the change dots always reflect the
    /// current `_farben`, `_basis` and `_zone`.
    /// </summary>
    private void BaueZonen()
    {
        _zonenListe.Children.Clear();
        foreach (var (code, name) in SkinService.Zonen)
        {
            var lin = _farben.TryGetValue(code, out var f) ? f : [0.5f, 0.5f, 0.5f];
            var (r, g, b) = SkinService.LinZuSrgb(lin);
            // A zone is marked changed only if the baseline has it and the arrays differ by exact
            // float comparison.
            var geaen = _basis.TryGetValue(code, out var f0) && !lin.SequenceEqual(f0);
            var c = code;
            _zonenListe.Children.Add(new ZonenZeile(name, new Color4(r, g, b, 1), c == _zone, geaen, () =>
            {
                // Selecting a zone reloads the picker from its colour and rebuilds the list to
                // move the highlight.
                _zone = c; LadePicker(); BaueZonen();
            }));
        }
    }

    /// <summary>Kleines Farbfeld für die Vorlagen-Zeile.</summary>
    private sealed class FarbFeld : Widget
    {
        private readonly Color4 _farbe;
        private readonly Action? _klick;
        public FarbFeld(Color4 farbe, Action? klick) { _farbe = farbe; _klick = klick; }
        public override bool Interactive => _klick is not null;
        public override void OnClick() => _klick?.Invoke();
        public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(24, 24);
        public override void Draw(UiContext ctx)
        {
            ctx.FillRounded(Bounds, 6, _farbe);
            ctx.DrawRounded(Bounds, 6, Hovered ? ctx.Theme.Accent : ctx.Theme.Line);
        }
    }

    /// <summary>Eine auswählbare Farbzone mit ihrer aktuellen Farbe als Vorschaufeld;
    /// die gerade gewählte ist akzentfarben hervorgehoben.</summary>
    private sealed class ZonenZeile : Widget
    {
        private readonly string _name;
        private readonly Color4 _farbe;
        private readonly bool _aktiv;
        private readonly bool _geaendert;
        private readonly Action _klick;
        public ZonenZeile(string name, Color4 farbe, bool aktiv, bool geaendert, Action klick)
        { _name = name; _farbe = farbe; _aktiv = aktiv; _geaendert = geaendert; _klick = klick; }
        public override bool Interactive => true;
        public override void OnClick() => _klick();
        /// <summary>
        /// Fills the available width but is never narrower than 200, with a fixed height of 28.
        /// </summary>
        public override void Measure(UiContext ctx, SizeF available) => Desired = new SizeF(MathF.Max(available.Width, 200), 28);
        public override void Draw(UiContext ctx)
        {
            var t = ctx.Theme;
            // Soft accent fill for the selected row, and a faint white fill on hover.
            if (_aktiv || Hovered) ctx.FillRounded(Bounds, 8, _aktiv ? t.AccentSoft : new Color4(1, 1, 1, 0.04f));
            ctx.FillRounded(new RectangleF(Bounds.X + 7, Bounds.Y + 5, 18, 18), 5, _farbe);
            ctx.DrawRounded(new RectangleF(Bounds.X + 7, Bounds.Y + 5, 18, 18), 5, t.Line);
            ctx.DrawText(_name, FontRole.Body, new RectangleF(Bounds.X + 33, Bounds.Y + 4, Bounds.Width - 60, 19), _aktiv ? t.Text : t.Muted);
            if (_geaendert)   // Unbestätigt: kleiner Akzentpunkt
                ctx.Dc.FillEllipse(new Ellipse(new System.Numerics.Vector2(Bounds.Right - 12, Bounds.Y + 14), 3.5f, 3.5f), ctx.Brush(t.Accent2));
        }
    }

    /// <summary>
    /// Expects repeated calls. In order, it drains errors into toasts, takes over state, syncs
    /// patterns, rank blocks and gender, sends debounced edits, and refreshes costs, labels, the
    /// confirm row and the template list.
    /// </summary>
    public void Update(ToastCenter toasts, bool online)
    {
        while (_fehler.TryDequeue(out var f))
            if (f is not null) toasts.Push("❌ " + f, ToastLevel.Error);
        var st = _svc.State;
        var jetzt = Environment.TickCount64;
        // The takeover happens only once the server reports at least one current zone colour.
        if (!_uebernommen && st.Loaded && st.Aktuell.Count > 0) UebernehmeAktuell();
        // At least one entry is built, even when the server reports zero patterns.
        if (st.Loaded && st.PatternAnzahl != _musterAnzahl) BaueMuster(Math.Max(1, st.PatternAnzahl));
        // Rang-Blöcke (Rückmeldung: an Rang knüpfen, nicht am Dino-Ablauf)
        var r = _profil.State.Loaded ? _profil.State.IsTeam ? 3 : RangIndex(_profil.State.EffectiveTier) : 0;
        // Team profiles get rank 3; an unloaded profile gets 0.
        if (r != _rangIndex) BaueRangBloecke(r);
        // Seeds the gender once from the server; after that only the chips change it.
        if (_geschlecht.Length == 0 && st.Loaded && st.Gender.Length > 0)
        {
            _geschlecht = st.Gender;
            _maennlich.Selected = _geschlecht == "Male";
            _weiblich.Selected = _geschlecht == "Female";
        }
        // Änderung gedrosselt per apply senden — Free-Clients dürfen nicht apply-spammen
        if (_dirtySeit != 0 && jetzt - _dirtySeit > 500 && !_sendet && online)
        {
            // Each new edit restamps the time, so continuous dragging keeps postponing the send.
            // For example, an edit at t=1000 goes out on the first call after t=1500, and only
            // when online with nothing in flight.
            _dirtySeit = 0;
            if (st.Free)
                Tu(async () =>
                {
                    var fehler = await _svc.Anwenden(_farben, false, _muster, GeschlechtNeu());
                    if (fehler is null) _basis = Kopie(_farben);
                    return fehler;
                });
            else
            {
                _vorschauOffen = true;
                Tu(() => _svc.Anwenden(_farben, true, _muster, GeschlechtNeu()));
            }
        }
        // Zombie-Slider (0–100 %) gedrosselt an den Server
        if (MathF.Abs(_zombie.Value - _zombieStand) > 0.5f) { _zombieStand = _zombie.Value; _zombieDirtySeit = jetzt; }
        _zombieWert.Text = $"{_zombie.Value:0} %";
        if (_zombieDirtySeit != 0 && jetzt - _zombieDirtySeit > 600 && online)
        {
            _zombieDirtySeit = 0;
            var wert = _zombie.Value / 100f;
            Tu(() => _svc.Zombie(wert));
        }
        // Counts zones whose working colour differs from the baseline, and is 0 before any
        // baseline exists.
        var geaenderte = _basis.Count == 0 ? 0 : SkinService.Zonen.Count(z =>
            _farben.TryGetValue(z.Item1, out var f) && _basis.TryGetValue(z.Item1, out var f0) && !f.SequenceEqual(f0));
        var zonenAnders = st.Loaded && (_muster != st.PatternIndex || GeschlechtNeu() is not null);
        // Costs are computed before the pattern/gender adjustment, so 3 changed zones at 50 each
        // cost 150, while a pattern-only change counts as 1 change at cost 0.
        var kosten = st.Free ? 0L : geaenderte * st.KostenFarbe;
        // Muster- oder Geschlechtswechsel zählt als Änderung, ohne Zonenkosten
        if (zonenAnders) geaenderte = Math.Max(geaenderte, 1);
        _chip.Text = !online ? I18n.T("dino.offline") : st.Free ? I18n.T("skin.gratis") : $"⚡ {st.KostenFarbe}/{I18n.T("skin.zone")}";
        _status.Text = !online ? I18n.T("skin.hinweisLebend")
            : st.Free ? I18n.T("skin.liveHinweis")
            : _vorschauOffen || geaenderte > 0 ? I18n.T("skin.vorschauHinweis") : "";
        _bestaetigen.Text = I18n.T("skin.bestaetigen") + (kosten > 0 ? " · ⚡ " + I18n.FmtInt(kosten) : "");
        // Confirm needs a non-free, online state with changes and no call in flight.
        _bestaetigen.Enabled = !st.Free && online && geaenderte > 0 && !_sendet;
        _verwerfen.Enabled = !st.Free && (geaenderte > 0 || _vorschauOffen);
        // Bestätigen-/Zurück-Zeile nur bei Premium (Vorschaumodus); Free lebt, es gibt
        // kein "Vorschau"/"Zurück". Einfügen direkt unter der Liste.
        var zeigen = _inhalt.Children.Contains(_bestaetigenZeile);
        // The confirm row appears only for a loaded, non-free state, right after its anchor; a
        // free or unloaded state removes it again.
        if (st.Loaded && !st.Free && !zeigen)
            _inhalt.Children.Insert(_inhalt.Children.IndexOf(_bestaetigenAnker) + 1, _bestaetigenZeile);
        else if ((st.Free || !st.Loaded) && zeigen) _inhalt.Children.Remove(_bestaetigenZeile);
        _tplSpeichern.Text = st.Loaded && !st.Free ? I18n.T("skin.tplSpeichern") + " · ⚡ " + I18n.FmtInt(st.KostenTplSave) : I18n.T("skin.tplSpeichern");
        // Rebuilds the template list only when the service state is a new object.
        if (!ReferenceEquals(_zuletzt, st))
        {
            _zuletzt = st;
            _vorlagenChip.Text = $"{st.Vorlagen.Count}/{st.Limit}";
            _vorlagen.Children.Clear();
            foreach (var v in st.Vorlagen)
            {
                var kreise = new Row { Gap = 4 };
                // The first four zones stand in for the whole template.
                foreach (var (z, _) in SkinService.Zonen.Take(4))
                {
                    var (cr, cg, cb) = SkinService.LinZuSrgb(v.Colors.TryGetValue(z, out var lc) ? lc : [0.5f, 0.5f, 0.5f]);
                    kreise.Children.Add(new FarbFeld(new Color4(cr, cg, cb, 1), null));
                }
                var farben = v.Colors;
                var apply = new KleinKnopf(I18n.T("skin.tplAnwenden"), () =>
                {
                    // Attempts the takeover on demand so a template can be applied straight away.
                    // Only zones present in the template are overwritten; the others keep their
                    // working colour.
                    if (!_uebernommen) UebernehmeAktuell();
                    if (!_uebernommen) return;
                    foreach (var (z, f) in farben) _farben[z] = (float[])f.Clone();
                    LadePicker();
                    BaueZonen();
                    _dirtySeit = Environment.TickCount64;
                }) { Enabled = online };
                var id = v.Id;
                var alterName = v.Name;
                // The dialog is closed before the name is checked. An empty or unchanged name
                // closes it without a server call.
                var umben = new IconButton("edit", () =>
                {
                    var box = new TextBox { Platzhalter = I18n.T("skin.vorlagen"), Width = 320, MaxLaenge = 30, Text = alterName };
                    void Ok()
                    {
                        var neu = box.Text.Trim();
                        DialogSchliessen?.Invoke();
                        if (neu.Length == 0 || neu == alterName) return;
                        Tu(() => _svc.VorlageUmbenennen(id, neu));
                    }
                    box.Abgeschickt = _ => Ok();
                    DialogOeffnen?.Invoke(new Dialog(I18n.T("skin.tplUmbenennen"), box,
                        new Widget[] { new Button(I18n.T("abbrechen"), () => DialogSchliessen?.Invoke()), new Button(I18n.T("dino.speichern"), Ok, true) })
                    { Breite = 460 });
                }) { Size = 24 };
                var loesch = new IconButton("trash", () => Tu(() => _svc.VorlageLoeschen(id))) { Size = 24 };
                _vorlagen.Children.Add(new TabZeile(
                    SpVorlage,
                    false,
                    kreise, new Label(v.Name, FontRole.Body), apply, umben, loesch));
            }
            // Placeholder label so the panel is not blank when no templates exist.
            if (st.Vorlagen.Count == 0) _vorlagen.Children.Add(new Label(I18n.T("skin.keineVorlagen"), FontRole.Small, TextRole.Muted));
        }
    }

    /// <summary>
    /// Copies every zone into the working set and the baseline as separate clones. A missing entry,
    /// or one with fewer than 3 values, becomes mid grey.
    /// </summary>
    private void UebernehmeAktuell()
    {
        var st = _svc.State;
        if (!st.Loaded || st.Aktuell.Count == 0) return;
        _uebernommen = true;
        _farben.Clear();
        _basis = new Dictionary<string, float[]>();
        foreach (var (z, _) in SkinService.Zonen)
        {
            var f = st.Aktuell.TryGetValue(z, out var av) && av.Length >= 3 ? av : new float[] { .5f, .5f, .5f };
            _farben[z] = (float[])f.Clone();
            _basis[z] = (float[])f.Clone();
        }
        LadePicker();
        BaueZonen();
        // Clamps the pattern into 0 to count-1; with a count of 0 or less it becomes 0.
        _muster = Math.Clamp(st.PatternIndex, 0, Math.Max(0, st.PatternAnzahl - 1));
    }
}
