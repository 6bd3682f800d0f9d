/*
 * Runs the egg garage screen: a grid of egg cards, a hatching stage, a status line and a panel for
 * choosing gender and mutations. Server calls to open and hatch run on background tasks. Their
 * results are queued as actions and run at the start of the next Update, so widget changes happen
 * on the thread that calls Update. Update rebuilds the card grid only when the service state
 * object changes. Selecting an egg resets all choices, opening it fills the data that BaueWahl
 * renders, and hatching sends the chosen gender and the three slot lists.
 */
using System.Collections.Concurrent;
using System.Drawing;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Schlüpf-Bühne für die Ei-Garage.</summary>
internal sealed class EierBereich
{
    private readonly EierService _svc;
    public Column Wurzel { get; } = new() { Gap = 12 };
    private readonly Chip _garage = new("—");
    private readonly Column _liste = new() { Gap = 8 };
    private readonly EiBuehne _buehne = new();
    private readonly Label _status = new("", FontRole.Small, TextRole.Muted);
    private readonly Column _wahl = new() { Gap = 10 };
    /// <summary>
    /// Filled by background tasks and drained at the top of Update.
    /// </summary>
    private readonly ConcurrentQueue<Action> _ui = new();
    /// <summary>
    /// Last state object Update rebuilt from. Setting it to null forces the next Update to rebuild
    /// the grid.
    /// </summary>
    private EierData? _zuletzt;

    public Action? NachSchluepfen;
    /// <summary>
    /// Id of the selected egg. Queued callbacks compare against it to discard results for an egg
    /// that is no longer selected.
    /// </summary>
    private string? _gewaehlt;
    private EiOffen? _offen;

    // Wahl
    private string _geschlecht = "";
    private string _slot = "base";
    /// <summary>
    /// Chosen mutation values per slot. The keys base, parent and elder are also used by Grenze,
    /// BaueWahl and Schluepfen.
    /// </summary>
    private readonly Dictionary<string, List<string>> _mut = new()
    {
        ["base"] = [], ["parent"] = [], ["elder"] = []
    };

    public EierBereich(EierService svc)
    {
        _svc = svc;
        // The stage calls back into Oeffnen when the user opens the egg on it.
        _buehne.Oeffnen = Oeffnen;
        Wurzel.Children.Add(new Row { Gap = 12 }.Has(Deko.H3(I18n.T("ei.titel")), _garage));
        Wurzel.Children.Add(_liste);
        Wurzel.Children.Add(_buehne);
        Wurzel.Children.Add(_status);
        Wurzel.Children.Add(_wahl);
    }

    /// <summary>
    /// Looked up in the current state, so this is null when the selected egg is no longer listed.
    /// </summary>
    private Ei? Gewaehlt => _svc.State.Eier.FirstOrDefault(e => e.EggId == _gewaehlt);

    private static string Zeile(int entomb, int muts)
        => string.Format(I18n.T("ei.werte"), entomb, muts);

    /// <summary>
    /// Clears every earlier choice. An egg that is already opened immediately requests its hatch
    /// options. Nulling _zuletzt makes Update rebuild the grid so the highlight moves to this egg.
    /// </summary>
    private void Waehle(Ei e)
    {
        _gewaehlt = e.EggId;
        _offen = null;
        _status.Text = "";
        foreach (var l in _mut.Values) l.Clear();
        _geschlecht = "";
        _slot = "base";
        _wahl.Children.Clear();
        _buehne.Zeige(e.Size, e.State == "opened", e.Species, Zeile(e.Entomb, e.Mutations));
        if (e.State == "opened") Oeffnen();
        _zuletzt = null;
    }

    private void Oeffnen()
    {
        var id = _gewaehlt;
        if (id == null) return;
        _ = Task.Run(async () =>
        {
            var (fehler, code, ei) = await _svc.Oeffnen(id);
            _ui.Enqueue(() =>
            {
                if (id != _gewaehlt) return;
                if (ei == null)
                {
                    if (code == "busy") return;     // anderes Ei gerade offen → abwarten
                    _buehne.Zurueck();
                    _status.Text = code == "garage_full" ? I18n.T("ei.garageVollLang") : "❌ " + fehler;
                    _status.Role = code == "garage_full" ? TextRole.Warning : TextRole.Error;
                    return;
                }
                _offen = ei;
                // If the stage still shows the card, the card is redrawn as opened. Otherwise the
                // burst plays. The size falls back to small when the egg has left the state.
                if (_buehne.Zustand == EiBuehne.Phase.Karte)
                    _buehne.Zeige(Gewaehlt?.Size ?? "small", true, ei.Species,
                        Zeile(ei.Entomb, ei.Mutations));
                else
                    _buehne.Platzen(ei.Species, Zeile(ei.Entomb, ei.Mutations));
                BaueWahl();
            });
        });
    }

    /// <summary>Vergebene Mutationen insgesamt — das <c>mutations</c>-Limit gilt für alle drei Slots zusammen.</summary>
    private int Summe => _mut.Values.Sum(l => l.Count);

    /// <summary>
    /// A limit of 0 while nothing is open hides every slot chip in BaueWahl.
    /// </summary>
    private int Grenze(string slot) => _offen == null ? 0 : slot switch
    {
        "base" => _offen.SlotBase,
        "parent" => _offen.SlotParent,
        _ => _offen.SlotElder
    };

    /// <summary>
    /// Rebuilds the whole panel from scratch. Every chip callback changes the state and then calls
    /// BaueWahl again to redraw.
    /// </summary>
    private void BaueWahl()
    {
        _wahl.Children.Clear();
        var o = _offen;
        if (o == null) return;

        _wahl.Children.Add(Deko.H3(I18n.T("ei.geschlecht")));
        var geso = new Row { Gap = 8 };
        foreach (var (g, txt) in new[] { ("male", "ei.maennlich"), ("female", "ei.weiblich") })
            geso.Children.Add(new Chip(I18n.T(txt), () =>
            {
                _geschlecht = g;
                if (g == "male")                     // ♀-Mutationen fallen weg
                    foreach (var l in _mut.Values)
                        l.RemoveAll(m => o.Options.Any(x => x.Value == m && x.FemaleOnly));
                BaueWahl();
            }) { Selected = _geschlecht == g });
        _wahl.Children.Add(geso);

        _wahl.Children.Add(Deko.H3(string.Format(I18n.T("ei.mutationen"), Summe, o.Mutations)));
        var slots = new Row { Gap = 8 };
        foreach (var s in new[] { "base", "parent", "elder" })
        {
            if (Grenze(s) <= 0) continue;       // Slot noch nicht freigeschaltet
            var name = I18n.T("ei.slot." + s);
            slots.Children.Add(new Chip($"{name} {_mut[s].Count}/{Grenze(s)}", () =>
            {
                _slot = s;
                BaueWahl();
            }) { Selected = _slot == s });
        }
        _wahl.Children.Add(slots);

        Row? reihe = null;
        // The option chips act on the list of the currently chosen slot.
        var liste = _mut[_slot];
        foreach (var m in o.Options)
        {
            if (reihe == null || reihe.Children.Count == 4)
            {
                reihe = new Row { Gap = 6 };
                _wahl.Children.Add(reihe);
            }
            var wert = m.Value;
            var gewaehlt = liste.Contains(wert);
            // An option is locked if it is female-only while the gender is not female, or if it is
            // already used in another slot. A value may sit in only one slot.
            var gesperrt = (m.FemaleOnly && _geschlecht != "female")
                || (!gewaehlt && _mut.Values.Any(l => l.Contains(wert)));
            var label = (m.FemaleOnly ? "♀ " : "") + m.Label;
            // Locked chips get no click handler unless they are selected in this slot, so an
            // existing choice can still be removed.
            Action? klick = gesperrt && !gewaehlt ? null : () =>
            {
                if (liste.Contains(wert)) liste.Remove(wert);
                else if (liste.Count < Grenze(_slot) && Summe < o.Mutations) liste.Add(wert);
                BaueWahl();
            };
            reihe.Children.Add(new Chip(label, klick) { Selected = gewaehlt });
        }
        if (o.Options.Count == 0)
            _wahl.Children.Add(new Label(I18n.T("ei.keineOptionen"), FontRole.Small, TextRole.Muted));

        // Confirming needs a gender, exactly o.Mutations chosen values, and no hatch already
        // running.
        var kann = _geschlecht.Length > 0 && Summe == o.Mutations && !_schluepft;
        _wahl.Children.Add(new Row { Gap = 12 }.Has(
            new Button(_schluepft ? I18n.T("ei.schluepftGerade") : I18n.T("ei.bestaetigen"), kann ? Schluepfen : null, true)
                { Enabled = kann },
            new Label(_geschlecht.Length == 0 ? I18n.T("ei.erstGeschlecht")
                : Summe < o.Mutations ? string.Format(I18n.T("ei.nochMut"), o.Mutations - Summe) : "",
                FontRole.Small, TextRole.Muted)));
    }

    /// <summary>
    /// Prevents a second hatch request while one is in flight and switches the button text.
    /// </summary>
    private bool _schluepft;

    private void Schluepfen()
    {
        var o = _offen;
        if (o == null || _schluepft) return;
        _schluepft = true;
        BaueWahl();
        // The lists are copied before the task starts so edits made in the UI meanwhile do not
        // change the request.
        var gender = _geschlecht;
        var basis = _mut["base"].ToList();
        var parent = _mut["parent"].ToList();
        var elder = _mut["elder"].ToList();
        _ = Task.Run(async () =>
        {
            var (fehler, art) = await _svc.Schluepfen(o.EggId, gender, basis, parent, elder);
            _ui.Enqueue(() =>
            {
                // Reset on both the error path and the success path.
                _schluepft = false;
                if (fehler != null)
                {
                    _status.Text = "❌ " + fehler;
                    _status.Role = TextRole.Error;
                    BaueWahl();
                    return;
                }
                // After success the panel is cleared and the selection dropped. The species falls
                // back to the egg's own when the server returns an empty one.
                _offen = null;
                _wahl.Children.Clear();
                _status.Text = string.Format(I18n.T("ei.erfolg"),
                    DinoBild.Kurz(art.Length > 0 ? art : o.Species));
                _status.Role = TextRole.Success;
                _buehne.Erfolg();
                _gewaehlt = null;
                NachSchluepfen?.Invoke();
            });
        });
    }

    /// <summary>
    /// Draining first lets finished requests show in the same frame. Gesperrt is recomputed every
    /// call, even when the state has not changed.
    /// </summary>
    public void Update(ToastCenter toasts)
    {
        while (_ui.TryDequeue(out var a)) a();
        var d = _svc.State;
        var sel = Gewaehlt;
        _buehne.Gesperrt = d.GarageVoll && sel?.State == "closed";
        // From here on the work is skipped until the service hands out a new state object.
        if (ReferenceEquals(_zuletzt, d)) return;
        _zuletzt = d;

        _garage.Text = d.GarageMax > 0
            ? string.Format(I18n.T("ei.garage"), d.GarageUsed, d.GarageMax) : "—";
        _garage.Selected = d.GarageVoll;

        // With nothing selected, the first egg is picked automatically, unless the success stage
        // is showing, so its message stays visible.
        if (sel == null && d.Eier.Count > 0 && _buehne.Zustand != EiBuehne.Phase.Erfolg)
        {
            Waehle(d.Eier[0]);
            sel = Gewaehlt;
            // Waehle nulled _zuletzt, so it is restored here to avoid rebuilding again next frame.
            _zuletzt = d;
        }
        if (d.Eier.Count == 0 && _buehne.Zustand != EiBuehne.Phase.Erfolg) _buehne.Leeren();

        _liste.Children.Clear();
        Row? reihe = null;
        foreach (var e in d.Eier)
        {
            if (reihe == null || reihe.Children.Count == 3)
            {
                reihe = new Row { Gap = 8 };
                _liste.Children.Add(reihe);
            }
            var ei = e;
            // A click re-selects only a different egg, or any egg once the success stage is
            // showing.
            reihe.Children.Add(new EiKarte(e, e.EggId == _gewaehlt,
                () => { if (ei.EggId != _gewaehlt || _buehne.Zustand == EiBuehne.Phase.Erfolg) Waehle(ei); }));
        }
        if (d.Eier.Count == 0)
            _liste.Children.Add(new Label(I18n.T(d.Loaded ? "ei.leer" : "feed.loading"),
                FontRole.Small, TextRole.Muted));
        // The garage-full warning is shown only when no other status is set. It is cleared when
        // the garage frees up, which also clears a garage_full warning set by Oeffnen.
        if (_buehne.Gesperrt && _status.Text.Length == 0)
        {
            _status.Text = I18n.T("ei.garageVollLang");
            _status.Role = TextRole.Warning;
        }
        else if (!_buehne.Gesperrt && _status.Role == TextRole.Warning)
            _status.Text = "";
    }
}
