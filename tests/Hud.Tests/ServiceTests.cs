/*
 * Checks the HUD service layer against a shared backend fixture. Each test builds services on a
 * client from the fixture and starts them, usually through Lade, which polls a per-service loaded
 * predicate. It then asserts the parsed panel state. Finally it calls a write action and uses
 * Gesendet to check that the exact request line was recorded by the fixture. ServiceTests covers
 * the normal paths, including one test that starts every service together and checks that every
 * GET it issued has a matching data entry. ServiceFehlerTests changes fixture entries to null,
 * problem bodies or error statuses to drive the error paths shown in the panels.
 */
using Hud.Api;

namespace Hud.Tests;

/// <summary>Jeder Dienst von 001 liest seine Pfade aus den Daten des Backend-Stellvertreters in die Modelle der Panels;
/// je Bereich kommt ein Schreibaufruf mit dem Body an, den der Dienst baut.</summary>
public class ServiceTests(BackendFixture fx) : IClassFixture<BackendFixture>
{
    /// <summary>
    /// Three fixed Steam IDs: Ich is expected as the own player in the positions data and is passed
    /// as the acting user to Bannen, while the other two are targets of friend, group, ban and
    /// garage lookups.
    /// </summary>
    const string Ich = "76561190000000001", Mira = "76561190000000002", Tarrok = "76561190000000003";
    /// <summary>
    /// Always returns true, so every service given this delegate treats the session as signed in;
    /// ServerService is the only one here built without it.
    /// </summary>
    static readonly Func<bool> Angemeldet = () => true;

    /// <summary>Startet den Dienst und wartet höchstens 10 s, bis er geladen hat.</summary>
    internal static async Task<T> Lade<T>(T dienst, Func<T, bool> geladen) where T : PeriodicService
    {
        // Lade does not await a load itself: Start begins the service's periodic work, and the
        // loop below only observes the predicate.
        dienst.Start();
        // At most 200 checks 50 ms apart, about 10 s in total, leaving early as soon as the
        // predicate holds.
        for (var i = 0; i < 200 && !geladen(dienst); i++) await Task.Delay(50);
        // The service type name in the message shows which service timed out.
        Assert.True(geladen(dienst), typeof(T).Name + " hat nicht geladen");
        // The started service is returned undisposed, so callers bind it with using and own its
        // disposal.
        return dienst;
    }

    /// <summary>
    /// Exact substring match against the recorded lines, so key names, key order and number
    /// formatting in a body must match what the service serializes, e.g. 0 rather than 0.0 in the
    /// skin body.
    /// </summary>
    void Gesendet(string zeile) => Assert.Contains(zeile, fx.Zeilen);

    [Fact]
    public async Task JederDienstLaedtOhneFehlerUndJederPfadHatDaten()
    {
        // Every service in this test shares this one client.
        var api = fx.Client();
        var profil = new ProfileService(api, Angemeldet); var akt = new ActivityService(api, Angemeldet);
        var server = new ServerService(api); var dino = new DinoService(api, Angemeldet);
        var vit = new VitalsService(api, Angemeldet); var inv = new InventoryService(api, Angemeldet);
        var mig = new MigrationService(api, Angemeldet); var timer = new TimerService(api, Angemeldet);
        var lim = new DinoLimitsService(api, Angemeldet); var cal = new CalibrationService(api, Angemeldet);
        var garage = new GarageService(api, Angemeldet); var kapsel = new KapselService(api, Angemeldet);
        var markt = new MarktService(api, Angemeldet); var rudel = new RudelService(api, Angemeldet);
        var futter = new FutterService(api, Angemeldet); var eier = new EierService(api, Angemeldet);
        var freunde = new FreundeService(api, Angemeldet); var gruppe = new GruppeService(api, Angemeldet);
        var loot = new LootboxService(api, Angemeldet); var quest = new QuestService(api, Angemeldet);
        var entd = new EntdeckerService(api, Angemeldet); var skin = new SkinService(api, Angemeldet);
        var support = new SupportService(api, Angemeldet); var erfolge = new ErfolgeService(api, Angemeldet);
        var advent = new AdventService(api, Angemeldet); var events = new EventsService(api, Angemeldet);
        var faehrten = new FaehrtenService(api, Angemeldet); var tp = new TeleportsService(api, Angemeldet);
        var zonen = new ZonenService(api, Angemeldet); var reviere = new ReviereService(api, Angemeldet);
        var team = new TeamService(api, Angemeldet);
        using var pos = new PositionsPoll(api, Angemeldet); using var primes = new PrimeLabelsService(api, Angemeldet);
        // Maps each service to its own loaded signal, because services expose loading differently:
        // State.Loaded, a Loaded property, VomServer, a non-null Quest, or only a collection that
        // becomes non-empty.
        var geladen = new Dictionary<PeriodicService, Func<bool>>
        {
            [profil] = () => profil.State.Loaded, [akt] = () => akt.Loaded, [server] = () => server.State.Loaded,
            [dino] = () => dino.State.Loaded, [vit] = () => vit.State.Loaded, [inv] = () => inv.Items.Count > 0,
            [mig] = () => mig.State.Loaded, [timer] = () => timer.State.Loaded, [lim] = () => lim.Loaded,
            [cal] = () => cal.VomServer, [garage] = () => garage.State.Loaded, [kapsel] = () => kapsel.State.Loaded,
            [markt] = () => markt.State.Angebote.Count > 0, [rudel] = () => rudel.State.Loaded, [futter] = () => futter.State.Loaded,
            [eier] = () => eier.State.Eier.Count > 0, [freunde] = () => freunde.State.Loaded, [gruppe] = () => gruppe.State.Loaded,
            [loot] = () => loot.State.Loaded, [quest] = () => quest.State.Loaded, [entd] = () => entd.State.Quest != null,
            [skin] = () => skin.State.Loaded, [support] = () => support.State.Loaded, [erfolge] = () => erfolge.State.Loaded,
            [advent] = () => advent.State.Tueren.Count > 0, [events] = () => events.Items.Count > 0,
            [faehrten] = () => faehrten.State.Dinos.Count > 0, [tp] = () => tp.List.Count > 0, [zonen] = () => zonen.Zonen.Count > 0,
            [reviere] = () => reviere.ByZone.Count > 0, [team] = () => team.Loaded,
        };
        // All services are started before any waiting, so they load concurrently and the wait
        // below covers all of them at once.
        foreach (var d in geladen.Keys) d.Start();
        // These two are not in the dictionary; they are checked separately in Fertig and disposed
        // by their using declarations.
        pos.Start(); primes.Start();
        // For PrimeLabelsService, a non-empty label for index 0 serves as the sign that it has
        // loaded.
        bool Fertig() => geladen.Values.All(f => f()) && pos.State.Connected && primes.Label(0).Length > 0;
        // Shared wait of at most 300 × 50 ms, about 15 s.
        for (var i = 0; i < 300 && !Fertig(); i++) await Task.Delay(50);
        // The dictionary services are disposed here, before the assertions, since they were not
        // bound with using.
        foreach (var d in geladen.Keys) d.Dispose();

        // Collects the type names of every service whose predicate still fails, so one failure
        // message lists all of them.
        Assert.Empty(geladen.Where(kv => !kv.Value()).Select(kv => kv.Key.GetType().Name));
        Assert.True(pos.State.Connected && primes.Label(0).Length > 0);
        var daten = fx.Daten();
        // Each recorded line splits on spaces into method, path and body. A GET counts as covered
        // if the data has its full path or its path without the query. For example, GET
        // /v1/leaderboard/travel?category=walk&scope=weekly&limit=50 passes through GET
        // /v1/leaderboard/travel.
        var ohneDaten = fx.Zeilen.Select(z => z.Split(' ')).Where(t => t[0] == "GET").Select(t => t[1])
            .Where(p => !daten.ContainsKey("GET " + p) && !daten.ContainsKey("GET " + p.Split('?')[0])).Distinct();
        Assert.Empty(ohneDaten);
        // The test never calls this endpoint itself, so the recorded token request must come from
        // the client or services during the run.
        Gesendet("POST /auth/v2-token");
    }

    [Fact]
    public async Task ProfilDinoVitalsUndTokens()
    {
        var api = fx.Client();
        // Services are loaded one after another on the same client and disposed at the end of the
        // method.
        using var profil = await Lade(new ProfileService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal(("Kaelan", "admin", true, 6), (profil.State.Name, profil.State.EffectiveTier, profil.State.IsTeam, profil.State.Limits!.GarageSlots));
        using var dino = await Lade(new DinoService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal("BP_Carnotaurus_C", dino.State.Art);
        // Primes arrive as five flags, one per prime slot; here only the first two are set.
        Assert.Equal([true, true, false, false, false], dino.State.Primes);
        Assert.Equal((3, 2, 1), (dino.State.PrimeProgress.Count, dino.State.Mutations.Base.Count, dino.State.Mutations.Parent.Count));
        using var vit = await Lade(new VitalsService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal((2000f, 0.55f), (vit.State.HealthMax, vit.State.Lipid));
        using var inv = await Lade(new InventoryService(api, Angemeldet), s => s.Items.Count > 0);
        // Counting an item kind the inventory does not have yields 0 rather than an error.
        Assert.Equal((3, 0), (inv.Count("heal"), inv.Count("unbekannt")));
        using var mig = await Lade(new MigrationService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal(("Rotblitz", true, 2500L), (mig.State.DinoName, mig.Rename.Frei, mig.Rename.Kosten));
        using var akt = await Lade(new ActivityService(api, Angemeldet), s => s.Loaded);
        // Activity deltas keep their sign, so a spending shows up as -500.
        Assert.Equal((3, -500L), (akt.Items.Count, akt.Items[1].Delta));
        using var server = await Lade(new ServerService(api), s => s.State.Loaded);
        Assert.Equal((37, 120, true), (server.State.Online, server.State.Max, server.State.Up));
        using var lim = await Lade(new DinoLimitsService(api, Angemeldet), s => s.Loaded);
        Assert.Equal((8, 6, "Stegosaurus"), (lim.Limits["Carnotaurus"], lim.Counts!["Allosaurus"], lim.Disabled[0]));
        using var cal = await Lade(new CalibrationService(api, Angemeldet), s => s.VomServer);
        Assert.Equal((8.2e-07, 0.5), (cal.Cal.A, cal.Cal.F));
        using var timer = await Lade(new TimerService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal(["boost", "stop"], timer.State.Grow.Select(g => g.Kind));
        // Compared against the wall clock at test time, so the restart moment must lie in the
        // future when the assertion runs.
        Assert.True(timer.State.RestartAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // KillReporte.Letzter is a one-off static call, not a polled service; on a null result the
        // pattern yields a default tuple, and the assertion fails with both values null.
        Assert.Equal(("Tarrok", "Allosaurus"), (await KillReporte.Letzter(api)) is { } k ? (k.KillerName, k.KillerDino) : default);
        // Returns an error and an offer together; a null error means the options were read.
        var (fehler, angebot) = await InstaGrow.Optionen(api);
        Assert.Null(fehler);
        Assert.Equal((4, 3, true), (angebot!.Base.Count, angebot.Catalog.Count, angebot.Catalog[2].NurWeiblich));
        // Started by hand, then polled for up to 5 s until Label(4) is no longer empty.
        using var primes = new PrimeLabelsService(api, Angemeldet);
        primes.Start();
        for (var i = 0; i < 100 && primes.Label(4) == ""; i++) await Task.Delay(50);
        Assert.Equal("Rudeltier", primes.Label(4));

        // The redeem call takes the already loaded inventory, vitals and dino services plus target
        // percent and mutations; the request body carries only type, targetPct and mutations.
        var (f2, erg) = await TokenRedeem.Einsetzen(api, "grow_boost", inv, vit, dino, 100, ["Hematophagy"]);
        Assert.Equal((null, 900L), (f2, erg!.BoostSeconds));
        Gesendet("""POST /v1/tokens/redeem {"type":"grow_boost","targetPct":100,"mutations":["Hematophagy"]}""");
        // Write helpers like this one return null on success and otherwise an error text.
        Assert.Null(await DinoAktionen.Umbenennen(api, "Glutzahn"));
        Gesendet("""POST /v1/me/dino/name {"name":"Glutzahn"}""");
    }

    [Fact]
    public async Task GarageUndKapseln()
    {
        var api = fx.Client();
        using var g = await Lade(new GarageService(api, Angemeldet), s => s.State.Loaded);
        var s = g.State;
        Assert.Equal((3, 6, 900000L), (s.Slots.Count, s.Limit, s.CdSwap));
        // s.Name is a method of the garage state taking a slot, passed here as a method group to
        // map slots to display names.
        Assert.Equal(["Aschekralle", "Grimmzahn", "Pteranodon"], s.Slots.Select(s.Name));
        Assert.Equal(("stop", 75), (s.Slots[0].GrowEffects[0].Kind, s.Slots[0].GrowEffects[0].TargetPct));
        // Umbenennung looks up rename terms by slot id, so the free flag can differ between slots
        // of the same garage.
        Assert.Equal((true, false, true), (s.Slots[1].IsElder, s.Umbenennung("slot-2").Free, s.Umbenennung("slot-3").Free));
        Assert.Equal(0, s.Umbenennung("slot-3").Cost);   // aus /me/garage/names
        using var k = await Lade(new KapselService(api, Angemeldet), x => x.State.Loaded);
        Assert.Equal(("d-1003", 2L, 2), (k.State.Tote.Single().DinoId, k.State.Kapseln, k.State.Buchungen.Count));

        // The swap is addressed by slot id in a JSON body.
        Assert.Null(await g.Swap("slot-2"));
        Gesendet("""POST /v1/garage/swap {"slotId":"slot-2"}""");
        Assert.Null(await k.Wiederbeleben("d-1003"));
        // The revival request carries no body; the dino id goes into the path instead.
        Gesendet("POST /v2/me/garage/d-1003/revivals");
    }

    [Fact]
    public async Task Markt()
    {
        // Waits for the wants list, because the assertions below read Gesuche[0] as well as the
        // offers and auctions.
        using var m = await Lade(new MarktService(fx.Client(), Angemeldet), s => s.State.Gesuche.Count > 0);
        var s = m.State;
        Assert.Equal(2, s.Auktionen.Count);
        // Every auction must carry a positive creation timestamp.
        Assert.All(s.Auktionen, a => Assert.True(a.CreatedAt > 0));
        var a = s.Angebote[0];
        Assert.Equal(("Allosaurus", 2, 0.9f, true), (a.Dino, a.PrimeCount, a.Health, a.IsElder));
        Assert.Equal(["Reinforced Tendons", "Hematophagy"], a.Mutationen!);
        // The second offer keeps the raw blueprint name as its dino, while the first shows a plain
        // species name.
        Assert.Equal(("BP_Pteranodon_C", 1768300000000L), (s.Angebote[1].Dino, s.Angebote[1].ListedAt));
        Assert.Equal(("insta_grow", 3000L), (s.Gesuche[0].WantTokenType, s.Gesuche[0].OfferAmount));

        // Three arguments become a full want: wantKind token and offerKind points are added by the
        // service, with quantity 1 and amount 3000 taken from the call.
        Assert.Null(await m.GesuchErstellen("insta_grow", 1, 3000));
        Gesendet("""POST /v1/market/wants {"wantKind":"token","wantTokenType":"insta_grow","wantQty":1,"offerKind":"points","offerAmount":3000}""");
    }

    [Fact]
    public async Task RudelUndFutterlager()
    {
        using var r = await Lade(new RudelService(fx.Client(), Angemeldet), s => s.State.Loaded);
        var s = r.State;
        Assert.Equal(("Aschezahn-Rudel", 3, 42L, true), (s.Name, s.Mitglieder.Count, s.KasseKnochen, s.BinAlpha));
        Assert.Equal((3, 1, "r-9", "r-7"), (s.Raenge.Count, s.Fehden.Count, s.MeineEinladungen[0].RudelId, s.OffeneEinladungen[0].RudelId));
        Assert.Equal(("rq-2", "rq-1", "Aschezahn-Rudel"), (s.QuestsOffen[0].Id, s.QuestsEigene[0].Id, s.ImRevierVonName));
        // Cash book, blacklist and possible rights are fetched on demand by awaited calls rather
        // than held in State.
        Assert.Equal((2, 2, 5), ((await r.Kassenbuch()).Count, (await r.Blacklist()).Count, (await r.MoeglicheRechte()).Count));
        Assert.Equal(["r-7", "r-9"], (await r.AlleRudel()).Select(x => x.Id));
        Assert.Equal((2, "Mira"), ((await r.QuestKategorien()).Count, (await r.QuestBoten("rq-1")).Single().Name));
        using var f = await Lade(new FutterService(fx.Client(), Angemeldet), x => x.State.Loaded);
        Assert.Equal(("BP_Fruit_Berry_C", 3f, 1, true), (f.State.Items[1].Name, f.State.AufnahmeSekundenFrucht, f.State.Lager.Count, f.State.HatLager));
        Assert.Equal(3.5f, (await f.Vorschau()).AbstandM);

        // The argument is scaled: Spenden(3) sends punkte 300, i.e. 3 × 100.
        Assert.Null(await r.Spenden(3));
        Gesendet("""POST /v1/me/rudel/spende {"punkte":300}""");
        // Storing an item sends an empty JSON object as body, with the item id in the path.
        Assert.Null(await f.Einlagern("f-1"));
        Gesendet("POST /v1/me/rudel/lager/f-1 {}");
    }

    [Fact]
    public async Task EierUndLootbox()
    {
        using var e = await Lade(new EierService(fx.Client(), Angemeldet), s => s.State.Loaded);
        Assert.Equal((2, 3, 6, "entomb"), (e.State.Eier.Count, e.State.GarageUsed, e.State.GarageMax, e.State.Eier[1].Source));
        // Oeffnen returns three values; the middle one is not used here.
        var (fehler, _, offen) = await e.Oeffnen("egg-1");
        Assert.Equal((null, 2, 2, true), (fehler, offen!.SlotBase, offen.Options.Count, offen.Options[1].FemaleOnly));
        // Hatching returns an error and the hatched species; the body uses snake_case keys for
        // parent and elder mutations.
        Assert.Equal((null, "Carnotaurus"), await e.Schluepfen("egg-1", "Female", ["Hematophagy"], [], []));
        Gesendet("""POST /v1/me/eggs/egg-1/hatch {"gender":"Female","mutations":["Hematophagy"],"parent_mutations":[],"elder_mutations":[]}""");
        using var l = await Lade(new LootboxService(fx.Client(), Angemeldet), s => s.State.Loaded);
        Assert.Equal(("points", 1, 500L), (l.State.Chances[0].Id, l.State.FreeBoxes, l.State.Cost));
        // Opening returns an error and a result; UsedFree is expected because the loaded state
        // offered one free box.
        var (f2, erg) = await l.Open();
        Assert.Equal((null, 2, true), (f2, erg!.Funde.Count, erg.UsedFree));
        Gesendet("POST /v1/lootbox/open {}");
    }

    [Fact]
    public async Task FreundeUndGruppe()
    {
        using var f = await Lade(new FreundeService(fx.Client(), Angemeldet), s => s.State.Loaded);
        Assert.Equal((2, 1, 1, 1, 50), (f.State.Liste.Count, f.State.Eingehend.Count, f.State.Ausgehend.Count, f.State.Blockiert.Count, f.State.Max));
        // The remaining gift allowance is keyed by currency name.
        Assert.Equal(5000L, (await f.SchenkRest())["points"]);
        Assert.Equal(2, (await f.Suche("Tar")).Single().Quellen!.Count);
        // Friend requests use the key steam_id, while group rights below use steamId; each must be
        // sent exactly as its endpoint expects.
        Assert.Null(await f.Anfragen(Tarrok));
        Gesendet($$"""POST /v1/me/friends/requests {"steam_id":"{{Tarrok}}"}""");
        using var g = await Lade(new GruppeService(fx.Client(), Angemeldet), s => s.State.Loaded);
        Assert.Equal(("g-42", 2, 1, 7d), (g.State.GroupId, g.State.Members.Count, g.State.Invites.Count, g.State.Points));
        var (spieler, regeln) = await g.Einladbare();
        // The one invitable player is 112.5 m away, inside the 300 m range from the rules.
        Assert.Equal((112.5, 300d), (spieler.Single().DistanceM, regeln.RangeM));
        Assert.Null(await g.Einladerecht(Mira, true));
        Gesendet($$"""POST /v1/ovgroup/rights {"steamId":"{{Mira}}","canInvite":true}""");
    }

    [Fact]
    public async Task RollenspielUndEntdeckerQuest()
    {
        using var q = await Lade(new QuestService(fx.Client(), Angemeldet), s => s.State.Loaded);
        Assert.Equal(("rp", true, 5, 400L), (q.State.Active.Type, q.State.Progress.RightDino, q.State.DailyLimit, q.State.Reward));
        using var e = await Lade(new EntdeckerService(fx.Client(), Angemeldet), s => s.State.Loaded);
        var x = e.State.Quest!;
        // All explorer quest figures come from one loaded Quest object, which the service leaves
        // null until its data arrives.
        Assert.Equal(("medium", 250, 650L, 0.35f, 4, 30), (x.Difficulty, x.RadiusM, x.RewardNow, x.Heat, x.Finds, x.HintCostPct));
        Assert.Equal(3, e.State.AvailableTypes.Count);

        // The role-play reroll posts the chosen type to the v1 roll endpoint.
        Assert.Null(await q.Roll("hunt"));
        Gesendet("""POST /v1/me/quest/roll {"type":"hunt"}""");
        // Wuerfeln takes no arguments and posts type explorer to the v2 quest endpoint.
        Assert.Null(await e.Wuerfeln());
        Gesendet("""POST /v2/me/quest {"type":"explorer"}""");
    }

    [Fact]
    public async Task SkinUndSupport()
    {
        using var sk = await Lade(new SkinService(fx.Client(), Angemeldet), s => s.State.Loaded);
        var s = sk.State;
        Assert.Equal(("Male", 10, 4, 2), (s.Gender, s.Aktuell.Count, s.PatternAnzahl, s.PatternIndex));
        Assert.Equal(["11", "tpl-12"], s.Vorlagen.Select(v => v.Id));
        Assert.Equal((4, 500L, 250L), (s.Limit, s.KostenTplSave, s.KostenTplApply));
        // Only one colour is passed. The body adds skinVariation, patternIndex and themeIndex,
        // with patternIndex 2 matching the loaded PatternIndex. Floats are written as 0.5, 0.25
        // and 0.
        Assert.Null(await sk.Anwenden(new Dictionary<string, float[]> { ["bodyColor"] = [0.5f, 0.25f, 0f] }, preview: true));
        Gesendet("""POST /v1/me/skin {"bodyColor":[0.5,0.25,0],"skinVariation":1,"patternIndex":2,"themeIndex":0,"preview":true}""");
        Assert.Null(await sk.VorlageUmbenennen("11", "Asche"));
        // Renaming a template uses PATCH with the template id in the path.
        Gesendet("""PATCH /v1/me/skin/templates/11 {"name":"Asche"}""");

        using var su = await Lade(new SupportService(fx.Client(), Angemeldet), x => x.State.Loaded);
        Assert.Equal((311L, 312L, "moderator"), (su.State.Tickets.Single().TicketId, su.State.Staff[0].TicketId, su.State.Rank));
        // The panel is marked open before Oeffne(311) is called; Oeffne loads the ticket history
        // into Verlauf, which the loop waits for.
        su.PanelOffen = true;
        su.Oeffne(311);
        for (var i = 0; i < 100 && su.Verlauf.Count == 0; i++) await Task.Delay(50);
        // Reading index 1 requires at least two history entries.
        Assert.Equal("Mira", su.Verlauf[1].AuthorName);
        // Claiming addresses the ticket by channel id c-312, not by its numeric ticket id.
        Assert.Null(await su.Uebernehmen("c-312"));
        Gesendet("""POST /v1/me/tickets/claim {"channel_id":"c-312"}""");
    }

    [Fact]
    public async Task ErfolgeAdventEventsUndFaehrten()
    {
        var api = fx.Client();
        using var e = await Lade(new ErfolgeService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal((2, 10, 1, "Jäger"), (e.State.Erfolge.Count, e.State.Punkte, e.State.Erreicht, e.State.AktiverTitel));
        Assert.Equal(("Der Wanderer", 61.5), (e.State.Erfolge[1].Reward.TitleName, e.State.Erfolge[1].Progress));
        using var a = await Lade(new AdventService(api, Angemeldet), s => s.State.Loaded);
        Assert.Equal((2025, 14, 1, "claimed", 500L), (a.State.Year, a.State.Today, a.State.Tueren[0].Day, a.State.Tueren[0].Status, a.State.Tueren[0].Reward!.Amount));
        using var ev = await Lade(new EventsService(api, Angemeldet), s => s.Items.Count > 0);
        Assert.Equal(("Große Wanderung", 19), (ev.Items.Single().Title, ev.Items[0].StartsAt.Hour));
        using var f = await Lade(new FaehrtenService(api, Angemeldet), s => s.State.Loaded);
        var b = f.State;
        // A travel area can be present with zero distance, as flight is here.
        Assert.Equal(("d-1001", 2, 4, 0d), (b.DinoId, b.Dinos.Count, b.Bereiche["walk"].RankWeek, b.Bereiche["flight"].TotalM));
        Assert.Equal([10d, 50d, 100d], b.Meilensteine["walk"].Select(m => m.Km));
        Assert.Equal(["walk", "walk", "swim"], b.Route.Select(p => p.Kind));
        // Rangliste builds the leaderboard query from category and scope; the resulting URL, with
        // limit 50 added, is checked at the end of this test.
        var rl = await f.Rangliste("walk", "weekly");
        Assert.Equal((2, "d-1001"), (rl.Rows.Count, rl.Mine.Single().DinoId));
        Assert.Equal(2, (await f.ErfolgeRangliste("weekly")).Me!.Rank);

        Assert.Null(await e.TitelSetzen("t-frost"));
        Gesendet("""PUT /v2/me/active-title {"title_id":"t-frost"}""");
        // Opening door 14 posts to its claims path with no body and returns the reward, here in
        // revive capsules.
        Assert.Equal("revive_capsule", (await a.Oeffnen(14)).Reward!.Currency);
        Gesendet("POST /v2/me/advent-calendar/doors/14/claims");
        Assert.Contains("GET /v1/leaderboard/travel?category=walk&scope=weekly&limit=50", fx.Zeilen);
    }

    [Fact]
    public async Task TeleportsPositionenUndZonen()
    {
        var api = fx.Client();
        using var tp = await Lade(new TeleportsService(api, Angemeldet), s => s.List.Count > 0);
        Assert.Equal(["tp-1", "tp-2", "tp-9"], tp.List.Select(t => t.Id));
        Assert.True(tp.List[2].PatenReturn);
        // Use returns an error and a message; success carries the cooldown text.
        Assert.Equal((null, "Abklingzeit 10 min."), await tp.Use("tp-2"));
        Gesendet("POST /v1/teleports/tp-2/use");

        var d = fx.Daten();                                       // die Toasts kommen nur einmal: vielleicht schon an einen anderen Test
        // The copy of the data loses the _einmal flag on the positions entry, and Ersetze installs
        // it, so this test's poll still receives toasts.
        d["GET /v1/positions"]!.AsObject().Remove("_einmal");
        fx.Ersetze(d);
        using var pos = new PositionsPoll(api, Angemeldet);
        pos.Start();
        // Waits up to 5 s until the positions poll reports a connection.
        for (var i = 0; i < 100 && !pos.State.Connected; i++) await Task.Delay(50);
        var st = pos.State;
        Assert.Equal((Ich, 5, 4, "zone-nordsee"), (st.Me!.SteamId, st.Players.Count, st.Others.Count, st.Golden!.ZoneId));
        // Of the four other players, only one is more than 300 m from the own position by
        // DistanceM.
        Assert.Equal(["Brakka"], st.Others.Where(o => PositionsPoll.DistanceM(st.Me, o) > 300).Select(o => o.Name));
        // NimmToasts hands out the toasts collected by the poll.
        Assert.NotEmpty(pos.NimmToasts());

        using var z = await Lade(new ZonenService(api, Angemeldet), s => s.Zonen.Count > 0);
        Assert.Equal(("revier", 4), (z.Zonen[0].Type, z.Zonen[0].Points.Count));
        using var r = await Lade(new ReviereService(api, Angemeldet), s => s.ByZone.Count > 0);
        Assert.Equal("Aschezahn-Rudel", r.ByZone["zone-nordsee"]);
    }

    [Fact]
    public async Task TeamUndRechte()
    {
        var api = fx.Client();
        // Policy is loaded once by an explicit await rather than polled, so Can is only meaningful
        // after Load.
        var policy = new Policy(api);
        await policy.Load();
        // The team panel is allowed, while the admin root permission and the root flag stay off.
        Assert.True(policy.Can("hud.team.panel.show") && !policy.Can("hud.admin.root") && !policy.State.Root);
        using var t = await Lade(new TeamService(api, Angemeldet), s => s.Loaded);
        Assert.Equal((true, false), (t.Staff, t.DienstAn));
        Assert.Equal([Ich, Mira], (await t.Nutzer()).Select(u => u.SteamId));
        var cfg = (await t.DinoTokenKonfig())!;
        Assert.Equal((2, "piscivore"), (cfg.Mutations.Count, cfg.DietBySpecies["Pteranodon"]));
        Assert.Equal(2, (await t.PvpKonfig())!.Builds.Count);
        var slot = (await t.FremdeGarage(Tarrok)).Single();
        // In the foreign garage, primes come as a list of slot numbers rather than the flag array
        // of the own dino.
        Assert.Equal([1, 3], slot.Primes);
        Assert.Equal(["Featherweight"], slot.Base);
        Assert.Equal("Tarrok der Graue", (await t.Suche("Tar")).Single().RpName);

        // DienstUmschalten flips the duty flag from off, as asserted above, to on, and posts an
        // empty object.
        Assert.Null(await t.DienstUmschalten());
        Assert.True(t.DienstAn);
        Gesendet("POST /v1/me/duty {}");
        // The acting user is passed last but does not appear in the body, which holds only
        // steamId, hours, permanent and reason.
        Assert.Null(await t.Bannen(Tarrok, 24, false, "Nestraub", Ich));
        Gesendet($$"""POST /v1/admin/bans {"steamId":"{{Tarrok}}","hours":24,"permanent":false,"reason":"Nestraub"}""");
    }
}

/// <summary>Fehlerpfade, die die Panels zeigen: fehlende Daten (404), Problem-Codes, abgelehnte Verlängerung.</summary>
public class ServiceFehlerTests(BackendFixture fx) : IClassFixture<BackendFixture>
{
    /// <summary>
    /// Always signed in, as in ServiceTests.
    /// </summary>
    static readonly Func<bool> Angemeldet = () => true;

    [Fact]
    public async Task FehlenderPfadHeisstNichtVerfuegbar()
    {
        // With these entries set to null, each service must still finish loading and show its
        // not-available state: rudel and food storage as NichtVerfuegbar, eggs as an empty list,
        // advent as KeinKalender, travel as Fehlt.
        foreach (var k in new[] { "GET /v1/me/rudel", "GET /v1/me/futterlager", "GET /v1/me/eggs", "GET /v2/me/advent-calendar", "GET /v1/me/travel" })
            fx.Setze(k, null);
        // The client is created only after the entries have been changed.
        var api = fx.Client();
        (await ServiceTests.Lade(new RudelService(api, Angemeldet), s => s.State is { Loaded: true, NichtVerfuegbar: true })).Dispose();
        (await ServiceTests.Lade(new FutterService(api, Angemeldet), s => s.State is { Loaded: true, NichtVerfuegbar: true })).Dispose();
        (await ServiceTests.Lade(new EierService(api, Angemeldet), s => s.State is { Loaded: true, Eier.Count: 0 })).Dispose();
        (await ServiceTests.Lade(new AdventService(api, Angemeldet), s => s.State is { Loaded: true, KeinKalender: true })).Dispose();
        (await ServiceTests.Lade(new FaehrtenService(api, Angemeldet), s => s.State is { Loaded: true, Fehlt: true })).Dispose();
    }

    /// <summary>
    /// A 409 problem body with code too_early maps to a fixed hint message; any other code, such as
    /// other, falls back to the body's detail text Zu früh.
    /// </summary>
    [Theory]
    [InlineData("too_early", "Der Hinweis lässt sich noch nicht freischalten.")]
    [InlineData("other", "Zu früh")]
    public async Task EntdeckerHinweisMeldetDenProblemCode(string code, string meldung)
    {
        fx.Setze("POST /v2/me/quest/hints", $$$"""{"status":409,"body":{"title":"Konflikt","detail":"Zu früh","code":"{{{code}}}"}}""");
        // Hinweis is called without starting or loading the service.
        using var e = new EntdeckerService(fx.Client(), Angemeldet);
        Assert.Equal(meldung, await e.Hinweis());
    }

    /// <summary>
    /// A session body yields Verlaengert and replaces the token. 401 codes gebannt and
    /// nicht_verknuepft map to their own results, and a 404 counts as Stoerung.
    /// </summary>
    [Theory]
    [InlineData("""{"session":"neu.jwt.","expiresAt":1}""", Verlaengerung.Ergebnis.Verlaengert, "neu.jwt.")]
    [InlineData("""{"status":401,"body":{"error":{"code":"gebannt"}}}""", Verlaengerung.Ergebnis.Gebannt, null)]
    [InlineData("""{"status":401,"body":{"error":{"code":"nicht_verknuepft"}}}""", Verlaengerung.Ergebnis.NichtVerknuepft, null)]
    [InlineData("""{"status":404,"body":{}}""", Verlaengerung.Ergebnis.Stoerung, null)]
    public async Task VerlaengerungNimmtDieNeueSitzungOderNenntDenGrund(string antwort, Verlaengerung.Ergebnis erwartet, string? neu)
    {
        fx.Setze("POST /auth/refresh", antwort);
        using var session = new Session(isTest: false);   // session-test.bin gehört ApiTests (läuft parallel)
        session.SetToken(fx.Token);
        // The client reads session.Token on each request through TokenProvider, so a token
        // replaced during the refresh is used afterwards.
        var api = new BfClient(fx.BaseUrl) { TokenProvider = () => session.Token };
        Assert.Equal(erwartet, await Verlaengerung.Ausfuehren(api, session));
        // On every failing case the session must keep the original fixture token.
        Assert.Equal(neu ?? fx.Token, session.Token);
    }
}
