/*
 * Covers the HUD bar, event and timer texts, the profile and the mailbox in two ways: end-to-end
 * runs of the Hud process, and direct calls into non-public static methods of Hud.App.Program
 * found by reflection. Neu and Ordner give a process its own HOME and XDG_CONFIG_HOME with the
 * ValleFenHUD config folder already created. A test can therefore seed settings.json or a mailbox
 * file before start, read files after exit and start a second process on the same folder. Bis
 * polls the last frame's texts for up to 30 seconds and fails with the texts seen then.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json.Nodes;
using Hud.Api;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Die HUD-Leiste (Kopf-Insel, Kopfleiste, Waben, Timer, Stumm-Hinweis), das Profil und das Postfach.</summary>
public class HudLeisteTests
{
    /// <summary>
    /// The type is loaded by assembly-qualified name with throwOnError set, so a missing type
    /// throws at type initialization instead of yielding null; Rufe looks methods up by name only,
    /// and any exception they throw arrives wrapped in TargetInvocationException.
    /// </summary>
    static readonly Type Prog = Type.GetType("Hud.App.Program, ValleFenHud", true)!;
    static object? Rufe(string name, params object[] args) =>
        Prog.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>Ein eigener Datenordner (HOME/XDG), damit Einstellungen und Postfach einen Neustart überdauern.</summary>
    static Dictionary<string, string> Ordner(string ordner) => new() { ["HOME"] = ordner, ["XDG_CONFIG_HOME"] = Path.Combine(ordner, "config") };
    static string Neu()
    {
        var o = Path.Combine(TestUmgebung.Ordner, "leiste-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(o, "config", "ValleFenHUD"));
        return o;
    }

    /// <summary>
    /// Empties the toasts array of the positions answer and writes the data back with Ersetze.
    /// </summary>
    static void OhneToasts(BackendFixture b)
    {
        var d = b.Daten();
        d["GET /v1/positions"]!["toasts"] = new JsonArray();
        b.Ersetze(d);
    }

    static void Bis(Hud hud, Func<List<string>, bool> bedingung)
    {
        var ende = DateTime.UtcNow.AddSeconds(30);
        while (!bedingung(hud.Texte().Select(t => t.Text).ToList()))
        {
            Assert.True(DateTime.UtcNow < ende, string.Join(" | ", hud.Texte().Select(t => t.Text)));
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void LeisteZeigtServerEventProfilVitalsTimerStummUndProfilPanel()
    {
        using var b = new BackendFixture();
        var o = Neu();
        // TonStumm true in the seeded settings is what should make the mute hint appear in the
        // list below.
        File.WriteAllText(Path.Combine(o, "config", "ValleFenHUD", "settings.json"), """{"TonStumm":true}""");
        using var hud = new Hud(b, Ordner(o), "vallefen://auth?session=" + b.Token);
        hud.WarteAuf("Kaelan");                        // das Overlay läuft, seine Tasten stehen
        hud.Eingabe("taste 116");
        foreach (var t in new[] { "37/120", "Große Wanderung", "Kaelan", "Platin  ·  ⚡ 18.450  ·  412 h", "1860/2000", "320/500",
                     "Grow-Boost", "Grow-Stop 75 %", "Server-Neustart", I18n.T("voice.tonStummHinweis") })
            hud.WarteAuf(t);
        // The countdown text moves with the clock, so three neighbouring values are accepted.
        Assert.Contains(hud.Texte(), t => t.Text.StartsWith("17.01. um "));
        Assert.Contains(hud.Texte(), t => t.Text is "8:59" or "9:00" or "8:58");
        hud.KlickeDock(I18n.T("dock.profil"));
        hud.WarteAuf("Carnotaurus:5/8");
        hud.WarteAuf("Allosaurus:6/6");
        Assert.Contains(hud.Texte(), t => t.Text.StartsWith("+30  ·  earn_playtime"));
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
        Assert.Contains(b.Zeilen, z => z.StartsWith("GET /v1/public/status"));
        Assert.Contains(b.Zeilen, z => z.StartsWith("GET /v1/me/activity"));
    }

    [Theory]
    [InlineData(0.5, "event.gleich", 0, 0)]
    [InlineData(42.5, "event.inMin", 42, 0)]
    [InlineData(185.5, "event.inStd", 3, 5)]
    public void EventZeitVorDemStart(double inMinuten, string schluessel, int a, int b)
    {
        // Each start lies half a minute past a whole minute, so the expected whole minutes hold
        // even if some seconds pass before the call; 185.5 minutes gives 3 hours and 5 minutes for
        // event.inStd, 42.5 gives 42 for event.inMin, and event.gleich gets 0, 0.
        var start = DateTimeOffset.UtcNow.AddMinutes(inMinuten);
        var text = (string)Rufe("EventZeit", new CommunityEvent("e", "T", "", start, null, "", false), false)!;
        Assert.Equal(string.Format(I18n.T(schluessel), a, b), text);
    }

    [Fact]
    public void EventZeitLaufendUndInTagen()
    {
        var start = new DateTimeOffset(2031, 3, 7, 18, 30, 0, TimeSpan.Zero);
        string Zeit(DateTimeOffset? ende, bool laeuft) => (string)Rufe("EventZeit", new CommunityEvent("e", "T", "", start, ende, "", laeuft), laeuft)!;
        // The expected strings use the same local-time conversion, so the test holds in any time
        // zone.
        Assert.Equal(string.Format(I18n.T("event.am"), start.ToLocalTime().ToString("dd.MM."), start.ToLocalTime().ToString("HH:mm")), Zeit(null, false));
        Assert.Equal(I18n.T("event.laeuft"), Zeit(null, true));
        Assert.Equal(string.Format(I18n.T("event.laeuftBis"), start.AddHours(2).ToLocalTime().ToString("HH:mm")), Zeit(start.AddHours(2), true));
    }

    [Fact]
    public void TimerPillenRestzeitNeustartUndAbgelaufenes()
    {
        long jetzt = 1_000_000_000;
        // Times are in milliseconds. The stop effect ends 125,000 ms after jetzt, shown as 2:05.
        // The boost ends 3,725,000 ms later, which is 1 h 2 min 5 s, shown as 1:02:05. The third
        // effect ended 1 ms ago and is dropped, so the three pills are the two live effects plus
        // the restart in 300,000 ms, shown as 5:00 and marked Heiss.
        var t = new TimerData(true, [new GrowEffekt("stop", 60, jetzt + 125_000, "Rotblitz"), new GrowEffekt("boost", 0, jetzt + 3_725_000, "", "Utahraptor"),
            new GrowEffekt("boost", 0, jetzt - 1, "Alt")], jetzt + 300_000);
        var p = (List<TimerPille>)Rufe("TimerPillenAus", t, jetzt)!;
        Assert.Equal(3, p.Count);
        Assert.Equal((string.Format(I18n.T("timer.stop"), 60), "2:05", string.Format(I18n.T("timer.dino"), "Rotblitz")), (p[0].Titel, p[0].Wert, p[0].Unter));
        Assert.Equal(("1:02:05", string.Format(I18n.T("timer.dino"), "Utahraptor")), (p[1].Wert, p[1].Unter));
        Assert.Equal((I18n.T("timer.restart"), "5:00", I18n.T("timer.restartRaus"), true), (p[2].Titel, p[2].Wert, p[2].Unter, p[2].Heiss));
        // Without effects and with the restart two hours away, the single pill is not Heiss and
        // names the restart clock time instead.
        var spaeter = (List<TimerPille>)Rufe("TimerPillenAus", t with { Grow = [], RestartAtMs = jetzt + 7_200_000 }, jetzt)!;
        Assert.False(spaeter.Single().Heiss);
        Assert.Equal(string.Format(I18n.T("timer.restartUm"), DateTimeOffset.FromUnixTimeMilliseconds(jetzt + 7_200_000).ToLocalTime().ToString("HH:mm")), spaeter[0].Unter);
    }

    [Fact]
    public void PostfachFiltertUndLeert()
    {
        using var b = new BackendFixture();
        OhneToasts(b);
        var o = Neu();
        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The seeded file is named after the id …0001; its three entries are two, one and zero
        // seconds old, one per category.
        File.WriteAllText(Path.Combine(o, "config", "ValleFenHUD", "postfach-76561190000000001.json"), $$"""
            [{"id":"a","ts":{{ts - 2000}},"cat":"quest","text":"Quest abgeschlossen: Vulkan"},
             {"id":"b","ts":{{ts - 1000}},"cat":"reward","text":"+250 Punkte gutgeschrieben"},
             {"id":"c","ts":{{ts}},"cat":"system","text":"Server-Neustart um 04:00"}]
            """);
        using var hud = new Hud(b, Ordner(o), "vallefen://auth?session=" + b.Token);
        hud.WarteAuf("Kaelan");                        // das Overlay läuft, seine Tasten stehen
        hud.Eingabe("taste 116");
        hud.KlickeDock(I18n.T("dock.postfach"));
        hud.WarteAuf("Quest abgeschlossen: Vulkan");
        hud.WarteAuf("+250 Punkte gutgeschrieben");
        hud.KlickeDock(I18n.T("feed.cat.quest"));
        // Bis is used here because the filter must also hide the other entries, which WarteAuf
        // cannot check.
        Bis(hud, t => t.Contains("Quest abgeschlossen: Vulkan") && !t.Contains("+250 Punkte gutgeschrieben") && !t.Contains("Server-Neustart um 04:00"));
        hud.KlickeDock(I18n.T("feed.cat.system"));
        Bis(hud, t => t.Contains("Server-Neustart um 04:00") && !t.Contains("Quest abgeschlossen: Vulkan"));
        hud.KlickeDock(I18n.T("filter.alle"));
        hud.WarteAuf("Quest abgeschlossen: Vulkan");
        hud.KlickeDock(I18n.T("postfach.clear"));
        hud.KlickeDock(I18n.T("postfach.sure"));
        hud.WarteAuf(I18n.T("feed.empty"));
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
        // Clearing also empties the saved file, which is read after the process has ended.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(o, "config", "ValleFenHUD", "postfach-76561190000000001.json")));
    }

    [Fact]
    public void PostfachFolgtDerAnmeldung()
    {
        var steamId = "";
        // The Postfach reads the id through the lambda, so assigning steamId below is visible to
        // it.
        var postfach = new Postfach(() => steamId);
        postfach.Notiere("Willkommen");                                    // vor der Anmeldung: das Postfach „anon“
        steamId = "76561190000000077";
        var datei = Path.Combine(Speicher.Ordner, $"postfach-{steamId}.json");
        // The file for the new id is seeded between the two notes; the expected Items hold its
        // entry and the second note, but not the note made before the id was set.
        File.WriteAllText(datei, """[{"id":"a","ts":1,"cat":"quest","text":"Quest abgeschlossen: Vulkan"}]""");
        postfach.Notiere("Server-Neustart um 04:00");
        Assert.Equal(["Quest abgeschlossen: Vulkan", "Server-Neustart um 04:00"], postfach.Items.Select(n => n.Text));
        Assert.Contains("Quest abgeschlossen: Vulkan", File.ReadAllText(datei));
    }

    [Fact]
    public void VerschobeneWabeBleibtNachNeustartDort()
    {
        using var b = new BackendFixture();
        var o = Neu();
        Rectangle ziel;
        // The first process ends before the second one starts on the same folder, so only saved
        // state can carry the moved position across.
        using (var hud = new Hud(b, Ordner(o), "vallefen://auth?session=" + b.Token))
        {
            hud.WarteAuf("Kaelan");                    // das Overlay läuft, seine Tasten stehen
            hud.Eingabe("taste 116");
            hud.WarteAuf("Rising Ash");                // bedienbar: die Waben lassen sich ziehen
            var r = hud.WarteAuf("1860/2000")[0];
            int x = r.X + r.Width / 2, y = r.Y + r.Height / 2;
            // The input presses at the centre, makes two moves and releases 300 px left and 200 px
            // up; the expected rectangle keeps its size and moves by that offset.
            hud.Eingabe($"druecke {x} {y}\nmaus {x - 150} {y - 100}\nmaus {x - 300} {y - 200}\nlasse {x - 300} {y - 200}");
            ziel = new Rectangle(r.X - 300, r.Y - 200, r.Width, r.Height);
            // The whole rectangle is compared, so a change in size also fails the check.
            Bis(hud, _ => hud.Texte().Any(z => z.Text == "1860/2000" && z.R == ziel));
            hud.Eingabe("taste 123 2");
            Assert.Equal(0, hud.Ende());
        }
        using var neu = new Hud(b, Ordner(o), "vallefen://auth?session=" + b.Token);
        Bis(neu, _ => neu.Texte().Any(z => z.Text == "1860/2000" && z.R == ziel));
        neu.Eingabe("taste 123 2");
        Assert.Equal(0, neu.Ende());
    }
}
