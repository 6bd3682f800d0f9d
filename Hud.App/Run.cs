/*
 * Runs the overlay: Run creates one state object, builds it, runs the frame loop, and tears it
 * down in a finally block. Aufbauen applies the stored settings to the theme and effects, and
 * creates the window, compositor and UI root. It registers the disposable services through Dienst,
 * starts those of four known kinds, builds the HUD widgets and panels, creates the dock from the
 * panel keys, and hooks window, session and API events. Each turn of Laufen pumps window messages,
 * runs queued actions and results, polls mouse hotkeys, passes the poll snapshot to panels, HUD,
 * voice and death check, renders, and saves the settings on a throttle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Hud.Api;
using Hud.Core;
using Hud.Core.Native;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Das Overlay: baut den Zustand auf und läuft, bis das Fenster endet. Im Smoke-Modus nach wenigen Frames.</summary>
    static int Run(bool smokeMode, BfClient client, Session session)
    {
        // The client and session are set before Aufbauen, because the services it creates take
        // them.
        var zustand = new HudZustand { api = client, session = session };
        // Abbauen runs even when Aufbauen throws partway. It then disposes only the services
        // registered so far and skips a missing voice client or compositor.
        try
        {
            zustand.Aufbauen();
            // Smoke mode stops after 3 frames; -1 never counts down, so the loop ends only when
            // PumpMessages returns false.
            return zustand.Laufen(smokeMode ? 3 : -1);
        }
        finally { zustand.Abbauen(); }
    }

    private sealed partial class HudZustand
    {
        /// <summary>
        /// Disposable services in registration order; Abbauen disposes them in the same order.
        /// </summary>
        private readonly List<IDisposable> dienste = new();

        private T Dienst<T>(T d) where T : IDisposable
        {
            dienste.Add(d);
            return d;
        }

        internal void Aufbauen()
        {
            // A delegate rather than a value, so the services see the current login state on each
            // call, including after later logins and logouts.
            Func<bool> auth = () => session.IsAuthenticated;
            einst = Einstellungen.Laden();
            // A stored index outside the colour table is clamped to its ends; a custom accent
            // colour, when set, overrides the table colour.
            accentIndex = Math.Clamp(einst.AccentIndex, 0, Theme.RankColors.Length - 1);
            Theme.Current.SetAccent(einst.AccentCustom ?? Theme.RankColors[accentIndex].Rgb);
            Theme.Current.SetPanelAlpha(einst.PanelAlpha);
            Theme.HudAlpha = einst.HudAlpha;
            Fx.Level = (FxLevel)einst.FxLevel;
            Fx.Aus = new HashSet<string>(einst.FxAus);

            window = new OverlayFenster("FenmeDor");
            compositor = new Compositor(window);
            ctx = new UiContext(compositor.D2dContext, compositor.D2dFactory, compositor.DWriteFactory);
            // A press on an empty area of the root starts a camera drag.
            root = new UiRoot(window) { LeerFlaecheGedrueckt = KameraDragStart };

            // Dienste
            poll = Dienst(new PositionsPoll(api, auth));
            garageSvc = Dienst(new GarageService(api, auth));
            inventory = Dienst(new InventoryService(api, auth));
            marktSvc = Dienst(new MarktService(api, auth));
            teleportSvc = Dienst(new TeleportsService(api, auth));
            rudelSvc = Dienst(new RudelService(api, auth));
            profil = Dienst(new ProfileService(api, auth));
            calSvc = Dienst(new CalibrationService(api, auth));
            dinoSvc = Dienst(new DinoService(api, auth));
            dinoLimitsSvc = Dienst(new DinoLimitsService(api, auth));
            supportSvc = Dienst(new SupportService(api, auth));
            teamSvc = Dienst(new TeamService(api, auth));
            primeLabels = Dienst(new PrimeLabelsService(api, auth));
            vitalsSvc = Dienst(new VitalsService(api, auth));
            timerSvc = Dienst(new TimerService(api, auth));
            eventsSvc = Dienst(new EventsService(api, auth));
            activitySvc = Dienst(new ActivityService(api, auth));
            // This is the only service here created without the login check.
            serverSvc = Dienst(new ServerService(api));
            migrationSvc = Dienst(new MigrationService(api, auth));
            reviereSvc = Dienst(new ReviereService(api, auth));
            zonenSvc = Dienst(new ZonenService(api, auth));
            futterSvc = Dienst(new FutterService(api, auth));
            questSvc = Dienst(new QuestService(api, auth));
            entdeckerSvc = Dienst(new EntdeckerService(api, auth));
            skinSvc = Dienst(new SkinService(api, auth));
            adventSvc = Dienst(new AdventService(api, auth));
            freundeSvc = Dienst(new FreundeService(api, auth));
            gruppeSvc = Dienst(new GruppeService(api, auth));
            lootboxSvc = Dienst(new LootboxService(api, auth));
            eierSvc = Dienst(new EierService(api, auth));
            kapselSvc = Dienst(new KapselService(api, auth));
            erfolgeSvc = Dienst(new ErfolgeService(api, auth));
            faehrtenSvc = Dienst(new FaehrtenService(api, auth));
            // Policy, Postfach and MarkerStore are not passed through Dienst, so Abbauen does not
            // dispose them.
            policy = new Policy(api);
            postfach = new Postfach(() => session.SteamId());
            markerStore = new MarkerStore();
            updater = Dienst(new Updater(api.Base));
            // Only services matching one of these four cases are started here; every other
            // registered service is only created. The first matching case wins.
            foreach (var d in dienste)
                switch (d)
                {
                    case PeriodicService p: p.Start(); break;
                    case PositionsPoll p: p.Start(); break;
                    case PrimeLabelsService p: p.Start(); break;
                    case Updater u: u.Start(); break;
                }
            // After the policy loads, function keys are registered again on the frame thread
            // through uiAktionen. The direct call further down registers them before the load
            // finishes.
            _ = policy.Load().ContinueWith(_ => uiAktionen.Enqueue(FunktionsTastenRegistrieren));

            // HUD
            himmel = new Himmel();
            kompass = new Kompass { Sichtbar = einst.KompassAn, Verschoben = KompassVerschoben };
            minimap = new Minimap { Sichtbar = einst.MinimapAn, Verschoben = MinimapVerschoben };
            mapView = new MapView();
            kopfLeiste = new KopfLeiste { Sichtbar = einst.KopfAn, Verschoben = KopfVerschoben };
            kopfInsel = new KopfInsel();
            toastHost = new ToastHost(toastCenter) { Verschoben = MeldungenVerschoben };
            timerPillen = new TimerPillen();
            teamKarte = new TeamKarte(toastCenter);
            sprecherLeiste = new SprecherLeiste { Verschoben = SprecherVerschoben };
            vitalWabe = new VitalWabe { Sichtbar = einst.WabenAn, BlockStandard = einst.WabenBlock, Geaendert = BalkenLayoutGeaendert };
            vitalWabe.BalkenX = einst.BalkenX ?? float.NaN;
            vitalWabe.BalkenY = einst.BalkenY ?? float.NaN;
            stummHinweis = new StummHinweis();
            aufnahme = new Aufnahme(futterSvc, toastCenter) { Vk = einst.AufnahmeVk, Mod = einst.AufnahmeMod };
            // The teleport list and right-hand column are wrapped in scroll views inside the
            // stage. This comes before PanelsBauen because KarteBauen puts buehne into the map
            // panel.
            tpScroll = new ScrollView(tpListe, 300);
            garScroll = new ScrollView(new Column(), 300);
            buehne = new KarteBuehne(mapView, tpScroll, new ScrollView(karteRechts, 400));

            // Steuerungen, die Tasten und Modus schon vor der Einstellungsseite brauchen
            modeTile = new StatTile(I18n.T("demo.mode.interactive"), I18n.T("demo.mode"));
            mikroStummSchalter = new Schalter(einst.MikroStumm, MikroStummSchalten);
            tonStummSchalter = new Schalter(einst.TonStumm, TonStummSchalten);
            // A stored range not in reichweiten gives IndexOf -1, so the choice falls back to
            // index 0. For example, 7 selects "2 m".
            reichweiteWahl = new Wahl(reichweiten.Select(r => $"{r} m").ToArray(), Math.Max(0, Array.IndexOf(reichweiten, einst.VoiceReichweite)), VoiceReichweiteSetzen);
            mmReichweiteWert = new Label($"{einst.MinimapReichweite} m", FontRole.Small, TextRole.Muted);
            mmReichweiteSlider = new Slider { Min = 100, Max = 1200, Step = 50, Value = einst.MinimapReichweite, Changed = MinimapReichweiteSetzen };

            PanelsBauen();
            // One dock item per panel key, in panelKeys order.
            dock = new Dock(panelKeys.Select(k => new DockItem(k, "dock." + k, k, false)))
            {
                Skalierung = einst.DockSkalierung,
            };
            // An unknown style string leaves the dock's default style in place.
            if (Enum.TryParse<DockStil>(einst.DockStil, out var stil)) dock.Stil = stil;
            // Dock events are hooked only after the dock is built from the finished panel list.
            dock.ActiveChanged += SwitchTo;
            dock.CloseClicked += OverlayAusblenden;

            root.Children.Add(vitalWabe);
            root.Children.Add(kompass);
            root.Children.Add(minimap);
            root.Children.Add(kopfInsel);
            root.Children.Add(kopfLeiste);
            root.Children.Add(timerPillen);
            root.Children.Add(sprecherLeiste);
            root.Children.Add(stummHinweis);
            root.Children.Add(aufnahme.Ring);
            root.Children.Add(teamKarte);
            root.Children.Add(toastHost);
            root.Children.Add(dock);

            window.Hotkey += Taste;
            window.MenueGewaehlt += Eintrag;
            window.TasteGedrueckt += TastenDruck;
            window.Zeichen += TextBox.Eingabe;
            window.ClickThroughChanged += ModusShowcase;
            // Called once with the current click-through state, so the mode display is right
            // before any change event arrives.
            ModusShowcase(window.ClickThrough);
            FensterTastenRegistrieren();
            FunktionsTastenRegistrieren();
            garGruppiert = einst.GarageGruppieren;
            garGruppierenSpeichern = GruppierungSpeichern;
            if (einst.ObsSpiegel) SpiegelAnwenden(true);

            // Anmeldung: eine Übergabe (zweiter Start mit Deep-Link) gilt sofort, ein abgelehnter Token führt zurück zum Login
            session.Adopted += () => uiAktionen.Enqueue(() =>
            {
                // Queued to the frame thread: refreshes the profile, reloads the policy, then
                // registers the function keys again.
                profil.RefreshNow();
                _ = policy.Load().ContinueWith(_ => uiAktionen.Enqueue(FunktionsTastenRegistrieren));
            });
            api.NichtAngemeldet += () => uiAktionen.Enqueue(() =>
            {
                // Only acts while still signed in, so further NichtAngemeldet events queued after
                // the logout do nothing.
                if (session.IsAuthenticated) AbmeldenUndNeustarten(LoginFenster.Grund.Abgelaufen);
            });
        }

        /// <summary>Die Panels mit eigener Klasse: je Dock-Ziel ein Eintrag in <see cref="panels"/>, in Dock-Reihenfolge.</summary>
        private void PanelsBauen()
        {
            // The panel objects must exist before the shared dialog callbacks below are assigned
            // to them.
            skinP = new SkinPanel(skinSvc, profil);
            supportP = new SupportPanel(supportSvc);
            questsP = new QuestsPanel(questSvc, dinoSvc, primeLabels, entdeckerSvc);
            faehrtenP = new FaehrtenbuchPanel(faehrtenSvc, dinoSvc, true);
            lexikonP = new LexikonPanel();
            marktP = new MarktPanel(marktSvc, inventory, garageSvc);
            lootboxP = new LootboxPanel(lootboxSvc, eierSvc) { NachOeffnen = InventarAbrufen, NachSchluepfen = GarageNachAenderungAbrufen };
            kapselP = new KapselPanel(kapselSvc) { NachWiederbelebung = GarageNachAenderungAbrufen };
            futterP = new FutterPanel(futterSvc);
            gruppeP = new GruppePanel(gruppeSvc);
            rudelP = new RudelPanel(rudelSvc);
            rudelVerwP = new RudelVerwaltungPanel(rudelSvc);
            freundeP = new FreundePanel(freundeSvc) { Inventar = InventarBestand };
            adventP = new AdventPanel(adventSvc);
            erfolgeP = new ErfolgePanel(erfolgeSvc);
            teamP = new TeamPanel(teamSvc);
            // All nine panels open and close dialogs through DialogZeigen and DialogZu, so a
            // dialog from one panel replaces any other open dialog.
            skinP.DialogOeffnen = questsP.DialogOeffnen = marktP.DialogOeffnen = kapselP.DialogOeffnen = gruppeP.DialogOeffnen
                = rudelP.DialogOeffnen = rudelVerwP.DialogOeffnen = freundeP.DialogOeffnen = teamP.DialogOeffnen = DialogZeigen;
            skinP.DialogSchliessen = questsP.DialogSchliessen = marktP.DialogSchliessen = kapselP.DialogSchliessen = gruppeP.DialogSchliessen
                = rudelP.DialogSchliessen = rudelVerwP.DialogSchliessen = freundeP.DialogSchliessen = teamP.DialogSchliessen = DialogZu;

            // panelKeys is read from panels.Keys at the end, so these keys set the dock entries
            // and the hotkey ids.
            panels["profil"] = ProfilBauen();
            panels["dino"] = DinoPanel();
            panels["map"] = kartePanel = KarteBauen();
            panels["quests"] = questsP.Panel;
            panels["wandern"] = faehrtenP.Panel;
            panels["lexikon"] = lexikonP.Panel;
            panels["market"] = marktP.Panel;
            // Created right before GarageBauen. After a revive it refetches the garage, the same
            // way kapselP does.
            kapselB = new KapselBereich(kapselSvc) { DialogOeffnen = DialogZeigen, DialogSchliessen = DialogZu, NachWiederbelebung = GarageNachAenderungAbrufen };
            panels["garage"] = GarageBauen();
            panels["lootbox"] = lootboxP.Panel;
            panels["kapsel"] = kapselP.Panel;
            panels["futter"] = futterP.Panel;
            panels["skin"] = skinP.Panel;
            panels["group"] = gruppeP.Panel;
            panels["rudel"] = rudelP.Panel;
            panels["rudelverwaltung"] = rudelVerwP.Panel;
            panels["freunde"] = freundeP.Panel;
            panels["support"] = supportP.Panel;
            panels["advent"] = adventP.Panel;
            panels["erfolge"] = erfolgeP.Panel;
            panels["team"] = teamP.Panel;
            panels["postfach"] = PostfachBauen();
            panels["settings"] = EinstellungenBauen();
            panelKeys = panels.Keys.ToArray();
        }

        internal QuestsPanel questsP;
        internal FaehrtenbuchPanel faehrtenP;
        internal LexikonPanel lexikonP;
        internal MarktPanel marktP;
        internal LootboxPanel lootboxP;
        internal KapselPanel kapselP;
        internal KapselBereich kapselB;     // als Fold unter der Garage: nach einer Wiederbelebung lädt sie neu
        internal FutterPanel futterP;
        internal GruppePanel gruppeP;
        internal RudelPanel rudelP;
        internal RudelVerwaltungPanel rudelVerwP;
        internal FreundePanel freundeP;
        internal AdventPanel adventP;
        internal ErfolgePanel erfolgeP;
        internal TeamPanel teamP;

        /// <summary>Je Frame: jedes Panel holt seine Daten; wer nach Sichtbarkeit fragt, bekommt sie.</summary>
        private void PanelsAktualisieren(PollSnapshot snap)
        {
            // The Steam id is read once per frame and passed to the market and team panels.
            var meSteam = session.SteamId();
            DinoAktualisieren(snap);
            // Runs every frame, not only for the open map, because it also feeds the minimap and
            // compass.
            KarteAktualisieren(snap);
            questsP.Update(toastCenter);
            // faehrtenP and supportP are told whether their own dock target is the open one.
            faehrtenP.Update(toastCenter, dock.Active == "wandern");
            marktP.Update(toastCenter, profil.State.Points, meSteam);
            GarageAktualisieren();
            lootboxP.Update(toastCenter);
            kapselP.Update(toastCenter);
            kapselB.Update(toastCenter);
            futterP.Update(toastCenter);
            skinP.Update(toastCenter, snap.Me is not null);
            gruppeP.Update(toastCenter, snap);
            rudelP.Update(toastCenter);
            rudelVerwP.Update(toastCenter, snap);
            // The pack management and team entries are shown or hidden in the dock every frame,
            // following the current rights.
            if (DarfRudelVerwalten()) dock.Versteckt.Remove("rudelverwaltung"); else dock.Versteckt.Add("rudelverwaltung");
            freundeP.Update(toastCenter);
            supportP.Update(toastCenter, dock.Active == "support");
            adventP.Update(toastCenter);
            erfolgeP.Update(toastCenter);
            teamP.Update(toastCenter, snap, meSteam);
            if (DarfTeamPanel(profil.State)) dock.Versteckt.Remove("team"); else dock.Versteckt.Add("team");
            EinstellungenAktualisieren();
        }

        /// <summary>Die Frame-Schleife; <paramref name="frames"/> &gt; 0 endet nach so vielen Frames (Smoke).</summary>
        internal int Laufen(int frames)
        {
            var uhr = Stopwatch.StartNew();
            long gespeichert = 0;
            // Hotkey ids whose mouse button is held down, so that holding a button fires Taste
            // only once per press.
            var mausUnten = new HashSet<int>();
            while (window.PumpMessages(16))
            {
                long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ctx.Time = uhr.Elapsed.TotalSeconds;
                while (uiAktionen.TryDequeue(out var aktion)) aktion();
                // Each garage result becomes a toast: with a null error the success text is shown,
                // otherwise the error. The garage is then refreshed.
                while (garErgebnisse.TryDequeue(out var g))
                {
                    toastCenter.Push(g.Item1 is null ? g.Item2 : "❌ " + g.Item1, g.Item1 is null ? ToastLevel.Success : ToastLevel.Error, null);
                    garageSvc.RefreshNow();
                }
                while (tpErgebnisse.TryDequeue(out var t))
                    toastCenter.Push(t.Err is not null ? "❌ " + t.Err : t.Warn ?? I18n.T("map.tpOk"),
                        t.Err is not null ? ToastLevel.Error : t.Warn is not null ? ToastLevel.Warn : ToastLevel.Success, null);
                // Tasten auf Maustasten fängt RegisterHotKey nicht: sie werden je Frame abgefragt
                foreach (var (id, vk, mod) in mausHotkeys.ToArray())
                {
                    // A mouse hotkey counts as down only when its button and all of its required
                    // modifiers are pressed.
                    bool unten = Eingabe.Taste((int)vk) && ModifikatorenGedrueckt(mod);
                    // Add returns true only on the first held frame, which gives one Taste call
                    // per press; releasing removes the id so the next press fires again.
                    if (unten && mausUnten.Add(id)) Taste(id);
                    else if (!unten) mausUnten.Remove(id);
                }
                foreach (var m in updater.NimmMeldungen())
                    toastCenter.Push(m, ToastCenter.LevelAusText(m), "update");

                var snap = poll.State;
                // Server toasts are either strings or objects with a text property; empty ones are
                // dropped, and each of the rest is noted in the Postfach before the toast center
                // sees the list.
                var serverToasts = poll.NimmToasts().Select(ToastText).Where(t => t.Length > 0).ToList();
                foreach (var t in serverToasts) postfach.Notiere(t);
                toastCenter.UpdateVomPoll(serverToasts, snap.ParkAt, I18n.T, snap.ParkGrund);
                // All state updates run before rendering, so the frame draws this frame's
                // snapshot.
                PanelsAktualisieren(snap);
                HudLeisteAktualisieren(snap);
                SpracheAktualisieren(snap);
                TodPruefen(snap);
                aufnahme.Update(session.IsAuthenticated, jetzt);

                compositor.RenderFrame(Baue, true);
                // Saves at most once per 1000 ms. The flag is cleared before saving, so a change
                // made during the save marks the settings dirty again.
                if (einstDirty && jetzt - gespeichert > 1000)
                {
                    einstDirty = false;
                    gespeichert = jetzt;
                    einst.Speichern();
                }
                // Only a positive frame count counts down. For example, 3 breaks after the third
                // rendered frame.
                if (frames > 0 && --frames == 0) break;
            }
            // A final save catches a change made within the last second, which the throttle would
            // otherwise skip.
            if (einstDirty) einst.Speichern();
            return 0;
        }

        /// <summary>Ein Server-Toast: eine Zeile, oder ein Objekt mit <c>text</c>.</summary>
        private static string ToastText(JsonElement t) =>
            t.ValueKind == JsonValueKind.String ? t.GetString() ?? ""
            : t.ValueKind == JsonValueKind.Object && t.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "";

        /// <summary>
        /// Disconnects voice first, then disposes the services in registration order, then the
        /// compositor, then the window if it implements IDisposable.
        /// </summary>
        internal void Abbauen()
        {
            voice?.Disconnect();
            foreach (var d in dienste) d.Dispose();
            compositor?.Dispose();
            (window as IDisposable)?.Dispose();
        }
    }
}
