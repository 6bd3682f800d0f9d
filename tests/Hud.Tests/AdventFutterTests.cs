using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Adventskalender, Lexikon, Futterlager und die Aufnahme per Taste.</summary>
public class AdventFutterTests
{
    static string T(string k) => I18n.T(k);

    /// <summary>
    /// Polls the fixture log every 50 ms for up to 15 seconds for an exact line; the assert message
    /// is the awaited line, so a timeout names what never arrived.
    /// </summary>
    static void WarteAufZeile(BackendFixture b, string zeile)
    {
        var ende = DateTime.UtcNow.AddSeconds(15);
        while (!b.Zeilen.Contains(zeile)) { Assert.True(DateTime.UtcNow < ende, zeile); Thread.Sleep(50); }
    }

    [Fact]
    public void TuerVonHeuteOeffnen_ImHud_VerschlosseneUndGeoeffneteBleibenZu()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.advent"));
        PanelLauf.Klicke(hud, "24", 2);                                  // noch nicht fällig
        PanelLauf.Klicke(hud, "1");                                      // schon geöffnet: zeigt nur, was drin war
        hud.WarteAuf(string.Format(T("advent.belohnungTag"), 1, "500 Punkte"));
        PanelLauf.Klicke(hud, "14", 2);
        hud.WarteAuf(string.Format(T("advent.belohnungTag"), 14, "1 Revive-Kapsel"));
        // Only door 14 may reach the claims endpoint, because door 24 is not due and door 1 is
        // only displayed, so exactly one claim line is expected.
        Assert.Equal(["POST /v2/me/advent-calendar/doors/14/claims"], b.Zeilen.Where(z => z.Contains("/claims")));
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void LexikonNachDiaet_ImHud_MitDenGeheimenDinos()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.lexikon"));
        PanelLauf.Klicke(hud, "🥩 Carni");
        hud.WarteAuf("Triceratops", 0);
        PanelLauf.Klicke(hud, "Giganotosaurus");
        hud.WarteAuf("🥩 Carnivor · Apex-Räuber · Wachstum langsam");
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void LexikonOhneFeature_OhneGeheimeDinos()
    {
        // No HUD start runs here, so the header chip counts 26 species without the secret ones
        // that the test above opens.
        Assert.False(Feature.GeheimeDinos);                              // nur Feature.Setze (im HUD-Start) schaltet sie ein
        Assert.Equal($"26 {T("lexikon.arten")}", ((Chip)new LexikonPanel().Panel.KopfRechts!).Text);
    }

    [Fact]
    public void FutterAufnehmenPerAltY_NurMitModifierUndVollerHaltezeit_DannEinlagern()
    {
        using var b = new BackendFixture();
        // The reach entry asks for a 2-second hold; the distance of 3.5 m is expected on screen as
        // 4 m, hence the "· 4 m" labels below.
        b.Setze("GET /v1/me/futterlager/reichweite", """{"art":"normal","klasse":"BP_Carcass_Stego_C","name":"Stegosaurus-Keule","sekunden":2,"abstandM":3.5}""");
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.futter"));
        hud.WarteAuf(T("futter.auslagern"), 2);
        hud.Eingabe("halte 89 2600");                                    // Y ohne Alt: kein Ring
        // Waits longer than the 2-second hold, so a ring started by Y alone would have shown up
        // before the absence check.
        Thread.Sleep(3000);
        hud.WarteAuf("Stegosaurus-Keule · 4 m", 0);
        hud.Eingabe("halte 18 800");                                     // Alt+Y kürzer als 2 s: Ring, dann Abbruch
        hud.Eingabe("halte 89 800");
        hud.WarteAuf("Stegosaurus-Keule · 4 m");
        hud.WarteAuf("Stegosaurus-Keule · 4 m", 0);
        // A hold shorter than the item's 2 seconds must not send the pickup request.
        Assert.DoesNotContain(b.Zeilen, z => z.Contains("/aufnehmen"));
        // Both holds of 3000 ms exceed the required 2 seconds, so the pickup must be sent exactly
        // once, with the body {}.
        hud.Eingabe("halte 18 3000");
        hud.Eingabe("halte 89 3000");
        hud.WarteAuf(string.Format(T("aufnahme.ok.kadaver"), "Stegosaurus-Keule"));
        Assert.Single(b.Zeilen, "POST /v1/me/futterlager/aufnehmen {}");
        PanelLauf.Klicke(hud, T("futter.auslagern"), 2);
        // The store request is sent asynchronously after the click, so the test waits for the log
        // line instead of asserting at once.
        WarteAufZeile(b, "POST /v1/me/rudel/lager/f-1 {}");
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Theory]
    [InlineData(null, "futter.wegwerfen", "DELETE /v1/me/futterlager/f-1")]
    [InlineData("futter.lager", "futter.entnehmen", "DELETE /v1/me/rudel/lager/f-9")]
    public void WegwerfenUndAusDemRudellagerNehmen(string? reiter, string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        // Runs without the HUD: the service gets a fixture client and a gate that returns true,
        // and PanelLauf.Laden gets the loaded flag as its condition before the panel is built.
        var svc = new FutterService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var panel = new FutterPanel(svc);
        var p = new PanelLauf(() => panel.Panel, panel.Update);
        // A null tab keeps the default view, where discarding deletes item f-1; the pack store tab
        // is opened first so that taking out deletes item f-9 there.
        if (reiter is not null) p.Klicke(T(reiter));
        // PanelLauf.Job receives the request line that should be logged and the click expected to
        // cause it.
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T(knopf)));
    }
}
