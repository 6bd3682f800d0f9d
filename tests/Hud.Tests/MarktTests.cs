/*
 * Drives the market panel through buying, cancelling and fulfilling offers and wants, creating
 * listings, auctions and wants, filtering cards, and gating purchases by the user's points. Most
 * tests build the panel through Markt. It loads the market, inventory and garage services once and
 * passes the same point balance and user id into every Update; dialogs opened by the panel land in
 * PanelLauf.Dialog. Write actions go through PanelLauf.Job, which makes the stub reject the call
 * and then expects both the exact request line and the server's message as a toast.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class MarktTests
{
    static string T(string k) => I18n.T(k);
    /// <summary>
    /// Passed into every Update as the current user's id. Cancel buttons appear only on this user's
    /// own items, so it decides where cancel replaces buy.
    /// </summary>
    const string Ich = "76561190000000001";   // Kaelan: lst-3, auk-2 und want-2 sind seine

    /// <summary>Das Marktpanel im Testprozess mit geladenen Diensten; <paramref name="punkte"/> wie vom Profil.</summary>
    static (PanelLauf, MarktPanel) Markt(BackendFixture b, long punkte = 18450)
    {
        var svc = new MarktService(b.Client(), () => true);
        var inv = new InventoryService(b.Client(), () => true);
        var gar = new GarageService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        // The inventory counts as loaded once it holds items, so an empty inventory reply would
        // hit the 15-second limit here.
        PanelLauf.Laden(inv, () => inv.Items.Count > 0);
        PanelLauf.Laden(gar, () => gar.State.Loaded);
        var p = new MarktPanel(svc, inv, gar);
        // Every frame receives the same point balance and user id, so a test's punkte argument
        // plays the profile's value.
        var lauf = new PanelLauf(() => p.Panel, t => p.Update(t, punkte, Ich));
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        return (lauf, p);
    }

    static MarktKarte Karte(PanelLauf p, string titel)
    {
        MarktKarte? k = null;
        // Polls frames until a card with exactly this title appears; the assignment inside the
        // condition hands the found card out.
        p.Bis(() => (k = p.Widgets.OfType<MarktKarte>().FirstOrDefault(x => x.Titel == titel)) is not null, titel);
        return k!;
    }

    /// <summary>
    /// Card titles in widget order, so comparisons also pin the display order.
    /// </summary>
    static string[] Karten(PanelLauf p) => p.Widgets.OfType<MarktKarte>().Select(k => k.Titel).ToArray();

    [Fact]
    public void AngebotKaufen_ImHud_MitZweitemKlick()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.market"));
        hud.WarteAuf("Pteranodon");
        // Two buy buttons must be visible; nr 0 takes the topmost one.
        PanelLauf.Klicke(hud, T("markt.kaufen"), 2);                  // Pteranodon (neuer als der Allosaurus)
        // The purchase needs the confirm button before the buy request goes out.
        PanelLauf.Klicke(hud, T("postfach.sure"));
        hud.WarteAuf(T("markt.ok"));
        Assert.Contains("POST /v1/market/listings/lst-2/buy {}", b.Zeilen);
        // Ends the HUD through its input channel and expects it to finish with 0.
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Theory]   // Bereich, Reiter, Karte oder Knopf, Klicks, Anfrage; der Server lehnt ab, seine Meldung zeigt sich
    [InlineData("markt.dinos", "markt.angebote", "Pteranodon", 2, "POST /v1/market/listings/lst-2/buy {}")]
    [InlineData("markt.dinos", "markt.angebote", "Stegosaurus", 1, "POST /v1/market/listings/lst-3/cancel {}")]
    [InlineData("markt.tokens", "markt.angebote", "2× Grow-Boost", 2, "POST /v1/market/auctions/auk-1/buy {}")]
    [InlineData("markt.tokens", "markt.angebote", "1× Heilung", 1, "POST /v1/market/auctions/auk-2/cancel {}")]
    [InlineData("markt.tokens", "markt.gesuche", "markt.erfuellen", 2, "POST /v1/market/wants/want-1/fulfill {}")]
    [InlineData("markt.meine", "markt.gesuche", "markt.zurueck", 1, "POST /v1/market/wants/want-2/cancel {}")]
    public void KaufenErfuellenZurueckziehen(string bereich, string reiter, string was, int klicks, string anfrage)
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b);
        p.Klicke(T(bereich));
        p.Klicke(T(reiter));
        // A value starting with "markt." is a translation key for a small button; anything else is
        // a card title, and the card's button delegate is used. The delegate is taken once, so
        // both clicks hit the same target.
        Action klick = was.StartsWith("markt.") ? p.Warte<KleinKnopf>(T(was)).OnClick : Karte(p, was).KnopfClicked!;
        PanelLauf.Job(b, p, anfrage, () =>
        {
            klick();
            // The single-click rows cancel the user's own items; buy and fulfill rows only send on
            // the second click.
            if (klicks == 1) return;
            Assert.DoesNotContain(anfrage, b.Zeilen);                  // der erste Klick macht nur scharf
            klick();
        });
    }

    [Fact]
    public void GarageDinoUndTokensAnbieten()
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b);
        p.Klicke(T("markt.verkaufen"));
        p.Warte<Button>(T("markt.anbieten"));
        // The second price box belongs to the second garage slot.
        p.Widgets.OfType<TextBox>().Where(t => t.Platzhalter == "Preis ⚡ …").ElementAt(1).Text = "4000";   // Grimmzahn, slot-2
        p.Klicke(T("markt.anbieten"));                                   // Aschekralles Knopf ist aus (erst ab 75 %)
        // The dino listing is not rejected, so a success toast is awaited here rather than an
        // error.
        p.Bis(() => p.Toasts.Items.Any(t => t.Text == T("markt.ok")), "Dino angeboten");
        Assert.Contains("""POST /v1/market/listings {"slot":"slot-2","price":4000}""", b.Zeilen);

        // Selecting three heal tokens still sends a quantity of 1, as the request body shows.
        p.Klicke("Heilung ×3");
        p.Feld("Preis in Punkten …").Text = "700";
        PanelLauf.Job(b, p, """POST /v1/market/auctions {"tokenType":"heal","qty":1,"priceKind":"points","priceAmount":700}""",
            () => p.Widgets.OfType<Button>().Last(x => x.Text == T("markt.anbieten")).OnClick());
    }

    [Theory]
    [InlineData(false, """POST /v1/market/wants {"wantKind":"token","wantTokenType":"heal","wantQty":2,"offerKind":"points","offerAmount":500}""")]
    [InlineData(true, """POST /v1/market/wants {"wantKind":"token","wantTokenType":"heal","wantQty":2,"offerKind":"token","offerAmount":500,"offerTokenType":"hunger"}""")]
    public void GesuchAnlegen(bool gegenToken, string anfrage)
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b);
        p.Klicke(T("markt.gesuche"));
        p.Klicke("Heilung");
        // Quantity and amount fields are found by their placeholders. Feld does not wait, so the
        // form must already be built.
        p.Feld("×").Text = "2";
        p.Feld("…").Text = "500";
        if (gegenToken)
        {
            // Choosing index 1 in the offer choice makes the want pay in tokens; the amount 500 is
            // kept and sent as offerAmount.
            p.Widgets.OfType<Wahl>().Single().Changed!(1);
            p.Klicke(T("markt.gesuchAnlegen"));
            Assert.Empty(b.Zeilen.Where(z => z.StartsWith("POST")));    // ohne gewählten Token geht nichts raus
            p.Klicke("Hunger ×2");
        }
        // In both cases the final click sends the want, which the stub rejects.
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T("markt.gesuchAnlegen")));
    }

    [Theory]   // Filter: was angeklickt / gesucht wird und welche Karten bleiben
    [InlineData("markt.dinos", "", "", "Stegosaurus,Pteranodon,Allosaurus")]
    [InlineData("markt.dinos", "Herbi", "", "Stegosaurus")]
    [InlineData("markt.dinos", "Elder", "", "Allosaurus")]
    [InlineData("markt.dinos", "", "fenja", "Pteranodon")]
    [InlineData("markt.tokens", "", "", "2× Grow-Boost,1× Heilung")]
    [InlineData("markt.tokens", "Grow-Boost", "", "2× Grow-Boost")]
    [InlineData("markt.meine", "", "", "Stegosaurus,1× Heilung")]
    public void AngeboteFiltern(string bereich, string chip, string suche, string karten)
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b);
        p.Klicke(T(bereich));
        if (chip.Length > 0) p.Klicke(chip);
        // The first text box is the search field. It is set even when empty, so each case starts
        // from the chip filter alone.
        p.Widgets.OfType<TextBox>().First().Text = suche;
        // Expected titles are joined with commas in display order, so a case fails on a wrong sort
        // as well as on a wrong set.
        p.Bis(() => string.Join(",", Karten(p)) == karten, karten);
    }

    [Theory]   // Wer nicht genug Punkte hat, kann nicht kaufen: „nur bezahlbar“ blendet aus, Knopf und Steckbrief sperren
    [InlineData(900, true)]
    [InlineData(899, false)]
    public void PreisUeberDenPunktenSperrtDenKauf(long punkte, bool kaufbar)
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b, punkte);
        // The listing is affordable at 900 points but not at 899, so its price is 900. With the
        // affordability filter on by default, the card is shown only when affordable.
        p.Bis(() => Karten(p).Contains("Pteranodon") == kaufbar, "nur bezahlbar");   // von Haus aus an
        // Turning the filter off shows the card in both cases, so its button can be checked.
        p.Widgets.OfType<Checkbox>().Single().Checked = false;
        var k = Karte(p, "Pteranodon");
        Assert.Equal(kaufbar, k.KnopfAktiv);
        Assert.Equal(T(kaufbar ? "markt.kaufen" : "markt.zuTeuer"), k.KnopfText);
        k.Clicked!();                                                    // der Steckbrief sperrt ebenso
        // The profile dialog's last button follows the same affordability rule as the card.
        Assert.Equal(kaufbar, PanelLauf.Alle(p.Dialog!).OfType<Button>().Last().Enabled);
    }

    /// <summary>
    /// The invalid prices covered are empty, zero, negative and non-numeric.
    /// </summary>
    [Theory]   // Ohne gültigen Preis geht kein Angebot raus
    [InlineData("")]
    [InlineData("0")]
    [InlineData("-5")]
    [InlineData("abc")]
    public void AnbietenOhneGueltigenPreisSchicktNichts(string preis)
    {
        using var b = new BackendFixture();
        var (p, _) = Markt(b);
        p.Klicke(T("markt.verkaufen"));
        p.Klicke("Heilung ×3");
        p.Feld("Preis in Punkten …").Text = preis;
        p.Widgets.OfType<TextBox>().Where(t => t.Platzhalter == "Preis ⚡ …").ElementAt(1).Text = preis;
        // Every offer button is clicked, dino and token alike, after the matching buttons are
        // collected into a list.
        foreach (var knopf in p.Widgets.OfType<Button>().Where(x => x.Text == T("markt.anbieten")).ToList()) knopf.OnClick();
        // A fixed pause gives any request time to reach the stub before the check that no POST was
        // recorded.
        Thread.Sleep(300);
        Assert.Empty(b.Zeilen.Where(z => z.StartsWith("POST")));
    }
}
