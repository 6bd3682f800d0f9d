/*
 * Tests the pack panels against a BackendFixture that records each request line and answers from
 * configurable JSON. PanelLauf drives one panel inside the test process: each poll round calls the
 * panel's update with a shared ToastCenter, then searches the widget tree, including the last
 * opened dialog, by visible text, with a 15-second deadline. Job makes the fixture reject one
 * write with status 409, triggers it, waits for the error toast and checks that the exact request
 * line was sent. Rudel and Verwaltung load a RudelService once, then wrap RudelPanel or
 * RudelVerwaltungPanel and route their dialog hooks into PanelLauf.Dialog. One test instead drives
 * a whole Hud process through text input commands.
 */
using System.Reflection;
using Hud.Api;
using Hud.App;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Ein Panel im Testprozess: sein Dienst gegen den Stellvertreter, Update je „Frame“, Widgets nach Text,
/// der zuletzt geöffnete Dialog und die Toasts.</summary>
sealed class PanelLauf
{
    /// <summary>
    /// Passed to every update call, so Job can find the server's error message among Items.
    /// </summary>
    public readonly ToastCenter Toasts = new();
    /// <summary>
    /// Set and cleared through the panel's DialogOeffnen and DialogSchliessen hooks; only the most
    /// recent dialog is kept.
    /// </summary>
    public Dialog? Dialog;
    readonly Action<ToastCenter> _update;
    /// <summary>
    /// Stored as a function and read again on every lookup, so a tree the panel replaces during
    /// Update is still searched.
    /// </summary>
    readonly Func<Widget> _panel;

    public PanelLauf(Func<Widget> panel, Action<ToastCenter> update) { _panel = panel; _update = update; }

    /// <summary>
    /// Pre-order depth-first walk: the node first, then each child's subtree. EinstellungZeile is
    /// not a Container, so its control is fetched from the private field _steuer through
    /// reflection. If that field is renamed, GetField returns null and the null-forgiving call
    /// throws NullReferenceException.
    /// </summary>
    public static IEnumerable<Widget> Alle(Widget w)
    {
        yield return w;
        var kinder = w is Container c ? c.Children.ToList()
            : w is EinstellungZeile ? [(Widget)typeof(EinstellungZeile).GetField("_steuer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!] : [];
        foreach (var k in kinder) foreach (var x in Alle(k)) yield return x;
    }

    /// <summary>
    /// Widgets without text map to null and never match a search. TabellenZeile is matched by Name
    /// and Fold by Titel.
    /// </summary>
    public static string? Text(Widget w) => w switch
    {
        Label l => l.Text, Button b => b.Text, KleinKnopf k => k.Text, TabellenZeile t => t.Name, Chip c => c.Text, Fold f => f.Titel, _ => null,
    };

    public IEnumerable<Widget> Widgets => Alle(_panel()).Concat(Dialog is null ? [] : Alle(Dialog));

    /// <summary>Ruft Update, bis das Widget mit dem Text da ist (oder <paramref name="bis"/> gilt).</summary>
    public T Warte<T>(string text, Func<T, bool>? bis = null) where T : Widget
    {
        T? w = null;
        // The assignment inside the lambda keeps the last widget found. The optional filter
        // narrows the match, so a widget with the same text but the wrong state is skipped.
        Bis(() => (w = Widgets.OfType<T>().FirstOrDefault(x => Text(x) == text && (bis?.Invoke(x) ?? true))) is not null, text);
        // Bis returns only once the lambda has found a widget; otherwise its assertion throws
        // first, so w is set here.
        return w!;
    }

    public void Bis(Func<bool> bedingung, string was)
    {
        // Wall-clock deadline. Each round is update, check, then a 30 ms sleep, which allows
        // roughly 500 rounds.
        var ende = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            // Update runs before the first check, so every call advances at least one frame.
            // Bis(() => true, …) therefore advances exactly one.
            _update(Toasts);
            if (bedingung()) return;
            // On timeout the message lists every non-empty text currently visible, to show what
            // the panel did display.
            Assert.True(DateTime.UtcNow < ende, $"nicht erreicht: {was} — {string.Join(" | ", Widgets.Select(Text).Where(t => t is { Length: > 0 }))}");
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// Searching as Widget lets any widget type match. Interactive is required, so a
    /// non-interactive widget with the same text is passed over.
    /// </summary>
    public void Klicke(string text) => Warte<Widget>(text, w => w.Interactive).OnClick();

    /// <summary>
    /// Does not wait: First throws InvalidOperationException at once if no field has this
    /// placeholder.
    /// </summary>
    public TextBox Feld(string platzhalter) => Widgets.OfType<TextBox>().First(t => t.Platzhalter == platzhalter);

    /// <summary>Der Stellvertreter lehnt den Schreibaufruf ab; die Aktion muss genau diese Anfrage schicken
    /// und die Antwort des Servers als Toast zeigen.</summary>
    public static void Job(BackendFixture b, PanelLauf p, string anfrage, Action aktion)
    {
        // anfrage is "METHOD path [body]". For "DELETE /v1/me/einladungen/r-9" the key is that
        // whole string and the message is "abgelehnt: /v1/me/einladungen/r-9". A body is left out
        // of the key, but it must appear in the recorded line. Without a space, teile[1] throws
        // IndexOutOfRangeException.
        var teile = anfrage.Split(' ');
        var meldung = "abgelehnt: " + teile[1];
        // The 409 answer carries the message under body.error.message; the panel is expected to
        // show it as a toast with the "❌ " prefix.
        b.Setze($"{teile[0]} {teile[1]}", "{\"status\":409,\"body\":{\"error\":{\"message\":\"" + meldung + "\"}}}");
        aktion();
        // The toast is awaited before the request log is checked, so the request has already been
        // recorded when Contains runs.
        p.Bis(() => p.Toasts.Items.Any(t => t.Text == "❌ " + meldung), meldung);
        Assert.Contains(anfrage, b.Zeilen);
    }

    /// <summary>Einen Dienst einmal laden (ohne Schleife).</summary>
    public static void Laden(PeriodicService s, Func<bool> geladen)
    {
        // Triggers one refresh and polls every 20 ms until the loaded flag is set, without a panel
        // update loop.
        s.RefreshNow();
        var ende = DateTime.UtcNow.AddSeconds(15);
        while (!geladen()) { Assert.True(DateTime.UtcNow < ende, "Dienst lädt nicht"); Thread.Sleep(20); }
    }

    /// <summary>Klickt im HUD-Prozess auf die <paramref name="nr"/>-te Stelle (von oben), an der der Text steht.</summary>
    public static void Klicke(Hud hud, string text, int mal = 1, int nr = 0)
    {
        // Matches are ordered top to bottom, then left to right, and nr chooses among them. The
        // click goes to the centre, with the width taken as at least 8: for X = 100 and Width = 0
        // it lands at x = 104.
        var r = hud.WarteAuf(text, mal).OrderBy(r => r.Y).ThenBy(r => r.X).ElementAt(nr);
        hud.Eingabe($"klick {r.X + Math.Max(r.Width, 8) / 2} {r.Y + r.Height / 2}");
    }
}

public class RudelTests
{
    /// <summary>
    /// Turns a translation key into the current text, so the assertions do not depend on the UI
    /// language.
    /// </summary>
    static string T(string k) => I18n.T(k);
    /// <summary>
    /// Nearby players fed into every Verwaltung update. One is already a member, one is spectating
    /// and one is an admin pawn, so only the remaining player should be offered an invitation.
    /// </summary>
    static readonly PollSnapshot Naehe = PollSnapshot.Empty with
    {
        Others =
        [
            new PollPlayer { SteamId = "76561190000000002", Name = "Mira", Dino = "Carnotaurus" },          // schon Mitglied
            new PollPlayer { SteamId = "76561190000000003", Name = "Tarrok", Dino = "Allosaurus" },
            new PollPlayer { SteamId = "76561190000000007", Name = "Geist", Dino = "Carnotaurus", IsSpectating = true },
            new PollPlayer { SteamId = "76561190000000008", Name = "Wache", Dino = "BP_AdminPawn_C" },
        ],
    };

    static (PanelLauf, RudelService) Rudel(BackendFixture b)
    {
        // The service is loaded completely before the panel is built, so the panel's first update
        // already has data.
        var svc = new RudelService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new RudelPanel(svc);
        var lauf = new PanelLauf(() => p.Panel, p.Update);
        // The panel opens and closes dialogs through these hooks; wiring them to lauf makes dialog
        // widgets searchable.
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        return (lauf, svc);
    }

    static (PanelLauf, RudelService) Verwaltung(BackendFixture b)
    {
        var daten = b.Daten();                                            // ein unbesetzter Rang, der sich löschen lässt
        // Adds rank 5 with no rights. Ersetze has to run before the service is created, because
        // Laden reads the data only once.
        daten["GET /v1/me/rudel/raenge"]!["raenge"]!.AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse("""{"stufe":5,"name":"Jäger","rechte":[]}"""));
        b.Ersetze(daten);
        var svc = new RudelService(b.Client(), () => true);
        PanelLauf.Laden(svc, () => svc.State.Loaded);
        var p = new RudelVerwaltungPanel(svc);
        // The management panel's update also takes the nearby-player snapshot, which here is
        // always Naehe.
        var lauf = new PanelLauf(() => p.Panel, t => p.Update(t, Naehe));
        p.DialogOeffnen = d => lauf.Dialog = d;
        p.DialogSchliessen = () => lauf.Dialog = null;
        return (lauf, svc);
    }

    [Fact]
    public void EinladungAnnehmen_ImHud_ZeigtDasRudelUndDieVerwaltung()
    {
        using var b = new BackendFixture();
        // The fixture's original pack response is saved so it can be restored after the no-pack
        // phase.
        var mitRudel = b.Daten()["GET /v1/me/rudel"]!.ToJsonString();
        // An answer without pack data makes the panel show the no-pack text and the invitation.
        b.Setze("GET /v1/me/rudel", """{"kasse":{"knochen":0},"punkteJeKnochen":100}""");
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.Eingabe("taste 116");
        hud.KlickeDock(T("dock.rudel"));
        hud.WarteAuf(T("rudel.keins"));
        // A count of 0 waits until the text is absent.
        hud.WarteAuf(T("dock.rudelverwaltung"), 0);                    // ohne Rudel kein Verwaltungs-Eintrag im Dock
        // Restored before the accept click, so the reload after accepting returns a pack.
        b.Setze("GET /v1/me/rudel", mitRudel);
        PanelLauf.Klicke(hud, T("gruppe.annehmen"));
        hud.WarteAuf("Aschezahn-Rudel");
        hud.WarteAuf(T("dock.rudelverwaltung"));
        Assert.Contains("POST /v1/me/einladungen/r-9/annehmen {}", b.Zeilen);
        hud.Eingabe("taste 123 2");
        // The HUD process has to exit with code 0.
        Assert.Equal(0, hud.Ende());
    }

    [Fact]
    public void EinladungAblehnen()
    {
        using var b = new BackendFixture();
        // Without pack data the panel lists the open invitation, which supplies the decline
        // button.
        b.Setze("GET /v1/me/rudel", """{"punkteJeKnochen":100}""");
        var (p, _) = Rudel(b);
        PanelLauf.Job(b, p, "DELETE /v1/me/einladungen/r-9", () => p.Klicke(T("gruppe.ablehnen")));
    }

    [Fact]
    public void Spenden_UndKassenbuchLesen()
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        // The bank section is opened first; the ledger rows are then awaited.
        p.Warte<Fold>(T("rudel.bank")).Open = true;
        p.Warte<Label>(T("rudel.grund.spende"));                      // das Kassenbuch: +10, Einzahlung
        p.Warte<Label>("+10");
        // Slider value 10 must produce the body punkte 1000 asserted below.
        p.Widgets.OfType<Slider>().Single().Value = 10;
        PanelLauf.Job(b, p, """POST /v1/me/rudel/spende {"punkte":1000}""", () => p.Klicke(T("rudel.umwandeln")));
    }

    [Fact]
    public void AuftragAusschreiben()
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        p.Klicke(T("rudel.auftragNeu"));
        p.Warte<Button>(T("rudel.ausschreiben"));
        p.Feld(T("rudel.titel")).Text = "Fuenf Stegos";
        p.Feld(T("rudel.beschreibung")).Text = "Zur Strecke bringen";
        p.Feld(T("rudel.belohnung")).Text = "300";
        // The target weight is typed with a decimal comma, but the expected JSON has 2.5. An unset
        // target pack is sent as an empty zielRudelId.
        p.Feld(T("rudel.zielGewicht")).Text = "2,5";
        PanelLauf.Job(b, p, """POST /v1/me/rudel/quests {"kategorie":"jagd","titel":"Fuenf Stegos","beschreibung":"Zur Strecke bringen","belohnung":300,"zielGewicht":2.5,"zielRudelId":""}""",
            () => p.Klicke(T("rudel.ausschreiben")));
    }

    [Theory]
    [InlineData("rudel.annehmen", "POST /v1/me/rudel/quests/rq-2/annehmen {}")]
    [InlineData("rudel.zurueckziehen", "DELETE /v1/me/rudel/quests/rq-1")]
    public void AuftragAnnehmenUndZurueckziehen(string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T(knopf)));
    }

    [Fact]
    public void BotenZeigenUndBestaetigen()
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        // The messenger list has to be opened before its confirm button can be found; confirming
        // sends the listed messenger's id.
        p.Klicke(T("rudel.boten"));
        PanelLauf.Job(b, p, """POST /v1/me/rudel/quests/rq-1/bestaetigen {"bote":"76561190000000002"}""", () => p.Klicke(T("rudel.bestaetigen")));
    }

    [Fact]
    public void FehdeBeantragen()
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        p.Klicke(T("rudel.fehdeStellen"));
        p.Warte<TabellenZeile>("Sturmschwingen").OnClick();
        Assert.DoesNotContain(p.Widgets.OfType<TabellenZeile>(), z => z.Name is "Aschezahn-Rudel" or "Alte Klaue"); // eigenes und aufgelöstes Rudel nicht
        p.Feld(T("rudel.fehdeGrund")).Text = "Sie haben unser Nest gepluendert.";
        p.Feld(T("rudel.fehdeZiel")).Text = "Revier Nordsee";
        PanelLauf.Job(b, p, """POST /v1/me/rudel/fehden {"gegenRudelId":"r-9","grund":"Sie haben unser Nest gepluendert.","ziel":"Revier Nordsee"}""",
            () => p.Klicke(T("rudel.fehdeAbschicken")));
    }

    [Fact]
    public void RaengeAnsehen_UndAustretenMitZweitemDruck()
    {
        using var b = new BackendFixture();
        var (p, _) = Rudel(b);
        // Rank labels read "stufe. name", and rank 1 also shows the count of its rights.
        p.Warte<Label>($"1. Alpha — 5 {T("rudel.rechte")}");
        p.Warte<Label>("13. Welpe");
        p.Klicke(T("rudel.austreten"));
        Assert.DoesNotContain(b.Zeilen, z => z.Contains("austreten"));  // erst der zweite Druck tritt aus
        PanelLauf.Job(b, p, "POST /v1/me/rudel/austreten {}", () => p.Klicke(T("postfach.sure")));
    }

    [Fact]
    public void Verwaltung_InNaeheEinladen_OhneMitgliederUndAdminPawns()
    {
        using var b = new BackendFixture();
        var (p, _) = Verwaltung(b);
        p.Klicke(T("rudel.einladenNaehe"));
        // Of the four nearby names only the one player who is neither member, spectator nor admin
        // pawn may appear in the invite dialog.
        Assert.Equal(["Tarrok"], PanelLauf.Alle(p.Dialog!).OfType<Label>().Where(l => l.Text is "Mira" or "Tarrok" or "Geist" or "Wache").Select(l => l.Text));
        PanelLauf.Job(b, p, """POST /v1/me/rudel/einladungen {"steamId":"76561190000000003"}""", () => p.Klicke(T("gruppe.einladenKurz")));
    }

    [Theory]
    [InlineData("rudel.zurueck", "DELETE /v1/me/rudel/einladungen/76561190000000003")]
    [InlineData("gruppe.entfernen", "DELETE /v1/me/rudel/mitglieder/76561190000000002")]
    [InlineData("rudel.rangLoeschen", "DELETE /v1/me/rudel/raenge/5")]            // nur der unbesetzte Rang lässt sich löschen
    public void Verwaltung_EinKlick(string knopf, string anfrage)
    {
        using var b = new BackendFixture();
        var (p, _) = Verwaltung(b);
        PanelLauf.Job(b, p, anfrage, () => p.Klicke(T(knopf)));
    }

    [Fact]
    public void Verwaltung_RangZuweisen_OhneAlpha()
    {
        using var b = new BackendFixture();
        var (p, _) = Verwaltung(b);
        // Opens the rank picker of the member holding that rank; rank 1 must not be offered there,
        // and the chosen rank is sent with alpha false.
        p.Klicke("Späherin ▾");
        p.Warte<TabellenZeile>("13. Welpe");
        Assert.DoesNotContain(p.Widgets.OfType<TabellenZeile>(), z => z.Name == "1. Alpha");
        PanelLauf.Job(b, p, """POST /v1/me/rudel/mitglieder/76561190000000002/stufe {"stufe":13,"alpha":false}""", () => p.Klicke("13. Welpe"));
    }

    [Fact]
    public void Verwaltung_RangAnlegen_MitDenMoeglichenRechten()
    {
        using var b = new BackendFixture();
        var (p, _) = Verwaltung(b);
        p.Klicke(T("rudel.rangNeu"));
        p.Warte<Button>(T("dino.speichern"));
        // The switches are read in tree order; the indexes below rely on that order.
        var schalter = p.Widgets.OfType<Schalter>().ToList();
        Assert.Equal(5, schalter.Count);                                  // je RechtD aus moeglicheRechte ein Schalter, alle aus
        Assert.All(schalter, s => Assert.False(s.An));
        schalter[2].OnClick();                                            // fehde.beantragen
        schalter[3].OnClick();                                            // quests.stellen
        p.Widgets.OfType<TextBox>().Single().Text = "Wache";
        PanelLauf.Job(b, p, """PUT /v1/me/rudel/raenge/2 {"name":"Wache","rechte":["fehde.beantragen","quests.stellen"]}""", () => p.Klicke(T("dino.speichern")));
    }

    [Fact]
    public void Verwaltung_Ausschluss_RudelSetzenUndSpielerEntfernen()
    {
        using var b = new BackendFixture();
        var (p, _) = Verwaltung(b);
        var fold = p.Warte<Fold>(T("rudel.ausschluss"));
        fold.Open = true;
        p.Warte<Label>("Brakka");
        // The remove button is looked up inside the exclusion section only, because the same text
        // also appears on member rows.
        PanelLauf.Job(b, p, "DELETE /v1/me/rudel/blacklist/spieler/76561190000000005",
            () => PanelLauf.Alle(fold).OfType<KleinKnopf>().First(k => k.Text == T("gruppe.entfernen")).OnClick());
        p.Klicke(T("rudel.ausschlussRudel"));
        p.Warte<TabellenZeile>("Sturmschwingen").OnClick();
        p.Feld(T("rudel.grund")).Text = "Fehde";
        PanelLauf.Job(b, p, """POST /v1/me/rudel/blacklist {"art":"rudel","ziel":"r-9","grund":"Fehde"}""", () => p.Klicke(T("rudel.ausschliessen")));
    }

    /// <summary>
    /// Rank 1 gets both areas even with an empty right. mitglieder.verwalten controls inviting,
    /// exclusion and removing; raenge.verwalten controls creating and editing ranks; any other
    /// right gives neither.
    /// </summary>
    [Theory]
    [InlineData(1, "", true, true)]                                       // Alpha darf alles
    [InlineData(3, "mitglieder.verwalten", true, false)]
    [InlineData(3, "raenge.verwalten", false, true)]
    [InlineData(3, "quests.stellen", false, false)]
    public void Rechte_WerVerwaltenDarf(int stufe, string recht, bool mitglieder, bool raenge)
    {
        using var b = new BackendFixture();
        // The $$$ raw string interpolates only {{{…}}}, so single JSON braces stay literal; for
        // example stufe 3 with "raenge.verwalten" sets meinRang to that level and right.
        b.Setze("GET /v1/me/rudel/raenge", $$$"""{"raenge":[{"stufe":1,"name":"Alpha","rechte":[]},{"stufe":3,"name":"Späherin","rechte":[]}],"meinRang":{"stufe":{{{stufe}}},"name":"X","rechte":["{{{recht}}}"]}}""");
        var (p, svc) = Verwaltung(b);
        Assert.Equal(mitglieder || raenge, svc.State.DarfVerwalten);
        // The invite button is always present, but Enabled follows the members right.
        p.Warte<Button>(T("rudel.einladenNaehe"));
        Assert.Equal(mitglieder, p.Widgets.OfType<Button>().Single(x => x.Text == T("rudel.einladenNaehe")).Enabled);
        Assert.Equal(mitglieder, p.Widgets.Any(w => PanelLauf.Text(w) == T("rudel.ausschluss")));
        Assert.Equal(mitglieder, p.Widgets.Any(w => PanelLauf.Text(w) == T("gruppe.entfernen")));
        Assert.Equal(raenge, p.Widgets.Any(w => PanelLauf.Text(w) == T("rudel.rangNeu")));
        Assert.Equal(raenge, p.Widgets.Any(w => PanelLauf.Text(w) == T("rudel.rangBearbeiten")));
    }

    [Fact]
    public void Rechte_OhneRechtKeineFehdeUndKeinAuftrag()
    {
        using var b = new BackendFixture();
        b.Setze("GET /v1/me/rudel/raenge", """{"raenge":[],"meinRang":{"stufe":13,"name":"Welpe","rechte":[]}}""");
        var (p, _) = Rudel(b);
        // A known quest is awaited first so that the tree is filled; on an empty tree the absence
        // check would pass trivially.
        p.Warte<Label>("Drei Stegosaurier");
        Assert.DoesNotContain(p.Widgets, w => PanelLauf.Text(w) is var t && (t == T("rudel.fehdeStellen") || t == T("rudel.auftragNeu")
            || t == T("rudel.boten") || t == T("rudel.zurueckziehen")));
    }

    [Fact]
    public void FremdeSpezies_SperrtAuchDieKasse_UeberDenNaechstenFrameHinaus()
    {
        using var b = new BackendFixture();
        var daten = b.Daten();
        // Marks the player as not on the pack's species before the service loads.
        daten["GET /v1/me/rudel"]!["ich"]!["aufSpezies"] = false;
        b.Ersetze(daten);
        var (p, _) = Rudel(b);
        p.Warte<Label>(T("rudel.fremdeSpezies"));
        // One extra frame checks that the lock still holds after the next update.
        p.Bis(() => true, "ein Frame mehr");
        // The cash chip must show the Verzerre form of its label, not the plain text.
        Assert.Equal(Galaktisch.Verzerre(T("rudel.kasse")), p.Widgets.OfType<Chip>().Single().Text);
    }
}
