/*
 * Builds and refreshes the market panel: dino offers, token auctions and token requests, each
 * filtered, sorted and shown as cards or rows with buy, fulfil, withdraw and sell actions. The
 * host calls Update on each pass; it syncs the chip states, drains the results of earlier server
 * calls into toasts, and rebuilds the visible content only when the service snapshots or any
 * filter value change. Every server call goes through Tu, which runs it off the calling thread and
 * queues its result for the next Update. Purchases and request fulfilment need a second click
 * within 2.5 s. Dialogs are opened and closed only through the DialogOeffnen and DialogSchliessen
 * callbacks the host sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Der Marktplatz im Dock („Markt"): Dinos und Tokens, Angebote, Gesuche und Verkauf.
/// Eigene Angebote sind zurückziehbar.
/// </summary>
internal sealed class MarktPanel
{
    /// <summary>
    /// Root frame of the panel, built once in the constructor. Its body holds the area chips, the
    /// filter column and the scrolling content column.
    /// </summary>
    public PanelFrame Panel { get; }

    /// <summary>
    /// Set by the host to show a dialog. When it is null, Wahlliste shows nothing and Steckbrief
    /// opens no dialog.
    /// </summary>
    public Action<Dialog>? DialogOeffnen;
    public Action? DialogSchliessen;

    /// <summary>
    /// Source of the market snapshot (State) and of every buy, offer and withdraw call.
    /// </summary>
    private readonly MarktService _svc;
    private readonly InventoryService _inventar;
    private readonly GarageService _garage;
    /// <summary>
    /// Header chip in the frame's top right; Update sets it to the current point balance.
    /// </summary>
    private readonly Chip _chip = new("⚡ —");
    /// <summary>
    /// Results of background calls from Tu. A null entry means success and becomes a success toast;
    /// any other string is an error text. It is a concurrent queue because Task.Run writers and the
    /// Update reader run on different threads.
    /// </summary>
    private readonly ConcurrentQueue<string> _fehler = new();

    /// <summary>
    /// Fixed order of token types. The filter chips and the request form's chips both follow it.
    /// </summary>
    private static readonly string[] TokenTypen =
        ["grow_boost", "grow_stop", "insta_grow", "heal", "hunger", "protein", "carbs", "lipid"];

    /// <summary>
    /// Shorthand for translation lookups.
    /// </summary>
    private static string T(string k) => I18n.T(k);

    // Filter
    private string _bereich = "dino";                  // dino | token | mine
    /// <summary>
    /// Active tab. Together with _bereich it decides which filter controls BaueFilter shows and
    /// which builder Update calls.
    /// </summary>
    private string _reiter = "angebote";               // angebote | gesuche | verkaufen
    /// <summary>
    /// Chip lists pair each key with its chip so that Update can set Selected from the current
    /// state on every pass.
    /// </summary>
    private readonly List<(string Key, Chip C)> _bereichChips = new();
    private readonly List<(string Key, Chip C)> _reiterChips = new();

    private readonly TextBox _suche = new() { Width = 200, MaxLaenge = 40, Platzhalter = I18n.T("markt.suchen") };
    /// <summary>
    /// Filter sets are toggled by their chips. An empty set means no restriction on that property.
    /// </summary>
    private readonly HashSet<string> _diets = new();          // carni, herbi, both — mehrere zugleich
    private readonly List<(string Diet, Chip C)> _dietChips = new();
    private string _art = "";                                 // Kurzname der Art, "" = alle
    private readonly KleinKnopf _artKnopf;
    private readonly HashSet<string> _tokenTypen = new();
    private readonly List<(string Typ, Chip C)> _tokenChips = new();
    private readonly HashSet<string> _merkmale = new();
    private readonly List<(string Key, Chip C)> _merkmalChips = new();
    /// <summary>
    /// Minimum growth in percent; PasstDino compares it with the offer's growth fraction times 100.
    /// </summary>
    private readonly Slider _grow = new() { Min = 0f, Max = 100f, Step = 5f, Value = 0f, Width = 150 };
    private readonly Label _growWert = new("0 %", FontRole.Small, TextRole.Normal);
    /// <summary>
    /// Maximum price. The top value of 10000 means "any price": PasstDino and PasstToken skip the
    /// price check there, and the label shows the "egal" text.
    /// </summary>
    private readonly Slider _preis = new() { Min = 500f, Max = 10000f, Step = 500f, Value = 10000f, Width = 150 };
    private readonly Label _preisWert;
    private string _sort = "new";
    private readonly KleinKnopf _sortKnopf;
    private readonly Checkbox _bezahlbar;

    /// <summary>
    /// Left filter column. BaueFilter fills it again only when area or tab changes; the controls
    /// inside keep their values across rebuilds.
    /// </summary>
    private readonly Column _filter = new() { Gap = 6f };
    /// <summary>
    /// Starts empty so that the first Update always builds the filter.
    /// </summary>
    private string _filterStand = "";        // was den Filter zuletzt aufgebaut hat

    // Bereich Angebote
    private readonly Column _inhalt = new() { Gap = 8f };
    /// <summary>
    /// Card grid for offers. It is cleared and refilled by BaueAngebote and then added to _inhalt.
    /// </summary>
    private readonly Raster _raster = new() { Gap = 10f };
    /// <summary>
    /// "x of y" counter next to the tabs, set by the offer and request builders.
    /// </summary>
    private readonly Label _zaehler = new("", FontRole.Small, TextRole.Muted);
    /// <summary>
    /// The key and the references of the last render. Update compares them to skip rebuilding when
    /// nothing changed.
    /// </summary>
    private string _zuletztStand = "";
    private MarktData? _zuletzt;
    private IReadOnlyDictionary<string, int>? _zuletztInventar;
    private GarageData? _zuletztGarage;

    // Kaufen braucht einen zweiten Klick innerhalb von 2,5 s.
    private string? _kaufArm;
    /// <summary>
    /// Unix time in milliseconds at which _kaufArm was set; Update and Kauf both measure the 2500
    /// ms window from it.
    /// </summary>
    private long _kaufArmZeit;
    /// <summary>
    /// Own player id. Offers, auctions and requests with this seller or requester id are treated as
    /// one's own: they get a withdraw button and appear under "mine".
    /// </summary>
    private string _meSteam = "";                      // eigene Angebote erkennen

    // Verkaufen
    private readonly Dictionary<string, TextBox> _dinoPreise = new();
    /// <summary>
    /// Amount of tokens to sell. Its maximum is set to the owned count when a token chip is picked.
    /// </summary>
    private readonly Slider _vMenge = new() { Min = 1, Max = 10, Step = 1, Value = 1, Width = 150 };
    private readonly Label _vMengeWert = new("1", FontRole.Small, TextRole.Muted);
    private readonly TextBox _vPreis = new() { Platzhalter = "Preis in Punkten …", Width = 180, MaxLaenge = 8 };
    private readonly Row _vTokenChips = new() { Gap = 6f };
    private readonly List<(string Typ, Chip C)> _vTokenListe = new();
    /// <summary>
    /// Token type chosen for selling; empty until a chip is clicked, and the sell button does
    /// nothing while it is empty.
    /// </summary>
    private string _vTyp = "";

    // Gesuch anlegen
    private string _gTyp = "hunger";
    private readonly TextBox _gMenge = new() { Platzhalter = "×", Width = 60, MaxLaenge = 3, Text = "1" };
    private readonly TextBox _gPreis = new() { Platzhalter = "…", Width = 120, MaxLaenge = 8 };
    private bool _gToken;
    private string _gTokenTyp = "";
    private readonly Fold _gesuchFold;

    /// <summary>
    /// Fields used by BaueGesuchFormular, notably _inventar, are assigned before the fold is built,
    /// because the form reads the inventory while it is being built.
    /// </summary>
    public MarktPanel(MarktService svc, InventoryService inventar, GarageService garage)
    {
        _svc = svc;
        _inventar = inventar;
        _garage = garage;
        _preisWert = new Label(I18n.T("markt.egal"), FontRole.Small, TextRole.Normal);
        _grow.Changed = v => _growWert.Text = $"{v:0} %";
        // Example: a value of 2500 shows "⚡ 2,500" (formatted by I18n.FmtInt); a value of 10000
        // shows the "any" text.
        _preis.Changed = v => _preisWert.Text = v >= 10000 ? I18n.T("markt.egal") : $"⚡ {I18n.FmtInt((long)v)}";

        _bezahlbar = new Checkbox(I18n.T("markt.bezahlbar"));
        _artKnopf = new KleinKnopf("", ArtWaehlen);
        _sortKnopf = new KleinKnopf("", SortWaehlen);
        _gesuchFold = new Fold(I18n.T("markt.gesuchNeu"), BaueGesuchFormular());

        // Area chips: dino offers, token auctions, or only one's own entries.
        var bereiche = new Row { Gap = 6f };
        foreach (var (k, l) in new[] { ("dino", "markt.dinos"), ("token", "markt.tokens"), ("mine", "markt.meine") })
        {
            var kk = k;
            // Changing the area also drops any pending purchase confirmation.
            var ch = new Chip(I18n.T(l), () => { _bereich = kk; _kaufArm = null; });
            _bereichChips.Add((k, ch));
            bereiche.Children.Add(ch);
        }
        var reiter = new Row { Gap = 6f };
        foreach (var (k, l) in new[] { ("angebote", "markt.angebote"), ("gesuche", "markt.gesuche"), ("verkaufen", "markt.verkaufen") })
        {
            var kk = k;
            var ch = new Chip(I18n.T(l), () => { _reiter = kk; _kaufArm = null; });
            _reiterChips.Add((k, ch));
            reiter.Children.Add(ch);
        }
        reiter.Children.Add(new Spacer(14f, 1f));
        reiter.Children.Add(_zaehler);

        // Diet, token-type and trait chips are created here but placed into rows only by
        // BaueFilter.
        foreach (var d in new[] { "carni", "herbi", "both" })
        {
            var dd = d;
            // Toggle: Remove returns false when the key was absent, and in that case the key is
            // added.
            var ch = new Chip(DinoDiaet.Label(dd), () => { if (!_diets.Remove(dd)) _diets.Add(dd); });
            _dietChips.Add((dd, ch));
        }
        foreach (var typ in TokenTypen)
        {
            var tt = typ;
            var ch = new Chip(TokenLabel(typ), () => { if (!_tokenTypen.Remove(tt)) _tokenTypen.Add(tt); });
            _tokenChips.Add((tt, ch));
        }
        foreach (var (key, label) in new (string, string)[]
        {
            ("prime", "Prime"), ("elder", "Elder"), ("mut", I18n.T("markt.mutationen")),
            ("f", I18n.T("skin.weiblich")), ("m", I18n.T("skin.maennlich")),
        })
        {
            var kk = key;
            var ch = new Chip(label, () => { if (!_merkmale.Remove(kk)) _merkmale.Add(kk); });
            _merkmalChips.Add((kk, ch));
        }

        // Right column: the tab row with the counter, above the scrolling content (470 high,
        // passed to ScrollView).
        var rechts = new Column { Gap = 8f };
        rechts.Children.Add(reiter);
        rechts.Children.Add(new ScrollView(_inhalt, 470) { BalkenAussen = true });

        var formular = new Column { Gap = 12f };

        formular.Children.Add(bereiche);
        formular.Children.Add(new Row { Gap = 16f, Oben = true, Children = { _filter, rechts } });

        Panel = new PanelFrame(I18n.T("dock.market"), formular) { KopfRechts = _chip };
    }

    /// <summary>
    /// Runs the call on the thread pool and queues its string result (null for success). Update
    /// turns each queued result into a toast later.
    /// </summary>
    private void Tu(Func<Task<string?>> fn) =>
        Task.Run(async () => _fehler.Enqueue(await fn()));

    /// <summary>
    /// An empty own id never matches, so no entry counts as one's own until Update has received a
    /// non-empty id.
    /// </summary>
    private bool Meins(string steam) => _meSteam.Length > 0 && steam == _meSteam;

    /// <summary>
    /// Opens a single-choice list dialog. Picking a row calls waehle with that row's key and then
    /// closes the dialog; the row whose key equals aktuell is shown selected.
    /// </summary>
    private void Wahlliste(string titel, IEnumerable<(string Key, string Label)> optionen, string aktuell, Action<string> waehle)
    {
        var zeilen = new Column { Gap = 0f };
        foreach (var (k, l) in optionen)
        {
            var kk = k;
            zeilen.Children.Add(new TabellenZeile(l, "", () => { waehle(kk); DialogSchliessen?.Invoke(); }) { Selected = kk == aktuell, NameBreite = 380 });
        }
        if (DialogOeffnen == null) return;
        DialogOeffnen(new Dialog(titel,
            new ScrollView(zeilen, 380) { BalkenAussen = true },
            new Button(T("abbrechen"), () => DialogSchliessen?.Invoke())) { Breite = 460 });
    }

    /// <summary>Alle Arten im Angebot.</summary>
    private void ArtWaehlen()
    {
        // Species come from the current dino offers: short names, empty names dropped, duplicates
        // removed, sorted case-insensitively. The leading "" option means all species.
        List<string> spezies = _svc.State.Angebote.Select(l => DinoBild.Kurz(l.Dino))
            .Where(a => a.Length > 0).Distinct().OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
        var opt = new List<(string, string)> { ("", T("markt.alleArten")) };
        opt.AddRange(spezies.Select(a => (a, a)));
        Wahlliste(T("markt.art"), opt, _art, a => _art = a);
    }

    /// <summary>
    /// Options for the sort picker. Sorting by growth is offered only outside the token area,
    /// because auctions have no growth.
    /// </summary>
    private IEnumerable<(string Key, string Lbl)> SortOptionen()
    {
        yield return ("new", T("markt.sort.new"));
        yield return ("pa", T("markt.sort.pa"));
        yield return ("pd", T("markt.sort.pd"));
        if (_bereich != "token") yield return ("gd", T("markt.sort.gd"));
        yield return ("nm", T("markt.sort.nm"));
    }

    private void SortWaehlen() =>
        Wahlliste(T("markt.sort"), SortOptionen(), _sort, s => _sort = s);

    /// <summary>
    /// Falls back to the raw type name when the lookup returns the key itself or an empty string.
    /// </summary>
    private static string TokenLabel(string typ)
    {
        var k = "markt.token." + typ;
        var s = I18n.T(k);
        return s == k || s.Length == 0 ? typ : s;
    }

    /// <summary>
    /// Maps a token type to an icon name. The four food types share one icon, and unknown types get
    /// the ticket icon.
    /// </summary>
    private static string TokenIcon(string typ) => typ switch
    {
        "grow_boost" => "grow",
        "grow_stop" => "freeze",
        "insta_grow" => "instant",
        "heal" => "heart",
        "hunger" or "carbs" or "lipid" or "protein" => "meat",
        _ => "ticket",
    };

    /// <summary>
    /// Uses the diet sent with the offer, or derives it from the dino name when that is empty.
    /// "omni" is mapped to "both" so that it matches the diet chip key.
    /// </summary>
    private static string DietKey(MarktAngebot l)
    {
        string d = l.Diet.Length > 0 ? l.Diet : DinoDiaet.Von(l.Dino);
        return d == "omni" ? "both" : d;
    }

    /// <summary>Akzent der Karte, pro Diät ein eigener.</summary>
    private static Vortice.Mathematics.Color4? DietFarbe(string diet) => diet switch
    {
        "carni" => Theme.FromHex(0xEF6A5A),
        "herbi" => Theme.FromHex(0x7FC46A),
        "both" => Theme.FromHex(0xE0B64C),
        _ => null,
    };

    /// <summary>
    /// "female" in any letter case is female; any other non-empty value is shown as male; empty
    /// gives an empty string.
    /// </summary>
    private static string Geschlecht(string g) =>
        g.Equals("female", StringComparison.OrdinalIgnoreCase) ? T("skin.weiblich")
        : g.Length > 0 ? T("skin.maennlich") : "";

    /// <summary>
    /// Relative age from a Unix millisecond time. Example: 90 minutes ago gives min = 90, which
    /// uses vorStd with 1. Values of zero or below give an empty string, and callers then leave out
    /// the age.
    /// </summary>
    private static string VorZeit(long ms)
    {
        if (ms <= 0) return "";
        double min = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) / 60000.0;
        if (min < 1) return T("markt.geradeEben");
        if (min < 60) return string.Format(T("markt.vorMin"), (int)min);
        if (min < 1440) return string.Format(T("markt.vorStd"), (int)(min / 60));
        return string.Format(T("markt.vorTage"), (int)(min / 1440));
    }

    /// <summary>
    /// An empty or blank query matches everything. Otherwise at least one non-null field has to
    /// contain the query, ignoring case.
    /// </summary>
    private bool PasstSuche(params string?[] felder)
    {
        string q = _suche.Text.Trim();
        return q.Length == 0 || felder.Any(f => f != null && f.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts as prime when flagged, or when at least 5 prime points are recorded.
    /// </summary>
    private bool IstPrime(MarktAngebot l) => l.IsPrime || l.PrimeCount >= 5;

    // --- Zustand pro Bereich ------------------------------------------------

    public void Update(ToastCenter toasts, long punkte, string meSteam)
    {
        // A changed player id clears _zuletzt so the check below fails and the content is rebuilt
        // with the new ownership.
        if (_meSteam != meSteam) { _meSteam = meSteam; _zuletzt = null; }
        // Drains every queued result from background calls before anything else is drawn.
        while (_fehler.TryDequeue(out var meldung))
            toasts.Push(meldung != null ? "❌ " + meldung : T("markt.ok"),
                        meldung != null ? ToastLevel.Error : ToastLevel.Success);

        _chip.Text = "⚡ " + I18n.FmtInt(punkte);

        foreach (var (k, ch) in _bereichChips) ch.Selected = k == _bereich;
        foreach (var (k, ch) in _reiterChips) ch.Selected = k == _reiter;
        foreach (var (d, ch) in _dietChips) ch.Selected = _diets.Contains(d);
        foreach (var (k, ch) in _tokenChips) ch.Selected = _tokenTypen.Contains(k);
        foreach (var (k, ch) in _merkmalChips) ch.Selected = _merkmale.Contains(k);
        _artKnopf.Text = T("markt.art") + ": " + (_art.Length > 0 ? _art : T("markt.alle")) + " ▾";
        // If the stored sort key is not offered in the current area (for example "gd" in the token
        // area), FirstOrDefault returns a tuple whose label is null, and the raw key is shown.
        _sortKnopf.Text = (SortOptionen().FirstOrDefault(o => o.Key == _sort).Lbl ?? _sort) + " ▾";
        _vMengeWert.Text = $"{_vMenge.Value:0}";

        // Must run before the render check so that a switch between points and tokens in the
        // request form refreshes the counter-offer chips.
        Nachlauf();
        long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An armed purchase expires here after 2500 ms even without a click, and the card then
        // shows "buy" again.
        if (_kaufArm != null && jetzt - _kaufArmZeit >= 2500) _kaufArm = null;

        // The filter controls depend only on area and tab, so they are rebuilt only when this pair
        // changes.
        string stand = _bereich + "|" + _reiter;
        if (stand != _filterStand) { _filterStand = stand; BaueFilter(); }

        var daten = _svc.State;
        string foto = _bereich + "\u0001" + _reiter + "\u0001" + _suche.Text + "\u0001" + string.Join(",", _diets)
            + "\u0001" + _art + "\u0001" + string.Join(",", _tokenTypen) + "\u0001" + string.Join(",", _merkmale)
            + "\u0001" + _grow.Value + "\u0001" + _preis.Value + "\u0001" + _sort + "\u0001" + _bezahlbar.Checked + "\u0001" + (_kaufArm ?? "")
            + "\u0001" + punkte + "\u0001" + _gToken + "\u0001" + _gTokenTyp + "\u0001" + _gTyp;
        // Snapshots are compared by reference, so only a new market, inventory or garage object
        // (or a different key) causes a rebuild.
        if (ReferenceEquals(daten, _zuletzt) && foto == _zuletztStand
            && ReferenceEquals(_zuletztInventar, _inventar.Items) && ReferenceEquals(_zuletztGarage, _garage.State)) return;
        _zuletzt = daten; _zuletztStand = foto; _zuletztInventar = _inventar.Items; _zuletztGarage = _garage.State;

        _inhalt.Children.Clear();
        _zaehler.Text = "";
        // Any tab other than offers and requests falls through to the sell tab.
        switch (_reiter)
        {
            case "angebote": BaueAngebote(daten, punkte); break;
            case "gesuche": BaueGesuche(daten); break;
            default: BaueVerkauf(); break;
        }
    }

    /// <summary>
    /// Checks are combined with AND: diet set, species, each chosen trait, minimum growth, price
    /// cap, affordability, and finally the text search. Example: with the price cap at 3000, an
    /// offer at 3500 is dropped; at 10000 the cap is off.
    /// </summary>
    private bool PasstDino(MarktAngebot l, long punkte)
    {
        if (_diets.Count > 0 && !_diets.Contains(DietKey(l))) return false;
        if (_art.Length > 0 && !DinoBild.Kurz(l.Dino).Equals(_art, StringComparison.OrdinalIgnoreCase)) return false;
        if (_merkmale.Contains("prime") && !IstPrime(l)) return false;
        if (_merkmale.Contains("elder") && !l.IsElder) return false;
        if (_merkmale.Contains("mut") && (l.Mutationen?.Count ?? 0) == 0) return false;
        if (_merkmale.Contains("f") && !l.Gender.Equals("female", StringComparison.OrdinalIgnoreCase)) return false;
        if (_merkmale.Contains("m") && !l.Gender.Equals("male", StringComparison.OrdinalIgnoreCase)) return false;
        if (l.Grow * 100f < _grow.Value) return false;
        if (_preis.Value < 10000 && l.Price > _preis.Value) return false;
        // Own offers stay visible under "affordable only" even when their price is above the
        // balance.
        if (_bezahlbar.Checked && l.Price > punkte && !Meins(l.SellerSteamId)) return false;
        // The search covers the full dino name, its short name, the seller, and the mutations
        // joined by spaces.
        return PasstSuche(l.Dino, DinoBild.Kurz(l.Dino), l.SellerName, l.Mutationen is { Count: > 0 } ? string.Join(" ", l.Mutationen) : null);
    }

    private bool PasstToken(MarktAuktion a, long punkte)
    {
        if (_tokenTypen.Count > 0 && !_tokenTypen.Contains(a.TokenType)) return false;
        // Price cap and affordability apply only to auctions priced in points; auctions priced in
        // tokens pass these checks.
        if (a.PriceKind == "points")
        {
            if (_preis.Value < 10000 && a.PriceAmount > _preis.Value) return false;
            if (_bezahlbar.Checked && a.PriceAmount > punkte && !Meins(a.SellerSteamId)) return false;
        }
        return PasstSuche(a.TokenType, TokenLabel(a.TokenType), a.SellerName);
    }

    /// <summary>
    /// Default ("new") is newest first. Unknown keys also fall back to it.
    /// </summary>
    private IEnumerable<MarktAngebot> Sortiert(IEnumerable<MarktAngebot> l) => _sort switch
    {
        "pa" => l.OrderBy(x => x.Price),
        "pd" => l.OrderByDescending(x => x.Price),
        "gd" => l.OrderByDescending(x => x.Grow),
        "nm" => l.OrderBy(x => DinoBild.Kurz(x.Dino), StringComparer.OrdinalIgnoreCase),
        _ => l.OrderByDescending(x => x.ListedAt),
    };

    /// <summary>
    /// There is no growth order for auctions, so "gd" falls back to newest first by CreatedAt.
    /// </summary>
    private IEnumerable<MarktAuktion> Sortiert(IEnumerable<MarktAuktion> l) => _sort switch
    {
        "pa" => l.OrderBy(x => x.PriceAmount),
        "pd" => l.OrderByDescending(x => x.PriceAmount),
        "nm" => l.OrderBy(x => TokenLabel(x.TokenType), StringComparer.OrdinalIgnoreCase),
        _ => l.OrderByDescending(x => x.CreatedAt),
    };

    // --- Angebote ------------------------------------------------------------

    private void BaueAngebote(MarktData s, long punkte)
    {
        // gesamt counts entries before filtering and treffer counts them after; the counter shows
        // both.
        _raster.Children.Clear();
        int gesamt = 0, treffer = 0;

        // The dino area shows only offers, the token area only auctions; "mine" shows both,
        // limited to own entries.
        if (_bereich != "token")
        {
            var dinos = s.Angebote.Where(l => _bereich != "mine" || Meins(l.SellerSteamId)).ToList();
            gesamt += dinos.Count;
            var sichtbar = Sortiert(dinos.Where(l => PasstDino(l, punkte))).ToList();
            foreach (var l in sichtbar) _raster.Children.Add(DinoKarte(l, punkte));
            treffer += sichtbar.Count;
        }
        if (_bereich != "dino")
        {
            var auktionen = s.Auktionen.Where(a => _bereich != "mine" || Meins(a.SellerSteamId)).ToList();
            gesamt += auktionen.Count;
            var sichtbar = Sortiert(auktionen.Where(a => PasstToken(a, punkte))).ToList();
            foreach (var a in sichtbar) _raster.Children.Add(TokenKarte(a, punkte));
            treffer += sichtbar.Count;
        }

        _inhalt.Children.Add(_raster);
        // The empty-state text is picked in this order: still loading, nothing of one's own,
        // market empty, or no match for the filters.
        if (treffer == 0)
            _inhalt.Children.Add(new Label(!s.Loaded ? T("feed.loading")
                    : _bereich == "mine" ? T("markt.nichtsEigenes")
                    : gesamt == 0 ? T("markt.leer") : T("markt.keinTreffer"),
                FontRole.Small, TextRole.Muted));
        _zaehler.Text = string.Format(T("markt.vonN"), treffer, gesamt);
    }

    private MarktKarte DinoKarte(MarktAngebot l, long punkte)
    {
        string art = DinoBild.Kurz(l.Dino);
        bool meins = Meins(l.SellerSteamId);
        bool prime = IstPrime(l);

        // Example: growth 0.73 and female gives "73 % · " followed by the female text.
        string meta1 = $"{l.Grow * 100f:0} %", meta2 = Geschlecht(l.Gender);
        if (meta2.Length > 0) meta1 += " · " + meta2;

        var tags = new List<string>();
        // The prime progress tag is shown only for non-prime dinos with 1 to 4 points, since 5 or
        // more counts as prime.
        if (!prime && l.PrimeCount > 0) tags.Add($"Prime {l.PrimeCount}/10");
        if (l.Mutationen?.Count > 0) tags.Add($"{l.Mutationen.Count} Mut.");

        var karte = new MarktKarte
        {
            Titel = art.Length > 0 ? art : "?",          // Artname, kein Spitzname
            BildUrl = DinoBild.Url(l.Dino),
            Kante = DietFarbe(DietKey(l)),
            Meta = meta1,
            Meta2 = string.Join(" · ", tags),
            Meta3 = l.SellerName,
            Alter = VorZeit(l.ListedAt),
            Preis = "⚡ " + I18n.FmtInt(l.Price),
            Prime = prime,
            Elder = l.IsElder,
        };
        // Button rules: own offers get withdraw; offers above the balance get a disabled "too
        // expensive"; all others get the two-click buy, labelled "sure" while armed.
        if (meins)
        {
            karte.KnopfText = T("markt.zurueck");
            karte.KnopfGefaehrlich = true;
            karte.KnopfClicked = () => Tu(() => _svc.AngebotZurueck(l.Id));
        }
        else if (l.Price > punkte)
        {
            karte.KnopfText = T("markt.zuTeuer");
            karte.KnopfAktiv = false;
        }
        else
        {
            karte.KnopfText = _kaufArm == l.Id ? T("postfach.sure") : T("markt.kaufen");
            karte.KnopfClicked = () => Kauf(l.Id, () => _svc.AngebotKaufen(l.Id));
        }
        // Clicking the card itself opens the detail dialog.
        karte.Clicked = () => Steckbrief(l, punkte);
        return karte;
    }

    private MarktKarte TokenKarte(MarktAuktion a, long punkte)
    {
        bool meins = Meins(a.SellerSteamId);
        bool punkteSeite = a.PriceKind == "points";
        // Auction cards show the count and the token type; the price is either points or a count
        // of another token type.
        var karte = new MarktKarte
        {
            Titel = $"{a.Qty}× {TokenLabel(a.TokenType)}",
            IconName = TokenIcon(a.TokenType),
            Meta = a.SellerName,
            Alter = VorZeit(a.CreatedAt),
            // Token gegen Token ist möglich.
            Preis = punkteSeite ? "⚡ " + I18n.FmtInt(a.PriceAmount) : $"{a.PriceAmount}× {TokenLabel(a.PriceTokenType)}",
        };
        if (meins)
        {
            karte.KnopfText = T("markt.zurueck");
            karte.KnopfGefaehrlich = true;
            karte.KnopfClicked = () => Tu(() => _svc.AuktionZurueck(a.Id));
        }
        else if (punkteSeite && a.PriceAmount > punkte)
        {
            karte.KnopfText = T("markt.zuTeuer");
            karte.KnopfAktiv = false;
        }
        else
        {
            karte.KnopfText = _kaufArm == a.Id ? T("postfach.sure") : T("markt.kaufen");
            karte.KnopfClicked = () => Kauf(a.Id, () => _svc.AuktionKaufen(a.Id));
        }
        return karte;
    }

    /// <summary>Zwei Klicks, zweiter innerhalb von 2,5 s bestätigt.</summary>
    private void Kauf(string id, Func<Task<string?>> kauf)
    {
        long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (_kaufArm == id && jetzt - _kaufArmZeit < 2500)
        {
            _kaufArm = null;
            Tu(kauf);
        }
        else
        {
            _kaufArm = id; _kaufArmZeit = jetzt;
        }
    }

    /// <summary>
    /// Detail dialog for one dino offer: header with image and chips, vitals and prime on the left,
    /// mutation slots on the right, then seller, age and price, with the same withdraw,
    /// too-expensive or buy choice as the card.
    /// </summary>
    private void Steckbrief(MarktAngebot l, long punkte)
    {
        string art = DinoBild.Kurz(l.Dino);
        bool meins = Meins(l.SellerSteamId);

        var kopf = new Row { Gap = 5f };
        string geschlecht = Geschlecht(l.Gender);
        if (geschlecht.Length > 0) kopf.Children.Add(new Chip(geschlecht));
        if (l.IsElder) kopf.Children.Add(new Chip("Elder") { Selected = true });
        if (IstPrime(l)) kopf.Children.Add(new Chip("Prime") { Selected = true });
        if (l.IsHatchling) kopf.Children.Add(new Chip(T("markt.jungtier")));
        if (l.IsBleeding) kopf.Children.Add(new Chip(T("markt.blutet")));

        var oben = new Row { Gap = 14f, Children =
        {
            new Bild { Url = DinoBild.Url(l.Dino), W = 132, H = 88 },
            new Column { Gap = 4f, Children =
            {
                new Label(art.Length > 0 ? art : "?", FontRole.Display, TextRole.Normal),
                new Label($"{l.Grow * 100f:0} % {T("markt.wachstum")}", FontRole.Small, TextRole.Muted),
                kopf,
            } },
        } };

        // --- linke Spalte: Zustand und Prime -------------------------------------
        var links = new Column { Gap = 5f };
        links.Children.Add(Deko.H3(T("markt.zustand")));
        foreach (var (name, wert, farbe) in new (string, float?, uint)[]
        {
            ("dino.hp", l.Health, 0x4ADE80), ("dino.blood", l.Blood, 0xC96BB8), ("dino.stamina", l.Stamina, 0x5FD4C8),
            ("dino.hunger", l.Hunger, 0xE7A54F), ("dino.thirst", l.Thirst, 0x6AA9F0),
        })
        {
            // Vitals without a value are skipped; values under 0.25 use the warning colour.
            if (wert is not { } w) continue;
            links.Children.Add(new VitalBar(T(name), w < 0.25f ? Theme.Current.Warn : Theme.FromHex(farbe)) { Width = 270, Fraction = w, ValueText = $"{w * 100f:0} %" });
        }
        // Only the heading is present when every vital was missing, so the "no state" text is
        // shown instead.
        if (links.Children.Count == 1) links.Children.Add(new Label(T("markt.keinZustand"), FontRole.Small, TextRole.Muted));
        links.Children.Add(new Spacer(1, 4));
        links.Children.Add(Deko.H3("Prime"));
        links.Children.Add(new Label(string.Format(T("markt.primeN"), l.PrimeCount), FontRole.Normal,
            IstPrime(l) ? TextRole.Ok : TextRole.Normal));

        // --- rechte Spalte: alle Mutationen der Ketten, belegt oder frei ------------
        var ebenen = l.Ebenen ?? Mutationen.Leer;
        var spalten = new float[] { 84, 196 };
        var tab = new Column { Gap = 0f };
        tab.Children.Add(TabZeile.KopfZeile(spalten, T("markt.ebene"), T("markt.mutation")));
        // Adds as many rows as the larger of existing mutations and slots; the layer name appears
        // only on the first row, and rows past the list are marked free. Example: Base with one
        // mutation and 4 slots gives 4 rows, 3 of them free. With zero rows it adds a single dash
        // row.
        void EbeneZeilen(string name, IReadOnlyList<string> items, int plaetze) {
            int zeilen = Math.Max(items.Count, plaetze);
            if (zeilen == 0) { tab.Children.Add(new TabZeile(spalten, false, new Label(name, FontRole.Small, TextRole.Muted), new Label("—", FontRole.Small, TextRole.Muted))); return; }
            for (int i = 0; i < zeilen; i++) { bool frei = i >= items.Count; tab.Children.Add(new TabZeile(spalten, false, new Label(i == 0 ? name : "", FontRole.Small, TextRole.Muted), new Label(frei ? T("markt.frei") : items[i], FontRole.Normal, frei ? TextRole.Muted : TextRole.Normal))); }
        }
        EbeneZeilen("Base", ebenen.Base, 4);
        // Parent and Elder layers get 4 slots only for elder dinos; otherwise they show only the
        // mutations the offer actually lists.
        EbeneZeilen("Parent", ebenen.Parent, l.IsElder ? 4 : 0);
        EbeneZeilen("Elder", ebenen.Elder, l.IsElder ? 4 : 0);
        var rechts = new Column { Gap = 5f };
        rechts.Children.Add(Deko.H3(T("markt.mutationen")));
        rechts.Children.Add(tab);

        var preisZeile = new Row { Gap = 12f, Children =
        {
            new Label(l.SellerName + (VorZeit(l.ListedAt) is { Length: > 0 } z ? " · " + z : ""),
                FontRole.Small, TextRole.Muted),
            new Spacer(20, 1),
            new Label("⚡ " + I18n.FmtInt(l.Price), FontRole.Display, TextRole.Ok),
        } };

        var spalten2 = new Row { Gap = 24f, Oben = true, Children = { links, rechts } };
        var koerper = new Column { Gap = 12f, Children = { oben, spalten2, preisZeile } };

        Button aktion;
        if (meins)
            aktion = new Button(T("markt.zurueck"), () => { DialogSchliessen?.Invoke(); Tu(() => _svc.AngebotZurueck(l.Id)); });
        else if (l.Price > punkte)
            aktion = new Button(T("markt.zuTeuer"), null, true) { Enabled = false };
        else
        {
            // This button keeps its own arm time, separate from _kaufArm. Its start value 0 makes
            // the first click only arm and change the label; a second click within 2500 ms closes
            // the dialog and buys.
            Button? btn = null;
            long arm = 0;           // zweiter Klick im Fenster bestätigt
            btn = new Button(T("markt.kaufen"), () =>
            {
                long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (jetzt - arm < 2500) { DialogSchliessen?.Invoke(); Tu(() => _svc.AngebotKaufen(l.Id)); }
                else { arm = jetzt; btn!.Text = T("postfach.sure"); }
            }, true);
            aktion = btn;
        }
        DialogOeffnen?.Invoke(new Dialog(art.Length > 0 ? art : T("markt.dinos"), koerper,
            new Button(T("abbrechen"), () => DialogSchliessen?.Invoke()), aktion) { Breite = 680 });
    }

    // --- Gesuche -------------------------------------------------------------

    private void BaueGesuche(MarktData s)
    {
        // The form for new requests is hidden under "mine".
        if (_bereich != "mine") _inhalt.Children.Add(_gesuchFold);

        // The token area shows token requests, the dino area all others, and "mine" only one's
        // own, newest first.
        var liste = s.Gesuche.Where(w => _bereich switch
            {
                "token" => w.WantKind == "token",
                "dino" => w.WantKind != "token",
                _ => Meins(w.RequesterSteamId),
            })
            .OrderByDescending(w => w.CreatedAt).ToList();

        int sichtbar = 0;
        foreach (var w in liste)
        {
            // Text of what is wanted: the token count and type, the dino count and short name, or
            // the count and the raw kind when no dino is named.
            string was = w.WantKind == "token" ? $"{w.WantQty}× {TokenLabel(w.WantTokenType ?? "")}"
                : (w.WantDino.Length > 0 ? $"{w.WantQty}× {DinoBild.Kurz(w.WantDino)}" : $"{w.WantQty}× {w.WantKind}");
            string wofuer = w.OfferKind == "points" ? "⚡ " + I18n.FmtInt(w.OfferAmount)
                : $"{w.OfferAmount}× {TokenLabel(w.OfferTokenType)}";
            // The search filter runs after the area filter, so the counter compares search hits
            // with the area's total.
            if (!PasstSuche(was, w.RequesterName, wofuer)) continue;
            sichtbar++;

            var zeile = new Row { Gap = 12f };
            zeile.Children.Add(new Icon("search", 16));
            zeile.Children.Add(new Label($"{w.RequesterName} {T("markt.sucht")} {was}", FontRole.Normal));
            zeile.Children.Add(new Label(T("markt.bietet") + " " + wofuer, FontRole.Normal, TextRole.Ok));
            string vor = VorZeit(w.CreatedAt);
            if (vor.Length > 0) zeile.Children.Add(new Label(vor, FontRole.Small, TextRole.Muted));
            if (Meins(w.RequesterSteamId))
                zeile.Children.Add(new KleinKnopf(T("markt.zurueck"), () => Tu(() => _svc.GesuchZurueck(w.Id)), true));
            else
            {
                // Fulfilling uses the same two-click arm as buying, keyed by the request id.
                string id = w.Id;
                zeile.Children.Add(new KleinKnopf(_kaufArm == id ? T("postfach.sure") : T("markt.erfuellen"),
                    () => Kauf(id, () => _svc.GesuchErfuellen(id))));
            }
            _inhalt.Children.Add(zeile);
        }
        if (sichtbar == 0)
            _inhalt.Children.Add(new Label(!s.Loaded ? T("feed.loading")
                    : _bereich == "mine" ? T("markt.nichtsEigenes") : T("markt.keineGesuche"),
                FontRole.Small, TextRole.Muted));
        _zaehler.Text = string.Format(T("markt.vonN"), sichtbar, liste.Count);
    }

    /// <summary>Gesuch anlegen: Token suchen, wahlweise für Punkte oder Tokens.</summary>
    private Column BaueGesuchFormular()
    {
        var spalte = new Column { Gap = 8f };

        var wasChips = new Row { Gap = 6f };
        var typListe = new List<Chip>();
        foreach (var t in TokenTypen)
        {
            var tt = t;
            // The chip variable is declared first so that the click handler can refer to its own
            // chip when marking only it selected.
            Chip? c = null;
            c = new Chip(TokenLabel(t), () => { _gTyp = tt; foreach (var x in typListe) x.Selected = ReferenceEquals(x, c); })
                { Selected = t == _gTyp };
            typListe.Add(c);
            wasChips.Children.Add(c);
        }
        spalte.Children.Add(new Label(T("markt.gesuchWas"), FontRole.Small, TextRole.Muted));
        spalte.Children.Add(wasChips);

        // Index 0 means points, index 1 means tokens; the change is noticed by Nachlauf on the
        // next Update.
        var gegenWahl = new Wahl(new[] { T("markt.punkte"), T("markt.tokens") }, _gToken ? 1 : 0, i => _gToken = i == 1);
        var gegenChips = new Row { Gap = 6f };
        var gegenListe = new List<Chip>();
        // Lists own tokens with a positive count, excluding "thirst", sorted by type; it is
        // rebuilt from the current inventory each time.
        void BaueGegenChips()
        {
            gegenChips.Children.Clear(); gegenListe.Clear();
            foreach (var (t, n) in _inventar.Items
                         .Where(kv => kv.Value > 0 && kv.Key != "thirst").OrderBy(kv => kv.Key))
            {
                var tt = t;
                Chip? c = null;
                c = new Chip($"{TokenLabel(t)} ×{n}", () => { _gTokenTyp = tt; foreach (var x in gegenListe) x.Selected = ReferenceEquals(x, c); })
                    { Selected = t == _gTokenTyp };
                gegenListe.Add(c);
                gegenChips.Children.Add(c);
            }
        }
        BaueGegenChips();

        var zeile = new Row { Gap = 10f };
        zeile.Children.Add(new Label(T("markt.menge"), FontRole.Small, TextRole.Muted));
        zeile.Children.Add(_gMenge);
        zeile.Children.Add(new Label(T("markt.gegenleistung"), FontRole.Small, TextRole.Muted));
        zeile.Children.Add(gegenWahl);
        zeile.Children.Add(_gPreis);
        zeile.Children.Add(new Button(T("markt.gesuchAnlegen"), () =>
        {
            // An invalid or non-positive amount falls back to 1, while an invalid or non-positive
            // price cancels; token payment also needs a chosen token type.
            if (!int.TryParse(_gMenge.Text.Trim(), out int n) || n <= 0) n = 1;
            if (!long.TryParse(_gPreis.Text.Trim(), out long p) || p <= 0) return;
            if (_gToken && _gTokenTyp.Length == 0) return;
            string tDs = _gTyp;
            // A null counter type means the request pays in points.
            string? gegen = _gToken ? _gTokenTyp : null;
            _gPreis.Leeren();
            Tu(() => _svc.GesuchErstellen(tDs, n, p, gegen));
        }, true));
        spalte.Children.Add(zeile);

        var gegenZeile = new Row { Gap = 6f };
        gegenZeile.Children.Add(gegenChips);
        // Empties the payment row and refills it with fresh chips only in token mode.
        void BaueGegenZeile()
        {
            gegenZeile.Children.Clear();
            if (!_gToken) return;
            BaueGegenChips();
            gegenZeile.Children.Add(gegenChips);
        }
        spalte.Children.Add(gegenZeile);

        // Stored so that Nachlauf can refresh the payment row when the points or tokens choice
        // changes.
        _gegenAktualisieren = BaueGegenZeile;

        return spalte;
    }

    // --- Verkaufen -----------------------------------------------------------

    private void BaueVerkauf()
    {
        _vTokenChips.Children.Clear();
        _vTokenListe.Clear();
        // Same inventory selection as the request form: positive counts, no "thirst", sorted by
        // type.
        foreach (var (typ, n) in _inventar.Items
                     .Where(kv => kv.Value > 0 && kv.Key != "thirst").OrderBy(kv => kv.Key))
        {
            string tDs = typ;
            var ch = new Chip($"{TokenLabel(typ)} ×{n}", () =>
            {
                _vTyp = tDs;
                foreach (var (k, c) in _vTokenListe) c.Selected = k == tDs;
                // Caps the amount slider at the owned count, at least 1, and pulls the current
                // value down. Example: value 10 with 3 owned becomes 3.
                _vMenge.Max = Math.Max(1, _inventar.Count(tDs));
                _vMenge.Value = Math.Min(_vMenge.Value, _vMenge.Max);
            }) { Selected = typ == _vTyp };
            _vTokenListe.Add((tDs, ch));
            _vTokenChips.Children.Add(ch);
        }

        // Eigene Dinos mit Anbieten-Knopf.
        _inhalt.Children.Add(Deko.H3(T("markt.meineDinos")));
        var d = _garage.State;
        // With no slots, shows "no dinos" once the garage has loaded, and the loading text before
        // that.
        if (d.Slots.Count == 0)
            _inhalt.Children.Add(new Label(T(d.Loaded ? "markt.keineDinos" : "feed.loading"), FontRole.Small, TextRole.Muted));
        foreach (var slot in d.Slots)
        {
            string id = slot.Id;
            if (!_dinoPreise.TryGetValue(id, out var tb))
                _dinoPreise[id] = tb = new TextBox { Platzhalter = "Preis ⚡ …", Width = 140, MaxLaenge = 8 };
            // Spitzname, wo einer vergeben ist, sonst die Art.
            string name = d.Names.TryGetValue(id, out var nm) && nm.Length > 0 ? nm : DinoBild.Kurz(slot.Dino);
            var zeile = new Row { Gap = 12f };
            zeile.Children.Add(new Bild { Url = DinoBild.Url(slot.Dino), W = 64, H = 44 });
            zeile.Children.Add(new Label($"{name} · {slot.Grow * 100f:0} % · {Geschlecht(slot.Gender)}", FontRole.Normal));
            zeile.Children.Add(tb);
            zeile.Children.Add(new Button(T("markt.anbieten"), () =>
            {
                // A non-numeric or non-positive price does nothing; a valid one clears the box and
                // sends the offer.
                if (!long.TryParse(tb.Text.Trim(), out long p) || p <= 0) return;
                tb.Leeren();
                Tu(() => _svc.DinoAnbieten(id, p));
            }, true) { Enabled = slot.Grow >= slot.SellMinGrow });
            if (slot.Grow < slot.SellMinGrow)
                zeile.Children.Add(new Label($"{T("markt.abGrow")} {slot.SellMinGrow * 100f:0} %", FontRole.Small, TextRole.Muted));
            _inhalt.Children.Add(zeile);
        }

        // Tokens anbieten.
        _inhalt.Children.Add(new Spacer(1, 6));
        _inhalt.Children.Add(Deko.H3(T("markt.meineTokens")));
        if (_vTokenListe.Count == 0)
            _inhalt.Children.Add(new Label(T("markt.keineTokens"), FontRole.Small, TextRole.Muted));
        else
        {
            _inhalt.Children.Add(_vTokenChips);
            var zeile = new Row { Gap = 10f };
            zeile.Children.Add(new Label(T("markt.menge"), FontRole.Small, TextRole.Muted));
            zeile.Children.Add(_vMenge);
            zeile.Children.Add(_vMengeWert);
            zeile.Children.Add(_vPreis);
            zeile.Children.Add(new Button(T("markt.anbieten"), () =>
            {
                // Needs a chosen token type and a positive whole price.
                if (_vTyp.Length == 0 || !long.TryParse(_vPreis.Text.Trim(), out long p) || p <= 0) return;
                string typ = _vTyp; int n = (int)_vMenge.Value;        // vor dem Leeren sichern
                _vPreis.Leeren();
                Tu(() => _svc.TokenAnbieten(typ, n, p));
            }, true));
            _inhalt.Children.Add(zeile);
            _inhalt.Children.Add(new Label(T("markt.anbietenHinweis"), FontRole.Small, TextRole.Muted));
        }
    }

    /// <summary>
    /// Last value of _gToken seen by Nachlauf; it starts false, matching the start value of
    /// _gToken.
    /// </summary>
    private bool _gTokenVorher;
    private Action? _gegenAktualisieren;

    /// <summary>
    /// Runs once per Update and refreshes the payment row only on a change, not on every pass.
    /// </summary>
    private void Nachlauf()
    {
        if (_gToken != _gTokenVorher) { _gTokenVorher = _gToken; _gegenAktualisieren?.Invoke(); }
    }

    /// <summary>
    /// Die Filterzeile an den Reiter angepasst. Alter Filter bleibt
    /// gespeichert und gilt weiter — nur die Bedienelemente wechseln.
    /// </summary>
    private void BaueFilter()
    {
        _filter.Children.Clear();
        if (_reiter == "verkaufen")
        {
            _filter.Children.Add(new Label(T("markt.filterHinweis"), FontRole.Small, TextRole.Muted));
            return;
        }
        _filter.Children.Add(_suche);
        if (_reiter != "angebote") return;

        bool mitDino = _bereich != "token";
        bool mitToken = _bereich != "dino";

        if (mitDino)
        {
            _filter.Children.Add(Deko.H3(T("markt.diet")));
            _filter.Children.Add(new Row { Gap = 5f, Children =
                { _dietChips[0].C, _dietChips[1].C, _dietChips[2].C } });
            _filter.Children.Add(Deko.H3(T("markt.art")));
            _filter.Children.Add(_artKnopf);
            _filter.Children.Add(Deko.H3(T("markt.merkmale")));
            // Prime, elder and mutations in the first row; female and male in the second.
            _filter.Children.Add(new Row { Gap = 5f, Children = { _merkmalChips[0].C, _merkmalChips[1].C, _merkmalChips[2].C } });
            _filter.Children.Add(new Row { Gap = 5f, Children = { _merkmalChips[3].C, _merkmalChips[4].C } });
            _filter.Children.Add(new Row { Gap = 8f, Children = { Deko.H3(T("markt.growAb")), _growWert } });
            _filter.Children.Add(_grow);
        }
        if (mitToken)
        {
            _filter.Children.Add(Deko.H3(T("markt.tokenTyp")));
            // Token chips are placed two per row; with the 8 types this gives 4 rows, and an odd
            // count would leave the last chip alone.
            for (int i = 0; i < _tokenChips.Count; i += 2)
            {
                var zeile = new Row { Gap = 5f, Children = { _tokenChips[i].C } };
                if (i + 1 < _tokenChips.Count) zeile.Children.Add(_tokenChips[i + 1].C);
                _filter.Children.Add(zeile);
            }
        }
        _filter.Children.Add(new Row { Gap = 8f, Children = { Deko.H3(T("markt.preisBis")), _preisWert } });
        _filter.Children.Add(_preis);
        _filter.Children.Add(Deko.H3(T("markt.sort")));
        _filter.Children.Add(_sortKnopf);
        _filter.Children.Add(_bezahlbar);
    }
}
