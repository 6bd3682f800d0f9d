/*
 * Polls the player's egg list and garage usage every 30000 ms into a snapshot that is replaced
 * whole on each poll. It also sends open and hatch requests for a single egg. Both requests share
 * one busy flag: a call made while it is set returns at once without sending anything. After a
 * successful request, RefreshNow is called so the egg list is reloaded.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Ei-Liste mit Garagenbelegung, Oeffnen und Schluepfen. /me/eggs.</summary>
public sealed class EierService : PeriodicService
{
    public EierData State => _state;
    public bool Busy => _busy;
    /// <summary>
    /// Volatile so that readers on other threads see the latest snapshot reference; the snapshot is
    /// swapped, never changed in place.
    /// </summary>
    volatile EierData _state = EierData.Empty;
    volatile bool _busy;

    public EierService(BfClient api, Func<bool> auth) : base(api, auth, 30000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        try
        {
            var j = await Api.Bf<JsonElement>("/me/eggs", ct: ct).ConfigureAwait(false);
            // Missing numbers become 0, and entries with an empty egg_id are dropped, so every
            // listed egg has an id.
            var eggs = JsonLesen.Liste(j, "eggs").Select(e => new Ei(
                JsonLesen.Text(e, "egg_id"), JsonLesen.Text(e, "size"), JsonLesen.GanzzahlOderNull(e, "entomb") ?? 0,
                JsonLesen.GanzzahlOderNull(e, "mutations") ?? 0, JsonLesen.Text(e, "source"),
                JsonLesen.Text(e, "state"), JsonLesen.Text(e, "species"), JsonLesen.Text(e, "diet")))
                .Where(e => e.EggId.Length > 0).ToList();
            // Garage counts also fall back to 0 when the fields are missing.
            var g = JsonLesen.Feld(j, "garage");
            _state = new(true, eggs, JsonLesen.GanzzahlOderNull(g, "used") ?? 0, JsonLesen.GanzzahlOderNull(g, "max") ?? 0);
        }
        catch (BfException ex) when (ex.Status == 404)
        {
            // A 404 counts as a loaded, empty list; other errors leave the previous snapshot in
            // place and propagate out of Tick.
            _state = EierData.Empty with { Loaded = true };
        }
    }
    public override void ClearState() => _state = EierData.Empty;

    public async Task<(string? Fehler, string Hinweis, EiOffen? Offen)> Oeffnen(string eggId)
    {
        // Reports the hint "busy" with neither an error nor a result, so the caller can tell it
        // apart from a failure.
        if (_busy) return (null, "busy", null);
        _busy = true;
        try
        {
            var j = await Api.Bf<JsonElement>($"/me/eggs/{Uri.EscapeDataString(eggId)}/open",
                HttpMethod.Post, new { }).ConfigureAwait(false);
            var slots = JsonLesen.Feld(j, "slots");
            var opts = JsonLesen.Liste(j, "options")
                .Select(o => { var v = JsonLesen.Text(o, "value"); var l = JsonLesen.Text(o, "label");
                               // An empty label falls back to the value; options without a value
                               // are dropped.
                               return new MutOption(v, l.Length > 0 ? l : JsonLesen.Text(o, "value"),
                                                    JsonLesen.Wahr(o, "female_only")); })
                .Where(o => o.Value.Length > 0).ToList();
            RefreshNow();
            // Prefers the egg id from the response and uses the requested id only when the
            // response's id is empty.
            return (null, "", new EiOffen(JsonLesen.Text(j, "egg_id") is { Length: > 0 } ei ? ei : eggId,
                JsonLesen.Text(j, "species"), JsonLesen.Text(j, "diet"), JsonLesen.GanzzahlOderNull(j, "entomb") ?? 0,
                JsonLesen.GanzzahlOderNull(j, "mutations") ?? 0, JsonLesen.GanzzahlOderNull(slots, "base") ?? 0,
                JsonLesen.GanzzahlOderNull(slots, "parent") ?? 0, JsonLesen.GanzzahlOderNull(slots, "elder") ?? 0, opts));
        }
        catch (Exception ex) { var f = JsonLesen.Fehler(ex); return (f.Kurz, f.Fehler, null); }
        finally { _busy = false; }
    }

    /// <summary>Schluepfen. Liefert ("…", "") wenn schon unterwegs,
    /// (Fehler, "") bei Ablehnung, (null, Art) bei Erfolg.</summary>
    public async Task<(string? Fehler, string Art)> Schluepfen(string eggId, string gender,
        IReadOnlyList<string> basis, IReadOnlyList<string> parent, IReadOnlyList<string> elder)
    {
        // Here the busy case is signalled through the error slot, as "…".
        if (_busy) return ("…", "");
        _busy = true;
        try
        {
            var j = await Api.Bf<JsonElement>($"/me/eggs/{Uri.EscapeDataString(eggId)}/hatch",
                HttpMethod.Post,
                new { gender, mutations = basis, parent_mutations = parent,
                      elder_mutations = elder }).ConfigureAwait(false);
            RefreshNow();
            return (null, JsonLesen.Text(JsonLesen.Feld(j, "dino"), "species"));
        }
        catch (Exception ex) { return (JsonLesen.Fehler(ex).Kurz, ""); }
        finally { _busy = false; }
    }
}
