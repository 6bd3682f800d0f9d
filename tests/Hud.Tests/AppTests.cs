using Hud.Ui;

namespace Hud.Tests;

public class AppTests
{
    [Fact]
    public void SmokeBautAllesUndEndetMitNull()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "--smoke", "vallefen://auth?session=" + b.Token);
        Assert.Equal(0, hud.Ende());
        Assert.NotEmpty(hud.Texte());
    }

    [Fact]
    public void DockOeffnetUndSchliesstPanels_Taste2Beendet()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        string quests = I18n.T("dock.quests"), rudel = I18n.T("dock.rudel");
        hud.Eingabe("taste 116");                   // Taste 1: bedienbar, das Dock erscheint
        hud.KlickeDock(quests);
        hud.WarteAuf(quests, 2);                    // Dock-Eintrag und Titel des Panels
        hud.KlickeDock(rudel);
        hud.WarteAuf(rudel, 2);
        // Opening Rudel closes Quests, so the Quests label drops back to its single dock entry.
        hud.WarteAuf(quests, 1);                    // das vorige Panel ist zu
        hud.KlickeDock(rudel, 2);
        hud.WarteAuf(rudel, 1);                     // derselbe Eintrag schließt es
        hud.Eingabe("taste 123 2");                 // Taste 2 (Strg+F12): beenden
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void OhneSitzungMeldetDerLoginImBrowserDasLaufendeHudAn()
    {
        // der Apphost (registriert sich für vallefen://); stubs/bin/xdg-open steht für Browser und Protokoll-Aufruf
        using var b = new BackendFixture();
        // Starts the built apphost with stubs/bin first on PATH and without a session link, so the
        // login path runs.
        using var hud = new Hud(b, new Dictionary<string, string> { ["exe"] = Path.Combine(AppContext.BaseDirectory, "ValleFenHud"),
            ["PATH"] = SetupTests.StubsBin() + ":" + Environment.GetEnvironmentVariable("PATH") });
        hud.KlickeDock(I18n.T("konto.login"));
        hud.WarteAuf("Kaelan");                     // das Overlay, angemeldet: der Name aus GET /v1/me
        Assert.Contains("GET /auth/login", b.Zeilen);
    }

    [Theory]
    [InlineData("abgelaufen", "login.abgelaufen")]
    [InlineData("gebannt", "login.gebannt")]
    [InlineData("nicht_verknuepft", "login.nichtVerknuepft")]
    public void AbgelehnteVerlaengerungZeigtDenGrundImLogin(string code, string grund)
    {
        using var b = new BackendFixture();
        b.Setze("POST /auth/refresh", """{"status":401,"body":{"error":{"code":""" + $"\"{code}\"" + "}}}");
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.WarteAuf(I18n.T(grund));
        hud.Eingabe("ende");
        Assert.Equal(0, hud.Ende());
        // A rejected renewal must keep the HUD from requesting /v1/positions.
        Assert.DoesNotContain(b.Zeilen, z => z.StartsWith("GET /v1/positions"));
    }
}
