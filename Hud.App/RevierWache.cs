using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Meldet beim Betreten fremder Reviere. Nur bei Zonenwechsel, erneut erst nach 60 s draußen,
/// kein Spam beim Stehen an der Grenze.
/// Polygon-Test per Ray-Casting.
/// </summary>
internal sealed class RevierWache
{
    private readonly ToastCenter _toasts;
    private string _letztes = "";
    private long _draussenSeit = 0;

    private const long WiederNachMs = 60_000;

    public RevierWache(ToastCenter toasts) => _toasts = toasts;

    public void Update(PollPlayer? me, IReadOnlyList<Zone> zonen,
                       IReadOnlyDictionary<string, string> eigentuemer, string? eigenesRudel, long jetzt)
    {
        // Without a living player all state is reset, so the next entry into any zone always
        // reports.
        if (me == null || me.IsDead)
        {
            _letztes = "";
            _draussenSeit = 0;
            return;
        }

        // Zone am Spieler: erstes passendes Revier, das nicht dem eigenen Rudel gehört
        Zone? zone = null;
        // Zones owned by the player's own pack are skipped. Unowned zones count as foreign.
        foreach (var z in zonen)
            if (z.Type == "revier" && !(eigentuemer.TryGetValue(z.Id, out var e) && e == eigenesRudel)
                && InPolygon(me.X, me.Y, z.Points)) { zone = z; break; }

        if (zone == null)
        {
            // Draußen merken (für den 60 s Wiederkehr), "letztes" bleibt
            if (_letztes.Length > 0 && _draussenSeit == 0) _draussenSeit = jetzt;
            return;
        }

        // Report on entering a different zone, or on re-entering the same one after at least 60 s
        // outside. For example, leaving at 10_000 and returning at 70_000 gives 60_000 ≥ 60_000,
        // so it reports. Moving straight from one zone into another always reports.
        bool melden = zone.Id != _letztes || (_draussenSeit > 0 && jetzt - _draussenSeit >= WiederNachMs);
        _letztes = zone.Id;
        _draussenSeit = 0;
        if (!melden) return;

        // The owner's name is preferred over the zone name. An empty result uses the text without
        // a name.
        string name = eigentuemer.TryGetValue(zone.Id, out var n) ? n : zone.Name;
        _toasts.Push(name.Length > 0
                ? string.Format(I18n.T("zone.revier.betreten"), name)
                : I18n.T("zone.revier.betretenUnbekannt"),
            ToastLevel.Alert, "revier-betreten");
    }

    private static bool InPolygon(float x, float y, IReadOnlyList<ZonePoint> poly)
    {
        bool inside = false;
        // j starts at the last point so the closing edge is tested. An empty polygon skips the
        // loop and counts as outside.
        int j = poly.Count - 1;
        for (int i = 0; i < poly.Count; j = i++)
        {
            var pi = poly[i]; var pj = poly[j];
            // The half-open test is true only when the edge crosses the horizontal line through y.
            // Horizontal edges never pass it, so the division below never divides by zero.
            if ((pi.Y > y) != (pj.Y > y) &&
                x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }
}
