/*
 * Covers the quest panel with RP and explorer quests, achievements with titles, and the travel log
 * with its leaderboards and milestone toasts. Quest state comes from two stub routes that most
 * tests set: the v2 reply lists the available quest types and any exploration, and the v1 reply
 * holds the RP quest, daily rolls and reward. Quests loads the quest and explorer services once
 * before building the panel with further dino and prime-label services; Faehrtenbuch does the same
 * for the travel log. HUD tests run the whole program, while the rest step one panel through
 * PanelLauf.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Quests (RP und Entdecker), Erfolge mit Titel und das Fährtenbuch gegen den Stellvertreter.</summary>
public class QuestsErfolgeTests
{
    static string T(string k) => I18n.T(k);
    /// <summary>
    /// A v2 reply that offers all three quest types and carries nothing else.
    /// </summary>
    const string KeineErkundung = """{"available_types":["rp","hunt","explorer"]}""";
    /// <summary>
    /// A v1 reply with no active quest and one of five daily rolls used.
    /// </summary>
    const string OhneQuest = """{"rollsToday":1,"dailyLimit":5,"growTarget":0.9,"reward":400,"doneCount":12}""";

    /// <summary>
    /// Builds a v1 reply with an RP quest in the given status. Progress is inserted as raw JSON, so
    /// the default "null" becomes a JSON null and Bereit becomes an object; wuerfe sets the rolls
    /// used today.
    /// </summary>
    static string Quest(string status, string progress = "null", int wuerfe = 2) => $$"""
        {"active":{"id":"q-78","type":"rp","status":"{{status}}","dino":"Stegosaurus","dinoName":"","diet":"herbivore","handicap":"",
         "rpRole":"Herdentier","kleinigkeit":""},"progress":{{progress}},"rollsToday":{{wuerfe}},"dailyLimit":5,"growTarget":0.75,"reward":300,"doneCount":12}
        """;

    /// <summary>
    /// Progress that passes every completion check: online, alive, the right dino, grown past the
    /// target and ready.
    /// </summary>
    const string Bereit = """{"online":true,"dead":false,"rightDino":true,"grow":0.8,"isPrime":false,"ready":true}""";

    static PanelLauf Quests(BackendFixture b)
    {
        var svc = new QuestService(b.Client(), () => true);
        var ent = new EntdeckerService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        PanelLauf.Laden(ent, () => ent.State.Loaded);
        // Only the quest and explorer services are awaited; the dino and prime-label services
        // start unloaded.
        var p = new QuestsPanel(svc, new DinoService(b.Client(), () => true), new PrimeLabelsService(b.Client(), () => true), ent);
        return new PanelLauf(() => p.Panel, p.Update);
    }

    [Fact]
    public void RpQuestWuerfelnUndStarten_ImHud()
    {
        using var b = new BackendFixture();
        b.Setze("GET /v2/me/quest", KeineErkundung);
        b.Setze("GET /v1/me/quest", OhneQuest);
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.quests"));
        hud.WarteAuf(T("quest.keine"));
        // The stub switches to a rolled quest before the roll click, so the reload after the roll
        // finds it.
        b.Setze("GET /v1/me/quest", Quest("rolled"));
        PanelLauf.Klicke(hud, T("quest.wuerfeln.rp"));
        hud.WarteAuf("Stegosaurus — RP");                              // nach dem Roulette die gezogene Quest
        hud.WarteAuf(T("quest.erstStarten"));
        Assert.Contains("""POST /v1/me/quest/roll {"type":"rp"}""", b.Zeilen);
        PanelLauf.Klicke(hud, T("quest.start"));
        // The HUD runs on its own, so the test polls the recorded lines every 100 ms for up to ten
        // seconds.
        for (int i = 0; i < 100 && !b.Zeilen.Contains("POST /v1/me/quest/start {}"); i++) Thread.Sleep(100);
        Assert.Contains("POST /v1/me/quest/start {}", b.Zeilen);
    }

    [Theory]
    [InlineData("rolled", "null", "quest.start", "POST /v1/me/quest/start {}")]
    [InlineData("active", "null", "quest.giveup", "POST /v1/me/quest/giveup {}")]                // zwei Klicks
    [InlineData("active", Bereit, "quest.abschliessen", "POST /v1/me/quest/complete {}")]         // zwei Klicks
    public void RpQuestStartenAufgebenAbschliessen(string status, string progress, string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        b.Setze("GET /v2/me/quest", KeineErkundung);
        b.Setze("GET /v1/me/quest", Quest(status, progress));
        var p = Quests(b);
        PanelLauf.Job(b, p, anfrage, () =>
        {
            p.Klicke(T(knopf));
            // Giving up and completing ask for confirmation first; starting is sent on the first
            // click.
            if (knopf != "quest.start") p.Klicke(T("postfach.sure"));
        });
    }

    [Fact]
    public void AbschliessenMeldetDieBelohnung()
    {
        using var b = new BackendFixture();
        b.Setze("GET /v2/me/quest", KeineErkundung);
        b.Setze("GET /v1/me/quest", Quest("active", Bereit));
        var p = Quests(b);
        p.Klicke(T("quest.abschliessen"));
        p.Klicke(T("postfach.sure"));
        // A completed quest must be acknowledged with a toast, not just a request.
        p.Bis(() => p.Toasts.Items.Any(t => t.Text == T("quest.abgegeben")), "quest.abgegeben");
    }

    /// <summary>Wann gewürfelt, gestartet, abgeschlossen werden darf.</summary>
    [Theory]
    [InlineData(OhneQuest, "quest.wuerfeln.rp", true)]
    [InlineData("""{"rollsToday":5,"dailyLimit":5}""", "quest.wuerfeln.rp", false)]                // Tageslimit erreicht
    [InlineData("rolled|null", "quest.start", true)]
    [InlineData("rolled|null", "quest.abschliessen", false)]                                     // erst starten
    [InlineData("active|" + Bereit, "quest.start", false)]
    [InlineData("active|" + Bereit, "quest.abschliessen", true)]
    [InlineData("""active|{"online":true,"dead":false,"rightDino":false,"grow":0.8,"ready":true}""", "quest.abschliessen", false)]
    [InlineData("""active|{"online":true,"dead":true,"rightDino":true,"grow":0.8,"ready":true}""", "quest.abschliessen", false)]
    [InlineData("""active|{"online":true,"dead":false,"rightDino":true,"grow":0.5,"ready":false}""", "quest.abschliessen", false)]
    public void QuestZustandRegeln(string quest, string knopf, bool frei)
    {
        using var b = new BackendFixture();
        b.Setze("GET /v2/me/quest", KeineErkundung);
        // A string starting with "{" is used as the whole v1 reply. Otherwise the status and the
        // progress are split at the pipe and passed to Quest, so the progress JSON must not
        // contain a pipe.
        b.Setze("GET /v1/me/quest", quest.StartsWith('{') ? quest : Quest(quest.Split('|')[0], quest.Split('|')[1]));
        var p = Quests(b);
        // Cases where the button must be off: the daily limit reached, a quest not yet started,
        // the wrong dino, a dead dino, or not ready.
        Assert.Equal(frei, p.Warte<Button>(T(knopf)).Enabled);
    }

    [Fact]
    public void EntdeckerGesperrt_WennDerServerIhnNichtAnbietet()
    {
        using var b = new BackendFixture();
        b.Setze("GET /v2/me/quest", """{"available_types":["rp"]}""");
        b.Setze("GET /v1/me/quest", OhneQuest);
        var p = Quests(b);
        // The second quest type card is the explorer card. It must turn locked when the reply
        // lists only rp, and locked also means not interactive.
        p.Bis(() => p.Widgets.OfType<QuestArtKarte>().ElementAt(1).Gesperrt, "Entdecker gesperrt");
        Assert.False(p.Widgets.OfType<QuestArtKarte>().ElementAt(1).Interactive);
    }

    [Theory]
    [InlineData(KeineErkundung, "POST /v2/me/quest", """POST /v2/me/quest {"type":"explorer"}""", "no_place", "Gerade ist kein neuer Ort frei. Versuch es später noch einmal.")]
    [InlineData(null, "POST /v2/me/quest/hints", "POST /v2/me/quest/hints", "too_early", "Der Hinweis lässt sich noch nicht freischalten.")]
    public void EntdeckerWuerfelnUndHinweis_ZeigenDieAntwortDesServers(string? stand, string schluessel, string anfrage, string code, string text)
    {
        using var b = new BackendFixture();
        if (stand is not null) b.Setze("GET /v2/me/quest", stand);      // sonst: eine offene Erkundung, der Hinweis ist frei
        b.Setze("GET /v1/me/quest", OhneQuest);
        // The stub rejects the route with 409 and a code. The toast must show the readable text
        // for that code rather than the code itself.
        b.Setze(schluessel, $$$"""{"status":409,"body":{"title":"Conflict","status":409,"code":"{{{code}}}"}}""");
        var p = Quests(b);
        if (stand is not null)
        {
            // Selects the explorer card before its roll button is clicked.
            p.Widgets.OfType<QuestArtKarte>().ElementAt(1).OnClick();
            p.Klicke(T("quest.wuerfeln.entdecker"));
        }
        else p.Klicke(string.Format(T("ent.hinweis"), 30));
        p.Bis(() => p.Toasts.Items.Any(t => t.Text == "❌ " + text), text);
        Assert.Contains(anfrage, b.Zeilen);
    }

    [Fact]
    public void ErfolgeSehen_TitelSetzen_Faehrtenbuch_ImHud()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.erfolge"));
        hud.WarteAuf("Wanderer");
        // The first achievement's reward is a title, and setting it active sends that title's id.
        hud.WarteAuf(string.Format(T("erfolge.belohnung"), "Titel „Der Wanderer“"));
        PanelLauf.Klicke(hud, T("erfolge.aktivSetzen"));
        hud.WarteAuf(T("erfolge.titelGesetzt"));
        Assert.Contains("""PUT /v2/me/active-title {"title_id":"t-frost"}""", b.Zeilen);

        hud.KlickeDock(T("dock.wandern"));
        hud.WarteAuf("18,3 km");                                           // Laufen diese Woche
        hud.WarteAuf("65,7 km");                                           // gesamt über alle Kategorien
        // The next milestone line names distance, category and reward.
        hud.WarteAuf(string.Format(T("fb.naechsterMs"), "100 km " + T("wandern.walk"), "500"));
        PanelLauf.Klicke(hud, T("fb.ranglisten"));
        hud.WarteAuf("Fenja · Sturmfeder (Pteranodon)");
        PanelLauf.Klicke(hud, T("fb.erfolge"), 2);                         // der Reiter, nicht das Dock
        hud.WarteAuf(string.Format(T("fb.nErfolge"), 31) + " · " + string.Format(T("fb.titelZusatz"), "Frostpelz"));
        // The totals view requests all-time walking, and the achievements tab requests the
        // all-time board, each limited to 50 rows.
        Assert.Contains("GET /v1/leaderboard/travel?category=walk&scope=total&limit=50", b.Zeilen);
        Assert.Contains("GET /v2/leaderboard/achievements?scope=total&limit=50", b.Zeilen);
    }

    static (PanelLauf, FaehrtenService) Faehrtenbuch(BackendFixture b)
    {
        var svc = new FaehrtenService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new FaehrtenbuchPanel(svc, new DinoService(b.Client(), () => true), true);
        return (new PanelLauf(() => p.Panel, t => p.Update(t, true)), svc);
    }

    [Theory]
    [InlineData("wandern.swim", "fb.dieseWoche", "GET /v1/leaderboard/travel?category=swim&scope=weekly&limit=50")]
    [InlineData("wandern.walk", "fb.gesamt", "GET /v1/leaderboard/travel?category=walk&scope=total&limit=50")]
    [InlineData("fb.erfolge", "fb.dieseWoche", "GET /v2/leaderboard/achievements?scope=weekly&limit=50")]
    public void RanglisteJeKategorieUndZeitraum(string reiter, string zeitraum, string anfrage)
    {
        using var b = new BackendFixture();
        var (p, _) = Faehrtenbuch(b);
        p.Klicke(T("fb.ranglisten"));
        p.Klicke(T(reiter));
        p.Klicke(T(zeitraum));
        // Each combination of tab and period must produce its own leaderboard request with the
        // matching category and scope.
        p.Bis(() => b.Zeilen.Contains(anfrage), anfrage);
    }

    [Fact]
    public void MeilensteinWirdEinmalGemeldet()
    {
        using var b = new BackendFixture();
        var (p, svc) = Faehrtenbuch(b);
        var zeile = T("fb.momentTitel") + " · " + string.Format(T("fb.momentZeile"), "100 km", T("wandern.walk"), "500");
        // Marks the third walking milestone as reached in the fixture's travel data and serves it
        // again on the travel route.
        var daten = b.Daten()["GET /v1/me/travel"]!;
        daten["milestones"]!["walk"]![2]!["reached_at"] = "2026-01-15T20:00:00Z";
        b.Setze("GET /v1/me/travel", daten.ToJsonString());
        for (int runde = 0; runde < 2; runde++)                             // zwei weitere Stände mit demselben Meilenstein
        {
            var vorher = svc.State;
            svc.RefreshNow();
            // Waits for a new state object, so each round really processes a fresh reply.
            p.Bis(() => !ReferenceEquals(vorher, svc.State), "neuer Stand");
            // The toast from the first round stays listed, so this wait also passes in round two.
            p.Bis(() => p.Toasts.Items.Any(t => t.Text == zeile), zeile);
        }
        // Two states with the same reached milestone must leave exactly one toast.
        Assert.Single(p.Toasts.Items, t => t.Text == zeile);
    }
}
