/*
 * Exercises the loot box and egg tabs and the revive capsule area in two ways: as a full HUD
 * process fed by BackendFixture, or as a single panel that PanelLauf steps through one frame at a
 * time. Each test builds its own fixture and may override stub replies with Setze. It then acts
 * through clicks or raw input commands and checks visible text and the request lines recorded in
 * b.Zeilen. Lootbox and OffenesEi load their services once before the panel exists, so the very
 * first Update already sees loaded state.
 */
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class LootboxTests
{
    static string T(string k) => I18n.T(k);

    /// <summary>
    /// Loads the loot and egg services once each, without a refresh loop. It then wraps the panel
    /// so that every Bis or Warte call runs one Update per polling step.
    /// </summary>
    static (PanelLauf, LootboxPanel) Lootbox(BackendFixture b)
    {
        var loot = new LootboxService(b.Client(), () => true);
        var eier = new EierService(b.Client(), () => true);
        PanelLauf.Laden(loot, () => loot.State.Loaded);
        PanelLauf.Laden(eier, () => eier.State.Loaded);
        var p = new LootboxPanel(loot, eier);
        return (new PanelLauf(() => p.Panel, p.Update), p);
    }

    /// <summary>Der Eier-Tab mit aufgebrochenem egg-1 (zwei Basis-Plätze, Hämatophagie und ♀ Trächtig zur Wahl).</summary>
    static (PanelLauf, LootboxPanel) OffenesEi(BackendFixture b)
    {
        var (lauf, p) = Lootbox(b);
        // Switches to the egg tab first; the stage only exists there.
        lauf.Widgets.OfType<ZahlTab>().Single(t => t.Text == T("ei.tab")).OnClick();
        var buehne = lauf.Widgets.OfType<EiBuehne>().Single();
        // Clicks on the stage are only sent after it reports itself interactive.
        lauf.Bis(() => buehne.Interactive, "Ei bereit");
        // Five clicks on the stage come before the wait for the female chip, whose appearance
        // marks the egg as open and the choices as ready.
        for (int i = 0; i < 5; i++) buehne.OnClick();
        lauf.Warte<Chip>(T("ei.weiblich"));
        return (lauf, p);
    }

    static void Klicke(Hud hud, string text, int mal = 1)
    {
        // Waits until the text is drawn mal times and clicks the centre of the rightmost match.
        // PanelLauf.Klicke instead orders matches top to bottom.
        var r = hud.WarteAuf(text, mal).MaxBy(r => r.X);
        hud.Eingabe($"klick {r.X + r.Width / 2} {r.Y + r.Height / 2}");
    }

    [Fact]
    public void Lootbox_ImHud_ZeigtKostenUndChancen_GraebtDieFundeAus()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.lootbox"));
        // The status line's rectangle sets the horizontal bounds for the brush strokes below, and
        // it also proves that the free pull, price and balance are shown.
        var stand = hud.WarteAuf($"{T("loot.freiePulls")}: 1 · {T("loot.preis")}: ⚡ {I18n.FmtInt(500)} · ⚡ {I18n.FmtInt(18450)}")[0];
        // The chances button text is upper-cased with a space between letters, so a label "ab"
        // would be matched as "A B".
        Klicke(hud, string.Join(' ', T("loot.chancen").ToUpperInvariant().ToCharArray()));
        hud.WarteAuf("points — 55 %");
        // The dig button carries the free suffix because the default fixture has a free box;
        // clicking it sends the open request with an empty body.
        Klicke(hud, T("loot.graben") + " (" + T("loot.frei") + ")");
        var knopf = hud.WarteAuf(T("loot.erstFreilegen"))[0];
        Assert.Contains("POST /v1/lootbox/open {}", b.Zeilen);
        // mit dem Pinsel den Sand der Grube wegwischen
        int x0 = stand.X + 20, x1 = stand.Right - 20, y0 = knopf.Bottom + 40;
        hud.Eingabe($"druecke {x0} {y0}");
        // Thirteen rows 20 pixels apart, with a point every 40 pixels. Odd rows mirror x so the
        // pointer sweeps back and forth: with x0 120 and x1 300, row 0 visits 120 to 280 and row 1
        // visits 300 down to 140.
        for (int y = y0; y < y0 + 260; y += 20)
            for (int x = x0; x <= x1; x += 40) hud.Eingabe($"maus {((y - y0) / 20 % 2 == 0 ? x : x1 + x0 - x)} {y}");
        // The release ends the stroke; both finds are expected only after it.
        hud.Eingabe($"lasse {x0} {y0 + 260}");
        hud.WarteAuf("🦴 points ×250");
        hud.WarteAuf("🦴 grow_boost");
    }

    /// <summary>
    /// The cost is 500, so the cases cover one point short, exactly enough, and a free box with no
    /// points at all.
    /// </summary>
    [Theory]
    [InlineData(0, 499, false)]
    [InlineData(0, 500, true)]
    [InlineData(1, 0, true)]
    public void GrabenNurMitFreierBoxOderGenugPunkten(int frei, int punkte, bool kann)
    {
        using var b = new BackendFixture();
        b.Setze("GET /v1/lootbox", $$"""{"cost":500,"points":{{punkte}},"freeBoxes":{{frei}},"chances":[]}""");
        var (lauf, _) = Lootbox(b);
        // The button label includes the free suffix only when a free box exists, so the expected
        // text depends on frei.
        var knopf = lauf.Warte<Button>(frei > 0 ? T("loot.graben") + " (" + T("loot.frei") + ")" : T("loot.graben"));
        Assert.Equal(kann, knopf.Enabled);
    }

    [Fact]
    public void GrabenGehtErstWiederNachDemErgebnis()
    {
        using var b = new BackendFixture();
        var (lauf, _) = Lootbox(b);
        var knopf = lauf.Warte<Button>(T("loot.graben") + " (" + T("loot.frei") + ")", k => k.Enabled);
        knopf.OnClick();
        // Bis with a condition that is already true runs exactly one Update before returning.
        lauf.Bis(() => true, "ein Frame");                      // die Box ist noch unterwegs
        Assert.False(knopf.Enabled);
    }

    [Fact]
    public void Ei_OeffnenUndMitGewaehlterMutationSchluepfen()
    {
        using var b = new BackendFixture();
        var (lauf, p) = OffenesEi(b);
        var geschluepft = false;
        // Records the hatch callback to prove the panel reports a finished hatch to its owner.
        p.NachSchluepfen = () => geschluepft = true;
        Assert.Contains("POST /v1/me/eggs/egg-1/open {}", b.Zeilen);
        lauf.Klicke(T("ei.weiblich"));
        lauf.Klicke("Hämatophagie");
        lauf.Klicke("♀ Trächtig");
        lauf.Klicke(T("ei.bestaetigen"));
        lauf.Warte<Label>(string.Format(T("ei.erfolg"), "Carnotaurus"));
        // The mutation ids in the hatch body follow the click order and are sent with empty parent
        // and elder lists.
        Assert.Contains("""POST /v1/me/eggs/egg-1/hatch {"gender":"female","mutations":["Hematophagy","Gravid"],"parent_mutations":[],"elder_mutations":[]}""", b.Zeilen);
        Assert.True(geschluepft);
    }

    [Fact]
    public void WeibchenMutationNurFuerWeibchen()
    {
        using var b = new BackendFixture();
        var (lauf, _) = OffenesEi(b);
        Assert.False(lauf.Warte<Chip>("♀ Trächtig").Interactive);          // ohne Geschlecht gesperrt
        lauf.Klicke(T("ei.weiblich"));
        lauf.Klicke("♀ Trächtig");
        lauf.Klicke("Hämatophagie");
        lauf.Klicke(T("ei.maennlich"));                                    // ♀-Mutation fällt weg
        Assert.False(lauf.Warte<Chip>("♀ Trächtig").Interactive);
        // After the switch to male, one mutation is still to be chosen, so confirming stays
        // disabled.
        lauf.Warte<Label>(string.Format(T("ei.nochMut"), 1));
        Assert.False(lauf.Warte<Button>(T("ei.bestaetigen")).Enabled);
    }

    [Fact]
    public void Kapsel_ImHud_BelebtDenGefallenenDinoWieder()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.kapsel"));
        hud.WarteAuf($"+1  {T("kapsel.quelle.advent_reward")} · 03.12.");    // die Buchungen
        hud.WarteAuf("Moosrücken");
        Klicke(hud, T("kapsel.einsetzen"));
        hud.WarteAuf(string.Format(T("kapsel.frage"), "Moosrücken", 1));
        // Before confirming, the stub switches to one remaining capsule and an empty garage. The
        // reload after the revive therefore shows no fallen dinos and a count of one.
        b.Setze("GET /v2/me/wallets", """{"items":[{"currency":"revive_capsule","balance":1}]}""");
        b.Setze("GET /v2/me/garage", """{"items":[]}""");
        Klicke(hud, T("kapsel.einsetzen"), 3);                               // der Knopf im Dialog
        hud.WarteAuf(T("kapsel.keineToten"));
        hud.WarteAuf("× 1");
        // Only the start of the line is checked, since the revive request's body is not pinned
        // here.
        Assert.Contains(b.Zeilen, z => z.StartsWith("POST /v2/me/garage/d-1003/revivals"));
    }

    [Fact]
    public void KapselBereich_BelebtWiederUndLaedtDieGarage()
    {
        using var b = new BackendFixture();
        var svc = new KapselService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var k = new KapselBereich(svc);
        var lauf = new PanelLauf(() => k.Fold, k.Update);
        var garage = false;
        // The dialog callbacks feed PanelLauf.Dialog, and the dialog's widgets come after the
        // panel's. Last on the following line therefore picks the dialog's button rather than the
        // panel's.
        k.DialogOeffnen = d => lauf.Dialog = d;
        k.DialogSchliessen = () => lauf.Dialog = null;
        k.NachWiederbelebung = () => garage = true;
        lauf.Klicke(T("kapsel.einsetzen"));
        lauf.Widgets.OfType<Button>().Last(x => x.Text == T("kapsel.einsetzen")).OnClick();
        // The revive counts as done once the garage reload callback has fired.
        lauf.Bis(() => garage, "Garage neu laden");
        Assert.Contains(lauf.Toasts.Items, t => t.Text == string.Format(T("kapsel.erfolg"), "Moosrücken"));
        Assert.Contains(b.Zeilen, z => z.StartsWith("POST /v2/me/garage/d-1003/revivals"));
    }

    [Fact]
    public void OhneKapselBleibtEinsetzenGesperrt()
    {
        using var b = new BackendFixture();
        // A capsule balance of 0 must lock the insert button both in the full panel and in the
        // compact area.
        b.Setze("GET /v2/me/wallets", """{"items":[{"currency":"revive_capsule","balance":0}]}""");
        var svc = new KapselService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var panel = new KapselPanel(svc);
        var p = new PanelLauf(() => panel.Panel, panel.Update);
        p.Warte<Label>(T("kapsel.keine"));
        Assert.False(p.Warte<Button>(T("kapsel.einsetzen")).Enabled);
        var bereich = new KapselBereich(svc);
        Assert.False(new PanelLauf(() => bereich.Fold, bereich.Update).Warte<KleinKnopf>(T("kapsel.einsetzen")).Enabled);
    }
}
