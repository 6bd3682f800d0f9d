using System.Net;
using System.Text;
using System.Text.Json;
using Hud.Api;

namespace Hud.Tests;

public class ApiTests
{
    /// <summary>A listener on 127.0.0.1 answering each request with the next (status, body) of the list.</summary>
    static (string Base, List<string> Log) Server(params (int Status, string Body)[] antworten)
    {
        // Binds port 0 so the OS picks a free loopback port, then releases it so HttpListener can
        // register that port number.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start(); var p = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        var l = new HttpListener(); l.Prefixes.Add($"http://127.0.0.1:{p}/"); l.Start();
        var log = new List<string>();
        _ = Task.Run(async () =>
        {
            // Serves exactly as many requests as there are scripted answers, in the given order.
            foreach (var (status, body) in antworten)
            {
                var c = await l.GetContextAsync();
                // Each entry is method, path without query and the raw Authorization header; the
                // list is locked because this background task writes it while the test reads it.
                lock (log) log.Add(c.Request.HttpMethod + " " + c.Request.Url!.AbsolutePath + " " + c.Request.Headers["Authorization"]);
                c.Response.StatusCode = status;
                var b = Encoding.UTF8.GetBytes(body);
                await c.Response.OutputStream.WriteAsync(b);
                c.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{p}", log);
    }

    [Theory]
    [InlineData("""{"error":{"message":"Zu wenig Punkte"}}""", "Zu wenig Punkte")]
    [InlineData("""{"error":"Gesperrt"}""", "Gesperrt")]
    public async Task V1FehlerTraegtDieMeldungDesServers(string body, string meldung)
    {
        var (url, _) = Server((409, body));
        // Both error body shapes, an object with a message and a bare string, must end up as the
        // exception message next to status 409.
        var ex = await Assert.ThrowsAsync<BfException>(() => new BfClient(url).Bf<JsonElement>("/me/park", HttpMethod.Post, new { }));
        Assert.Equal((409, meldung), (ex.Status, ex.Message));
    }

    [Fact]
    public async Task V2ErneuertDasTokenEinmalNach401UndMeldetProblemDetail()
    {
        // Script order: the first token exchange yields a1, the call with a1 gets 401, a second
        // exchange yields a2, and the retried call gets 422 with a problem detail. The expected
        // log shows each exchange presenting the TokenProvider value and a single retry, with
        // detail and code taken from the 422.
        var (url, log) = Server((200, """{"access_token":"a1"}"""), (401, "{}"), (200, """{"access_token":"a2"}"""),
            (422, """{"title":"Ungültig","detail":"Zu früh","code":"too_early"}"""));
        var api = new BfClient(url) { TokenProvider = () => "magic" };
        var ex = await Assert.ThrowsAsync<BfException>(() => api.V2<JsonElement>("/me/quest/hints", HttpMethod.Post));
        Assert.Equal(("Zu früh", "too_early"), (ex.Message, BfClient.ProblemCode(ex)));
        Assert.Equal(["POST /auth/v2-token Bearer magic", "POST /v2/me/quest/hints Bearer a1",
                      "POST /auth/v2-token Bearer magic", "POST /v2/me/quest/hints Bearer a2"], log);
    }

    [Fact]
    public void DeepLinkNimmtDieSitzungAusDemAuthLink()
    {
        // The session comes from an auth link found anywhere among the args and is percent-decoded
        // (a%20b becomes "a b"); a link with another host gives null.
        Assert.Equal("a b", DeepLink.SessionFromArgs(["--test", "vallefen://auth?x=1&session=a%20b"]));
        Assert.Null(DeepLink.SessionFromArgs(["vallefen://open?session=x"]));
    }

    [Fact]
    public void SitzungLiestSteamIdUndAblaufAusDemToken()
    {
        // Base64url without padding, as JWT segments use; the token has alg none and an empty
        // signature part.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        using var s = new Session(isTest: true);
        s.SetToken(B64("""{"alg":"none"}""") + "." + B64("""{"steamId":"7656","exp":4102444800}""") + ".");
        Assert.Equal("7656", s.SteamId());
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(4102444800), s.LaeuftAb());
        using var wieder = new Session(isTest: true);   // the token survives in the protected session file
        Assert.Equal("7656", wieder.SteamId());
    }

    /// <summary>
    /// 1.10.0 is newer than 1.9.9 only when parts compare as numbers; 1.2 counts as equal to 1.2.0,
    /// so it is not newer.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.0", "1.2.1", false)]
    public void UpdaterVergleichtVersionenNumerisch(string a, string b, bool neuer) => Assert.Equal(neuer, Updater.Neuer(a, b));

    [Fact]
    public void AbstandInMeternUndKartenposition()
    {
        // Offsets of 600 and 800 give 1000 units apart, expected as 5 m.
        Assert.Equal(5f, PositionsPoll.DistanceM(new PollPlayer { X = 0, Y = 0 }, new PollPlayer { X = 600, Y = 800 }));
        var cal = new Calibration(1e-6, 0, 0.5, 0, 2e-6, 0.25);
        // The numbers fit an affine map with rows (a, b, c): x = 1e-6·100000 + 0 + 0.5 = 0.6 and y
        // = 0 + 2e-6·100000 + 0.25 = 0.45; NormToWorld must invert it within 0.1.
        Assert.Equal((0.6f, 0.45f), cal.WorldToNorm(100_000, 100_000));
        var (wx, wy) = cal.NormToWorld(0.6f, 0.45f);
        Assert.Equal(100_000f, wx, 0.1f);
        Assert.Equal(100_000f, wy, 0.1f);
    }
}
