/*
 * Polls the garage endpoint and rebuilds the whole snapshot on each tick: slots with their
 * mutations and grow effects, park/unpark/swap cooldowns, slot names and rename offers. It then
 * merges in a second names request and ignores that request if it fails. The finished GarageData
 * replaces the volatile reference in one assignment, so readers of State see either the old
 * snapshot or the new one. Every player action goes through Aktion, which sets Busy around the
 * request and calls RefreshNow after success.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Garage-Slots des eingeloggten Spielers + Aktionen (parken/holen/tauschen/umbenennen).
/// Während einer Aktion ist `Busy` gesetzt.</summary>
public sealed class GarageService : PeriodicService
{
    public GarageData State => _state;
    public bool Busy => _busy;
    private volatile GarageData _state = GarageData.Empty;
    private volatile bool _busy;

    public GarageService(BfClient api, Func<bool> auth) : base(api, auth, 15_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var g = await Api.Bf<JsonElement>("/me/garage", ct: ct).ConfigureAwait(false);
        var slots = new List<GarageSlotD>();
        // Read once so that every grow effect in this tick is evaluated against the same time.
        var jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (g.TryGetProperty("slots", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray())
            {
                // Slots without a mutations object get Mutationen.Leer instead of three empty
                // lists.
                var m = Mutationen.Leer;
                if (s.TryGetProperty("mutations", out var mu) && mu.ValueKind == JsonValueKind.Object)
                    m = new Mutationen(Xt("base", mu), Xt("parent", mu), Xt("elder", mu));
                // Missing or wrongly typed fields fall back to "", 0 or false through the helpers,
                // so a partial slot still yields a record.
                slots.Add(new GarageSlotD(Str(s, "id"), Str(s, "dino"), Str(s, "gender"), Num(s, "grow"), Bool(s, "isElder"), Bool(s, "isPrime"),
                    Str(s, "label"), Num(s, "health"), Num(s, "hunger"), Num(s, "thirst"), Num(s, "stamina"), Num(s, "blood"), Num(s, "sellMinGrow"),
                    (long)Num(s, "serverPrice"), m, JsonLesen.Liste(s, "growEffects").Select(e => GrowEffekt.Lies(e, jetzt, true)).ToList()));
            }
        long cPark = 0, cUnpark = 0, cSwap = 0;
        if (g.TryGetProperty("cooldowns", out var cd) && cd.ValueKind == JsonValueKind.Object)
        {
            cPark = (long)Num(cd, "park");
            cUnpark = (long)Num(cd, "unpark");
            cSwap = (long)Num(cd, "swap");
        }
        var namen = new Dictionary<string, string>();
        if (g.TryGetProperty("names", out var n) && n.ValueKind == JsonValueKind.Object)
            foreach (var p in n.EnumerateObject()) namen[p.Name] = p.Value.GetString() ?? "";
        var renames = new Dictionary<string, RenameStand>();

        // Copies each rename entry whose value is an object into renames, and a key seen again
        // overwrites the earlier entry. Because the names response is read second, it wins over
        // the garage response. free is true only for a JSON true, and cost is 0 when absent.
        void Wuerfen(JsonElement wurzel)
        {
            if (wurzel.TryGetProperty("renames", out var rn) && rn.ValueKind == JsonValueKind.Object)
                foreach (var p in rn.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Object)
                    {
                        var frei = p.Value.TryGetProperty("free", out var f) && f.ValueKind == JsonValueKind.True;
                        renames[p.Name] = new RenameStand(frei, (long)Num(p.Value, "cost"));
                    }
        }
        Wuerfen(g);
        // The names endpoint only refines names and renames. Any failure here, including
        // cancellation, leaves the values from the garage response in place and the snapshot is
        // still published.
        try
        {
            var b = await Api.Bf<JsonElement>("/me/garage/names", ct: ct).ConfigureAwait(false);
            if (b.TryGetProperty("names", out var nn) && nn.ValueKind == JsonValueKind.Object)
                foreach (var p in nn.EnumerateObject()) namen[p.Name] = p.Value.GetString() ?? "";
            Wuerfen(b);
        }
        catch { /* nur Komfort */ }

        // count and limit become 0 if missing; the last argument records when this snapshot was
        // completed.
        _state = new GarageData(slots, (int)Num(g, "count"), (int)Num(g, "limit"), cPark, cUnpark, cSwap, namen, renames, true,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
    private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static float Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0f;
    private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Keeps only non-empty strings from the array; a missing key or a non-array value yields an
    /// empty list.
    /// </summary>
    private static List<string> Xt(string k, JsonElement m) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
        ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : [];

    public override void ClearState() => _state = GarageData.Empty;

    private async Task<string?> Aktion(Func<Task> tu)
    {
        // A second action while one is running returns null at once without sending anything, the
        // same result as success.
        if (_busy) return null;
        _busy = true;
        // Returns null on success and the exception message on failure; RefreshNow runs only after
        // a request that did not throw.
        try { await tu().ConfigureAwait(false); RefreshNow(); return null; }
        catch (BfException ex) { return ex.Message; }
        catch (Exception ex) { return ex.Message; }
        finally { _busy = false; }
    }
    public Task<string?> Park() => Aktion(() => Api.Bf<JsonElement>("/me/park", HttpMethod.Post, new { }));
    public Task<string?> Unpark(string slotId) => Aktion(() => Api.Bf<JsonElement>($"/me/garage/{Uri.EscapeDataString(slotId)}/unpack", HttpMethod.Post, new { }));
    public Task<string?> Swap(string slotId) => Aktion(() => Api.Bf<JsonElement>("/garage/swap", HttpMethod.Post, new { slotId }));
    public Task<string?> Release(string slotId) => Aktion(() => Api.Bf<JsonElement>($"/me/garage/{Uri.EscapeDataString(slotId)}", HttpMethod.Delete));
    public Task<string?> Umbenennen(string slotId, string? name) => Aktion(() =>
        Api.Bf<JsonElement>($"/me/garage/{Uri.EscapeDataString(slotId)}/name", HttpMethod.Post, new { name }));
}
