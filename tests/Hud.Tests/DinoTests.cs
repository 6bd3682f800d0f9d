using Hud.Ui;

namespace Hud.Tests;

/// <summary>Das Dino-Panel im laufenden HUD: Tokens, Insta-Grow, Umbenennen, Töten, und ohne Dino im Spiel.</summary>
public class DinoTests
{
    static Hud Oeffne(BackendFixture b)
    {
        var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(I18n.T("dock.dino"));
        hud.WarteAuf(I18n.T("dock.dino"), 2);
        return hud;
    }

    static void Klicke(Hud hud, string text) => hud.KlickeDock(text);

    static void Gesendet(BackendFixture b, string zeile)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds, then asserts so a missing line fails
        // with the expected text.
        for (int i = 0; i < 100 && !b.Zeilen.Contains(zeile); i++) Thread.Sleep(100);
        Assert.Contains(zeile, b.Zeilen);
    }

    [Fact]
    public void TokenSchicktSeinenTypUndZeigtDieAntwort()
    {
        using var b = new BackendFixture();
        using var hud = Oeffne(b);
        hud.WarteAuf("93%");                                   // Leben aus /me/vitals
        Klicke(hud, "×3");                                     // Heilung
        Gesendet(b, """POST /v1/tokens/redeem {"type":"heal"}""");
        hud.WarteAuf($"{I18n.T("dino.tokenUsed")} {I18n.T("timer.boost")} · {I18n.T("dino.aktivNoch")} 15:00 · {I18n.T("timer.golden.cooldown")} 10:00");
        b.Setze("POST /v1/tokens/redeem", """{"status":402,"body":{"error":{"message":"Kein Token dieses Typs."}}}""");
        Klicke(hud, I18n.T("dino.tok.boostHint"));
        Gesendet(b, """POST /v1/tokens/redeem {"type":"grow_boost"}""");
        hud.WarteAuf("❌ Kein Token dieses Typs.");
        // An error given as a bare string must be shown the same way as a message object.
        b.Setze("POST /v1/tokens/redeem", """{"status":409,"body":{"error":"Läuft schon."}}""");
        Klicke(hud, I18n.T("dino.tok.stopHint"));
        Gesendet(b, """POST /v1/tokens/redeem {"type":"grow_stop","targetPct":80}""");
        hud.WarteAuf("❌ Läuft schon.");
    }

    [Fact]
    public void InstaGrowZeigtNurFreieMutationenUndBehaeltFesteSlots()
    {
        using var b = new BackendFixture();
        // Options for a male Carnotaurus with four selectable slots, two of them fixed by base;
        // catalog items are plain strings or value/label objects, one flagged femaleOnly.
        b.Setze("GET /v1/tokens/insta-grow/options", """
            {"dino":"Carnotaurus","gender":"Male","selectable":4,"base":["Hematophagy","Reinforced Tendons",null,null],
             "catalog":["Cellular Regeneration","Enlarged Meniscus",{"value":"Hematophagy","label":"Hämatophagie"},
                        {"value":"Gravid","label":"Trächtig","femaleOnly":true}]}
            """);
        using var hud = Oeffne(b);
        Klicke(hud, I18n.T("dino.tok.instaHint"));
        hud.WarteAuf("1 · Hämatophagie ✓");                   // feste Slots stehen fest
        hud.WarteAuf("Enlarged Meniscus", 0);                  // als Eltern-Mutation schon aktiv
        hud.WarteAuf("Hämatophagie", 0);                       // steckt schon in Slot 1
        // The female-only entry is clicked here and again before sending, and must change nothing
        // either time.
        Klicke(hud, "Trächtig ♀");                             // nur weiblich: beim Männchen gesperrt
        Klicke(hud, "Cellular Regeneration");
        hud.WarteAuf("3 · Cellular Regeneration");
        Klicke(hud, $"4 · {I18n.T("insta.leer")}");
        hud.WarteAuf("Cellular Regeneration", 0);              // in Slot 3 gewählt, hier nicht mehr
        Klicke(hud, "Trächtig ♀");
        Klicke(hud, I18n.T("insta.go"));
        // Base slots keep their raw values, slot 3 holds the pick and slot 4 stays null, since
        // only the locked female-only entry was left for it.
        Gesendet(b, """POST /v1/tokens/redeem {"type":"insta_grow","mutations":["Hematophagy","Reinforced Tendons","Cellular Regeneration",null]}""");
    }

    [Fact]
    public void UmbenennenVerweigertLeerenNamen_ToetenNachRueckfrage()
    {
        using var b = new BackendFixture();
        using var hud = Oeffne(b);
        Klicke(hud, I18n.T("dino.speichern"));                 // leeres Feld: nichts
        Klicke(hud, I18n.T("dino.name"));
        hud.Eingabe("text Glutzahn");
        Klicke(hud, I18n.T("dino.speichern"));
        hud.WarteAuf(I18n.T("dino.umbenannt"));
        // Exactly one rename request shows that the click on an empty field sent nothing.
        Assert.Equal(["""POST /v1/me/dino/name {"name":"Glutzahn"}"""], b.Zeilen.Where(z => z.Contains("/me/dino/name")));
        Klicke(hud, I18n.T("dino.slay"));
        Klicke(hud, I18n.T("dino.ja"));
        hud.WarteAuf(I18n.T("dino.getoetet"));
        // Slay is sent only after the confirmation click.
        Assert.Contains("POST /v1/me/slay {}", b.Zeilen);
    }

    [Fact]
    public void OhneDinoImSpielKeineWerteUndKnoepfeAus()
    {
        using var b = new BackendFixture();
        // online false with a health value present: the value must still not be shown.
        b.Setze("GET /v1/me/vitals", """{"online":false,"health":0.93}""");
        using var hud = Oeffne(b);
        Klicke(hud, "×3");                                     // Inventar geladen, das Token aber aus
        Klicke(hud, I18n.T("dino.slay"));
        Klicke(hud, I18n.T("dino.tok.instaHint"));
        // Gives the clicks above time to send anything before the negative checks.
        Thread.Sleep(1500);
        hud.WarteAuf(I18n.T("dino.offline"));
        Assert.DoesNotContain(hud.Texte(), t => t.Text == "93%");
        Assert.DoesNotContain(b.Zeilen, z => z.Contains("/tokens/"));
        // The slay click must not even open the confirmation question.
        Assert.DoesNotContain(hud.Texte(), t => t.Text == I18n.T("dino.slayFrage"));
    }
}
