/*
 * Handles the HUD's UI actions: garage and teleport commands, accent and layout settings, the
 * mirror window, voice connection and audio devices, hotkey registration, and restart or logout.
 * Service calls that can take time run on Task.Run. Their results go into garErgebnisse or
 * tpErgebnisse, and follow-up work goes into uiAktionen, so the pool thread never touches the UI.
 * Setting changes are written into einst and then either saved at once through Speichern or marked
 * with einstDirty, as the slider and picker setters do. Releasing and selling a garage dino each
 * need a second click within 2.5 seconds. Hotkey codes from 1 to 7 are kept in mausHotkeys instead
 * of being registered as window hotkeys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using Hud.Voice;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
        /// <summary>
        /// Opens a dialog listing an "all types" row followed by one row per entry of garArten. The
        /// row whose key equals garArt is shown as selected. Clicking a row sets the filter and
        /// rebuilds the talent list.
        /// </summary>
        internal void GarageArtFilterOeffnen()
        {
            var column = new Column { Gap = 0f };
            // The empty key means no type filter, so this row is the selected one whenever garArt
            // is "".
            Zeile("", I18n.T("markt.alleArten"));
            foreach (string art in garArten)
                Zeile(art, art);

            void Zeile(string key, string text)
            {
                // Each row's delegate captures its own key. Index is reset to 0 before Rebuild so
                // a position from the previous filtered list is not carried into the new one.
                Action value = delegate
                    {
                        garArt = key;
                        talent.Index = 0;
                        talent.Rebuild();
                    };
                column.Children.Add(new TabellenZeile(text, "", value)
                {
                    Selected = key == garArt,
                    NameBreite = 380f
                });
            }

            var dialog = new Dialog(I18n.T("markt.art"), new ScrollView(column, 380f)
            {
                BalkenAussen = true
            }, new Button(I18n.T("abbrechen"), delegate
            {
                DialogZu();
            }, primary: false));
            dialog.Breite = 460f;
            DialogZeigen(dialog);
        }

        /// <summary>
        /// Chooser index 1 means grouped and any other index means a flat list. The flag is then
        /// handed to the garGruppierenSpeichern delegate.
        /// </summary>
        internal void GarageAnsichtWaehlen(int i)
        {
            garGruppiert = i == 1;
            garGruppierenSpeichern(garGruppiert);
        }

        /// <summary>
        /// Runs tu on the thread pool and queues its returned text together with the ok message in
        /// garErgebnisse. If tu throws, the task faults and nothing is queued.
        /// </summary>
        internal void GarageAufgabeStarten(Func<Task<string>> tu, string ok)
        {
            Task.Run(async delegate
            {
                garErgebnisse.Enqueue((await tu(), ok));
            });
        }

        internal void GarageParken()
        {
            GarageAufgabeStarten(garageSvc.Park, I18n.T("garage.geparkt"));
        }

        internal void GarageAusparken()
        {
            if (garAuswahl != null)
            {
                // The selection is copied into a local so the lambda uses the id that was selected
                // at click time, even if garAuswahl changes before the task runs.
                string id = garAuswahl;
                GarageAufgabeStarten(() => garageSvc.Unpark(id), I18n.T("garage.ausgeparkt"));
            }
        }

        internal void GarageTauschen()
        {
            if (garAuswahl != null)
            {
                string id = garAuswahl;
                GarageAufgabeStarten(() => garageSvc.Swap(id), I18n.T("garage.getauscht"));
            }
        }

        /// <summary>
        /// Two-click confirmation. The first click stores the time and changes the button text to
        /// the "sure" prompt. A click less than 2500 ms later performs the release. Example: arm at
        /// 10000, click at 12000 gives a difference of 2000, so the release runs; a click at 13000
        /// instead re-arms.
        /// </summary>
        internal void GarageFreilassen()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - garReleaseArm < 2500L)
            {
                // Resetting the arm time to 0 makes the next click count as a first click again,
                // because now - 0 is far above 2500.
                garReleaseArm = 0L;
                garReleaseBtn.Text = I18n.T("garage.release");

                if (garAuswahl != null)
                {
                    string id = garAuswahl;
                    GarageAufgabeStarten(() => garageSvc.Release(id), I18n.T("garage.freigelassen"));
                    // The selection is cleared so later actions cannot target the dino that was
                    // just released.
                    garAuswahl = null;
                }
            }
            else
            {
                garReleaseArm = now;
                garReleaseBtn.Text = I18n.T("postfach.sure");
            }
        }

        /// <summary>
        /// Builds a rename dialog for the selected dino. Umbenennung reports whether the rename is
        /// free or what it costs, and the text box is prefilled with the known name, or left empty.
        /// Pressing submit in the box and the save button both go through Umbenennen, which starts
        /// the rename task and closes the dialog.
        /// </summary>
        internal void GarageDinoUmbenennen()
        {
            string? id = garAuswahl;
            if (id != null)
            {
                GarageData state = garageSvc.State;
                var st = state.Umbenennung(id);
                state.Names.TryGetValue(id, out var txt);
                TextBox box = new TextBox { Platzhalter = I18n.T("dino.name"), Width = 320f, MaxLaenge = 30, Text = txt ?? "" };
                Label price = new Label(st.Free ? I18n.T("dino.umbenennenGratis") : string.Format(I18n.T("dino.umbenennenKostet"), I18n.FmtInt(st.Cost)), FontRole.Caption, st.Free ? TextRole.Success : TextRole.Warning);
                box.Abgeschickt = Umbenennen;
                var column = new Column { Gap = 10f };
                column.Children.Add(box);
                column.Children.Add(price);
                DialogZeigen(new Dialog(I18n.T("dino.umbenennen"), column, new Button(I18n.T("abbrechen"), delegate
                {
                    DialogZu();
                }, primary: false), new Button(I18n.T("dino.speichern"), delegate
                {
                    Umbenennen(box.Text);
                }, primary: true))
                {
                    Breite = 460f
                });

                void Umbenennen(string name)
                {
                    GarageAufgabeStarten(() => garageSvc.Umbenennen(id, name), I18n.T("dino.umbenannt"));
                    DialogZu();
                }
            }
        }

        /// <summary>
        /// Uses the same 2500 ms arming rule as GarageFreilassen, but the sale goes through
        /// marktSvc.
        /// </summary>
        internal void GarageVerkaufen()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - garSellArm < 2500L)
            {
                garSellArm = 0L;
                if (garAuswahl != null)
                {
                    string id = garAuswahl;
                    GarageAufgabeStarten(async () =>
                    {
                        string text = await marktSvc.AnServerVerkaufen(id);
                        // The sale runs through the market service, so the garage state is
                        // refreshed explicitly after it completes and before the result text is
                        // returned for queuing.
                        garageSvc.RefreshNow();
                        return text;
                    }, I18n.T("garage.verkauft"));
                    garAuswahl = null;
                }
            }
            else
            {
                garSellArm = now;
                garSellBtn.Text = I18n.T("postfach.sure");
            }
        }

        internal void GarageAbrufen()
        {
            garageSvc.RefreshNow();
        }

        /// <summary>
        /// The text returned by teleportSvc.Use is queued in tpErgebnisse. Nothing is queued if Use
        /// throws.
        /// </summary>
        internal void TeleportNutzen(string id)
        {
            Task.Run(async delegate
            {
                tpErgebnisse.Enqueue(await teleportSvc.Use(id));
            });
        }

        /// <summary>
        /// Teleports to the pending selection, if there is one, and clears it in either case.
        /// </summary>
        internal void TeleportBestaetigen()
        {
            if (tpAuswahl != null)
                TeleportNutzen(tpAuswahl);
            tpAuswahl = null;
        }

        internal void TeleportAbbrechen()
        {
            tpAuswahl = null;
        }

        internal void TeleportAuswaehlen(string id)
        {
            tpAuswahl = id;
        }

        internal void GruppierungSpeichern(bool g)
        {
            einst.GarageGruppieren = g;
            einst.Speichern();
        }

        internal void ProfilLinksUmschalten()
        {
            profilGruppe.LinksAn = !profilGruppe.LinksAn;
            einst.ProfilLinksAn = profilGruppe.LinksAn;
            einst.Speichern();
            linksBtn.Text = I18n.T(profilGruppe.LinksAn ? "profil.linksWeg" : "profil.linksZeigen");
        }

        internal void ProfilRechtsUmschalten()
        {
            profilGruppe.RechtsAn = !profilGruppe.RechtsAn;
            einst.ProfilRechtsAn = profilGruppe.RechtsAn;
            einst.Speichern();
            rechtsBtn.Text = I18n.T(profilGruppe.RechtsAn ? "profil.rechtsWeg" : "profil.rechtsZeigen");
        }

        /// <summary>
        /// The "checking" text is shown immediately. The background run then overwrites diagText
        /// with the result of VerbindungPruefen.
        /// </summary>
        internal void VerbindungTestStarten()
        {
            diagText = I18n.T("konto.checking");
            Task.Run(() => VerbindungTestAusfuehren());
        }

        internal async Task<string> VerbindungTestAusfuehren()
        {
            return diagText = await policy.VerbindungPruefen(session.Token);
        }

        /// <summary>
        /// Rank level: 0 while the profile is not loaded, 3 for team members, and otherwise the
        /// index that SkinPanel.RangIndex gives for the effective tier. Custom accent colours
        /// require level 3.
        /// </summary>
        internal int RangStufe()
        {
            if (!profil.State.Loaded)
            {
                return 0;
            }

            if (profil.State.IsTeam)
            {
                return 3;
            }

            return SkinPanel.RangIndex(profil.State.EffectiveTier);
        }

        /// <summary>
        /// Number of unlocked rank colours. Level 0 unlocks 1, level 1 unlocks half rounded up, and
        /// higher levels unlock all. Example with 7 colours at level 1: (7 + 1) / 2 = 4, so indices
        /// 0 to 3 are usable.
        /// </summary>
        internal int FreieAkzentFarben()
        {
            switch (RangStufe())
            {
                case 0:
                    return 1;
                case 1:
                    return (Theme.RankColors.Length + 1) / 2;
                default:
                    return Theme.RankColors.Length;
            }
        }

        internal void AkzentFarbeWaehlen(int i)
        {
            // A locked choice puts rangWahl back on the current accentIndex, shows a lock toast
            // and changes nothing.
            if (i >= FreieAkzentFarben())
            {
                rangWahl.Index = accentIndex;
                toastCenter.Push("🔒 " + I18n.T("settings.farbeGesperrt"), ToastLevel.Warning);
                return;
            }

            accentIndex = i;
            // The custom accent is cleared so the rank colour chosen here becomes the active
            // accent.
            einst.AccentCustom = null;
            Theme.Current.SetAccent(Theme.RankColors[i].Rgb);
            einst.AccentIndex = i;
            einst.Speichern();
        }

        internal void AkzentPickerGeaendert()
        {
            // Below level 3 the picker change is refused with a hint toast.
            if (RangStufe() < 3)
            {
                toastCenter.Push("🔒 " + I18n.T("settings.farbeCustomHint"), ToastLevel.Warning);
                return;
            }

            var (r, g, b) = FarbPicker.HsvZuRgb(customPicker.H, customPicker.S, customPicker.V);
            // Packs the 0..1 channels into 0xRRGGBB, truncating each channel. Example: r=1, g=0.5,
            // b=0 gives 255, 127, 0, which is 0xFF7F00.
            uint wert = (uint)(r * 255f) << 16 | (uint)(g * 255f) << 8 | (uint)(b * 255f);
            einst.AccentCustom = wert;
            Theme.Current.SetAccent(wert);
            // Marked dirty instead of saved directly, as the slider setters here are.
            einstDirty = true;
        }

        /// <summary>
        /// Accepts a colour code typed by the user and applies it as the custom accent.
        /// </summary>
        internal void AkzentCodeUebernehmen(string t)
        {
            if (RangStufe() < 3)
            {
                toastCenter.Push("🔒 " + I18n.T("settings.farbeCustomHint"), ToastLevel.Warning);
                return;
            }

            // Accepts "#RRGGBB" or "RRGGBB". Anything that is not exactly six hex digits falls
            // back to three decimal parts separated by commas, spaces or semicolons.
            string s = t.Trim().TrimStart('#');
            uint v;
            if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v))
            {
                string[] p = s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int r, g, b;
                // Input that fits neither form returns without any change or message.
                if (p.Length != 3 || !int.TryParse(p[0], out r) || !int.TryParse(p[1], out g) || !int.TryParse(p[2], out b))
                    return;
                // Each decimal part is clamped to 0..255 before packing. Example: "300, 128; 0"
                // becomes 255, 128, 0, which is 0xFF8000.
                v = (uint)(Math.Clamp(r, 0, 255) << 16 | Math.Clamp(g, 0, 255) << 8 | Math.Clamp(b, 0, 255));
            }

            // The picker is synced to the typed colour so that later picker moves start from it.
            var (farbton, saettigung, hellwert) = FarbPicker.RgbZuHsv((float)(v >> 16 & 0xFF) / 255f, (float)(v >> 8 & 0xFF) / 255f, (float)(v & 0xFF) / 255f);
            customPicker.H = farbton;
            customPicker.S = saettigung;
            customPicker.V = hellwert;
            einst.AccentCustom = v;
            Theme.Current.SetAccent(v);
            einst.Speichern();
            // The input field is emptied only after a colour has been accepted and saved.
            customHex.Leeren();
        }

        /// <summary>
        /// Drops the custom colour and reapplies the rank colour at accentIndex.
        /// </summary>
        internal void AkzentZuruecksetzen()
        {
            einst.AccentCustom = null;
            Theme.Current.SetAccent(Theme.RankColors[accentIndex].Rgb);
            einst.Speichern();
        }

        internal void PanelAlphaSetzen(float v)
        {
            panelAlphaWert.Text = $"{v:0} %";
            // The slider value is a percentage and is stored as a fraction, so 75 becomes 0.75.
            einst.PanelAlpha = v / 100f;
            Theme.Current.SetPanelAlpha(einst.PanelAlpha);
            einstDirty = true;
        }

        internal void HudAlphaSetzen(float v)
        {
            hudAlphaWert.Text = $"{v:0} %";
            einst.HudAlpha = v / 100f;
            Theme.HudAlpha = einst.HudAlpha;
            einstDirty = true;
        }

        internal void MinimapRadarSchalten(bool an)
        {
            einst.MinimapRadar = an;
            einst.Speichern();
        }

        internal void WabenStilSetzen(int i)
        {
            // Index 0 stores "hex" and any other index stores "balken".
            einst.WabenStil = (i == 0) ? "hex" : "balken";
            einst.Speichern();
        }

        internal void MinimapStilSetzen(int i)
        {
            // Index 1 stores "nordfest" and any other index stores "drehend".
            einst.MinimapStil = (i == 1) ? "nordfest" : "drehend";
            einst.Speichern();
        }

        internal void PfeilFarbeSetzen()
        {
            var (r, g, b) = FarbPicker.HsvZuRgb(pfeilPicker.H, pfeilPicker.S, pfeilPicker.V);
            // Packed into 0xRRGGBB the same way as the custom accent colour.
            einst.PfeilFarbe = (uint)(r * 255f) << 16 | (uint)(g * 255f) << 8 | (uint)(b * 255f);
            einstDirty = true;
        }

        internal void PfeilFarbeZuruecksetzen()
        {
            einst.PfeilFarbe = null;
            einst.Speichern();
        }

        internal void MinimapFormSetzen(int i)
        {
            einst.MinimapRund = i == 1;
            einst.Speichern();
        }

        internal void WabenBlockSetzen(int i)
        {
            einst.WabenBlock = i == 1;
            einst.Speichern();
        }

        internal void MinimapGroesseSetzen(float v)
        {
            mmGroesseWert.Text = $"{v:0} px";
            einst.MinimapGroesse = v;
            einstDirty = true;
        }

        internal void MinimapReichweiteSetzen(float v)
        {
            mmReichweiteWert.Text = $"{v:0} m";
            // The fraction is truncated when stored, so 150.7 becomes 150 m.
            einst.MinimapReichweite = (int)v;
            einstDirty = true;
        }

        /// <summary>
        /// Creates the mirror window at the current window size and hands its handle to the
        /// compositor. If the compositor refuses the handle or the constructor throws, spiegel
        /// stays null. Calls that match the current state, such as on while a mirror exists, do
        /// nothing.
        /// </summary>
        internal void SpiegelAnwenden(bool an)
        {
            if (an && spiegel == null)
            {
                try
                {
                    spiegel = new SpiegelFenster(window.Width, window.Height, "FenmeDor (OBS)");
                    // When the user closes the mirror window, the setting is turned off and saved,
                    // the switch is updated if present, and the mirror is torn down through the
                    // off path.
                    spiegel.Geschlossen += delegate
                    {
                        einst.ObsSpiegel = false;
                        einst.Speichern();
                        if (obsSchalter != null)
                            obsSchalter.An = false;
                        SpiegelAnwenden(false);
                    };
                    // A false result means the compositor did not take the handle, so the new
                    // window is disposed again.
                    if (!compositor.SpiegelSetzen(spiegel.Hwnd))
                    {
                        spiegel.Dispose();
                        spiegel = null;
                    }
                }
                catch
                {
                    spiegel = null;
                }
            }
            else if (!an && spiegel != null)
            {
                compositor.SpiegelEntfernen();
                spiegel.Dispose();
                spiegel = null;
            }
        }

        internal void ObsSpiegelSchalten(bool an)
        {
            einst.ObsSpiegel = an;
            einst.Speichern();
            SpiegelAnwenden(an);
        }

        /// <summary>
        /// Hands the existing mirror handle to the compositor again. Does nothing when no mirror
        /// exists.
        /// </summary>
        internal void SpiegelAnpassen(int a, int b)
        {
            if (spiegel != null)
                compositor.SpiegelSetzen(spiegel.Hwnd);
        }

        internal void WabenSchalten(bool an)
        {
            einst.WabenAn = an;
            einst.Speichern();
        }

        internal void MinimapSchalten(bool an)
        {
            einst.MinimapAn = an;
            einst.Speichern();
        }

        internal void KompassSchalten(bool an)
        {
            einst.KompassAn = an;
            einst.Speichern();
        }

        internal void KopfSchalten(bool an)
        {
            einst.KopfAn = an;
            einst.Speichern();
        }

        internal void DwmTaktSchalten(bool an)
        {
            einst.DwmTakt = an;
            einst.Speichern();
        }

        internal void GruppenReichweiteSetzen(int i)
        {
            // Maps index 0..3 to 100, 200, 500 and 0. Any other index throws
            // IndexOutOfRangeException before anything is saved.
            einst.GruppenReichweite = new[] { 100, 200, 500, 0 }[i];
            einst.Speichern();
        }

        /// <summary>
        /// Null positions, an empty Waben collection and NaN bar coordinates on vitalWabe together
        /// reset every stored layout position.
        /// </summary>
        internal void PositionenZuruecksetzen()
        {
            einst.MeldungenX = einst.MeldungenY = einst.SprecherX = einst.SprecherY
                = einst.MinimapX = einst.MinimapY = einst.KopfX = einst.KopfY
                = einst.BalkenX = einst.BalkenY = null;
            einst.KompassX = einst.KompassY = null;
            einst.Waben.Clear();
            vitalWabe.BalkenX = vitalWabe.BalkenY = float.NaN;
            einst.Speichern();
        }

        internal void EffektStufeSetzen(int i)
        {
            // The int index is cast straight to FxLevel and also stored as a plain int.
            Fx.Level = (FxLevel)i;
            einst.FxLevel = i;
            einst.Speichern();
        }

        internal void TestToastInfo()
        {
            toastCenter.Push("Eine Info-Meldung.");
        }

        internal void TestToastErfolg()
        {
            toastCenter.Push("✅ Aktion erfolgreich.");
        }

        internal void TestToastWarnung()
        {
            toastCenter.Push("⚠ Achtung, etwas braucht Aufmerksamkeit.");
        }

        internal void TestToastFehler()
        {
            toastCenter.Push("❌ Fehler: etwas ist fehlgeschlagen.");
        }

        internal void TestToastTeam()
        {
            toastCenter.Push("💬 Team-Nachricht — bleibt bis zum Wegklicken.");
        }

        internal void TestToastCountdown()
        {
            // The countdown ends 60000 ms, one minute, after the current time.
            toastCenter.PushCountdown("Test-Countdown", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000L, ToastLevel.Warning, "demo");
        }

        internal void TestPostfachFuellen()
        {
            string[] texte =
            {
            "+250 Punkte gutgeschrieben (Quest-Belohnung)",
            "Quest abgeschlossen: Wanderung zum Vulkan",
            "🎁 Lootbox-Gewinn: Grow-Boost ×1",
            "Dein Support-Ticket wurde beantwortet",
            "Event beginnt in 30 Minuten: Vollmond-Jagd",
            "Abo-Perk aktiviert: Flame",
            "⚠ Achtung: Server-Neustart um 04:00"
            };

            // Adds 25 notes by cycling through the 7 texts. For example, i = 7 reuses texts[0] and
            // tags it "(Test 8)".
            for (int i = 0; i < 25; i++)
            {
                postfach.Notiere(texte[i % texte.Length] + $" (Test {i + 1})");
            }
        }

        /// <summary>
        /// Creates the voice client if needed and applies every stored voice setting before
        /// connecting. Any existing connection is dropped first.
        /// </summary>
        internal void VoiceVerbinden()
        {
            voice ??= new TsVoiceClient();
            voice.SetzeGesamt(einst.VoiceGesamt);
            voice.SetzeReichweite(einst.VoiceReichweite);
            voice.SetzeVadPegel(einst.VadPegel);
            foreach (var (who, f) in einst.VoiceSpieler)
                voice.SetzeSpielerLautstaerke(who, f);
            voice.SetzeMikroStumm(einst.MikroStumm);
            voice.SetzeTonStumm(einst.TonStumm);
            if (voice.Connected)
                voice.Disconnect();
            string steamId = session.SteamId();
            // The name is the Steam id if there is one, else the profile name, else a fixed
            // fallback.
            string name = steamId.Length > 0 ? steamId : (profil.State.Name.Length > 0 ? profil.State.Name : "ValleFen-HudTest");
            string? err = voice.Connect("voice.example", 9987u, name, "<voice-password>");
            if (err != null)
            {
                // Failures are retried up to 3 times, 2 s apart, which makes four connect attempts
                // in all. The error toast appears only when the fourth attempt fails.
                if (voiceVersuche < 3)
                {
                    voiceVersuche++;
                    Task.Run(async delegate
                    {
                        await Task.Delay(2000);
                        // The retry goes back through uiAktionen so VoiceVerbinden does not run on
                        // the pool thread.
                        uiAktionen.Enqueue(VoiceVerbinden);
                    });
                }
                else
                {
                    toastCenter.Push("❌ Voice: " + err, ToastLevel.Error);
                }
            }
            else
            {
                // A successful connection resets the counter so later failures get the full
                // retries again.
                voiceVersuche = 0;
            }
        }

        /// <summary>
        /// Disconnects voice, waits 1.5 s and then, via uiAktionen, relaunches with the same Args.
        /// The window closes only when NeuStarten reports no error; otherwise the HUD keeps running
        /// and shows a toast.
        /// </summary>
        internal void HudNeustarten()
        {
            voice?.Disconnect();
            Task.Run(async delegate
            {
                await Task.Delay(1500);
                uiAktionen.Enqueue(delegate
                {
                    string? fehler = Updater.NeuStarten(Args);
                    if (fehler != null)
                    {
                        toastCenter.Push("❌ Neustart: " + fehler, ToastLevel.Error);
                        return;
                    }
                    window.Beenden();
                });
            });
        }

        /// <summary>
        /// Clears the session token and relaunches with a reason marker.
        /// </summary>
        internal void AbmeldenUndNeustarten(LoginFenster.Grund grund)
        {
            session.SetToken(null);
            voice?.Disconnect();
            {
                var args = Args.Where(a => a != ArgAbgelaufen && a != ArgGebannt && !a.Contains("://")).ToList();
                if (grund == LoginFenster.Grund.Gebannt)
                    args.Add(ArgGebannt);
                else if (grund != LoginFenster.Grund.Beenden)
                    args.Add(ArgAbgelaufen);

                Task.Run(async delegate
                {
                    await Task.Delay(1500);
                    uiAktionen.Enqueue(delegate
                    {
                        string? fehler = Updater.NeuStarten(args.ToArray());
                        if (fehler != null)
                        {
                            toastCenter.Push("❌ Neustart: " + fehler, ToastLevel.Error);
                            return;
                        }
                        window.Beenden();
                    });
                });
            }
        }

        /// <summary>
        /// A manual reconnect is allowed only when ingameVorher is set. It resets the retry counter
        /// first so the full retries are available.
        /// </summary>
        internal void VoiceNeuVerbinden()
        {
            if (!ingameVorher)
            {
                toastCenter.Push(I18n.T("voice.nurImSpiel"));
            }
            else
            {
                voiceVersuche = 0;
                VoiceVerbinden();
            }
        }

        /// <summary>
        /// The client must initialise before devices can be listed; an init error aborts with a
        /// toast. The first row is the default device with an empty id, and it is selected when the
        /// active id is empty.
        /// </summary>
        internal void AudioGeraetDialog(bool capture)
        {
            if (voice == null)
                voice = new TsVoiceClient();
            string? err = voice.EnsureInit();
            if (err != null)
            {
                toastCenter.Push("❌ Voice: " + err, ToastLevel.Error);
                return;
            }
            var list = voice.GeraeteListe(capture);
            string aktiv = voice.GeraetId(capture);
            var column = new Column { Gap = 0f };
            column.Children.Add(new TabellenZeile(I18n.T("settings.standardGeraet"), "", () =>
            {
                voice.WaehleGeraet(capture, "", "");
                einst.SetDevice(capture, "");
                einst.Speichern();
                DialogZu();
            })
            {
                Selected = aktiv.Length == 0
            });
            // Each row captures its own device. Choosing one switches the client, stores the id
            // through SetDevice, saves and closes the dialog.
            foreach (TsVoiceClient.TsDevice geraet in list)
            {
                column.Children.Add(new TabellenZeile(geraet.Name, "", () =>
                {
                    voice.WaehleGeraet(capture, geraet.Id, geraet.Name);
                    einst.SetDevice(capture, geraet.Id);
                    einst.Speichern();
                    DialogZu();
                })
                {
                    Selected = geraet.Id == aktiv,
                    NameBreite = 520f
                });
            }

            var dialog = new Dialog(I18n.T(capture ? "settings.mikro" : "settings.ausgabe"), new ScrollView(column, 360f)
            {
                BalkenAussen = true
            }, new Button(I18n.T("abbrechen"), delegate
            {
                DialogZu();
            }, primary: false));
            dialog.Breite = 600f;
            DialogZeigen(dialog);
        }

        internal void MikrofonWaehlen()
        {
            AudioGeraetDialog(true);
        }

        internal void AusgabeWaehlen()
        {
            AudioGeraetDialog(false);
        }

        internal void VoiceReichweiteSetzen(int i)
        {
            einst.VoiceReichweite = reichweiten[i];
            einst.Speichern();
            // Applied live only if a client exists. VoiceVerbinden otherwise applies the stored
            // value when it connects.
            voice?.SetzeReichweite(einst.VoiceReichweite);
        }

        internal void VadPegelSetzen(float v)
        {
            vadWert.Text = $"{v:0} dB";
            // The dB value is stored as a truncated int.
            einst.VadPegel = (int)v;
            einstDirty = true;
            voice?.SetzeVadPegel(einst.VadPegel);
        }

        internal void SendeModusSetzen(int i)
        {
            sendeModus = (TsVoiceClient.SendeModus)i;
            // The mode is stored in modusDatei as the enum name, not in einst. Write errors are
            // ignored and the mode is still passed to the client.
            try { File.WriteAllText(modusDatei, sendeModus.ToString()); }
            catch { }
            voice?.SetzeModus(sendeModus);
        }

        internal void VoiceGesamtSetzen(float v)
        {
            einst.VoiceGesamt = v / 100f;
            einstDirty = true;
            gesamtWert.Text = $"{v:0} %";
            voice?.SetzeGesamt(einst.VoiceGesamt);
        }

        internal void MikrofonPegelSetzen(float v)
        {
            mikroWert.Text = $"{v:0} %";
            // The level is not kept in einst. Only a failed MikrofonPegel.Setzen produces
            // feedback.
            if (!MikrofonPegel.Setzen(v / 100f))
                toastCenter.Push("⚠️ Mikrofon-Pegel nicht setzbar", ToastLevel.Warning);
        }

        internal void MikroStummSchalten(bool an)
        {
            // Creating the client here keeps the mute state even before any connection exists.
            voice ??= new TsVoiceClient();
            voice.SetzeMikroStumm(an);
            einst.MikroStumm = an;
            einst.Speichern();
            // Unmuting while NoclipSperre is set shows a warning. The mute state stays as
            // requested.
            if (voice.NoclipSperre && !an)
                toastCenter.Push(I18n.T("voice.noclipGesperrt"), ToastLevel.Warning);
        }

        internal void TonStummSchalten(bool an)
        {
            voice ??= new TsVoiceClient();
            voice.SetzeTonStumm(an);
            einst.TonStumm = an;
            einst.Speichern();
        }

        /// <summary>
        /// Registers the dock hotkey (id 1) and the quit hotkey (id 2). Their old mouse entries are
        /// removed first. A code from 1 to 7 adds a mouse entry, after which dock's window key
        /// becomes 116 and quit's becomes 0. Any warning from SetzeHotkeys is shown as a toast.
        /// </summary>
        internal void FensterTastenRegistrieren()
        {
            uint vk = einst.DockVk; uint mod = einst.DockMod;
            uint vk2 = einst.QuitVk; uint mod2 = einst.QuitMod;
            mausHotkeys.RemoveAll(m => m.id is 1 or 2);
            if (vk > 0 && vk < 8) { mausHotkeys.Add((1, vk, mod)); vk = 116; }
            if (vk2 > 0 && vk2 < 8) { mausHotkeys.Add((2, vk2, mod2)); vk2 = 0; }
            string? warn = window.SetzeHotkeys(mod, vk, mod2, vk2);
            if (warn != null)
                toastCenter.Push("⚠️ " + warn, ToastLevel.Warning);
        }

        internal void DockTasteSetzen(uint vk, uint mod)
        {
            einst.DockVk = vk;
            einst.DockMod = mod;
            einst.Speichern();
            FensterTastenRegistrieren();
        }

        internal void BeendenTasteSetzen(uint vk, uint mod)
        {
            einst.QuitVk = vk;
            einst.QuitMod = mod;
            einst.Speichern();
            FensterTastenRegistrieren();
        }

        /// <summary>
        /// Writes the key into the first PTT slot and saves.
        /// </summary>
        internal void PttTasteSetzen(uint vk, uint mod)
        {
            einst.PttTasten[0] = (int)vk;
            einst.Speichern();
        }
        internal bool RechteGeladen()
        {
            var rechte = policy.State;
            // Rights count as loaded only when a state exists, is marked loaded and reported
            // status 200.
            return rechte != null && rechte.Loaded && rechte.Status == 200;
        }
        internal bool DarfTeamPanel(ProfileData pr) { return RechteGeladen() && policy.Can("hud.team.panel.show"); }
        internal bool DarfDienst(ProfileData pr)
        {
            return RechteGeladen() && policy.Can("core.voice.duty.use.self");
        }
        internal bool DarfRudelVerwalten()
        {
            RudelData state = rudelSvc.State;
            // Pack management requires loaded pack data, membership in a pack, the management flag
            // and Ich.AufSpezies.
            return state.Loaded && !state.KeinRudel && state.DarfVerwalten && state.Ich.AufSpezies;
        }
        /// <summary>
        /// Registers the function hotkeys (ids 3, 4, 5, 7, 8, 9, and 100 upward for panels) and
        /// gathers every failure into one warning toast joined by " · ".
        /// </summary>
        internal void FunktionsTastenRegistrieren()
        {
            var fehl = new List<string>();
            // Only mouse entries other than ids 1 and 2 are removed, so this method and
            // FensterTastenRegistrieren do not wipe each other's entries.
            mausHotkeys.RemoveAll(m => m.id != 1 && m.id != 2);
            string? e1 = TasteRegistrieren(3, einst.MikroStummMod, einst.MikroStummVk);
            if (e1 != null) fehl.Add("Mikro: " + e1);
            string? e2 = TasteRegistrieren(4, einst.TonStummMod, einst.TonStummVk);
            if (e2 != null) fehl.Add("Ton: " + e2);
            string? e3 = TasteRegistrieren(5, einst.ReichweiteMod, einst.ReichweiteVk);
            if (e3 != null) fehl.Add("Reichweite: " + e3);
            // Without the duty permission, key 0 is passed for id 7 in place of the stored key.
            string? e4 = TasteRegistrieren(7, einst.DienstMod, DarfDienst(profil.State) ? einst.DienstVk : 0);
            if (e4 != null) fehl.Add("Dienst: " + e4);
            string? e5 = TasteRegistrieren(8, einst.MinimapPlusMod, einst.MinimapPlusVk);
            if (e5 != null) fehl.Add("Minimap +: " + e5);
            string? e6 = TasteRegistrieren(9, einst.MinimapMinusMod, einst.MinimapMinusVk);
            if (e6 != null) fehl.Add("Minimap −: " + e6);
            for (int i = 0; i < panelKeys.Length; i++)
            {
                // A panel entry is read as [vk, mod] and needs at least two elements; otherwise
                // zeros are used. Panel i registers under id 100 + i.
                var ts = einst.PanelTasten.TryGetValue(panelKeys[i], out uint[] td) && td.Length > 1 ? td : new uint[2];
                string? e = TasteRegistrieren(100 + i, ts[1], ts[0]);
                if (e != null) fehl.Add(I18n.T("dock." + panelKeys[i]) + ": " + e);
            }
            if (fehl.Count > 0)
                toastCenter.Push("⚠️ " + string.Join(" · ", fehl), ToastLevel.Warning);
        }
        /// <summary>
        /// Codes from 1 to 7 go into mausHotkeys, the window hotkey for that id is set with zero
        /// modifier and key, and null is returned. Other codes return the window's error text, or
        /// null.
        /// </summary>
        internal string? TasteRegistrieren(int id, uint mod, uint vk)
        {
            if (vk > 0 && vk < 8)
            {
                mausHotkeys.Add((id, vk, mod));
                window.SetzeHotkey(id, 0, 0);
                return null;
            }
            return window.SetzeHotkey(id, mod, vk);
        }
        internal void MikroStummTasteSetzen(uint vk, uint mod)
        {
            einst.MikroStummVk = vk;
            einst.MikroStummMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void TonStummTasteSetzen(uint vk, uint mod)
        {
            einst.TonStummVk = vk;
            einst.TonStummMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void AufnahmeTasteSpeichern(uint vk, uint mod)
        {
            einst.AufnahmeVk = vk;
            einst.AufnahmeMod = mod;
            einst.Speichern();
        }

        internal void ReichweiteTasteSetzen(uint vk, uint mod)
        {
            einst.ReichweiteVk = vk;
            einst.ReichweiteMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void MinimapPlusTasteSetzen(uint vk, uint mod)
        {
            einst.MinimapPlusVk = vk;
            einst.MinimapPlusMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void MinimapMinusTasteSetzen(uint vk, uint mod)
        {
            einst.MinimapMinusVk = vk;
            einst.MinimapMinusMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void DienstTasteSetzen(uint vk, uint mod)
        {
            einst.DienstVk = vk;
            einst.DienstMod = mod;
            einst.Speichern();
            FunktionsTastenRegistrieren();
        }

        internal void UpdateSuchen()
        {
            updater.PruefeJetzt();
        }

        /// <summary>
        /// Replaces the right pane with seiten[k] and selects only the nav chip for k. k must be a
        /// key of seiten, because the pane is cleared before the lookup.
        /// </summary>
        internal void EinstellungsSeiteZeigen(string k)
        {
            seitenRechts.Children.Clear();
            seitenRechts.Children.Add(seiten[k]);
            foreach (var (seite, chip) in navChips)
            {
                chip.Selected = seite == k;
            }
        }

        internal void InventarAbrufen()
        {
            inventory.RefreshNow();
        }

        internal void GarageNachAenderungAbrufen()
        {
            garageSvc.RefreshNow();
        }

        internal IReadOnlyDictionary<string, int> InventarBestand()
        {
            // Returns the inventory's Items dictionary directly.
            return inventory.Items;
        }

        /// <summary>
        /// Updates only the live aufnahme object. AufnahmeTasteSpeichern is the method that saves
        /// the key to einst.
        /// </summary>
        internal void AufnahmeTasteSetzen(uint vk, uint mod)
        {
            aufnahme.Vk = vk;
            aufnahme.Mod = mod;
        }
    }
}
