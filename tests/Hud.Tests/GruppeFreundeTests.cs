/*
 * Tests the group and friends panels, mostly in-process through PanelLauf against a
 * BackendFixture, and twice end-to-end through the Hud process and its dock. Gruppe and Freunde
 * build a service on the fixture's client, wait for its Loaded state, create the panel and route
 * the panel's dialog callbacks into PanelLauf.Dialog. Tests then click buttons found by I18n key
 * and check the request lines the fixture records, usually by handing PanelLauf.Job the expected
 * line together with the click that should cause it.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class GruppeFreundeTests
{
    static string T(string k) => I18n.T(k);

    /// <summary>
    /// snap, when given, replaces PollSnapshot.Empty in every Update of this run; it is captured
    /// once, so all frames see the same other players.
    /// </summary>
    static PanelLauf Gruppe(BackendFixture b, PollSnapshot? snap = null)
    {
        var svc = new GruppeService(b.Client(), () => true);
        // Loading is awaited before the panel exists, so the panel starts from data already in the
        // service state.
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new GruppePanel(svc);
        var lauf = new PanelLauf(() => p.Panel, t => p.Update(t, snap ?? PollSnapshot.Empty));
        // Dialogs are routed into lauf.Dialog, where PanelLauf.Alle can search them; closing sets
        // it to null, which is how a test sees whether a dialog is still open.
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        return lauf;
    }

    static PanelLauf Freunde(BackendFixture b)
    {
        var svc = new FreundeService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new FreundePanel(svc) { Inventar = () => new Dictionary<string, int> { ["heal"] = 3, ["thirst"] = 1 } };
        var lauf = new PanelLauf(() => p.Panel, p.Update);
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        return lauf;
    }

    [Fact]
    public void Gruppe_MitgliedEntfernen_ImHud()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.WarteAuf(T("dock.rudelverwaltung"));                             // das Dock steht, wenn das Rudel geladen ist
        hud.KlickeDock(T("dock.group"));
        hud.WarteAuf("2 · 7/10");
        // The fixture's answer is replaced before the click, so the next group fetch returns a
        // single member; with points 4 and pointsMax 10 the header is then expected as "1 · 4/10"
        // instead of "2 · 7/10".
        b.Setze("GET /v1/ovgroup", """{"groupId":"g-42","meLead":true,"meCanInvite":true,"members":[{"steamId":"76561190000000001","name":"Kaelan","me":true,"isLead":true,"canInvite":true,"points":4}],"invites":[],"points":4,"pointsMax":10}""");
        PanelLauf.Klicke(hud, T("gruppe.entfernen"));
        hud.WarteAuf("1 · 4/10");
        // The removed id is the second member's; the first one (…0001) is marked me in the data.
        Assert.Contains("""POST /v1/ovgroup/remove {"steamId":"76561190000000002"}""", b.Zeilen);
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void Gruppe_InNaeheEinladen_OhneAdminPawns()
    {
        using var b = new BackendFixture();
        // Of the three invitable players, one is spectating in the snapshot passed below and one
        // plays BP_AdminPawn_C, so the dialog must list only the remaining one.
        b.Setze("GET /v1/ovgroup/invitable", """{"players":[{"steamId":"76561190000000003","name":"Tarrok","dino":"Allosaurus"},{"steamId":"76561190000000007","name":"Geist","dino":"Carnotaurus"},{"steamId":"76561190000000008","name":"Wache","dino":"BP_AdminPawn_C"}]}""");
        var p = Gruppe(b, PollSnapshot.Empty with { Others = [new PollPlayer { SteamId = "76561190000000007", Name = "Geist", IsSpectating = true }] });
        p.Klicke(T("gruppe.einladen"));
        p.Warte<KleinKnopf>(T("gruppe.einladenKurz"));
        // Only labels carrying one of the three names are compared, so other dialog text does not
        // matter; exactly one name must remain.
        Assert.Equal(["Tarrok"], PanelLauf.Alle(p.Dialog!).OfType<Label>().Where(l => l.Text is "Tarrok" or "Geist" or "Wache").Select(l => l.Text));
        // The expected invite carries the id of the one player left in the list.
        PanelLauf.Job(b, p, """POST /v1/ovgroup/invite {"steamId":"76561190000000003"}""", () => p.Klicke(T("gruppe.einladenKurz")));
    }

    [Theory]
    [InlineData("gruppe.annehmen", """POST /v1/ovgroup/accept {"groupId":"g-51"}""")]
    [InlineData("gruppe.ablehnen", """POST /v1/ovgroup/decline {"groupId":"g-51"}""")]
    [InlineData("gruppe.zumLead", """POST /v1/ovgroup/transfer {"steamId":"76561190000000002"}""")]
    public void Gruppe_EinKlick(string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        var p = Gruppe(b);
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T(knopf)));
    }

    [Fact]
    public void Gruppe_EinladerechtGeben_UndVerlassenMitZweitemDruck()
    {
        using var b = new BackendFixture();
        var p = Gruppe(b);
        p.Warte<Label>("Mira");
        PanelLauf.Job(b, p, """POST /v1/ovgroup/rights {"steamId":"76561190000000002","canInvite":true}""", () => p.Widgets.OfType<Schalter>().Single().OnClick());
        // Leaving takes two presses: the first is not wrapped in Job, and the request line is
        // expected with the confirm click.
        p.Klicke(T("gruppe.verlassen"));
        PanelLauf.Job(b, p, "POST /v1/ovgroup/leave {}", () => p.Klicke(T("postfach.sure")));
    }

    [Fact]
    public void Freunde_SuchenUndAnfragen()
    {
        using var b = new BackendFixture();
        var p = Freunde(b);
        p.Widgets.OfType<TextBox>().Single().Abgeschickt!("Tarrok");
        p.Warte<Label>("Tarrok  (discord, ingame)");
        Assert.Contains("GET /v1/me/friends/search?q=Tarrok", b.Zeilen);
        PanelLauf.Job(b, p, """POST /v1/me/friends/requests {"steam_id":"76561190000000003"}""", () => p.Klicke(T("freunde.anfrage")));
    }

    [Theory]
    [InlineData(true, "gruppe.annehmen", "POST /v1/me/friends/requests/76561190000000006/accept")]
    [InlineData(true, "gruppe.ablehnen", "POST /v1/me/friends/requests/76561190000000006/decline")]
    [InlineData(true, "freunde.zurueckziehen", "DELETE /v1/me/friends/requests/76561190000000003")]
    [InlineData(false, "freunde.entfernen", "DELETE /v1/me/friends/76561190000000002")]
    [InlineData(false, "freunde.blocken", "POST /v1/me/friends/76561190000000002/block")]
    [InlineData(false, "freunde.entblocken", "DELETE /v1/me/friends/76561190000000005/block")]
    public void Freunde_EinKlick(bool anfragenDialog, string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        var p = Freunde(b);
        if (anfragenDialog) p.Klicke($"{T("freunde.anfragen")} (2)");
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T(knopf)));
    }

    [Fact]
    public void Freunde_TokenSchenken_ImHud_AusDemInventar()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.WarteAuf(T("dock.rudelverwaltung"));                             // das Dock steht, wenn das Rudel geladen ist
        hud.KlickeDock(T("dock.freunde"));
        PanelLauf.Klicke(hud, T("freunde.schenken"), 2);                       // bei Mira
        var titel = $"{T("freunde.schenken")}: Mira";
        hud.WarteAuf(titel);
        PanelLauf.Klicke(hud, $"{T("freunde.was")}: ⚡ {T("profil.points")} ▾");
        PanelLauf.Klicke(hud, "heal ×3");                                      // aus dem Inventar des HUD
        hud.WarteAuf($"{T("freunde.was")}: heal ×3 ▾");
        PanelLauf.Klicke(hud, T("markt.menge"));
        hud.Eingabe("text 1");
        PanelLauf.Klicke(hud, T("freunde.schenken"), 3, 2);                    // der Knopf im Dialog
        // Zero matches of the title means the dialog has closed after sending.
        hud.WarteAuf(titel, 0);
        Assert.Contains("""POST /v1/me/friends/76561190000000002/gift/token {"type":"heal","amount":1}""", b.Zeilen);
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void Freunde_PunkteSchenken_ZeigtDenTagesrest_UndSchicktNurEineGueltigeMenge()
    {
        using var b = new BackendFixture();
        var p = Freunde(b);
        p.Klicke(T("freunde.schenken"));
        p.Warte<Label>($"{T("freunde.restHeute")}: ⚡ {I18n.FmtInt(5000)} · Token 3");
        var senden = PanelLauf.Alle(p.Dialog!).OfType<Button>().Single(x => x.Text == T("freunde.schenken"));
        // Each invalid amount is entered and sent with the same button; the dialog stays open and,
        // as checked at the end, none of them produced a gift request.
        foreach (var falsch in new[] { "0", "-5", "viel" })
        {
            p.Feld(T("markt.menge")).Text = falsch;
            senden.OnClick();
        }
        Assert.NotNull(p.Dialog);
        p.Feld(T("markt.menge")).Text = "250";
        PanelLauf.Job(b, p, """POST /v1/me/friends/76561190000000002/gift/points {"amount":250}""", senden.OnClick);
        // Every recorded gift line must contain 250, so 0, -5 and viel were rejected before any
        // request went out.
        Assert.DoesNotContain(b.Zeilen, z => z.Contains("/gift/") && !z.Contains("250"));
    }
}
