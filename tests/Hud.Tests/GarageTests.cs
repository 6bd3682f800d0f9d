using System.Reflection;
using System.Text.Json.Nodes;
using Hud.Api;
using Hud.Ui;

namespace Hud.Tests;

public class GarageTests
{
    /// <summary>Der HUD mit offener Garage, Grimmzahn (slot-2) gewählt; ohne Sperrzeiten.</summary>
    static Hud Garage(BackendFixture b)
    {
        // Reads the fixture's copy, replaces cooldowns with an empty object and writes it back
        // before the HUD starts.
        var g = b.Daten()["GET /v1/me/garage"]!.AsObject();
        g["cooldowns"] = new JsonObject();
        b.Setze("GET /v1/me/garage", g.ToJsonString());
        var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(I18n.T("dock.garage"));
        PanelLauf.Klicke(hud, "Grimmzahn · Allosaurus");
        hud.WarteAuf("Grimmzahn · Allosaurus · 100 %");
        return hud;
    }

    [Theory]
    [InlineData("garage.park", false, "POST /v1/me/park {}", "garage.geparkt")]
    [InlineData("garage.unpark", false, "POST /v1/me/garage/slot-2/unpack {}", "garage.ausgeparkt")]
    [InlineData("garage.swap", false, """POST /v1/garage/swap {"slotId":"slot-2"}""", "garage.getauscht")]
    [InlineData("garage.release", true, "DELETE /v1/me/garage/slot-2", "garage.freigelassen")]
    [InlineData("garage.sell", true, """POST /v1/market/sell-server {"slot":"slot-2"}""", "garage.verkauft")]
    public void AktionErreichtDenServerUndMeldetSich(string knopf, bool sicher, string anfrage, string toast)
    {
        using var b = new BackendFixture();
        using var hud = Garage(b);
        PanelLauf.Klicke(hud, I18n.T(knopf));
        // For the two guarded actions the request may appear only after the second click on the
        // relabelled button.
        if (sicher)
        {
            hud.WarteAuf(I18n.T("postfach.sure"));          // der erste Klick macht nur scharf
            Assert.DoesNotContain(anfrage, b.Zeilen);
            PanelLauf.Klicke(hud, I18n.T("postfach.sure"));
        }
        hud.WarteAuf(I18n.T(toast));
        Assert.Contains(anfrage, b.Zeilen);
    }

    [Fact]
    public void NeuLadenHoltDieGarageGleich_OmniZeigtDieAllesfresser()
    {
        using var b = new BackendFixture();
        using var hud = Garage(b);
        var g = b.Daten()["GET /v1/me/garage"]!.AsObject();
        // Adds a fourth slot with Gallimimus before the reload, so the omnivore filter should show
        // one of four slots.
        g["slots"]!.AsArray().Add(JsonNode.Parse("""{"id":"slot-4","dino":"Gallimimus","grow":1.0}"""));
        b.Setze("GET /v1/me/garage", g.ToJsonString());
        // Clearing the log lets the poll below see only the request caused by the reload.
        b.LeereLog();
        PanelLauf.Klicke(hud, "↻");
        // Polls up to 40 times at 50 ms, about 2 seconds.
        for (int i = 0; i < 40 && !b.Zeilen.Contains("GET /v1/me/garage"); i++) Thread.Sleep(50);
        Assert.Contains("GET /v1/me/garage", b.Zeilen);            // gleich, nicht erst nach den 15 s des Dienstes
        PanelLauf.Klicke(hud, I18n.T("markt.diet.omni"));
        hud.WarteAuf(string.Format(I18n.T("garage.gefiltert"), 1, 4));
        hud.WarteAuf("Gallimimus");
    }

    [Fact]
    public void UmbenennenZeigtDenPreisUndSchicktDenNamen()
    {
        using var b = new BackendFixture();
        using var hud = Garage(b);
        PanelLauf.Klicke(hud, I18n.T("dino.umbenennen"));
        hud.WarteAuf(string.Format(I18n.T("dino.umbenennenKostet"), I18n.FmtInt(2500)));
        // Clicks the middle of the field's rectangle; the typed text is appended to the existing
        // name, hence GrimmzahnNeu below.
        var feld = hud.Texte().Last(t => t.Text == "Grimmzahn").R;   // das Feld im Dialog, zuletzt gezeichnet
        hud.Eingabe($"klick {feld.X + feld.Width / 2} {feld.Y + feld.Height / 2}");
        hud.Eingabe("text Neu");
        PanelLauf.Klicke(hud, I18n.T("dino.speichern"));
        hud.WarteAuf(I18n.T("dino.umbenannt"));
        Assert.Contains("""POST /v1/me/garage/slot-2/name {"name":"GrimmzahnNeu"}""", b.Zeilen);
    }

    [Fact]
    public void AbgelehnteAktionZeigtDieMeldungDesServers()
    {
        using var b = new BackendFixture();
        b.Setze("POST /v1/me/park", """{"status":409,"body":{"error":{"message":"Kein Dino im Spiel"}}}""");
        using var hud = Garage(b);
        PanelLauf.Klicke(hud, I18n.T("garage.park"));
        hud.WarteAuf("❌ Kein Dino im Spiel");
    }

    [Fact]
    public void FreilassenGiltNurMitZweitemKlickInnerhalbVon2_5s()
    {
        using var b = new BackendFixture();
        var z = new Zustand();
        var knopf = new Button("");
        z["garageSvc"] = new GarageService(b.Client(), () => true);
        z["garReleaseBtn"] = knopf;
        z["garAuswahl"] = "slot-2";
        // Armed 2600 ms ago, past the 2.5 s window, so the first call only arms again and relabels
        // the button; the second call releases, clears the selection and restores the label.
        z["garReleaseArm"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 2600;   // ein zu alter Klick
        z.Rufe("GarageFreilassen");
        Assert.Equal(I18n.T("postfach.sure"), knopf.Text);
        z.Rufe("GarageFreilassen");
        Assert.Equal(I18n.T("garage.release"), knopf.Text);
        Assert.Null(z["garAuswahl"]);
        for (int i = 0; i < 100 && !b.Zeilen.Contains("DELETE /v1/me/garage/slot-2"); i++) Thread.Sleep(50);
        // Exactly one DELETE shows that the stale arming did not release.
        Assert.Single(b.Zeilen, l => l.StartsWith("DELETE"));
    }

    /// <summary>
    /// Rows trace the rule: raw values up to 3600 count as seconds (120 gives 120000 ms), larger
    /// ones as milliseconds (3601 stays 3601); time since FetchedAt is subtracted (900000 − 60000 =
    /// 840000), and a negative result becomes 0 (120000 − 150000 gives 0).
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0)]                  // keine Sperre
    [InlineData(120, 0, 120_000)]          // bis 3600 Sekunden
    [InlineData(3600, 0, 3_600_000)]
    [InlineData(3601, 0, 3601)]            // darüber Millisekunden
    [InlineData(900_000, 60_000, 840_000)] // seit dem Abruf Vergangenes zählt ab
    [InlineData(120, 150_000, 0)]          // abgelaufen
    public void RestMsRechnetSekundenUndMillisekunden(long roh, long vergangen, long erwartet)
    {
        // FetchedAt and the passed time are both absolute milliseconds; only their difference
        // counts.
        var gd = GarageData.Empty with { FetchedAt = 1_000_000 };
        Assert.Equal(erwartet, (long)new Zustand().Rufe("RestMs", roh, 1_000_000 + vergangen, gd)!);
    }

    [Theory]
    [InlineData("", "", "", "BP_Allosaurus_C", true)]
    [InlineData("allosaurus", "", "", "BP_Allosaurus_C", true)]   // Art ohne BP_/_C, Groß/klein egal
    [InlineData("Pteranodon", "", "", "Allosaurus", false)]
    [InlineData("", "carni", "", "Allosaurus", true)]
    [InlineData("", "herbi", "", "Allosaurus", false)]
    [InlineData("", "", "SAUR", "Allosaurus", true)]              // Suche in der Art
    [InlineData("", "", "grimm", "Allosaurus", true)]             // Suche im Namen
    [InlineData("", "", "raptor", "Allosaurus", false)]
    public void PasstGarageFiltertNachArtDiaetUndSuche(string art, string diaet, string q, string dino, bool passt)
    {
        // Empty filter fields match everything; the search text q is matched against the species
        // and against the slot's name, looked up by slot id in Names.
        var z = new Zustand { ["garArt"] = art, ["garDiet"] = diaet };
        var slot = new GarageSlotD("s", dino, "Male", 1, false, false, "", 1, 1, 1, 1, 1, 0.75f, 0, Mutationen.Leer, []);
        var gd = GarageData.Empty with { Names = new Dictionary<string, string> { ["s"] = "Grimmzahn" } };
        Assert.Equal(passt, (bool)z.Rufe("PasstGarage", slot, q, gd)!);
    }

    /// <summary>Der Zustand des HUD (eine private Klasse von Program), im Testprozess angelegt.</summary>
    sealed class Zustand
    {
        /// <summary>
        /// The nested type is found by name in the HUD assembly, reached through a public type of
        /// it; renaming the class or its members breaks these tests only at run time.
        /// </summary>
        static readonly Type Typ = typeof(global::Hud.App.LexEintrag).Assembly.GetType("Hud.App.Program+HudZustand")!;
        const BindingFlags Alle = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Passing true allows a non-public constructor.
        /// </summary>
        readonly object _z = Activator.CreateInstance(Typ, true)!;

        public object? this[string feld]
        {
            get => Typ.GetField(feld, Alle)!.GetValue(_z);
            set => Typ.GetField(feld, Alle)!.SetValue(_z, value);
        }

        /// <summary>
        /// A misspelled field or method name shows up here as a NullReferenceException.
        /// </summary>
        public object? Rufe(string methode, params object?[] args) => Typ.GetMethod(methode, Alle)!.Invoke(_z, args);
    }
}
