using System.Net.Http;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Ei-Liste mit Garagenbelegung, Oeffnen und Schluepfen. /me/eggs.</summary>
public sealed class EierService : PeriodicService
{
    public EierData State => _state;
    public bool Busy => _busy;
    volatile EierData _state = EierData.Empty;
    volatile bool _busy;

    public EierService(BfClient api, Func<bool> auth) : base(api, auth, 30000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        try
        {
            var j = await Api.Bf<JsonElement>("/me/eggs", ct: ct).ConfigureAwait(false);
            var eggs = J.A(j, "eggs").Select(e => new Ei(
                J.S(e, "egg_id"), J.S(e, "size"), J.NI(e, "entomb") ?? 0,
                J.NI(e, "mutations") ?? 0, J.S(e, "source"),
                J.S(e, "state"), J.S(e, "species"), J.S(e, "diet")))
                .Where(e => e.EggId.Length > 0).ToList();
            var g = J.O(j, "garage");
            _state = new(true, eggs, J.NI(g, "used") ?? 0, J.NI(g, "max") ?? 0);
        }
        catch (BfException ex) when (ex.Status == 404)
        {
            _state = EierData.Empty with { Loaded = true };
        }
    }
    public override void ClearState() => _state = EierData.Empty;

    public async Task<(string? Fehler, string Hinweis, EiOffen? Offen)> Oeffnen(string eggId)
    {
        if (_busy) return (null, "busy", null);
        _busy = true;
        try
        {
            var j = await Api.Bf<JsonElement>($"/me/eggs/{Uri.EscapeDataString(eggId)}/open",
                HttpMethod.Post, new { }).ConfigureAwait(false);
            var slots = J.O(j, "slots");
            var opts = J.A(j, "options")
                .Select(o => { var v = J.S(o, "value"); var l = J.S(o, "label");
                               return new MutOption(v, l.Length > 0 ? l : J.S(o, "value"),
                                                    J.B(o, "female_only")); })
                .Where(o => o.Value.Length > 0).ToList();
            RefreshNow();
            return (null, "", new EiOffen(J.S(j, "egg_id") is { Length: > 0 } ei ? ei : eggId,
                J.S(j, "species"), J.S(j, "diet"), J.NI(j, "entomb") ?? 0,
                J.NI(j, "mutations") ?? 0, J.NI(slots, "base") ?? 0,
                J.NI(slots, "parent") ?? 0, J.NI(slots, "elder") ?? 0, opts));
        }
        catch (Exception ex) { var f = J.Fehler(ex); return (f.Kurz, f.Fehler, null); }
        finally { _busy = false; }
    }

    /// <summary>Schluepfen. Liefert ("…", "") wenn schon unterwegs,
    /// (Fehler, "") bei Ablehnung, (null, Art) bei Erfolg.</summary>
    public async Task<(string? Fehler, string Art)> Schluepfen(string eggId, string gender,
        IReadOnlyList<string> basis, IReadOnlyList<string> parent, IReadOnlyList<string> elder)
    {
        if (_busy) return ("…", "");
        _busy = true;
        try
        {
            var j = await Api.Bf<JsonElement>($"/me/eggs/{Uri.EscapeDataString(eggId)}/hatch",
                HttpMethod.Post,
                new { gender, mutations = basis, parent_mutations = parent,
                      elder_mutations = elder }).ConfigureAwait(false);
            RefreshNow();
            return (null, J.S(J.O(j, "dino"), "species"));
        }
        catch (Exception ex) { return (J.Fehler(ex).Kurz, ""); }
        finally { _busy = false; }
    }
}
