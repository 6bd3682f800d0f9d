using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Hud.Api;
using Microsoft.AspNetCore.Builder;

namespace Hud.Tests;

/// <summary>Startet den Backend-Stellvertreter (stubs/Backend) im Testprozess auf 127.0.0.1 mit freiem Port und einer
/// eigenen Kopie der Datendatei (Vorlage: stubs/Backend/daten.json). Daten lassen sich tauschen oder einzeln setzen;
/// jede Anfrage steht als Zeile „METHODE /pfad?query body“ in <see cref="Zeilen"/>.</summary>
public sealed class BackendFixture : IDisposable
{
    readonly WebApplication _app;
    readonly ConcurrentQueue<string> _log = new();

    public string BaseUrl { get; }
    /// <summary>
    /// Process id plus a GUID, so parallel fixtures and test processes never share a data file.
    /// </summary>
    public string Datei { get; } = Path.Combine(Path.GetTempPath(), $"backend-{Environment.ProcessId}-{Guid.NewGuid():N}.json");
    /// <summary>Die Sitzung (unsigniertes JWT), die /auth/refresh ausgibt.</summary>
    public string Token { get; }
    public IReadOnlyList<string> Zeilen => _log.ToArray();

    public BackendFixture()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "daten.json"), Datei, true);
        // The token is read from the copy before the server starts, so tests can build links with
        // it.
        Token = Daten()["POST /auth/refresh"]!["session"]!.GetValue<string>();
        // Port 0 picks a free port. After StartAsync, Urls holds the bound address.
        _app = Backend.Stellvertreter.Bauen(["--urls", "http://127.0.0.1:0", "--daten", Datei], _log.Enqueue);
        _app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _app.Urls.First();
    }

    /// <summary>Ein Client wie der des HUD, angemeldet mit <see cref="Token"/>.</summary>
    public BfClient Client() => new(BaseUrl) { TokenProvider = () => Token };

    public JsonObject Daten() => JsonNode.Parse(File.ReadAllText(Datei))!.AsObject();

    /// <summary>Ersetzt die ganze Datendatei (atomar, der Server liest sie bei jeder Anfrage neu).</summary>
    public void Ersetze(JsonObject daten)
    {
        // Write to a temp file, then move it over the data file. The server rereads the file on
        // every request and must never see a half-written one.
        var tmp = Datei + ".tmp";
        File.WriteAllText(tmp, daten.ToJsonString());
        File.Move(tmp, Datei, true);
    }

    /// <summary>Setzt einen Eintrag ("METHODE /pfad" → JSON-Text); null entfernt ihn.</summary>
    public void Setze(string schluessel, string? json)
    {
        var d = Daten();
        if (json is null) d.Remove(schluessel); else d[schluessel] = JsonNode.Parse(json);
        Ersetze(d);
    }

    public void LeereLog() => _log.Clear();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
        File.Delete(Datei);
    }
}
