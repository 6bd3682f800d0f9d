/*
 * Keeps a shared snapshot of three market lists (auctions, dino listings, wants) by fetching
 * `/market/auctions`, `/market/listings` and `/market/wants` on each `Tick` of the periodic base,
 * which receives 20000 as its interval argument. Each route is fetched and parsed on its own, so a
 * failing request or malformed reply keeps that route's previous list while the other two still
 * update. Small JSON readers turn missing or mistyped fields into defaults instead of throwing.
 * The action methods post to the same routes through one shared busy gate and call `RefreshNow`
 * after a successful post so the lists reflect the change.
 */
using System.Text.Json;

namespace Hud.Api;

/// <summary>Stand des Marktes: Auktionen, Dino-Angebote und Gesuche.</summary>
public sealed record MarktData(
    IReadOnlyList<MarktAuktion> Auktionen, IReadOnlyList<MarktAngebot> Angebote, IReadOnlyList<MarktGesuch> Gesuche, bool Loaded)
{
    /// <summary>
    /// `Loaded` is false only here, which lets callers tell "never fetched" apart from "fetched but
    /// all lists empty".
    /// </summary>
    public static readonly MarktData Empty = new(
        Array.Empty<MarktAuktion>(), Array.Empty<MarktAngebot>(), Array.Empty<MarktGesuch>(), false);
}

/// <summary>
/// Der Markt — drei Listen, weil jede Seite einer eigenen Route gehört:
/// <c>/market/auctions</c> (Auktionen), <c>/market/listings</c> (Dino-Angebote),
/// <c>/market/wants</c> (Gesuche).
/// </summary>
public sealed class MarktService : PeriodicService
{
    /// <summary>
    /// The record is replaced whole and never mutated, and `volatile` makes a reader on another
    /// thread see either the old or the new record, never a mix.
    /// </summary>
    private volatile MarktData _state = MarktData.Empty;
    private volatile bool _busy;

    public MarktData State => _state;
    public bool Busy => _busy;

    public MarktService(BfClient api, Func<bool> auth) : base(api, auth, 20000)
    {
    }

    protected override async Task Tick(CancellationToken ct)
    {
        // Read the state once so all three fallback lists come from the same snapshot.
        MarktData aktuell = _state;
        var auk = aktuell.Auktionen;
        var ang = aktuell.Angebote;
        var ges = aktuell.Gesuche;

        // A root that is not a JSON object makes `Liste` throw too, and this catch then keeps the
        // old auctions.
        try
        {
            JsonElement k = await Api.Bf<JsonElement>("/market/auctions", ct: ct).ConfigureAwait(false);
            auk = Liste(k, e => new MarktAuktion(
                S(e, "id"), S(e, "sellerName"), S(e, "tokenType"), (int)N(e, "qty"),
                S(e, "priceKind"), (long)N(e, "priceAmount"), S(e, "sellerSteamId"), S(e, "priceTokenType"), Zeit(e, "createdAt")));
        }
        catch
        {
            // behalten
        }

        try
        {
            JsonElement l = await Api.Bf<JsonElement>("/market/listings", ct: ct).ConfigureAwait(false);
            ang = Liste(l, e =>
            {
                // A `default` `JsonElement` has `ValueKind` `Undefined` and throws on
                // `TryGetProperty`, so every read from `s` below is guarded by `snap`.
                JsonElement s = e.TryGetProperty("snapshot", out JsonElement so) && so.ValueKind == JsonValueKind.Object ? so : default;
                bool snap = s.ValueKind == JsonValueKind.Object;
                // The species falls back through `dino`, then `dinoClass`, then `species`, and
                // stays empty without a snapshot.
                string spezies = snap ? S(s, "dino") : "";
                if (spezies.Length == 0 && snap)
                {
                    spezies = S(s, "dinoClass");
                }

                if (spezies.Length == 0 && snap)
                {
                    spezies = S(s, "species");
                }

                var muts = new List<string>();
                var m3 = Mutationen.Leer;
                if (snap && s.TryGetProperty("mutations", out JsonElement m) && m.ValueKind == JsonValueKind.Object)
                {
                    // `m3` keeps the three groups apart, while `muts` is the flat list in base,
                    // parent, elder order.
                    m3 = new Mutationen(zs("base", ref m), zs("parent", ref m), zs("elder", ref m));
                    muts.AddRange(m3.Base);
                    muts.AddRange(m3.Parent);
                    muts.AddRange(m3.Elder);
                }

                // Prime-Bedingungen als Anzahl.
                int primeDots = 0;
                // Only JSON `true` counts; for example, `primeCondition1` and `primeCondition3`
                // true with the rest false or missing gives 2.
                for (int n = 1; n <= 10; n++)
                {
                    if (snap && s.TryGetProperty($"primeCondition{n}", out JsonElement pc) && pc.ValueKind == JsonValueKind.True)
                    {
                        primeDots++;
                    }
                }

                // `listedAt` wins when positive; 0 (missing or unparsable) falls back to
                // `createdAt`.
                long gelistet = Zeit(e, "listedAt");
                return new MarktAngebot(
                    S(e, "id"), S(e, "sellerName"), (long)N(e, "price"), spezies,
                    snap ? N(s, "grow") : 0f, snap ? S(s, "gender") : "", S(e, "sellerSteamId"), muts,
                    snap && Bool(s, "isPrime"), snap && Bool(s, "isElder"), S(e, "diet"),
                    snap ? Anteil(s, "health", "maxHealth") : null,
                    snap ? Anteil(s, "blood", "maxBlood") : null,
                    snap ? Anteil(s, "stamina", "maxStamina") : null,
                    snap ? Anteil(s, "hunger", "maxHunger") : null,
                    snap ? Anteil(s, "thirst", "maxThirst") : null,
                    primeDots, snap && Bool(s, "isHatchling"), snap && Bool(s, "isBleeding"), m3,
                    gelistet > 0 ? gelistet : Zeit(e, "createdAt"));
            });
        }
        catch
        {
            // behalten
        }

        try
        {
            JsonElement w = await Api.Bf<JsonElement>("/market/wants", ct: ct).ConfigureAwait(false);
            ges = Liste(w, e => new MarktGesuch(
                S(e, "id"), S(e, "requesterName"), S(e, "wantKind"), S(e, "wantTokenType"), (int)N(e, "wantQty"),
                S(e, "offerKind"), (long)N(e, "offerAmount"), S(e, "requesterSteamId"), S(e, "offerTokenType"), S(e, "wantDino"), Zeit(e, "createdAt")));
        }
        catch
        {
            // behalten
        }

        // `Loaded` becomes true after the first tick even if every request failed, keeping the
        // old, possibly empty, lists.
        _state = new MarktData(auk, ang, ges, true);
    }

    /// <summary>
    /// Expects an object with an `items` array; a missing or non-array `items` gives an empty list,
    /// and an exception from `bau` drops the whole list.
    /// </summary>
    private static IReadOnlyList<T> Liste<T>(JsonElement wurzel, Func<JsonElement, T> bau)
    {
        var liste = new List<T>();
        if (wurzel.TryGetProperty("items", out JsonElement a) && a.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in a.EnumerateArray())
            {
                liste.Add(bau(e));
            }
        }

        return liste;
    }

    /// <summary>
    /// Any non-string value, including JSON null, reads as "".
    /// </summary>
    private static string S(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Non-numbers read as 0; callers cast the float to int or long.
    /// </summary>
    private static float N(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;

    /// <summary>
    /// Only a literal JSON `true` counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Aktuellwert im Anteil 0..1: plausiblem <c>max</c>-Feld folgend, sonst roh, was schon 0..1 ist.</summary>
    private static float? Anteil(JsonElement e, string wert, string max)
    {
        // A missing or non-numeric current value gives null, which the caller keeps as "unknown".
        if (!e.TryGetProperty(wert, out JsonElement w) || w.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        float v = w.GetSingle();
        float m = N(e, max);
        // Example: health 50 with maxHealth 200 gives 0.25, and 250 over 200 is clamped to 1.
        // Without a positive max, 0.8 is taken as already a share, while 75 gives null.
        return m > 0 ? Math.Clamp(v / m, 0f, 1f) : v is >= 0 and <= 1 ? v : null;
    }

    /// <summary>
    /// Yields 0 when the field is missing or unreadable, which callers treat as "no time".
    /// </summary>
    private static long Zeit(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out JsonElement v))
        {
            return 0;
        }

        if (v.ValueKind == JsonValueKind.Number)
        {
            // Numeric times are passed through truncated, with no unit conversion.
            return (long)v.GetDouble();
        }

        // Date strings without an offset are read as UTC and converted to Unix milliseconds.
        return v.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(v.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
                ? d.ToUnixTimeMilliseconds()
                : 0;
    }

    /// <summary>Base/Parent/Elder eines Snapshot, “None”-Einträge ausgelassen.</summary>
    private static List<string> zs(string k, ref JsonElement m) =>
        m.TryGetProperty(k, out JsonElement a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0 && x != "None").ToList()
            : [];

    // ---- Aktionen -------------------------------------------------------------------------

    public override void ClearState() => _state = MarktData.Empty;

    /// <summary>
    /// Returns null on success and an error text otherwise; while another action runs, it returns
    /// "Bitte warten …" without calling `fn`.
    /// </summary>
    private async Task<string?> Tu(Func<Task> fn)
    {
        if (_busy)
        {
            return "Bitte warten …";
        }

        _busy = true;
        try
        {
            await fn().ConfigureAwait(false);
            // Refresh only after the post succeeded, so a failed action leaves the polling rhythm
            // unchanged.
            RefreshNow();
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
        finally
        {
            // Reset in `finally` so a throwing action cannot leave the gate closed.
            _busy = false;
        }
    }

    /// <summary>
    /// The body carries the slot id and price; the route itself needs no id.
    /// </summary>
    public Task<string?> DinoAnbieten(string slotId, long price) =>
        Tu(() => Api.Bf<JsonElement>("/market/listings", HttpMethod.Post, new { slot = slotId, price }));

    /// <summary>
    /// The id is escaped so characters like "/" or "?" stay part of one path segment.
    /// </summary>
    public Task<string?> AngebotKaufen(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/listings/{Uri.EscapeDataString(id)}/buy", HttpMethod.Post, new { }));

    /// <summary>
    /// Same busy gate and refresh as the other actions; only the slot is sent.
    /// </summary>
    public Task<string?> AnServerVerkaufen(string slotId) =>
        Tu(() => Api.Bf<JsonElement>("/market/sell-server", HttpMethod.Post, new { slot = slotId }));

    public Task<string?> AngebotZurueck(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/listings/{Uri.EscapeDataString(id)}/cancel", HttpMethod.Post, new { }));

    /// <summary>Gesuch erfüllen.</summary>
    public Task<string?> GesuchErfuellen(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/wants/{Uri.EscapeDataString(id)}/fulfill", HttpMethod.Post, new { }));

    /// <summary>
    /// Like the other cancel routes, it posts an empty JSON object as the body.
    /// </summary>
    public Task<string?> GesuchZurueck(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/wants/{Uri.EscapeDataString(id)}/cancel", HttpMethod.Post, new { }));

    /// <summary>
    /// Gesuch einstellen. Die Belohnung ist ein Token, wenn
    /// <paramref name="offerTokenType"/> gesetzt ist, sonst Punkte.
    /// </summary>
    public Task<string?> GesuchErstellen(string wantTokenType, int wantQty, long offerAmount, string? offerTokenType = null)
    {
        // An empty string counts as no token, so the reward falls back to points.
        bool tok = offerTokenType is { Length: > 0 };
        object body = tok
            ? new { wantKind = "token", wantTokenType, wantQty, offerKind = "token", offerAmount, offerTokenType }
            : new { wantKind = "token", wantTokenType, wantQty, offerKind = "points", offerAmount };

        // The want side is always a token; only the offer kind varies between the two bodies.
        return Tu(() => Api.Bf<JsonElement>("/market/wants", HttpMethod.Post, body));
    }

    /// <summary>Auktion auf einen Token.</summary>
    public Task<string?> TokenAnbieten(string tokenType, int qty, long priceAmount) =>
        Tu(() => Api.Bf<JsonElement>("/market/auctions", HttpMethod.Post,
            new { tokenType, qty, priceKind = "points", priceAmount }));

    /// <summary>Auktion kaufen.</summary>
    public Task<string?> AuktionKaufen(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/auctions/{Uri.EscapeDataString(id)}/buy", HttpMethod.Post, new { }));

    /// <summary>Auktion zurückziehen.</summary>
    public Task<string?> AuktionZurueck(string id) =>
        Tu(() => Api.Bf<JsonElement>($"/market/auctions/{Uri.EscapeDataString(id)}/cancel", HttpMethod.Post, new { }));
}
