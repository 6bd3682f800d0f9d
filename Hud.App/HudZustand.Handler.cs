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
        internal void bfq()
        {
            var column = new Column { Gap = 0f };
            Zeile("", I18n.T("markt.alleArten"));
            foreach (string art in garArten)
                Zeile(art, art);

            void Zeile(string key, string text)
            {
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

        internal void bfs(int i)
        {
            garGruppiert = i == 1;
            garGruppierenSpeichern(garGruppiert);
        }

        internal void bft(Func<Task<string>> tu, string ok)
        {
            Task.Run(async delegate
            {
                garErgebnisse.Enqueue((await tu(), ok));
            });
        }

        internal void bfu()
        {
            bft(garageSvc.Park, I18n.T("garage.geparkt"));
        }

        internal void bfv()
        {
            if (garAuswahl != null)
            {
                string id = garAuswahl;
                bft(() => garageSvc.Unpark(id), I18n.T("garage.ausgeparkt"));
            }
        }

        internal void bfw()
        {
            if (garAuswahl != null)
            {
                string id = garAuswahl;
                bft(() => garageSvc.Swap(id), I18n.T("garage.getauscht"));
            }
        }

        internal void bfx()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - garReleaseArm < 2500L)
            {
                garReleaseArm = 0L;
                garReleaseBtn.Text = I18n.T("garage.release");

                if (garAuswahl != null)
                {
                    string id = garAuswahl;
                    bft(() => garageSvc.Release(id), I18n.T("garage.freigelassen"));
                    garAuswahl = null;
                }
            }
            else
            {
                garReleaseArm = now;
                garReleaseBtn.Text = I18n.T("postfach.sure");
            }
        }

        internal void bfy()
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
                    bft(() => garageSvc.Umbenennen(id, name), I18n.T("dino.umbenannt"));
                    DialogZu();
                }
            }
        }

        internal void bfz()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - garSellArm < 2500L)
            {
                garSellArm = 0L;
                if (garAuswahl != null)
                {
                    string id = garAuswahl;
                    bft(async () =>
                    {
                        string text = await marktSvc.AnServerVerkaufen(id);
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

        internal void bga()
        {
            garageSvc.RefreshNow();
        }

        internal void bgb(string id)
        {
            Task.Run(async delegate
            {
                tpErgebnisse.Enqueue(await teleportSvc.Use(id));
            });
        }

        internal void bgc()
        {
            if (tpAuswahl != null)
                bgb(tpAuswahl);
            tpAuswahl = null;
        }

        internal void bgd()
        {
            tpAuswahl = null;
        }

        internal void bge(string id)
        {
            tpAuswahl = id;
        }

        internal void bgf(bool g)
        {
            einst.GarageGruppieren = g;
            einst.Speichern();
        }

        internal void bgg()
        {
            profilGruppe.LinksAn = !profilGruppe.LinksAn;
            einst.ProfilLinksAn = profilGruppe.LinksAn;
            einst.Speichern();
            linksBtn.Text = I18n.T(profilGruppe.LinksAn ? "profil.linksWeg" : "profil.linksZeigen");
        }

        internal void bgh()
        {
            profilGruppe.RechtsAn = !profilGruppe.RechtsAn;
            einst.ProfilRechtsAn = profilGruppe.RechtsAn;
            einst.Speichern();
            rechtsBtn.Text = I18n.T(profilGruppe.RechtsAn ? "profil.rechtsWeg" : "profil.rechtsZeigen");
        }

        internal void bgi()
        {
            diagText = I18n.T("konto.checking");
            Task.Run(() => bgj());
        }

        internal async Task<string> bgj()
        {
            return diagText = await policy.VerbindungPruefen(session.Token);
        }

        internal int bgk()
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

        internal int bgl()
        {
            switch (bgk())
            {
                case 0:
                    return 1;
                case 1:
                    return (Theme.RankColors.Length + 1) / 2;
                default:
                    return Theme.RankColors.Length;
            }
        }

        internal void bgm(int i)
        {
            if (i >= bgl())
            {
                rangWahl.Index = accentIndex;
                toastCenter.Push("🔒 " + I18n.T("settings.farbeGesperrt"), ToastLevel.Warning);
                return;
            }

            accentIndex = i;
            einst.AccentCustom = null;
            Theme.Current.SetAccent(Theme.RankColors[i].Rgb);
            einst.AccentIndex = i;
            einst.Speichern();
        }

        internal void bgn()
        {
            if (bgk() < 3)
            {
                toastCenter.Push("🔒 " + I18n.T("settings.farbeCustomHint"), ToastLevel.Warning);
                return;
            }

            var (r, g, b) = FarbPicker.HsvZuRgb(customPicker.H, customPicker.S, customPicker.V);
            uint wert = (uint)(r * 255f) << 16 | (uint)(g * 255f) << 8 | (uint)(b * 255f);
            einst.AccentCustom = wert;
            Theme.Current.SetAccent(wert);
            einstDirty = true;
        }

        internal void bgo(string t)
        {
            if (bgk() < 3)
            {
                toastCenter.Push("🔒 " + I18n.T("settings.farbeCustomHint"), ToastLevel.Warning);
                return;
            }

            string s = t.Trim().TrimStart('#');
            uint v;
            if (s.Length != 6 || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v))
            {
                string[] p = s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int r, g, b;
                if (p.Length != 3 || !int.TryParse(p[0], out r) || !int.TryParse(p[1], out g) || !int.TryParse(p[2], out b))
                    return;
                v = (uint)(Math.Clamp(r, 0, 255) << 16 | Math.Clamp(g, 0, 255) << 8 | Math.Clamp(b, 0, 255));
            }

            var (farbton, saettigung, hellwert) = FarbPicker.RgbZuHsv((float)(v >> 16 & 0xFF) / 255f, (float)(v >> 8 & 0xFF) / 255f, (float)(v & 0xFF) / 255f);
            customPicker.H = farbton;
            customPicker.S = saettigung;
            customPicker.V = hellwert;
            einst.AccentCustom = v;
            Theme.Current.SetAccent(v);
            einst.Speichern();
            customHex.Leeren();
        }

        internal void bgp()
        {
            einst.AccentCustom = null;
            Theme.Current.SetAccent(Theme.RankColors[accentIndex].Rgb);
            einst.Speichern();
        }

        internal void bgq(float v)
        {
            panelAlphaWert.Text = $"{v:0} %";
            einst.PanelAlpha = v / 100f;
            Theme.Current.SetPanelAlpha(einst.PanelAlpha);
            einstDirty = true;
        }

        internal void bgr(float v)
        {
            hudAlphaWert.Text = $"{v:0} %";
            einst.HudAlpha = v / 100f;
            Theme.HudAlpha = einst.HudAlpha;
            einstDirty = true;
        }

        internal void bgs(bool an)
        {
            einst.MinimapRadar = an;
            einst.Speichern();
        }

        internal void bgt(int i)
        {
            einst.WabenStil = (i == 0) ? "hex" : "balken";
            einst.Speichern();
        }

        internal void bgu(int i)
        {
            einst.MinimapStil = (i == 1) ? "nordfest" : "drehend";
            einst.Speichern();
        }

        internal void bgv()
        {
            var (r, g, b) = FarbPicker.HsvZuRgb(pfeilPicker.H, pfeilPicker.S, pfeilPicker.V);
            einst.PfeilFarbe = (uint)(r * 255f) << 16 | (uint)(g * 255f) << 8 | (uint)(b * 255f);
            einstDirty = true;
        }

        internal void bgw()
        {
            einst.PfeilFarbe = null;
            einst.Speichern();
        }

        internal void bgx(int i)
        {
            einst.MinimapRund = i == 1;
            einst.Speichern();
        }

        internal void bgy(int i)
        {
            einst.WabenBlock = i == 1;
            einst.Speichern();
        }

        internal void bgz(float v)
        {
            mmGroesseWert.Text = $"{v:0} px";
            einst.MinimapGroesse = v;
            einstDirty = true;
        }

        internal void bha(float v)
        {
            mmReichweiteWert.Text = $"{v:0} m";
            einst.MinimapReichweite = (int)v;
            einstDirty = true;
        }

        internal void bhb(bool an)
        {
            if (an && spiegel == null)
            {
                try
                {
                    spiegel = new SpiegelFenster(window.Width, window.Height, "FenmeDor (OBS)");
                    spiegel.Geschlossen += delegate
                    {
                        einst.ObsSpiegel = false;
                        einst.Speichern();
                        if (obsSchalter != null)
                            obsSchalter.An = false;
                        bhb(false);
                    };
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

        internal void bhd(bool an)
        {
            einst.ObsSpiegel = an;
            einst.Speichern();
            bhb(an);
        }

        internal void bhe(int a, int b)
        {
            if (spiegel != null)
                compositor.SpiegelSetzen(spiegel.Hwnd);
        }

        internal void bhf(bool an)
        {
            einst.WabenAn = an;
            einst.Speichern();
        }

        internal void bhg(bool an)
        {
            einst.MinimapAn = an;
            einst.Speichern();
        }

        internal void bhh(bool an)
        {
            einst.KompassAn = an;
            einst.Speichern();
        }

        internal void bhi(bool an)
        {
            einst.KopfAn = an;
            einst.Speichern();
        }

        internal void bhj(bool an)
        {
            einst.DwmTakt = an;
            einst.Speichern();
        }

        internal void bhk(int i)
        {
            einst.GruppenReichweite = new[] { 100, 200, 500, 0 }[i];
            einst.Speichern();
        }

        internal void bhl()
        {
            einst.MeldungenX = einst.MeldungenY = einst.SprecherX = einst.SprecherY
                = einst.MinimapX = einst.MinimapY = einst.KopfX = einst.KopfY
                = einst.BalkenX = einst.BalkenY = null;
            einst.KompassX = einst.KompassY = null;
            einst.Waben.Clear();
            vitalWabe.BalkenX = vitalWabe.BalkenY = float.NaN;
            einst.Speichern();
        }

        internal void bhm(int i)
        {
            Fx.Level = (FxLevel)i;
            einst.FxLevel = i;
            einst.Speichern();
        }

        internal void bhn()
        {
            toastCenter.Push("Eine Info-Meldung.");
        }

        internal void bho()
        {
            toastCenter.Push("✅ Aktion erfolgreich.");
        }

        internal void bhp()
        {
            toastCenter.Push("⚠ Achtung, etwas braucht Aufmerksamkeit.");
        }

        internal void bhq()
        {
            toastCenter.Push("❌ Fehler: etwas ist fehlgeschlagen.");
        }

        internal void bhr()
        {
            toastCenter.Push("💬 Team-Nachricht — bleibt bis zum Wegklicken.");
        }

        internal void bhs()
        {
            toastCenter.PushCountdown("Test-Countdown", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000L, ToastLevel.Warning, "demo");
        }

        internal void bht()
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

            for (int i = 0; i < 25; i++)
            {
                postfach.Notiere(texte[i % texte.Length] + $" (Test {i + 1})");
            }
        }

        internal void bhu()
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
            string name = steamId.Length > 0 ? steamId : (profil.State.Name.Length > 0 ? profil.State.Name : "ValleFen-HudTest");
            string? err = voice.Connect("voice.example", 9987u, name, "<voice-password>");
            if (err != null)
            {
                if (voiceVersuche < 3)
                {
                    voiceVersuche++;
                    Task.Run(async delegate
                    {
                        await Task.Delay(2000);
                        uiAktionen.Enqueue(bhu);
                    });
                }
                else
                {
                    toastCenter.Push("❌ Voice: " + err, ToastLevel.Error);
                }
            }
            else
            {
                voiceVersuche = 0;
            }
        }

        internal void bhw()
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

        internal void bhz(LoginFenster.Grund grund)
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

        internal void bia()
        {
            if (!ingameVorher)
            {
                toastCenter.Push(I18n.T("voice.nurImSpiel"));
            }
            else
            {
                voiceVersuche = 0;
                bhu();
            }
        }

        internal void bib(bool capture)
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

        internal void bic()
        {
            bib(true);
        }

        internal void bid()
        {
            bib(false);
        }

        internal void bie(int i)
        {
            einst.VoiceReichweite = reichweiten[i];
            einst.Speichern();
            voice?.SetzeReichweite(einst.VoiceReichweite);
        }

        internal void bif(float v)
        {
            vadWert.Text = $"{v:0} dB";
            einst.VadPegel = (int)v;
            einstDirty = true;
            voice?.SetzeVadPegel(einst.VadPegel);
        }

        internal void big(int i)
        {
            sendeModus = (TsVoiceClient.SendeModus)i;
            try { File.WriteAllText(modusDatei, sendeModus.ToString()); }
            catch { }
            voice?.SetzeModus(sendeModus);
        }

        internal void bih(float v)
        {
            einst.VoiceGesamt = v / 100f;
            einstDirty = true;
            gesamtWert.Text = $"{v:0} %";
            voice?.SetzeGesamt(einst.VoiceGesamt);
        }

        internal void bii(float v)
        {
            mikroWert.Text = $"{v:0} %";
            if (!MikrofonPegel.Setzen(v / 100f))
                toastCenter.Push("⚠️ Mikrofon-Pegel nicht setzbar", ToastLevel.Warning);
        }

        internal void bij(bool an)
        {
            voice ??= new TsVoiceClient();
            voice.SetzeMikroStumm(an);
            einst.MikroStumm = an;
            einst.Speichern();
            if (voice.NoclipSperre && !an)
                toastCenter.Push(I18n.T("voice.noclipGesperrt"), ToastLevel.Warning);
        }

        internal void bik(bool an)
        {
            voice ??= new TsVoiceClient();
            voice.SetzeTonStumm(an);
            einst.TonStumm = an;
            einst.Speichern();
        }

        internal void bil()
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

        internal void bim(uint vk, uint mod)
        {
            einst.DockVk = vk;
            einst.DockMod = mod;
            einst.Speichern();
            bil();
        }

        internal void bin(uint vk, uint mod)
        {
            einst.QuitVk = vk;
            einst.QuitMod = mod;
            einst.Speichern();
            bil();
        }

        internal void bio(uint vk, uint mod)
        {
            einst.PttTasten[0] = (int)vk;
            einst.Speichern();
        }
        internal bool bip()
        {
            var rechte = policy.State;
            return rechte != null && rechte.Loaded && rechte.Status == 200;
        }
        internal bool biq(ProfileData pr) { return bip() && policy.Can("hud.team.panel.show"); }
        internal bool bir(ProfileData pr)
        {
            return bip() && policy.Can("core.voice.duty.use.self");
        }
        internal bool bit()
        {
            RudelData state = rudelSvc.State;
            return state.Loaded && !state.KeinRudel && state.DarfVerwalten && state.Ich.AufSpezies;
        }
        internal void biu()
        {
            var fehl = new List<string>();
            mausHotkeys.RemoveAll(m => m.id != 1 && m.id != 2);
            string? e1 = biv(3, einst.MikroStummMod, einst.MikroStummVk);
            if (e1 != null) fehl.Add("Mikro: " + e1);
            string? e2 = biv(4, einst.TonStummMod, einst.TonStummVk);
            if (e2 != null) fehl.Add("Ton: " + e2);
            string? e3 = biv(5, einst.ReichweiteMod, einst.ReichweiteVk);
            if (e3 != null) fehl.Add("Reichweite: " + e3);
            string? e4 = biv(7, einst.DienstMod, bir(profil.State) ? einst.DienstVk : 0);
            if (e4 != null) fehl.Add("Dienst: " + e4);
            string? e5 = biv(8, einst.MinimapPlusMod, einst.MinimapPlusVk);
            if (e5 != null) fehl.Add("Minimap +: " + e5);
            string? e6 = biv(9, einst.MinimapMinusMod, einst.MinimapMinusVk);
            if (e6 != null) fehl.Add("Minimap −: " + e6);
            for (int i = 0; i < panelKeys.Length; i++)
            {
                var ts = einst.PanelTasten.TryGetValue(panelKeys[i], out uint[] td) && td.Length > 1 ? td : new uint[2];
                string? e = biv(100 + i, ts[1], ts[0]);
                if (e != null) fehl.Add(I18n.T("dock." + panelKeys[i]) + ": " + e);
            }
            if (fehl.Count > 0)
                toastCenter.Push("⚠️ " + string.Join(" · ", fehl), ToastLevel.Warning);
        }
        internal string? biv(int id, uint mod, uint vk)
        {
            if (vk > 0 && vk < 8)
            {
                mausHotkeys.Add((id, vk, mod));
                window.SetzeHotkey(id, 0, 0);
                return null;
            }
            return window.SetzeHotkey(id, mod, vk);
        }
        internal void biw(uint vk, uint mod)
        {
            einst.MikroStummVk = vk;
            einst.MikroStummMod = mod;
            einst.Speichern();
            biu();
        }

        internal void bix(uint vk, uint mod)
        {
            einst.TonStummVk = vk;
            einst.TonStummMod = mod;
            einst.Speichern();
            biu();
        }

        internal void biy(uint vk, uint mod)
        {
            einst.AufnahmeVk = vk;
            einst.AufnahmeMod = mod;
            einst.Speichern();
        }

        internal void biz(uint vk, uint mod)
        {
            einst.ReichweiteVk = vk;
            einst.ReichweiteMod = mod;
            einst.Speichern();
            biu();
        }

        internal void bja(uint vk, uint mod)
        {
            einst.MinimapPlusVk = vk;
            einst.MinimapPlusMod = mod;
            einst.Speichern();
            biu();
        }

        internal void bjb(uint vk, uint mod)
        {
            einst.MinimapMinusVk = vk;
            einst.MinimapMinusMod = mod;
            einst.Speichern();
            biu();
        }

        internal void bjc(uint vk, uint mod)
        {
            einst.DienstVk = vk;
            einst.DienstMod = mod;
            einst.Speichern();
            biu();
        }

        internal void bjd()
        {
            updater.PruefeJetzt();
        }

        internal void bje(string k)
        {
            seitenRechts.Children.Clear();
            seitenRechts.Children.Add(seiten[k]);
            foreach (var (seite, chip) in navChips)
            {
                chip.Selected = seite == k;
            }
        }

        internal void bjf()
        {
            inventory.RefreshNow();
        }

        internal void bjg()
        {
            garageSvc.RefreshNow();
        }

        internal IReadOnlyDictionary<string, int> bjh()
        {
            return inventory.Items;
        }

        internal void bji(uint vk, uint mod)
        {
            aufnahme.Vk = vk;
            aufnahme.Mod = mod;
        }
    }
}
