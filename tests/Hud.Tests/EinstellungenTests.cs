using System.Net;
using System.Security.Cryptography;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Die Einstellungen im laufenden HUD, als installierte Kopie (install.json neben dem Apphost, Daten in ihrem
/// Ordner „data“, Update-Feed über HUD_FEED beim Stellvertreter): Tasten, Neustart, Selbst-Update.</summary>
public class EinstellungenTests
{
    static readonly string Einst = I18n.T("dock.settings");

    static Dictionary<string, string> Installiere(BackendFixture b, out string ordner)
    {
        ordner = Path.Combine(TestUmgebung.Ordner, "inst-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        // Copies every file of the build output so the apphost runs from the new folder; its
        // settings then land under data there, where the rebind test reads settings.json.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(f, Path.Combine(ordner, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(ordner, "install.json"), """{"kanal":"prod"}""");
        return new() { ["exe"] = Path.Combine(ordner, "ValleFenHud"), ["HUD_FEED"] = b.BaseUrl };
    }

    static Hud Seite(BackendFixture b, Dictionary<string, string> umgebung, string seite, string dockTaste = "taste 116")
    {
        var hud = new Hud(b, umgebung, "vallefen://auth?session=" + b.Token);
        hud.Eingabe(dockTaste);
        hud.KlickeDock(Einst);
        PanelLauf.Klicke(hud, I18n.T("settings.nav." + seite));
        return hud;
    }

    [Fact]
    public void NeueDockTasteWirktSofort_DieAlteNicht_UndBleibtNachNeustart()
    {
        using var b = new BackendFixture();
        var umgebung = Installiere(b, out var ordner);
        // The block ends the first HUD before settings.json is checked and a second one starts on
        // the same folder.
        using (var hud = Seite(b, umgebung, "tasten"))
        {
            PanelLauf.Klicke(hud, "F5");                          // das Feld „Bedienmodus / Dock“ erfasst die nächste Taste
            // The 300 ms hold of key 118 is the key the field captures, so F7 replaces F5.
            hud.Eingabe("halte 118 300");
            hud.WarteAuf("F7");
            hud.Eingabe("taste 116");                   // die alte Taste tut nichts mehr …
            hud.Eingabe("taste 118");                   // … die neue schaltet auf Durchklick: das Dock geht
            hud.WarteAuf(Einst, 0);
            hud.Eingabe("taste 123 2");
            Assert.Equal(0, hud.Ende());
        }
        // The rebind is stored as the virtual-key code 118.
        Assert.Contains("\"DockVk\":118", File.ReadAllText(Path.Combine(ordner, "data", "settings.json")));
        using var neu = new Hud(b, umgebung, "vallefen://auth?session=" + b.Token);
        neu.Eingabe("taste 116");
        // If 116 still toggled, the following 118 would hide the dock again and the wait below
        // would fail.
        neu.Eingabe("taste 118");                       // nach dem Neustart gilt F7, F5 nicht
        neu.WarteAuf(Einst);
    }

    [Fact]
    public void BeendenAufEinerMaustaste()
    {
        using var b = new BackendFixture();
        var config = Path.Combine(TestUmgebung.Ordner, "maus-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(config, "ValleFenHUD"));
        // XDG_CONFIG_HOME points the HUD at a prepared settings.json that binds quitting to key 5
        // with no modifier.
        File.WriteAllText(Path.Combine(config, "ValleFenHUD", "settings.json"), """{"QuitVk":5,"QuitMod":0}""");    // XButton1
        using var hud = new Hud(b, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config }, "vallefen://auth?session=" + b.Token);
        // Waits for the logged-in overlay so the hold lands after startup.
        hud.WarteAuf("Kaelan");
        hud.Eingabe("halte 5 300");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void UpdaterPrueftKanalHostVersionUndPruefsumme_NurDieRichtigeDateiWirdGetauscht()
    {
        using var b = new BackendFixture();
        // The replacement is a small shell script; the SHA-256 of these bytes in hex is the valid
        // checksum.
        var datei = "#!/bin/sh\necho neu\n"u8.ToArray();
        var frei = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        int port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            // Answers every request with the same bytes while the listener is open.
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                c.Response.OutputStream.Write(datei);
                c.Response.Close();
            }
        });
        var umgebung = Installiere(b, out var ordner);
        using var hud = Seite(b, umgebung, "update");
        Status(hud, "Auf dem neuesten Stand");          // die Prüfung beim Start: der Feed nennt 1.0.0

        string url = $"http://127.0.0.1:{port}/ValleFenHud-1.0.1", hash = Convert.ToHexString(SHA256.HashData(datei));
        foreach (var (version, link, sha, kanal, status) in new[]
        {
            ("1.0.1", url, hash, "test", "Update verworfen: Feed gehört zum Kanal 'test'"),
            ("1.0.1", url.Replace("127.0.0.1", "localhost"), hash, "prod", "Update verworfen: Download-Adresse gehört nicht"),
            ("0.9.12", url, hash, "prod", "Auf dem neuesten Stand"),
            ("1.0.1", url, "", "prod", "Update verworfen: Prüfsumme fehlt"),
            ("1.0.1", url, new string('0', 64), "prod", "Update verworfen: Prüfsumme falsch"),
            ("1.0.1", url, hash, "prod", "Update 1.0.1 installiert"),
        })
        {
            b.Setze("GET /overlay/hud-native.json", $$"""{"version":"{{version}}","url":"{{link}}","sha256":"{{sha}}","kanal":"{{kanal}}"}""");
            PanelLauf.Klicke(hud, I18n.T("update.suchen"));
            Status(hud, status);
            // The apphost equals the served script exactly when the status starts with "Update 1",
            // so the rejected rows must leave it untouched.
            Assert.Equal(status.StartsWith("Update 1"), File.ReadAllBytes(Path.Combine(ordner, "ValleFenHud")).SequenceEqual(datei));
        }
        // The replaced apphost is kept beside the new one under the .old.exe name.
        Assert.True(File.Exists(Path.Combine(ordner, "ValleFenHud.old.exe")));
        Status(hud, "✅ Update 1.0.1 installiert — Einstellungen → Update → 'Neu starten'");   // der Neustart wird angeboten
    }

    static void Status(Hud hud, string anfang)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds; matching by prefix ignores whatever
        // text follows.
        for (int i = 0; i < 300 && !hud.Texte().Any(t => t.Text.StartsWith(anfang)); i++) Thread.Sleep(100);
        Assert.Contains(hud.Texte(), t => t.Text.StartsWith(anfang));
    }
}
