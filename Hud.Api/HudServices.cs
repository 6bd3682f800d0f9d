/*
 * Wraps admin-team backend endpoints called through BfClient.Bf. TeamService keeps the caller's
 * duty and staff flags, which Tick and DienstUmschalten set and ClearState resets. Its lookup
 * methods turn loosely shaped JSON into the nested records, and each returns an empty list or null
 * on any exception instead of throwing. Its player actions post anonymous-object bodies through
 * Tu, which returns null on success and the exception message on failure, so callers only need to
 * check the returned string.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hud.Api;

// Admin-Team: Dienst an/ab, Staff-Status und Aktionen gegen Spieler.
public sealed class TeamService : PeriodicService
{
    /// <summary>
    /// Read from the "on" flag of the duty endpoint; both Tick and DienstUmschalten overwrite it.
    /// </summary>
    public bool DienstAn { get; private set; }
    public bool Staff { get; private set; }
    /// <summary>
    /// Becomes true only after a Tick has parsed both flags, so a false value means no duty
    /// response has been read since construction or the last ClearState.
    /// </summary>
    public bool Loaded { get; private set; }

    /// <summary>
    /// Passes the client, the auth delegate and 20_000 to PeriodicService, which holds them; Api is
    /// used throughout this class.
    /// </summary>
    public TeamService(BfClient api, Func<bool> auth) : base(api, auth, 20_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        // TryGetProperty throws on a JSON value that is not an object, so a non-object reply makes
        // Tick throw before any flag changes, and Loaded keeps its old value.
        var d = await Api.Bf<JsonElement>("/me/duty", acting: true, ct: ct).ConfigureAwait(false);
        // Only a JSON literal true counts as on; a missing key, false, a string "true" or the
        // number 1 all give false.
        DienstAn = d.TryGetProperty("on", out var don) && don.ValueKind == JsonValueKind.True;
        Staff = d.TryGetProperty("staff", out var st) && st.ValueKind == JsonValueKind.True;
        Loaded = true;
    }

    /// <summary>
    /// Puts all three flags back to their initial false values, so Loaded reads as false until the
    /// next successful Tick.
    /// </summary>
    public override void ClearState() { DienstAn = false; Staff = false; Loaded = false; }

    /// <summary>Führt eine Aktion aus; null bei Erfolg, sonst die Fehlermeldung.</summary>
    private async Task<string?> Tu(Func<Task> fn)
    {
        // Any exception from the request or the parsing is caught here, so none of the Tu-based
        // actions ever fault their task.
        try { await fn().ConfigureAwait(false); return null; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Returns an empty string for a missing key, a JSON null or any non-string value. It throws on
    /// a non-object element, and the callers' try blocks catch that.
    /// </summary>
    private static string S(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public Task<string?> DienstUmschalten() => Tu(async () =>
    {
        // The empty anonymous object is sent as the body {}; the reply holds the new state.
        var r = await Api.Bf<JsonElement>("/me/duty", HttpMethod.Post, new { }, acting: true)
            .ConfigureAwait(false);
        // Runs only if the POST succeeded, so a failed toggle leaves DienstAn unchanged and Tu
        // returns the error text instead.
        DienstAn = r.TryGetProperty("on", out var don) && don.ValueKind == JsonValueKind.True;
    });

    /// <summary>Nutzerliste des Backends; Einträge ohne Steam-ID fallen weg.</summary>
    public async Task<List<StaffUser>> Nutzer()
    {
        try
        {
            // Select is lazy, so parsing errors come up during ToList, while still inside the try.
            var r = await Api.Bf<JsonElement>("/admin/users", acting: false).ConfigureAwait(false);
            if (r.TryGetProperty("users", out var us) && us.ValueKind == JsonValueKind.Array)
                return us.EnumerateArray()
                    .Select(e => new StaffUser(S(e, "steamId"), S(e, "name")))
                    .Where(x => x.SteamId.Length > 0).ToList();
        }
        catch { }
        // Reached both on an exception and when "users" is missing or not an array.
        return new List<StaffUser>();
    }

    /// <summary>Dino-Token-Konfig vom Server (Rassen, Primes, Mutationen, Ernährung); null bei Fehler.</summary>
    public async Task<DinoTokenConfig?> DinoTokenKonfig()
    {
        try
        {
            // Every part below is optional: a missing or non-array key gives an empty list or map
            // rather than a failure.
            var r = await Api.Bf<JsonElement>("/admin/dino-token/config", acting: false).ConfigureAwait(false);
            var species = r.TryGetProperty("species", out var sp) && sp.ValueKind == JsonValueKind.Array
                ? sp.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : new List<string>();
            var primes = r.TryGetProperty("primeLabels", out var pp) && pp.ValueKind == JsonValueKind.Array
                ? pp.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : new List<string>();
            var muts = new List<StaffMutation>();
            // Mutation entries that are not objects are skipped, while any other wrong shape is
            // caught by the outer try.
            if (r.TryGetProperty("mutations", out var ms) && ms.ValueKind == JsonValueKind.Array)
                foreach (var m in ms.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.Object)
                        muts.Add(new StaffMutation(S(m, "value"), S(m, "label"), S(m, "diet"),
                            m.TryGetProperty("femaleOnly", out var fo) && fo.ValueKind == JsonValueKind.True,
                            S(m, "description")));
            var diet = new Dictionary<string, string>();
            if (r.TryGetProperty("dietBySpecies", out var db) && db.ValueKind == JsonValueKind.Object)
                foreach (var p in db.EnumerateObject()) diet[p.Name] = p.Value.GetString() ?? "";
            return new DinoTokenConfig(species, primes, muts, diet);
        }
        catch { return null; }
    }

    /// <summary>PvP-Token-Konfig vom Server (Builds, Primes); null bei Fehler.</summary>
    public async Task<PvpConfig?> PvpKonfig()
    {
        try
        {
            // Builds with missing key or label fields are kept with empty strings; nothing is
            // filtered here.
            var r = await Api.Bf<JsonElement>("/admin/pvp/config", acting: false).ConfigureAwait(false);
            var builds = r.TryGetProperty("builds", out var bs) && bs.ValueKind == JsonValueKind.Array
                ? bs.EnumerateArray().Select(e => new PvpBuild(S(e, "key"), S(e, "label"))).ToList()
                : new List<PvpBuild>();
            var primes = r.TryGetProperty("primeLabels", out var pp) && pp.ValueKind == JsonValueKind.Array
                ? pp.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : new List<string>();
            return new PvpConfig(builds, primes);
        }
        catch { return null; }
    }

    /// <summary>Garage eines anderen Spielers, nur lesend.</summary>
    public async Task<List<FremdSlot>> FremdeGarage(string steamId)
    {
        var list = new List<FremdSlot>();
        try
        {
            // EscapeDataString keeps characters such as & or # in the ID from breaking the query
            // string.
            var r = await Api.Bf<JsonElement>($"/admin/dino-token/garage?steamId={Uri.EscapeDataString(steamId)}",
                    acting: false)
                .ConfigureAwait(false);
            if (r.TryGetProperty("slots", out var ss) && ss.ValueKind == JsonValueKind.Array)
                foreach (var s in ss.EnumerateArray())
                {
                    // A missing "mutations" gives default(JsonElement), whose kind is Undefined;
                    // StringListe then returns three empty lists instead of throwing.
                    var m = s.TryGetProperty("mutations", out var mm) ? mm
                          : (default(JsonElement));
                    var primes = s.TryGetProperty("primes", out var pq) && pq.ValueKind == JsonValueKind.Array
                        ? pq.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
                        : new List<int>();
                    list.Add(new FremdSlot(S(s, "id"), S(s, "dinoClass"), S(s, "label"),
                        s.TryGetProperty("grow", out var gr) && gr.ValueKind == JsonValueKind.Number ? gr.GetSingle() : 0f,
                        S(s, "gender"),
                        s.TryGetProperty("elderStacks", out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt32() : 0,
                        primes,
                        StringListe(m, "base"), StringListe(m, "parent"), StringListe(m, "elder")));
                }
        }
        catch { }
        // May hold only part of the slots if parsing failed partway through the array.
        return list;
    }

    /// <summary>Spielersuche: Array direkt oder unter players/items/results; Treffer ohne Steam-ID fallen weg.</summary>
    public async Task<List<SuchTreffer>> Suche(string q)
    {
        var list = new List<SuchTreffer>();
        try
        {
            // The search term is escaped the same way as the garage's steamId.
            var r = await Api.Bf<JsonElement>($"/admin/players/search?q={Uri.EscapeDataString(q)}", acting: true)
                .ConfigureAwait(false);
            // A reply that is itself an array is used as is. For an object, the first array found
            // in the order players, items, results wins, so {"items":[…],"players":[…]} uses
            // players.
            JsonElement arr = r;
            if (r.ValueKind == JsonValueKind.Object)
                foreach (var key in new[] { "players", "items", "results" })
                    if (r.TryGetProperty(key, out var sub) && sub.ValueKind == JsonValueKind.Array) { arr = sub; break; }
            // An object without any of the three keys leaves arr as that object, which yields no
            // hits.
            if (arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    list.Add(new SuchTreffer(S(e, "steamId"), S(e, "playerName"), S(e, "rpName"),
                        S(e, "discordName"), S(e, "discordId"),
                        e.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True));
        }
        catch { }
        // The Steam-ID filter runs after the try, so it also applies to partial results left by an
        // exception.
        return list.Where(t => t.SteamId.Length > 0).ToList();
    }

    /// <summary>
    /// target "user" sends the gift to the single steamId given, with the given type and amount.
    /// </summary>
    public Task<string?> Schenken(string steamId, string type, int amount) =>
        Tu(() => Api.Bf<JsonElement>("/admin/gift", HttpMethod.Post,
            new { target = "user", steamId, type, amount }, acting: true));

    // ---- Spieler-Aktionen ----

    // Vergibt einen Dino-Token mit frei gewählten Werten.
    public Task<string?> DinoTokenVergeben(string steamId, string dino, string gender, float grow,
        int elderStacks, List<int> primes, List<string> basis, List<string> parent, List<string> elder) =>
        Tu(() => Api.Bf<JsonElement>("/admin/dino-token/create", HttpMethod.Post,
            new { target = "user", steamId, dino, gender, grow, elderStacks, primes,
                  mutations = new { @base = basis, parent, elder } }, acting: false));

    // Vorhandenen Token ändern oder löschen.
    public Task<string?> DinoTokenBearbeiten(string steamId, string slotId, string gender, float grow,
        int elderStacks, List<int> primes, List<string> basis, List<string> parent, List<string> elder) =>
        Tu(() => Api.Bf<JsonElement>("/admin/dino-token/edit", HttpMethod.Post,
            new { steamId, slotId, gender, grow, elderStacks, primes,
                  mutations = new { @base = basis, parent, elder } }, acting: false));

    /// <summary>
    /// Needs only the owner and the slot ID; unlike create, no target field is sent.
    /// </summary>
    public Task<string?> DinoTokenLoeschen(string steamId, string slotId) =>
        Tu(() => Api.Bf<JsonElement>("/admin/dino-token/delete", HttpMethod.Post, new { steamId, slotId },
            acting: false));

    // PvP-Build vergeben oder entziehen.
    public Task<string?> PvpVergeben(string steamId, string buildKey) =>
        Tu(() => Api.Bf<JsonElement>("/admin/pvp/grant", HttpMethod.Post,
            new { target = "user", steamId, build = buildKey }, acting: false));

    /// <summary>
    /// Only the player is named; no build key is sent.
    /// </summary>
    public Task<string?> PvpEntziehen(string steamId) =>
        Tu(() => Api.Bf<JsonElement>("/admin/pvp/remove", HttpMethod.Post, new { target = "user", steamId },
            acting: false));

    // Primes direkt setzen.
    public Task<string?> PrimeSetzen(string steamId, List<int> primes) =>
        Tu(() => Api.Bf<JsonElement>("/admin/prime", HttpMethod.Post, new { steamId, primes },
            acting: false));

    // Verwarnung mit Grund und Paragraph.
    public Task<string?> Verwarnen(string steamId, string reason, string paragraph) =>
        Tu(() => Api.Bf<JsonElement>("/admin/warnings", HttpMethod.Post,
            new { steamId, reason, paragraph }, acting: true));

    /// <summary>
    /// Sends the text unchanged; Tu only reports whether the call succeeded.
    /// </summary>
    public Task<string?> Nachricht(string steamId, string text) =>
        Tu(() => Api.Bf<JsonElement>("/admin/toast", HttpMethod.Post, new { steamId, text }, acting: true));

    /// <summary>
    /// Z is nullable and passed through as is; the property names X, Y, Z are sent in uppercase,
    /// unlike the other bodies.
    /// </summary>
    public Task<string?> ZuKoordinaten(double x, double y, double? z) =>
        Tu(() => Api.Bf<JsonElement>("/admin/players/teleport-xyz", HttpMethod.Post,
            new { X = x, Y = y, Z = z }, acting: true));

    /// <summary>
    /// goto and bring only differ in the path; each sends nothing but the target steamId.
    /// </summary>
    public Task<string?> ZuSpieler(string steamId) =>
        Tu(() => Api.Bf<JsonElement>("/admin/players/goto", HttpMethod.Post, new { steamId }, acting: true));

    public Task<string?> SpielerHolen(string steamId) =>
        Tu(() => Api.Bf<JsonElement>("/admin/players/bring", HttpMethod.Post, new { steamId }, acting: true));

    /// <summary>
    /// Like the other actions, the return value is null on success or the exception message.
    /// </summary>
    public Task<string?> Blitz(string steamId) =>
        Tu(() => Api.Bf<JsonElement>("/admin/lightning", HttpMethod.Post, new { steamId }, acting: true));

    // Zeitlich begrenzte Sperre mit Grund.
    public Task<string?> Timeout(string steamId, float hours, string reason) =>
        Tu(() => Api.Bf<JsonElement>("/admin/timeout", HttpMethod.Post,
            new { steamId, hours, reason }, acting: true));

    // Bann; der handelnde Admin geht im Header X-Acting-Steam mit.
    public Task<string?> Bannen(string steamId, float hours, bool permanent, string reason,
        string actingSteam) =>
        Tu(() => Api.Bf<JsonElement>("/admin/bans", HttpMethod.Post,
            new { steamId, hours, permanent, reason },
            acting: true, headers: new Dictionary<string, string> { ["X-Acting-Steam"] = actingSteam }));

    /// <summary>Eintrag der Nutzerliste.</summary>
    public sealed record StaffUser(string SteamId, string Name);

    /// <summary>Mutation aus der Token-Konfig.</summary>
    public sealed record StaffMutation(string Value, string Label, string Diet, bool FemaleOnly, string Description);
    /// <summary>
    /// DietBySpecies maps a species name from the "dietBySpecies" object to its diet string.
    /// </summary>
    public sealed record DinoTokenConfig(List<string> Species, List<string> PrimeLabels,
        List<StaffMutation> Mutations, Dictionary<string, string> DietBySpecies);

    public sealed record PvpBuild(string Key, string Label);
    /// <summary>
    /// PrimeLabels is read from "primeLabels" the same way as in DinoTokenConfig.
    /// </summary>
    public sealed record PvpConfig(List<PvpBuild> Builds, List<string> PrimeLabels);

    /// <summary>Ein Garagenplatz eines anderen Spielers.</summary>
    public sealed record FremdSlot(string Id, string DinoClass, string Label, float Grow, string Gender,
        int ElderStacks, List<int> Primes, List<string> Base, List<string> Parent, List<string> Elder);

    /// <summary>Treffer der Spielersuche.</summary>
    public sealed record SuchTreffer(string SteamId, string PlayerName, string RpName,
        string DiscordName, string DiscordId, bool Online);

    private static readonly JsonSerializerOptions Opt = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Keeps only non-empty string entries other than the literal "None". For example,
    /// ["A","None","",3] gives ["A"]. A non-object o or a missing or non-array key gives an empty
    /// list.
    /// </summary>
    internal static List<string> StringListe(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")
               .Where(x => x.Length > 0 && x != "None").ToList()
            : new();
}
