/*
 * Runs the HUD against the fake backend and a participant file named by TS_TEILNEHMER. It checks
 * that a speaker in range is shown and unmuted, that one out of range stays muted and hidden, and
 * that the configured keys mute the microphone and the sound. The voice results are read from the
 * lines the HUD writes to stderr.
 */
namespace Hud.Tests;

/// <summary>Voice im HUD: verbindet im Spiel, stummt nach Reichweite, zeigt Sprecher, Stumm-Tasten (Stellvertreter stubs/native/ts3client.c).</summary>
public class SpracheTests
{
    [Fact]
    public void ImSpiel_FerneStumm_NaheHoerbar_SprecherLeiste_StummTasten()
    {
        using var b = new BackendFixture();
        var ordner = Path.Combine(TestUmgebung.Ordner, "sprache-" + Guid.NewGuid().ToString("N"));
        var daten = Directory.CreateDirectory(Path.Combine(ordner, "config", "ValleFenHUD")).FullName;
        // A settings.json in the config folder sets the key codes that the mute key presses below
        // use.
        File.WriteAllText(Path.Combine(daten, "settings.json"), """{"MikroStummVk":118,"TonStummVk":119}"""); // F7, F8
        // The participant file has one speaker per line: participant number, player id, an r value
        // and the speaking flag.
        var ts = Path.Combine(ordner, "ts.txt");
        // daten.json: Mira 11 m entfernt, Brakka ~690 m; beide sprechen
        File.WriteAllLines(ts, ["2 76561190000000002 r=25 spricht", "5 76561190000000005 r=25 spricht"]);
        // XDG_CONFIG_HOME points the HUD at the prepared settings folder.
        using var hud = new Hud(b, new Dictionary<string, string> { ["TS_TEILNEHMER"] = ts, ["XDG_CONFIG_HOME"] = Path.Combine(ordner, "config") },
            "vallefen://auth?session=" + b.Token);

        hud.WarteAuf("Mira");                                        // Sprecher-Leiste
        Assert.DoesNotContain(hud.Texte(), t => t.Text == "Brakka"); // außer Reichweite: stumm, nicht angezeigt
        hud.Eingabe("taste 118");                                    // Taste 3: Mikro stumm
        WarteAufLog(hud, "ts3: self input_muted 1");
        hud.Eingabe("taste 119");                                    // Taste 4: Ton stumm
        WarteAufLog(hud, "ts3: self output_muted 1");
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());

        var log = hud.Stderr.ToList();
        // The last mute decision for participant 2 must be unmute; participant 5 must be muted and
        // never unmuted.
        Assert.Equal("ts3: unmute 2", log.Last(z => z is "ts3: mute 2" or "ts3: unmute 2"));
        Assert.Contains("ts3: mute 5", log);
        Assert.DoesNotContain("ts3: unmute 5", log);
    }

    /// <summary>
    /// Polls the stderr lines every 100 ms for up to 30 seconds; on failure the message includes
    /// the log collected so far.
    /// </summary>
    static void WarteAufLog(Hud hud, string zeile)
    {
        var ende = DateTime.UtcNow.AddSeconds(30);
        while (!hud.Stderr.Contains(zeile))
        {
            Assert.True(DateTime.UtcNow < ende, $"„{zeile}“ nicht im Log: {string.Join(" | ", hud.Stderr)}");
            Thread.Sleep(100);
        }
    }
}
