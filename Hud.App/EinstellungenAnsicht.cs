/*
 * Builds the settings panel once. Each Seite call stores a page column under its key in seiten and
 * adds a nav chip that shows that page. The values come from einst, and each widget's callback is
 * a handler method that applies and stores the change. Every key field, including the per-panel
 * rows added lazily on the first refresh, goes into tastenFelder. EinstellungenAktualisieren polls
 * these fields every frame so they can capture presses, and also refreshes the update, account and
 * diagnostic labels. The panel opens on the "look" page, which is chosen only after every page
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Api;
using Hud.Core;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
        /// <summary>Die Tastenfelder der Einstellungen: sie erfassen je Frame per Abfrage.</summary>
        private readonly List<TastenFeld> tastenFelder = new();
        /// <summary>
        /// panelTastenListe is filled on the first refresh, not here. voiceSeite is handed to the
        /// voice part to fill.
        /// </summary>
        private Column panelTastenListe, voiceSeite;
        private Label updateStatus, kontoStatus, diagLabel;
        private Button neustartBtn;

        /// <summary>Die Voice-Zeilen (Geräte, Lautstärken, Sendemodus, Reichweite) hängt der Voice-Teil hier an.</summary>
        partial void VoiceSeiteBauen(Column seite);

        /// <summary>Das Einstellungs-Panel (Dock-Ziel „settings“): links je Seite ein Chip, rechts die gewählte Seite (<see cref="EinstellungsSeiteZeigen"/>).</summary>
        internal PanelFrame EinstellungenBauen()
        {
            // One width shared by every slider built through Regler.
            const float Breite = 180;
            // Darstellung
            rangWahl = new Wahl(Theme.RankColors.Select(c => c.Name).ToArray(), accentIndex, AkzentFarbeWaehlen);
            customPicker = new FarbPicker { Geaendert = AkzentPickerGeaendert };
            // The custom accent is stored as 0xRRGGBB and converted so the picker opens on it.
            // Without a stored value the picker keeps its defaults.
            if (einst.AccentCustom is { } akzent) (customPicker.H, customPicker.S, customPicker.V) = Hsv(akzent);
            customHex = new TextBox { Platzhalter = "#RRGGBB", Width = 120, Abgeschickt = AkzentCodeUebernehmen };
            // Stored fractions are shown as whole percents, so 0.85 shows "85 %".
            panelAlphaWert = new Label($"{einst.PanelAlpha * 100:0} %", FontRole.Small, TextRole.Muted);
            hudAlphaWert = new Label($"{einst.HudAlpha * 100:0} %", FontRole.Small, TextRole.Muted);
            dockGroesseWert = new Label($"{einst.DockSkalierung * 100:0} %", FontRole.Small, TextRole.Muted);
            Seite("look", Einstellung.Abschnitt(I18n.T("settings.nav.look"),
                Einstellung.Zeile(I18n.T("settings.rangfarbe"), I18n.T("settings.rangfarbeHint"), rangWahl, 900),
                Einstellung.Zeile(I18n.T("settings.farbeCustom"), I18n.T("settings.farbeCustomHint"),
                    new Row { Gap = 8 }.Has(customHex, new KleinKnopf(I18n.T("settings.zuruecksetzen"), AkzentZuruecksetzen))),
                new Fold(I18n.T("settings.farbeCustom"), customPicker),
                Einstellung.Zeile(I18n.T("settings.panelAlpha"), I18n.T("settings.panelAlphaHint"),
                    Regler(40, 100, 2, einst.PanelAlpha * 100, PanelAlphaSetzen, panelAlphaWert)),
                Einstellung.Zeile(I18n.T("settings.hudAlpha"), I18n.T("settings.hudAlphaHint"),
                    Regler(30, 100, 5, einst.HudAlpha * 100, HudAlphaSetzen, hudAlphaWert)),
                Einstellung.Zeile(I18n.T("settings.dock"), I18n.T("settings.dockHint"),
                    new Wahl(new[] { I18n.T("settings.dock.insel"), I18n.T("settings.dock.leiste") }, Enum.TryParse<DockStil>(einst.DockStil, out var stil) && stil == DockStil.Leiste ? 1 : 0, StilAendern)),
                Einstellung.Zeile(I18n.T("settings.dockGroesse"), I18n.T("settings.dockGroesseHint"),
                    Regler(70, 150, 5, einst.DockSkalierung * 100, GroesseAendern, dockGroesseWert))));

            // Effekte: Stufe und jede Art einzeln (Radar steht bei der Minimap)
            Seite("fx", Einstellung.Abschnitt(I18n.T("settings.nav.fx"),
                new[] { Einstellung.Zeile(I18n.T("demo.fx"), I18n.T("settings.fxHint"),
                    new Wahl(new[] { I18n.T("fx.off"), I18n.T("fx.reduced"), I18n.T("fx.full") }, (int)Fx.Level, EffektStufeSetzen)) }
                .Concat(Fx.Arten.Where(a => a != "radar").Select(a => (Widget)Einstellung.Zeile(I18n.T("fx." + a), I18n.T("fx." + a + "Hint"),
                    new Schalter(!Fx.Aus.Contains(a), new FxSchalter { a2 = a, zustand = this }.Umschalten)))).ToArray()));

            // Anzeigen: HUD-Teile, Minimap und Kompass, Aufnahme
            mmGroesseWert = new Label($"{einst.MinimapGroesse:0} px", FontRole.Small, TextRole.Muted);
            pfeilPicker = new FarbPicker { Geaendert = PfeilFarbeSetzen };
            if (einst.PfeilFarbe is { } pfeil) (pfeilPicker.H, pfeilPicker.S, pfeilPicker.V) = Hsv(pfeil);
            obsSchalter = new Schalter(einst.ObsSpiegel, ObsSpiegelSchalten);
            // Index-aligned with the labels "100 m", "200 m", "500 m" and "∞", so 0 stands for the
            // unlimited choice. A stored value not in the list gives IndexOf -1, which Math.Max
            // turns into index 0 (100 m).
            var gruppen = new[] { 100, 200, 500, 0 };
            Seite("anzeigen", Einstellung.Abschnitt(I18n.T("settings.nav.anzeigen"),
                    Einstellung.Zeile(I18n.T("settings.wabenAn"), I18n.T("settings.wabenAnHint"), new Schalter(einst.WabenAn, WabenSchalten)),
                    Einstellung.Zeile(I18n.T("settings.vitals"), I18n.T("settings.vitalsHint"),
                        new Wahl(new[] { I18n.T("settings.vitals.hex"), I18n.T("settings.vitals.balken") }, einst.WabenStil == "hex" ? 0 : 1, WabenStilSetzen)),
                    Einstellung.Zeile(I18n.T("settings.wabenModus"), I18n.T("settings.wabenModusHint"),
                        new Wahl(new[] { I18n.T("settings.wabenEinzeln"), I18n.T("settings.wabenBlock") }, einst.WabenBlock ? 1 : 0, WabenStandard)),
                    Einstellung.Zeile(I18n.T("settings.kopfAn"), "", new Schalter(einst.KopfAn, KopfSchalten)),
                    Einstellung.Zeile(I18n.T("settings.gruppenReichweite"), I18n.T("settings.gruppenReichweiteHint"),
                        new Wahl(new[] { "100 m", "200 m", "500 m", "∞" }, Math.Max(0, Array.IndexOf(gruppen, einst.GruppenReichweite)), GruppenReichweiteSetzen)),
                    Einstellung.Zeile(I18n.T("settings.posReset"), I18n.T("settings.posResetHint"), new KleinKnopf(I18n.T("settings.zuruecksetzen"), PositionenZuruecksetzen))),
                Einstellung.Abschnitt("Minimap",
                    Einstellung.Zeile(I18n.T("settings.mmAn"), "", new Schalter(einst.MinimapAn, MinimapSchalten)),
                    Einstellung.Zeile(I18n.T("settings.mmForm"), I18n.T("settings.mmFormHint"),
                        new Wahl(new[] { I18n.T("settings.eckig"), I18n.T("settings.rund") }, einst.MinimapRund ? 1 : 0, MinimapFormSetzen)),
                    Einstellung.Zeile("Minimap", I18n.T("settings.mmHint"),
                        new Wahl(new[] { I18n.T("settings.mm.drehend"), I18n.T("settings.mm.nordfest") }, einst.MinimapStil == "nordfest" ? 1 : 0, MinimapStilSetzen)),
                    Einstellung.Zeile(I18n.T("settings.mmRadar"), I18n.T("settings.mmRadarHint"), new Schalter(einst.MinimapRadar, MinimapRadarSchalten)),
                    Einstellung.Zeile(I18n.T("settings.mmGroesse"), "", Regler(140, 360, 10, einst.MinimapGroesse, MinimapGroesseSetzen, mmGroesseWert)),
                    Einstellung.Zeile(I18n.T("settings.mmReichweite"), I18n.T("settings.mmReichweiteHint"),
                        new Row { Gap = 10 }.Has(mmReichweiteSlider, mmReichweiteWert)),
                    Einstellung.Zeile(I18n.T("settings.pfeilFarbe"), I18n.T("settings.pfeilFarbeHint"), new KleinKnopf(I18n.T("settings.pfeilWeiss"), PfeilFarbeZuruecksetzen)),
                    new Fold(I18n.T("settings.pfeilFarbe"), pfeilPicker),
                    Einstellung.Zeile(I18n.T("settings.kompassAn"), "", new Schalter(einst.KompassAn, KompassSchalten))),
                Einstellung.Abschnitt("OBS",
                    Einstellung.Zeile(I18n.T("settings.obsSpiegel"), "", obsSchalter),
                    Einstellung.Zeile(I18n.T("settings.dwmTakt"), I18n.T("settings.dwmTaktHint"), new Schalter(einst.DwmTakt, DwmTaktSchalten))));

            // Tasten: jede Belegung wirkt sofort (FensterTastenRegistrieren/FunktionsTastenRegistrieren registrieren neu)
            panelTastenListe = new Column { Gap = 0 };
            // Only the dock key row is not clearable. The push-to-talk row shows just the first
            // stored key with modifier 0, and FirstOrDefault gives 0 when none is stored.
            Seite("tasten", Einstellung.Abschnitt(I18n.T("settings.nav.tasten"),
                    TastenZeile("settings.tasteDock", "settings.tasteDockHint", einst.DockVk, einst.DockMod, false, DockTasteSetzen),
                    TastenZeile("settings.tasteQuit", "settings.tasteQuitHint", einst.QuitVk, einst.QuitMod, true, BeendenTasteSetzen),
                    TastenZeile("settings.tasteMikro", "", einst.MikroStummVk, einst.MikroStummMod, true, MikroStummTasteSetzen),
                    TastenZeile("settings.tasteTon", "", einst.TonStummVk, einst.TonStummMod, true, TonStummTasteSetzen),
                    TastenZeile("settings.tasteReichweite", "settings.tasteReichweiteHint", einst.ReichweiteVk, einst.ReichweiteMod, true, ReichweiteTasteSetzen),
                    TastenZeile("settings.tasteDienst", "", einst.DienstVk, einst.DienstMod, true, DienstTasteSetzen),
                    TastenZeile("settings.tasteMiniPlus", "", einst.MinimapPlusVk, einst.MinimapPlusMod, true, MinimapPlusTasteSetzen),
                    TastenZeile("settings.tasteMiniMinus", "", einst.MinimapMinusVk, einst.MinimapMinusMod, true, MinimapMinusTasteSetzen),
                    TastenZeile("settings.tastePtt", "settings.tastePttHint", (uint)einst.PttTasten.FirstOrDefault(), 0, true, PttTasteSetzen),
                    TastenZeile("settings.tasteAufnahme", "settings.tasteAufnahmeHint", einst.AufnahmeVk, einst.AufnahmeMod, true,
                        (vk, mod) => { AufnahmeTasteSpeichern(vk, mod); AufnahmeTasteSetzen(vk, mod); })),
                Einstellung.Abschnitt(I18n.T("settings.tastenPanels"), new Label(I18n.T("settings.tastenPanelsHint"), FontRole.Small, TextRole.Muted), panelTastenListe));

            // Voice: die Seite steht, ihre Zeilen kommen aus dem Voice-Teil
            voiceSeite = new Column { Gap = 0 };
            // The voice rows are added before the page is registered, so the page holds them from
            // the start.
            VoiceSeiteBauen(voiceSeite);
            Seite("voice", Einstellung.Abschnitt(I18n.T("settings.nav.voice"), voiceSeite));

            // Konto
            kontoStatus = new Label("", FontRole.Body);
            diagLabel = new Label("", FontRole.Small, TextRole.Muted);
            Seite("konto", Einstellung.Abschnitt(I18n.T("settings.nav.konto"), kontoStatus, new Spacer(1, 8),
                new Row { Gap = 10 }.Has(new KleinKnopf(I18n.T("konto.check"), VerbindungTestStarten),
                    new KleinKnopf(I18n.T("konto.logout"), () => AbmeldenUndNeustarten(LoginFenster.Grund.Beenden), gefaehrlich: true)),
                new Spacer(1, 8), diagLabel));

            // Update
            updateStatus = new Label("", FontRole.Body);
            neustartBtn = new Button(I18n.T("update.neustart"), HudNeustarten);
            // The install folder is shown only for an installed copy; a portable copy shows "—"
            // and the portable note instead.
            Seite("update", Einstellung.Abschnitt(I18n.T("settings.nav.update"),
                Einstellung.Zeile(I18n.T("update.version"), "", new Label($"v{Updater.AktuelleVersion} · {Updater.Kanal}", FontRole.Body)),
                Einstellung.Zeile(I18n.T("update.ort"), "", new Label(Speicher.Installiert ? Speicher.ExeOrdner : "—", FontRole.Small, TextRole.Muted)),
                new Label(Speicher.Installiert ? I18n.T("update.autoHint") : I18n.T("update.portable"), FontRole.Small, TextRole.Muted),
                new Spacer(1, 8), updateStatus, new Spacer(1, 8),
                new Row { Gap = 10 }.Has(new Button(I18n.T("update.suchen"), UpdateSuchen, true), neustartBtn),
                new Label(I18n.T("update.neustartHint"), FontRole.Small, TextRole.Muted)));

            // Werkstatt: Modus und Meldungs-Proben
            Seite("werkstatt", Einstellung.Abschnitt(I18n.T("settings.nav.werkstatt"),
                new Label(I18n.T("settings.werkstattHint"), FontRole.Small, TextRole.Muted), modeTile, new Spacer(1, 8),
                new Label(I18n.T("demo.toasts"), FontRole.Small, TextRole.Muted),
                new Row { Gap = 8 }.Has(new KleinKnopf("Info", TestToastInfo), new KleinKnopf("Erfolg", TestToastErfolg), new KleinKnopf("Warnung", TestToastWarnung),
                    new KleinKnopf("Fehler", TestToastFehler), new KleinKnopf("Team", TestToastTeam), new KleinKnopf("Countdown", TestToastCountdown), new KleinKnopf("Postfach ×25", TestPostfachFuellen))));

            // The chips appear in the order the Seite calls ran.
            var nav = new Column { Gap = 6 };
            foreach (var (_, chip) in navChips) nav.Children.Add(chip);
            // Called after every Seite call so the first page is already in seiten.
            EinstellungsSeiteZeigen("look");
            var inhalt = new Column { Gap = 0 };
            inhalt.Children.Add(new Row { Gap = 24, Oben = true }.Has(nav, seitenRechts));
            return new PanelFrame(I18n.T("dock.settings"), inhalt);

            // Builds a slider with its value label. The callback receives the slider value as is,
            // in percent or pixels depending on the row.
            Row Regler(float min, float max, float step, float wert, Action<float> changed, Label anzeige) =>
                new Row { Gap = 10 }.Has(new Slider { Min = min, Max = max, Step = step, Value = wert, Width = Breite, Changed = changed }, anzeige);
        }

        /// <summary>
        /// A repeated key would overwrite the page in seiten but still add a second chip.
        /// </summary>
        private void Seite(string key, params Widget[] abschnitte)
        {
            var seite = new Column { Gap = 18 };
            seite.Children.AddRange(abschnitte);
            seiten[key] = seite;
            navChips.Add((key, new Chip(I18n.T("settings.nav." + key), () => EinstellungsSeiteZeigen(key))));
        }

        private EinstellungZeile TastenZeile(string name, string hinweis, uint vk, uint mod, bool loeschbar, Action<uint, uint> changed)
        {
            var feld = new TastenFeld(vk, mod, loeschbar, changed);
            tastenFelder.Add(feld);
            // An empty hint key gives an empty text instead of a translation lookup.
            return Einstellung.Zeile(I18n.T(name), hinweis.Length > 0 ? I18n.T(hinweis) : "", feld);
        }

        /// <summary>
        /// Splits 0xRRGGBB into 0..1 channels before conversion, so 0xFF8000 becomes (1, 0.502, 0).
        /// </summary>
        private static (float, float, float) Hsv(uint rgb) =>
            FarbPicker.RgbZuHsv((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// <summary>Je Frame: Tastenfelder erfassen, Status-Zeilen nachführen (die Anzeige-Einstellungen legen Karte und HUD-Leiste auf ihre Teile).</summary>
        private void EinstellungenAktualisieren()
        {
            // The per-panel key rows are built once, on the first refresh with an empty list. If
            // panelKeys is empty the check simply repeats each frame.
            if (panelTastenListe.Children.Count == 0)
                foreach (var key in panelKeys)
                {
                    // A stored entry needs at least a key and a modifier. Otherwise new uint[2]
                    // gives key 0 and modifier 0.
                    var t = einst.PanelTasten.TryGetValue(key, out var td) && td.Length > 1 ? td : new uint[2];
                    // Each TastenBelegung carries its panel key, so the shared Setzen knows which
                    // panel's binding to change.
                    var feld = new TastenFeld(t[0], t[1], true, new TastenBelegung { key2 = key, zustand = this }.Setzen);
                    tastenFelder.Add(feld);
                    panelTastenListe.Children.Add(Einstellung.Zeile(I18n.T("dock." + key), "", feld));
                }
            // Every key field is polled each frame, both the fixed rows and the panel rows.
            foreach (var feld in tastenFelder) feld.Pollen();
            updateStatus.Text = updater.PruefStatus.Length > 0 ? updater.PruefStatus : I18n.T("update.nochNicht");
            // The restart button is highlighted once an update is ready.
            neustartBtn.Primary = updater.BereiteVersion is not null;
            kontoStatus.Text = session.IsAuthenticated ? $"{I18n.T("konto.signedIn")} · {profil.State.Name} · {session.SteamId()}" : I18n.T("konto.notSignedIn");
            diagLabel.Text = diagText;
        }
    }
}
