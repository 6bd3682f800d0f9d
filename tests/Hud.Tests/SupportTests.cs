/*
 * Tests the support panel and the offer to report a kill. Two tests drive the full HUD with keys
 * and clicks. The others build the panel on the fake backend through Support() and check the
 * recorded request lines; PanelLauf.Job runs an action and waits for its request. The kill test
 * changes the backend data while the HUD runs, so the own player counts as dead.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class SupportTests
{
    static string T(string k) => I18n.T(k);

    /// <summary>
    /// Loads the service before the panel is built, so the panel starts with ticket data.
    /// </summary>
    static PanelLauf Support(BackendFixture b)
    {
        var svc = new SupportService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new SupportPanel(svc);
        return new PanelLauf(() => p.Panel, t => p.Update(t, true));
    }

    [Fact]
    public void TicketLesenUndAntworten_ImHud()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.support"));
        PanelLauf.Klicke(hud, "● #311 · Frage / Hilfe · Garage");
        hud.WarteAuf("🛡 Mira: Schaue ich mir an.");
        PanelLauf.Klicke(hud, "Antwort schreiben …");
        hud.Eingabe("text Danke!");
        hud.Eingabe("taste 13");
        var ende = DateTime.UtcNow.AddSeconds(15);
        // Polls up to 15 seconds for the exact reply request with the typed text.
        while (!b.Zeilen.Contains("""POST /v1/me/support/tickets/311/messages {"message":"Danke!"}""")) { Assert.True(DateTime.UtcNow < ende); Thread.Sleep(100); }
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void TicketEroeffnen()
    {
        using var b = new BackendFixture();
        var p = Support(b);
        p.Feld("Beschreib dein Anliegen …").Abgeschickt!("Nest weg");
        // The success toast is awaited before the recorded request is checked.
        p.Bis(() => p.Toasts.Items.Any(t => t.Text == "✅ " + T("support.abgeschickt")), "abgeschickt");
        Assert.Contains("""POST /v1/me/tickets/open {"category":"help","message":"Nest weg","reportTarget":"","report":false}""", b.Zeilen);
        // A second submission, with a different message, is checked through Job.
        PanelLauf.Job(b, p, """POST /v1/me/tickets/open {"category":"help","message":"Nochmal","reportTarget":"","report":false}""", () => p.Feld("Beschreib dein Anliegen …").Abgeschickt!("Nochmal"));
    }

    [Fact]
    public void StaffUebernimmtOffenesTicket()
    {
        using var b = new BackendFixture();
        var p = Support(b);
        PanelLauf.Job(b, p, """POST /v1/me/tickets/claim {"channel_id":"c-312"}""", () => p.Klicke(T("support.uebernehmen")));
    }

    [Fact]
    public void NachDemTod_WirdDerKillEinmalAngebotenUndGemeldet()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.WarteAuf(T("dock.support"));
        Assert.DoesNotContain("GET /v1/me/last-death", b.Zeilen);      // lebend: kein Angebot
        var d = b.Daten();
        // Sets the death time to now and marks the own player as dead in the position data, then
        // replaces the backend data with this copy.
        d["GET /v1/me/last-death"]!["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var s in d["GET /v1/positions"]!["players"]!.AsArray())
            if ((bool)s!["isYou"]!) s["isDead"] = true;
        b.Ersetze(d);
        hud.WarteAuf(T("kill.titel"));
        hud.WarteAuf("Angreifer: Tarrok · Allosaurus");
        PanelLauf.Klicke(hud, T("support.melden"));
        hud.WarteAuf(T("kill.gemeldet"));
        // A count of 0 requires the offer to be gone after the report.
        hud.WarteAuf(T("kill.titel"), 0);
        Assert.Contains(b.Zeilen, z => z.StartsWith("""POST /v1/me/tickets/open {"category":"report","message":"Zeit: """)
            && z.EndsWith(",\"reportTarget\":\"Tarrok\",\"report\":true}"));
        Thread.Sleep(2500);                                              // der Dino bleibt tot: kein zweites Angebot
        // After the pause there is still only one last-death request, so the same death is not
        // offered twice.
        Assert.Single(b.Zeilen, "GET /v1/me/last-death");
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }
}
