/*
 * Sends every server request through one shared HttpClient, in two forms. v1 calls through Bf
 * carry the caller's token from TokenProvider as a bearer header. v2 calls through V2 and V2Bytes
 * carry a short-lived token that V2Token obtains by exchanging that caller token, caches with its
 * expiry, and renews under a lock. A failed response becomes a BfException holding the status, a
 * message taken from the JSON body, and the parsed body. ProblemCode reads the code field from
 * that body. A 401 on a v1 call that sent a token, or on the token exchange, raises
 * NichtAngemeldet.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Ein API-Fehler mit HTTP-Status; <see cref="Body"/> das geparste JSON-Problem-Dokument.
/// </summary>
public sealed class BfException(int status, string message, JsonElement? body = null) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>
    /// This is null when the error response was empty or not valid JSON; V2Bytes never sets it.
    /// </summary>
    public JsonElement? Body { get; } = body;
}

/// <summary>
/// Schlanker HTTP-Client fuer backendfinal — die einzige Schicht zum Server.
/// </summary>
public sealed class BfClient
{
    /// <summary>
    /// All requests share this one instance, so each request gets at most 15 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string Base { get; }
    public bool IsTest => Base.Contains("api-test");

    /// <summary>Secret-/Safe-Endpunkte sind ohne gueltiges Magic-Token nicht erreichbar.</summary>
    public Func<string?> TokenProvider { get; set; } = () => null;

    /// <summary>Secret-/Admin-Endpunkt antwortet 401 — Konto abgemeldet / Token widerrufen.</summary>
    public event Action? NichtAngemeldet;

    public BfClient(string? baseUrl = null)
    {
        // The argument wins over the ASH_BACKEND variable, which wins over the built-in default.
        // Trailing slashes are trimmed so that Base + "/v1" + "/x" never produces a double slash.
        Base = (baseUrl ?? Environment.GetEnvironmentVariable("ASH_BACKEND") ?? "https://api.vallefen.example").TrimEnd('/');
    }

    /// <summary>
    /// Web defaults read properties case-insensitively and write them in camelCase.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<T?> Bf<T>(string path, HttpMethod? method = null, object? body = null, bool raw = false, CancellationToken ct = default, IReadOnlyDictionary<string, string>? headers = null, bool acting = false)
    {
        // With raw false, "/calibration" becomes Base + "/v1/calibration"; with raw true, the path
        // is appended to Base directly.
        using var req = new HttpRequestMessage(method ?? HttpMethod.Get, Base + (raw ? "" : "/v1") + path);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (headers != null)
            foreach (var (k, v) in headers)
                req.Headers.TryAddWithoutValidation(k, v);
        // The provider is read again on every call, so a new login applies to the next request.
        var tok = TokenProvider();
        if (tok != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        string raw2 = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement? doc = null;
        // A body that is not JSON leaves doc null instead of throwing. The error and success paths
        // below both handle a null doc.
        if (!string.IsNullOrEmpty(raw2)) { try { doc = JsonSerializer.Deserialize<JsonElement>(raw2); } catch { } }
        if (!res.IsSuccessStatusCode)
        {
            // The message falls back from the reason phrase to "HTTP 404"-style text. It is then
            // replaced by error.message when error is an object, or by error itself when it is a
            // string.
            var message = res.ReasonPhrase ?? $"HTTP {(int)res.StatusCode}";
            if (doc is { ValueKind: JsonValueKind.Object } d)
            {
                if (d.TryGetProperty("error", out var e))
                    message = e.ValueKind switch
                    {
                        JsonValueKind.Object => e.TryGetProperty("message", out var em) && em.ValueKind == JsonValueKind.String ? em.GetString() ?? message : message,
                        JsonValueKind.String => e.GetString() ?? message,
                        _ => message,
                    };
            }
            // Raw calls are excluded, so the token exchange in V2Token, which posts with raw true,
            // raises NichtAngemeldet only from its own catch.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && tok != null && raw == false)
                NichtAngemeldet?.Invoke();
            throw new BfException((int)res.StatusCode, message, doc);
        }
        // An empty or non-JSON success body returns default(T).
        if (doc is null) return default;
        return doc.Value.Deserialize<T>(Json);
    }

    /// <summary>Kurzlebiger v2-Session-Token (5 Minuten), nach Ablauf automatisch neu.</summary>
    private string? _v2Token;
    /// <summary>
    /// This is the caller token the cached v2 token was issued for, so a change of login makes the
    /// cache stale.
    /// </summary>
    private string? _v2Fuer;
    /// <summary>
    /// The lock serializes token checks and renewals, so concurrent v2 calls share one exchange
    /// instead of each posting their own.
    /// </summary>
    private readonly SemaphoreSlim _v2Lock = new(1, 1);
    private DateTimeOffset _v2Ablauf;

    /// <summary>
    /// Inhalt eines blob-Drilldowns als Bytes, v2-authentifiziert (§6.2). Der Pfad traegt das
    /// Prefix bereits (`/pages/2026/12/2026-12-26.json`); ein führendes `/v2` faellt weg.
    /// </summary>
    public async Task<byte[]> V2Bytes(string path, CancellationToken ct = default)
    {
        if (path.StartsWith("/v2/")) path = path[3..];
        // Attempt 0 uses the cached token. A 401 there moves to attempt 1 with a forced renewal,
        // and a second 401 falls through to the throw, so at most two requests are sent.
        for (int versuch = 0; ; versuch++)
        {
            var token = await V2Token(erzwingen: versuch > 0, ct).ConfigureAwait(false);
            using var req = new HttpRequestMessage(HttpMethod.Get, Base + "/v2" + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && versuch == 0) continue;
            // The body is not parsed here, so ProblemCode on this exception returns "".
            if (!res.IsSuccessStatusCode)
                throw new BfException((int)res.StatusCode, res.ReasonPhrase ?? $"HTTP {(int)res.StatusCode}");
            return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task<string> V2Token(bool erzwingen, CancellationToken ct)
    {
        await _v2Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Without a caller token this fails as a 401 before any request is sent.
            var magic = TokenProvider() ?? throw new BfException(401, "Nicht angemeldet");
            var aktuell = magic;
            // The cached token is reused only when not forced, when it belongs to the same caller
            // token, and while more than 60 seconds remain. A five-minute token is therefore
            // reused for about four minutes.
            if (!erzwingen && _v2Token is not null && _v2Fuer == aktuell && DateTimeOffset.UtcNow < _v2Ablauf.AddSeconds(-60))
                return _v2Token;
            JsonElement doc;
            try
            {
                doc = await Bf<JsonElement>("/auth/v2-token", HttpMethod.Post, raw: true, ct: ct).ConfigureAwait(false);
            }
            catch (BfException e) when (e.Status == 401)
            {
                // Dropping the cached token stops later calls from reusing a token whose login was
                // rejected.
                _v2Token = null;
                NichtAngemeldet?.Invoke();
                throw;
            }
            var token = doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("access_token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            // A missing, non-string or empty access_token is reported as 502.
            if (string.IsNullOrEmpty(token)) throw new BfException(502, "Auth-Brücke ohne Token");
            _v2Token = token; _v2Fuer = aktuell;
            // An absent or unparseable expires_at falls back to five minutes from now.
            _v2Ablauf = doc.TryGetProperty("expires_at", out var ea) && ea.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(ea.GetString(), out var d) ? d : DateTimeOffset.UtcNow.AddMinutes(5);
            return token;
        }
        finally { _v2Lock.Release(); }
    }

    /// <summary>
    /// Zentraler v2-Abruf (§6): snake_case-Vertrag, Problem+JSON, genau EIN Retry nach 401 mit
    /// erneuertem Token. Kein v1-Ersatz bei Fehlern.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSnake = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Request bodies are written in snake_case and responses are read in snake_case, with the same
    /// single retry after 401 as V2Bytes.
    /// </summary>
    public async Task<T?> V2<T>(string path, HttpMethod? method = null, object? body = null, CancellationToken ct = default)
    {
        for (int versuch = 0; ; versuch++)
        {
            var token = await V2Token(erzwingen: versuch > 0, ct).ConfigureAwait(false);
            using var req = new HttpRequestMessage(method ?? HttpMethod.Get, Base + "/v2" + path);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/problem+json"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, JsonSnake), Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement? doc = null;
            // The body is read and parsed before the retry check, including on the first 401.
            if (!string.IsNullOrEmpty(raw)) { try { doc = JsonSerializer.Deserialize<JsonElement>(raw); } catch { } }
            // Unlike Bf, a final 401 here throws without raising NichtAngemeldet; only a failed
            // exchange in V2Token raises it.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && versuch == 0) continue;
            if (!res.IsSuccessStatusCode)
            {
                var message = res.ReasonPhrase ?? $"HTTP {(int)res.StatusCode}";
                if (doc is { ValueKind: JsonValueKind.Object } d)
                {
                    // A non-empty detail is preferred over a non-empty title; otherwise the
                    // reason-phrase message stays.
                    if (d.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String && det.GetString() is { Length: > 0 } dt) message = dt;
                    else if (d.TryGetProperty("title", out var ti) && ti.ValueKind == JsonValueKind.String && ti.GetString() is { Length: > 0 } titel) message = titel;
                }
                throw new BfException((int)res.StatusCode, message, doc);
            }
            return doc is null ? (T?)default : doc.Value.Deserialize<T>(JsonSnake);
        }
    }

    /// <summary>Problem-Code eines BfException: `{"code":…}`.</summary>
    public static string ProblemCode(BfException e)
    {
        // This returns "" when there is no body, the body is not an object, or code is missing or
        // not a string.
        if (e.Body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String)
            return code.GetString() ?? "";
        return "";
    }

    /// <summary>Oeffentlicher Status-Abruf ohne Session; liefert den HTTP-Status.</summary>
    public async Task<int> PublicStatus(CancellationToken ct = default)
    {
        // The request carries no Authorization or Accept header. Error statuses such as 503 are
        // returned rather than thrown, while transport failures still throw.
        using var res = await _http.GetAsync(Base + "/public/status", ct).ConfigureAwait(false);
        return (int)res.StatusCode;
    }
}
