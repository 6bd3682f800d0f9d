/*
 * Tests the team tools. Covered are the duty key and the dock entry depending on permissions,
 * player search, gifts, dino tokens, slots in another player's garage, PvP builds, primes,
 * messages, warnings, moving players, timeouts and bans. Team() builds the panel on the fake
 * backend with a target typed into the player field. It routes the panel's dialogs into the
 * PanelLauf, so buttons inside dialogs can be clicked. Each action is checked against the exact
 * request line that the backend records.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class TeamTests
{
    static string T(string k) => I18n.T(k);
    /// <summary>
    /// Player id of the own player and of the target; the target id is the default content of the
    /// player field.
    /// </summary>
    const string Ich = "76561190000000001", Tarrok = "76561190000000003";
    /// <summary>
    /// Snapshot with the own player and the target online; tests that act on a listed player's row
    /// use it instead of a typed target.
    /// </summary>
    static readonly PollSnapshot Online = PollSnapshot.Empty with
    {
        Players = [new PollPlayer { SteamId = Ich, Name = "Kaelan" }, new PollPlayer { SteamId = Tarrok, Name = "Tarrok", Dino = "Allosaurus" }],
    };

    /// <summary>Das Team-Panel auf seinem Dienst, Tarrok als Ziel (SteamID im Zielfeld).</summary>
    static PanelLauf Team(BackendFixture b, PollSnapshot? snap = null, string ziel = Tarrok)
    {
        var p = new TeamPanel(new TeamService(b.Client(), () => true));
        // Each update passes the snapshot, or an empty snapshot when none is given, together with
        // the own id.
        var lauf = new PanelLauf(() => p.Panel, t => p.Update(t, snap ?? PollSnapshot.Empty, Ich));
        // The dialog hooks store the open dialog in the run, so searches also find the dialog's
        // widgets.
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        lauf.Feld("Spieler (Name oder SteamID) …").Text = ziel;
        return lauf;
    }

    /// <summary>
    /// Polls the condition every 100 ms for up to 20 seconds and fails with the given text.
    /// </summary>
    static void Warte(Func<bool> b, string was)
    {
        var ende = DateTime.UtcNow.AddSeconds(20);
        while (!b()) { Assert.True(DateTime.UtcNow < ende, was); Thread.Sleep(100); }
    }

    /// <summary>
    /// Moves the mouse to the centre of the single element with this text, waits 150 ms, then
    /// clicks at the same point.
    /// </summary>
    static void Klicke(Hud hud, string text)
    {
        var r = hud.WarteAuf(text).Single();
        hud.Eingabe($"maus {r.X + r.Width / 2} {r.Y + r.Height / 2}");
        hud.Eingabe("warte 150");
        hud.Eingabe($"klick {r.X + r.Width / 2} {r.Y + r.Height / 2}");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DienstTaste_UndTeamImDock_NurFuersTeam(bool team)
    {
        using var b = new BackendFixture();
        // Without team rights, the permissions answer has team set to false.
        if (!team) b.Setze("GET /v1/me/permissions", """{"roles":[],"root":false,"allowed":[],"team":false}""");
        var config = Path.Combine(TestUmgebung.Ordner, "team-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(config, "ValleFenHUD"));
        File.WriteAllText(Path.Combine(config, "ValleFenHUD", "settings.json"), """{"DienstVk":119}""");     // F8 = Dienst
        using var hud = new Hud(b, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config }, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        Warte(() => b.Zeilen.Contains("GET /v1/me/permissions"), "Rechte nicht geladen");
        hud.WarteAuf(T("dock.postfach"));
        if (!team)
        {
            // An absent entry cannot be awaited, so fixed pauses come first; after them the duty
            // key must not send a duty request.
            Thread.Sleep(1500);
            hud.WarteAuf(T("dock.team"), 0);
            hud.Eingabe("taste 119");
            Thread.Sleep(1500);
            Assert.DoesNotContain("POST /v1/me/duty {}", b.Zeilen);
            return;
        }
        hud.WarteAuf(T("dock.team"));                                        // die Rechte sind da, die Taste gleich auch
        // A short pause after the dock entry appears, before the duty key is pressed.
        hud.Eingabe("warte 500");
        hud.Eingabe("taste 119");
        hud.WarteAuf("🛡 " + T("team.imDienst"));
        Assert.Contains("POST /v1/me/duty {}", b.Zeilen);
        hud.KlickeDock(T("dock.team"));
        Klicke(hud, "X");
        // Text goes into the focused X field and then the Y field; no Z is entered, so the
        // teleport request sends z as null.
        hud.Eingabe("text 1200.5");
        Klicke(hud, "Y");
        hud.Eingabe("text -300");
        Klicke(hud, T("team.koordinatenTp"));
        Warte(() => b.Zeilen.Contains("""POST /v1/admin/players/teleport-xyz {"x":1200.5,"y":-300,"z":null}"""), "kein Teleport");
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void SpielerSuchen_SetztDasZiel()
    {
        using var b = new BackendFixture();
        // Searches with a name fragment; setting the result as target shows it in lowercase.
        var p = Team(b, ziel: "Tar");
        p.Klicke(T("team.suchen"));
        p.Warte<Label>("Tarrok der Graue");
        p.Klicke(T("team.zielSetzen"));
        p.Warte<Label>("→ tarrok");
        Assert.Contains("GET /v1/admin/players/search?q=Tar", b.Zeilen);
    }

    [Fact]
    public void Schenken()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        p.Klicke(T("team.typWaehlen"));
        // Chooses the gift type and an amount of 5, then gives it to the typed target.
        p.Klicke("grow_boost");
        p.Feld("Menge").Text = "5";
        PanelLauf.Job(b, p, $$"""POST /v1/admin/gift {"target":"user","steamId":"{{Tarrok}}","type":"grow_boost","amount":5}""", () => p.Klicke(T("team.geben")));
    }

    [Fact]
    public void DinoTokenVergeben_MitBasisMutation()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        p.Klicke(T("team.speziesWaehlen"));
        p.Klicke("Allosaurus");
        p.Klicke("Female");
        p.Feld("Elder-Stacks").Text = "1";
        p.Klicke(T("team.mutationen"));
        p.Warte<Label>("Hämatophagie");
        // Finds the row that holds the mutation label and switches its first toggle, which adds
        // that mutation to the base list in the request.
        p.Widgets.OfType<TabZeile>().First(z => z.Children.OfType<Label>().Any(l => l.Text == "Hämatophagie")).Children.OfType<Schalter>().First().OnClick();
        p.Klicke(T("schliessen"));
        // Nothing else is chosen, so the request carries grow 1, empty primes and empty parent and
        // elder lists.
        PanelLauf.Job(b, p, $$$"""POST /v1/admin/dino-token/create {"target":"user","steamId":"{{{Tarrok}}}","dino":"Allosaurus","gender":"Female","grow":1,"elderStacks":1,"primes":[],"mutations":{"base":["Hematophagy"],"parent":[],"elder":[]}}""",
            () => p.Widgets.OfType<Button>().First(k => k.Text == T("team.dinoGeben")).OnClick());   // der Knopf, nicht die gleichnamige Klappe
    }

    [Fact]
    public void FremdeGarage_SlotBearbeitenUndLoeschen()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        // Loads the target's garage; saving without changes sends the slot's current values.
        p.Klicke(T("team.garageLaden"));
        p.Warte<Label>("Utahraptor · Aschekralle");
        p.Klicke(T("rudel.rangBearbeiten"));
        PanelLauf.Job(b, p, $$$"""POST /v1/admin/dino-token/edit {"steamId":"{{{Tarrok}}}","slotId":"slot-1","gender":"Female","grow":0.64,"elderStacks":0,"primes":[1,3],"mutations":{"base":["Featherweight"],"parent":[],"elder":[]}}""",
            () => p.Klicke(T("dino.speichern")));
        // Deleting needs a second click on the confirm button.
        p.Klicke(T("rudel.rangLoeschen"));
        PanelLauf.Job(b, p, $$"""POST /v1/admin/dino-token/delete {"steamId":"{{Tarrok}}","slotId":"slot-1"}""", () => p.Klicke(T("dino.ja")));
    }

    [Fact]
    public void PvpBuild_VergebenUndEntziehen()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        p.Klicke(T("team.buildWaehlen"));
        p.Klicke("Sprinter");
        // The last give button belongs to the build section; the chosen build is sent as speed.
        PanelLauf.Job(b, p, $$"""POST /v1/admin/pvp/grant {"target":"user","steamId":"{{Tarrok}}","build":"speed"}""",
            () => p.Widgets.OfType<Button>().Last(k => k.Text == T("team.geben")).OnClick());
        PanelLauf.Job(b, p, $$"""POST /v1/admin/pvp/remove {"target":"user","steamId":"{{Tarrok}}"}""", () => p.Klicke(T("team.entziehen")));
    }

    [Fact]
    public void PrimeSetzen_AnDieSteamId()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        p.Klicke(T("team.speziesWaehlen"));                                   // lädt die Prime-Bezeichnungen
        // Waits until two tables show a row named '2.', then picks that row in the last table,
        // which sends primes [2].
        p.Bis(() => p.Widgets.OfType<TabellenZeile>().Count(z => z.Name == "2.") == 2, "Prime-Tabellen");
        p.Widgets.OfType<TabellenZeile>().Last(z => z.Name == "2.").OnClick();
        PanelLauf.Job(b, p, $$"""POST /v1/admin/prime {"steamId":"{{Tarrok}}","primes":[2]}""", () => p.Klicke(T("team.primeSetzen")));
    }

    [Fact]
    public void NachrichtUndVerwarnung()
    {
        using var b = new BackendFixture();
        var p = Team(b);
        p.Klicke(T("team.nachricht"));
        p.Feld(T("team.text")).Text = "Bitte in den Support";
        PanelLauf.Job(b, p, $$"""POST /v1/admin/toast {"steamId":"{{Tarrok}}","text":"Bitte in den Support"}""", () => p.Klicke(T("team.ausfuehren")));
        p.Klicke(T("team.verwarnen"));
        p.Feld(T("team.grund")).Text = "Nestraub";
        p.Feld(T("team.paragraph")).Text = "3.2";
        PanelLauf.Job(b, p, $$"""POST /v1/admin/warnings {"steamId":"{{Tarrok}}","reason":"Nestraub","paragraph":"3.2"}""", () => p.Klicke(T("team.ausfuehren")));
        // Clears earlier toasts before the action on the other target.
        p.Toasts.Items.Clear();
        p.Feld("Spieler (Name oder SteamID) …").Text = "76561190000000004";     // ein anderes Ziel getippt
        p.Klicke(T("team.nachricht"));
        p.Feld(T("team.text")).Text = "Hallo";
        PanelLauf.Job(b, p, """POST /v1/admin/toast {"steamId":"76561190000000004","text":"Hallo"}""", () => p.Klicke(T("team.ausfuehren")));
    }

    [Theory]
    [InlineData("team.zu", null, "POST /v1/admin/players/goto")]
    [InlineData("team.holen", null, "POST /v1/admin/players/bring")]
    [InlineData("team.blitz", "dino.ja", "POST /v1/admin/lightning")]
    public void SpielerZeile_BewegenUndBlitz(string knopf, string? bestaetigen, string anfrage)
    {
        using var b = new BackendFixture();
        // The player field is empty; the row buttons act on the target listed in the snapshot.
        var p = Team(b, Online, "");
        PanelLauf.Job(b, p, anfrage + $$""" {"steamId":"{{Tarrok}}"}""", () =>
        {
            p.Klicke(T(knopf));
            // Only the lightning action needs a confirm click.
            if (bestaetigen is not null) p.Klicke(T(bestaetigen));
        });
    }

    /// <summary>
    /// An empty hours field means 1 hour for a timeout, and a permanent ban with 0 hours for a ban;
    /// '2,5' with a comma is read as 2.5.
    /// </summary>
    [Theory]
    [InlineData("team.timeout", "team.stunden", "", """POST /v1/admin/timeout {"steamId":"76561190000000003","hours":1,"reason":"Spawnkill"}""")]
    [InlineData("team.timeout", "team.stunden", "2,5", """POST /v1/admin/timeout {"steamId":"76561190000000003","hours":2.5,"reason":"Spawnkill"}""")]
    [InlineData("team.bann", "team.stundenPerma", "", """POST /v1/admin/bans {"steamId":"76561190000000003","hours":0,"permanent":true,"reason":"Spawnkill"}""")]
    [InlineData("team.bann", "team.stundenPerma", "48", """POST /v1/admin/bans {"steamId":"76561190000000003","hours":48,"permanent":false,"reason":"Spawnkill"}""")]
    public void TimeoutUndBann_StundenLeerHeisst(string knopf, string feld, string stunden, string anfrage)
    {
        using var b = new BackendFixture();
        var p = Team(b, Online, "");
        p.Klicke(T(knopf));
        p.Feld(T("team.grund")).Text = "Spawnkill";
        p.Feld(T(feld)).Text = stunden;
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T("team.ausfuehren")));
    }
}
