using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

public class KartenTests
{
    [Fact]
    public void KarteZeigtSpielerUndTeleports_TeleportSchicktDieIdUndZeigtDiePunkte()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(I18n.T("dock.map"));
        hud.WarteAuf("Mira · 11 m");                             // Gruppenmitglied mit Abstand; die Minimap zeigt es auch
        hud.WarteAuf("11 m");
        hud.WarteAuf($"⚡ {I18n.FmtInt(18450)}");
        // From here on, the teleport list fails. The new balance 18 150 (18 450 − 300) can only
        // come from the response to /use.
        b.Setze("GET /v1/teleports", """{"status":503,"body":{}}""");   // die Punkte kommen nur aus der Antwort auf /use
        PanelLauf.Klicke(hud, "Klippenpfad");
        PanelLauf.Klicke(hud, I18n.T("map.tpGo"));
        hud.WarteAuf("Abklingzeit 10 min.");
        hud.WarteAuf($"⚡ {I18n.FmtInt(18150)}");
        Assert.Contains("POST /v1/teleports/tp-2/use", b.Zeilen);
    }

    [Fact]
    public void MarkerPerKlickGesetztErscheintUndLaesstSichEntfernen()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(I18n.T("dock.map"));
        hud.WarteAuf("Mira · 11 m");                             // die Karte steht auf mir
        PanelLauf.Klicke(hud, I18n.T("map.mkSet"));
        hud.WarteAuf(I18n.T("map.place"));
        hud.Eingabe("klick 900 400");
        string name = I18n.T("map.mkName") + " 1";
        // Three occurrences: the label with its shadow on the map, and the entry in the list.
        hud.WarteAuf(name, 3);                                    // auf der Karte (mit Schatten) und in der Liste
        PanelLauf.Klicke(hud, "✕");
        hud.WarteAuf(name, 0);
    }

    [Fact]
    public void RevierMeldungNurInFremdenRevieren_NichtImEigenen()
    {
        using var b = new BackendFixture();
        var d = b.Daten();
        var ich = d["GET /v1/positions"]!["players"]![0]!;
        ich["x"] = -60000; ich["y"] = 115000;                    // in den Klippen, dem Revier der Sturmschwingen
        b.Ersetze(d);
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.WarteAuf(string.Format(I18n.T("zone.revier.betreten"), "Sturmschwingen"));
        ich["x"] = -120000; ich["y"] = 85000;                    // zurück an die Nordsee, ins Revier des eigenen Rudels
        b.Ersetze(d);
        hud.WarteAuf("11 m");                                     // die Minimap zeigt Mira wieder: im selben Bild käme die Meldung
        Assert.DoesNotContain(hud.Texte(), t => t.Text == string.Format(I18n.T("zone.revier.betreten"), "Aschezahn-Rudel"));
    }

    [Fact]
    public void MarkerHoechstens60_EntfernenMachtPlatz_DieDateiBehaeltSie()
    {
        var s = new MarkerStore();
        // The store loads saved markers, so existing ones are removed to start empty.
        foreach (var m in s.Items.ToList()) s.Remove(m.Id);
        // Up to Max markers are accepted, and the next Add returns false.
        for (int i = 0; i < MarkerStore.Max; i++) Assert.True(s.Add("flag", $"M{i}", i, i));
        Assert.False(s.Add("flag", "zu viel", 0, 0));
        s.Remove(s.Items[^1].Id);
        Assert.True(s.Items.Count < MarkerStore.Max);
        Assert.True(s.Add("spark", "neu", 5, 5));
        // A new store reads the same labels back from the file.
        Assert.Equal(s.Items.Select(m => m.Label), new MarkerStore().Items.Select(m => m.Label));
    }

    [Fact]
    public void RevierWacheMeldetBeimBetretenEinmal_NichtBeimBleiben()
    {
        var toasts = new ToastCenter();
        var wache = new RevierWache(toasts);
        // A square from 0 to 100. X = −50 is outside, X = 50 is inside.
        var zonen = new[] { new Zone("z1", "revier", "Nordsee", [new(0, 0), new(100, 0), new(100, 100), new(0, 100)]) };
        var besitzer = new Dictionary<string, string> { ["z1"] = "Aschezahn-Rudel" };
        var ich = new PollPlayer { X = -50, Y = 50 };
        // Starting outside produces no toast.
        wache.Update(ich, zonen, besitzer, null, 0);
        Assert.Empty(toasts.Items);
        ich.X = 50;
        wache.Update(ich, zonen, besitzer, null, 1000);
        wache.Update(ich, zonen, besitzer, null, 2000);
        ich.X = -50; wache.Update(ich, zonen, besitzer, null, 3000);   // kurz hinaus und zurück: keine neue Meldung
        ich.X = 50; wache.Update(ich, zonen, besitzer, null, 4000);
        var t = Assert.Single(toasts.Items);
        Assert.Equal((1, string.Format(I18n.T("zone.revier.betreten"), "Aschezahn-Rudel")), (t.Id, t.Text));
        ich.X = -50; wache.Update(ich, zonen, besitzer, null, 5000);
        // Out at 5 s and back at 70 s, which is more than 60 s outside. Only the new toast with id
        // 2 remains in the list.
        ich.X = 50; wache.Update(ich, zonen, besitzer, null, 70_000);  // nach 60 s draußen wieder
        Assert.Equal(2, Assert.Single(toasts.Items).Id);
    }

    [Fact]
    public void KursFallbackNimmtDieBewegungErstWennDerServerKursStillsteht()
    {
        var k = new KursFallback();
        Assert.Equal(90f, k.Yaw(90f, 0, 0, 0));
        Assert.Equal(90f, k.Yaw(90f, -400, 0, 1000));            // zu früh: der Server-Kurs gilt
        Assert.Equal(90f, k.Yaw(90f, -400, 100, 4500));          // zu wenig Weg seit dem Anker
        Assert.Equal(180f, k.Yaw(90f, -800, 0, 5000), 0.5f);     // Weg nach −X: Kurs aus der Bewegung
        Assert.Equal(45f, k.Yaw(45f, -800, 0, 5100));            // neuer Server-Kurs geht vor
    }
}
