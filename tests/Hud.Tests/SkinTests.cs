/*
 * Tests the skin panel: zone colours, pattern, gender, the zombie slider, discarding changes,
 * templates and skin codes. Most tests build the panel directly on the fake backend through
 * Skin(), trigger widgets and wait for the request lines the backend records. One test drives the
 * full HUD process with key and click input. A preview request carries preview:true; a confirm
 * request sends the same body without that flag.
 */
using Hud.Api;
using Hud.App;
using Hud.Core.Native;
using Hud.Ui;

namespace Hud.Tests;

public class SkinTests
{
    /// <summary>
    /// Short alias, so expected button and label texts follow the current translation.
    /// </summary>
    static string T(string k) => I18n.T(k);
    /// <summary>
    /// Prefix shared by preview and confirm requests; only the request body tells them apart.
    /// </summary>
    const string Vorschau = "POST /v1/me/skin {";

    /// <summary>
    /// Both services are loaded before the panel is built. The main panel and the template panel
    /// are put in one column so widgets in either can be found. The method returns once the confirm
    /// button appears, which the comment on that line ties to the server colours being applied.
    /// </summary>
    static PanelLauf Skin(BackendFixture b)
    {
        var svc = new SkinService(b.Client(), () => true);
        var profil = new ProfileService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        PanelLauf.Laden(profil, () => profil.State.Loaded);
        var p = new SkinPanel(svc, profil);
        var beide = new Column { Children = { p.Panel, p.VorlagenPanel } };
        var lauf = new PanelLauf(() => beide, t => p.Update(t, true));
        lauf.Warte<Button>(T("skin.bestaetigen"));                       // Farben übernommen, Vorschau-Zeile da
        return lauf;
    }

    /// <summary>Wartet auf die Anfrage, die mit <paramref name="anfang"/> beginnt und alle <paramref name="teile"/> enthält.</summary>
    static string Gesendet(BackendFixture b, PanelLauf p, string anfang, params string[] teile)
    {
        string? z = null;
        // Takes the newest matching line, so an older request with the same prefix cannot satisfy
        // the wait; the assignment inside the condition passes that line back to the caller.
        p.Bis(() => (z = b.Zeilen.LastOrDefault(l => l.StartsWith(anfang) && teile.All(l.Contains))) is not null, anfang + string.Join(" ", teile));
        return z!;
    }

    /// <summary>
    /// Collects skin requests that contain the edited underbelly value, recognised by its first
    /// colour component. It waits up to 15 seconds for at least n of them; on timeout it returns
    /// what it has, so the caller's count check fails.
    /// </summary>
    static List<string> Zeilen(BackendFixture b, int n)
    {
        var ende = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var z = b.Zeilen.Where(z => z.StartsWith(Vorschau) && z.Contains("\"underbellyColor\":[0.0025858255,")).ToList();
            if (z.Count >= n || DateTime.UtcNow > ende) return z;
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Submits text to the hex field, found by its placeholder, through its submit callback.
    /// </summary>
    static void Hex(PanelLauf p, string hex) => p.Feld("#rrggbb / r,g,b").Abgeschickt!(hex);

    [Fact]
    public void ZoneFaerben_ImHud_VorschauDannBestaetigen()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.skin"));
        PanelLauf.Klicke(hud, "Bauch");
        PanelLauf.Klicke(hud, "#7b7b80");                                // das Hex-Feld zeigt die Farbe der gewählten Zone
        // Seven backspaces remove the seven-character hex value shown before (#7b7b80), then the
        // new colour is typed.
        hud.Eingabe("text \b\b\b\b\b\b\b#112233");
        hud.Eingabe("taste 13");
        // Waits for the first preview of the edited zone before the confirm button is used.
        Zeilen(b, 1);
        Thread.Sleep(500);                                               // die Antwort der Vorschau ist da: Bestätigen wieder frei
        PanelLauf.Klicke(hud, T("skin.bestaetigen") + " · ⚡ 50");      // eine geänderte Zone kostet 50
        hud.WarteAuf(T("skin.bestaetigen"));
        // There must be exactly two such lines: the preview first, then the confirm without the
        // preview flag.
        var zeilen = Zeilen(b, 2);
        Assert.Equal(2, zeilen.Count);
        Assert.EndsWith("\"preview\":true}", zeilen[0]);
        Assert.DoesNotContain("preview", zeilen[1]);
        hud.Eingabe("taste 27");                                          // Fokus weg: das Feld zeigt wieder die Zonenfarbe
        PanelLauf.Klicke(hud, "Bauch");
        hud.WarteAuf("#112233");
        // Key input that ends the HUD; the process must then exit with code 0.
        hud.Eingabe("taste 123 2");
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void MusterWaehlen()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        // Choosing pattern 3 through the dropdown callback sends a preview with patternIndex 3 and
        // the other fields as loaded.
        p.Widgets.OfType<AufklappWahl>().Single().Gewaehlt!("3");
        Gesendet(b, p, Vorschau, "\"skinVariation\":1,\"patternIndex\":3,\"themeIndex\":0,\"preview\":true}");
    }

    [Fact]
    public void GeschlechtWaehlen()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        p.Klicke("♀ " + T("skin.weiblich"));
        Gesendet(b, p, Vorschau, "\"gender\":\"Female\"", "\"preview\":true}");
    }

    [Fact]
    public void ZombieSchieben()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        // Setting the slider to 35 posts the value 0.35, and the label then shows 35 %.
        p.Widgets.OfType<Slider>().Single().Value = 35;
        Gesendet(b, p, "POST /v1/me/zombie {\"wert\":0.35}");
        p.Warte<Label>("35 %");
    }

    [Fact]
    public void Verwerfen_StelltDenStandDesServersWiederHer()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        // The code is copied before any change, so it can be compared after discarding.
        p.Klicke(T("skin.codeKopieren"));
        var vorher = Zwischenablage.Lesen();
        Hex(p, "#112233");
        p.Widgets.OfType<AufklappWahl>().Single().Gewaehlt!("0");
        Gesendet(b, p, Vorschau, "\"patternIndex\":0", "\"preview\":true}");
        // Discarding sends a restore request and then a skin request with the server values and no
        // preview flag, after which both the copied code and the dropdown match the state from
        // before the edits.
        p.Klicke(T("skin.zurueck"));
        Gesendet(b, p, "POST /v1/me/skin {\"restore\":true}");
        Gesendet(b, p, Vorschau + "\"bodyColor\":[0.42,0.12,0.08]", "\"patternIndex\":2,\"themeIndex\":0}");   // das Muster des Servers zurück
        p.Klicke(T("skin.codeKopieren"));
        Assert.Equal(vorher, Zwischenablage.Lesen());
        Assert.Equal("2", p.Widgets.OfType<AufklappWahl>().Single().Wert);
    }

    [Fact]
    public void VorlageSpeichern()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        // Types the template name; the save button text includes its price.
        p.Feld("Vorlage speichern … (Enter)").Text = "Abend";
        p.Klicke(T("skin.tplSpeichern") + " · ⚡ 500");
        Gesendet(b, p, "POST /v1/me/skin/templates {\"name\":\"Abend\",\"colors\":{\"bodyColor\":[0.42,0.12,0.08],",
            "\"skinVariation\":1,\"patternIndex\":2,\"themeIndex\":0}");
    }

    [Fact]
    public void VorlageAnwenden_UndLoeschen()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        p.Klicke(T("skin.tplAnwenden"));                                  // „Glut“: ihre Farben als Vorschau
        Gesendet(b, p, Vorschau + "\"bodyColor\":[0.5,0.1,0.05],\"markingsColor\":[0.1,0.1,0.1]", "\"preview\":true}");
        // Deletes a template through the first trash icon; the request names template 11.
        p.Widgets.OfType<IconButton>().First(i => i.IconName == "trash").OnClick();
        Gesendet(b, p, "DELETE /v1/me/skin/templates/11");
    }

    [Fact]
    public void SkinCode_KopierenUndEinfuegen_GibtDenselbenSkin()
    {
        using var b = new BackendFixture();
        var p = Skin(b);
        p.Klicke(T("skin.codeKopieren"));
        // After copying, the code is also shown next to a check mark.
        var code = Zwischenablage.Lesen()!;
        p.Warte<Label>(code + "  ✓");
        Hex(p, "#112233");
        var feld = p.Feld("Skin-Code einfügen (Strg+V) …");
        // 'zz' is not a valid code, so applying it only shows the error label.
        feld.Text = "zz";
        p.Klicke(T("skin.codeAnwenden"));
        p.Warte<Label>(T("skin.codeFalsch"));                            // kein gültiger Code: nichts ändert sich
        // Empties and focuses the field before pasting, so the field holds only the copied code;
        // applying that code must undo the hex change made above.
        feld.Text = "";
        feld.OnClick();
        TextBox.Eingabe((char)22);                                        // Strg+V
        p.Klicke(T("skin.codeAnwenden"));
        p.Klicke(T("skin.codeKopieren"));
        Assert.Equal(code, Zwischenablage.Lesen());
        // A code has ten groups of six lowercase hex digits, joined by nine dashes.
        Assert.Matches("^([0-9a-f]{6}-){9}[0-9a-f]{6}$", code);
    }
}
