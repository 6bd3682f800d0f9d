/*
 * Three background services each poll one server endpoint through the PeriodicService base and
 * publish what they get by replacing a volatile field, which callers read through a property. Each
 * Tick assigns a new collection in one step, so a reader gets either the previous snapshot or the
 * new one, never one that is only partly filled. ClearState puts the fields back to empty values.
 * TeleportsService can also post a use request, take the returned points, and then call
 * RefreshNow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Hud.Api;

// ============================================================= TELEPORT-MENÜ

/// <summary>Ein Teleport-Ziel aus `/teleports` (Weltkoordinaten).</summary>
public sealed record Teleport(string Id, string Name, int Number, float X, float Y, bool Water,
    bool PatenReturn = false, long Price = 0, long CooldownMs = 0, bool CanUse = true);

/// <summary>Teleport-Ziele und Punktestand, periodisch vom Server geholt.</summary>
public sealed class TeleportsService : PeriodicService
{
    private volatile IReadOnlyList<Teleport> _list = Array.Empty<Teleport>();
    private volatile int _points;
    private volatile bool _busy;

    public IReadOnlyList<Teleport> List => _list;
    public int Points => _points;
    public bool Busy => _busy;

    public TeleportsService(BfClient api, Func<bool> auth) : base(api, auth, 20000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        Dto r = await Api.Bf<Dto>("/teleports", null, null, false, ct).ConfigureAwait(false);
        // A missing list becomes empty, and the list is sorted by Number, so teleports numbered 3,
        // 1, 2 are listed as 1, 2, 3 whatever order the server sends.
        _list = (r.Teleports ?? new()).OrderBy(t => t.Number).ToList();
        _points = r.Points ?? 0;
    }

    public override void ClearState()
    {
        _list = Array.Empty<Teleport>();
        _points = 0;
    }

    /// <summary>Teleportiert zum Ziel mit dieser Id. Err null heißt Erfolg, sonst
    /// die Meldung von BF; Warn ist ein optionaler Hinweis.</summary>
    public async Task<(string? Err, string? Warn)> Use(string id)
    {
        // A call made while another is still running sends no request and returns (null, null),
        // which looks the same as a success to the caller.
        if (_busy) return (null, null);
        _busy = true;
        try
        {
            // The request uses CancellationToken.None, so it is not tied to the polling token. A
            // BfException becomes Err using its message, or "HTTP" plus the status when that
            // message is empty; any other exception becomes a prefixed message.
            UseDto r = await Api.Bf<UseDto>("/teleports/" + id + "/use",
                HttpMethod.Post, null, false, CancellationToken.None).ConfigureAwait(false);
            // Points change only when the response carries them; otherwise the old value stays
            // until the next Tick.
            if (r.Points is { } p) _points = p;
            RefreshNow();
            return (null, r.Warning);
        }
        catch (BfException e) { return ((e.Message.Length > 0 ? e.Message : $"Teleport fehlgeschlagen (HTTP {e.Status})."), null); }
        catch (Exception e) { return ("Teleport fehlgeschlagen: " + e.Message, null); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Both fields are nullable, and Tick maps a missing field to an empty list or to 0.
    /// </summary>
    private sealed record Dto(List<Teleport>? Teleports, int? Points);
    private sealed record UseDto(bool Ok, int? Points, string? Warning);
}

/// <summary>Eine Overlay-Zone der Karte (Polygon in Weltkoordinaten), z. B. ein Revier.</summary>
public sealed record Zone(string Id, string Type, string Name, IReadOnlyList<ZonePoint> Points);
public sealed record ZonePoint(float X, float Y);

/// <summary>Overlay-Zonen der Karte (Reviere, PvP, Nistplätze …), periodisch vom Server geholt.</summary>
public sealed class ZonenService : PeriodicService
{
    private volatile IReadOnlyList<Zone> _zonen = Array.Empty<Zone>();
    public IReadOnlyList<Zone> Zonen => _zonen;

    public ZonenService(BfClient api, Func<bool> auth) : base(api, auth, 120000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        Dto r = await Api.Bf<Dto>("/zones", null, null, false, ct).ConfigureAwait(false);
        _zonen = r.Zones ?? new();
    }

    public override void ClearState() => _zonen = Array.Empty<Zone>();

    private sealed record Dto(List<Zone>? Zones);
}

/// <summary>Fraktions-Reviere: welcher Fraktion welche Map-Zone gehört
/// (Zone-Id zu Fraktionsname).</summary>
public sealed class ReviereService : PeriodicService
{
    private volatile IReadOnlyDictionary<string, string> _byZone =
        new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> ByZone => _byZone;

    public ReviereService(BfClient api, Func<bool> auth) : base(api, auth, 120000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        Dto r = await Api.Bf<Dto>("/fraktion/reviere", null, null, false, ct).ConfigureAwait(false);
        var m = new Dictionary<string, string>();
        // Entries with a null or empty ZoneId or Name are skipped, and if a ZoneId appears twice,
        // the later entry overwrites the earlier one.
        foreach (EintragDto e in r.Items ?? new())
            if (!string.IsNullOrEmpty(e.ZoneId) && !string.IsNullOrEmpty(e.Name))
                m[e.ZoneId!] = e.Name!;
        // The map is filled locally first and then swapped in, so readers never see it half built.
        _byZone = m;
    }

    public override void ClearState() => _byZone = new Dictionary<string, string>();

    private sealed record Dto(List<EintragDto>? Items);
    private sealed record EintragDto(string? ZoneId, string? Name);
}
