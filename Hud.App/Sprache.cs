/*
 * Runs once per frame for the HUD's voice part. On the first call it reads the saved send mode
 * from a file, and it connects voice each time the player enters a game. It keeps name and title
 * caches filled, sends the player's own state and the other players' positions to the voice
 * client, polls the push-to-talk keys and turns voice messages into toasts. It then fills the
 * speaker bar and the header island. Besides that it builds the voice settings page and rebuilds
 * the per-player volume sliders only when the list of channel participants changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Api;
using Hud.Core.Native;
using Hud.Ui;
using Hud.Voice;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
        /// <summary>
        /// Set before the file is read, so a failed read is not retried on every frame.
        /// </summary>
        private bool modusGelesen;
        /// <summary>
        /// The last snapshot whose positions were sent to voice; compared by reference, so a
        /// snapshot object polled again is not sent twice.
        /// </summary>
        private PollSnapshot? voiceSnap;

        /// <summary>Je Frame: Voice verbinden (beim Betreten des Spiels), Positionen, Sprechtaste, Tod/Noclip, Sprecher, Voice im Kopf und Meldungen.</summary>
        internal void SpracheAktualisieren(PollSnapshot snap)
        {
            if (!modusGelesen)
            {
                modusGelesen = true;
                // The text is trimmed so a trailing newline in the file does not stop the enum
                // from parsing; any exception from the file access is swallowed.
                try { if (System.IO.File.Exists(modusDatei)) Enum.TryParse(System.IO.File.ReadAllText(modusDatei).Trim(), out sendeModus); }
                catch { }
            }
            // Only the edge from "not in game" to "in game" connects, and it resets voiceVersuche
            // to 0 first, so staying in game does not reconnect every frame.
            if (snap.Ingame && !ingameVorher)
            {
                voiceVersuche = 0;
                VoiceVerbinden();
            }
            // Stored after the check, so the next frame compares against this frame's state.
            ingameVorher = snap.Ingame;
            foreach (var p in snap.Players)
            {
                // Names are overwritten from every snapshot; a title is cached only when it is
                // non-empty, so an empty title never erases a known one.
                namenCache[p.SteamId] = p.Name;
                if (p.Title is { Length: > 0 } titel) titelCache[p.SteamId] = titel;
            }

            if (voice is not null)
            {
                // The mode is pushed only when it differs from the client's, so an unchanged
                // setting causes no call.
                if (voice.Modus != sendeModus) voice.SetzeModus(sendeModus);
                voice.Pump();
                // Needs the player's own entry and a snapshot not yet sent; without an own entry
                // the 3D state stays as last sent.
                if (snap.Me is { } ich && !ReferenceEquals(snap, voiceSnap))
                {
                    voiceSnap = snap;
                    voice.SetzeTot(ich.IsDead);
                    // Spectating counts as noclip only for non-admins.
                    voice.SetzeNoclipSperre(ich.IsSpectating && !ich.Admin);
                    // && binds tighter than ||, so a player is flagged when dead, or when
                    // spectating without admin; for example a spectating admin who is alive is not
                    // flagged.
                    voice.Update3D(ich.X, ich.Y, ich.Z, ich.Heading, snap.Others
                        .Select(o => new TsVoiceClient.SpielerPos(o.SteamId, o.X, o.Y, o.Z, o.IsDead || o.IsSpectating && !o.Admin)).ToList());
                }
                // Push-to-talk is held while any configured key code above 0 is down; zero or
                // negative entries are skipped. Eingabe.Taste reads the key state regardless of
                // which window has focus.
                voice.SetzePtt(einst.PttTasten.Any(vk => vk > 0 && Eingabe.Taste(vk)));
                // The level of each toast is derived from the message text itself, and all of them
                // go under the "voice" category.
                foreach (var m in voice.NimmMeldungen())
                    toastCenter.Push(m, ToastCenter.LevelAusText(m), "voice");
                // Refreshed every frame, so the settings buttons show the current devices once the
                // page is built; until then the fields are null.
                if (micBtn is not null) micBtn.Text = voice.CaptureName;
                if (outBtn is not null) outBtn.Text = voice.PlaybackName;
            }

            // Runs even without a voice client; the participant list is then empty.
            VoiceSpielerAktualisieren(snap);

            // With no client the list is empty, which clears the speaker bar.
            var sprecher = voice?.Sprecher() ?? new List<string>();
            var ansicht = new SpielerAnsicht { snap = snap, zustand = this };
            // The four lists are parallel: index i in each belongs to the same speaker.
            sprecherLeiste.Namen = sprecher.Select(ansicht.SprecherName).ToList();
            sprecherLeiste.Farben = sprecher.Select(ansicht.Farbe).ToList();
            sprecherLeiste.Titel = sprecher.Select(TitelVon).ToList();
            sprecherLeiste.Zusatz = sprecher.Select(ansicht.SprecherInfo).ToList();

            kopfInsel.VoiceOk = voice?.Connected == true;
            // Priority: no client shows "disconnected"; connected shows the text plus the ping
            // when it is 0 or more (ping 42 gives "· 42 ms"); otherwise a warning sign marks a
            // hanging connect, followed by the client status or the "disconnected" text.
            kopfInsel.VoiceText = voice is null ? I18n.T("voice.getrennt")
                : voice.Connected ? I18n.T("voice.verbunden") + (voice.Ping >= 0 ? $" · {voice.Ping} ms" : "")
                : (voice.HaengtBeimVerbinden ? "⚠ " : "") + (voice.Status.Length > 0 ? voice.Status : I18n.T("voice.getrennt"));
        }

        private readonly Column voiceSpielerListe = new() { Gap = 0 };
        /// <summary>
        /// Starts as "-", which an empty join ("") never equals, so the first call always builds
        /// the list, even the "nobody" row.
        /// </summary>
        private string voiceSpielerStand = "-";

        /// <summary>Die Zeilen der Voice-Seite in den Einstellungen (die Push-to-Talk-Taste steht bei den Tasten).</summary>
        partial void VoiceSeiteBauen(Column seite)
        {
            // Kept in fields so SpracheAktualisieren can relabel them with the current device;
            // "Standard" when no client exists yet.
            micBtn = new Button(voice?.CaptureName ?? "Standard", MikrofonWaehlen);
            outBtn = new Button(voice?.PlaybackName ?? "Standard", AusgabeWaehlen);
            vadWert = new Label($"{einst.VadPegel} dB", FontRole.Small, TextRole.Muted);
            // VoiceGesamt is a factor shown in percent: 1.0 gives "100 %", and the slider below
            // spans 0 to 200 on that scale.
            gesamtWert = new Label($"{einst.VoiceGesamt * 100:0} %", FontRole.Small, TextRole.Muted);
            mikroWert = new Label("", FontRole.Small, TextRole.Muted);
            // The order of the three send choices must match the sendeModus values, because the
            // selection is passed as (int)sendeModus. The microphone level slider always starts at
            // 100. voiceSpielerListe comes last and is filled in place by
            // VoiceSpielerAktualisieren.
            seite.Children.AddRange(new Widget[]
            {
                Einstellung.Zeile(I18n.T("settings.voiceVerbinden"), I18n.T("settings.voiceHint"), new Button(I18n.T("settings.voiceReconnect"), VoiceNeuVerbinden)),
                Einstellung.Zeile(I18n.T("settings.mikro"), I18n.T("settings.geraetWaehlen"), micBtn),
                Einstellung.Zeile(I18n.T("settings.ausgabe"), I18n.T("settings.geraetWaehlen"), outBtn),
                Einstellung.Zeile(I18n.T("settings.senden"), I18n.T("settings.sendenHint"), new Wahl(new[]
                    { I18n.T("settings.vad"), I18n.T("settings.tastePtt"), I18n.T("settings.mikroStumm") }, (int)sendeModus, SendeModusSetzen)),
                Einstellung.Zeile(I18n.T("settings.vad"), I18n.T("settings.vadHint"), WertRegler(-50, 0, 1, einst.VadPegel, VadPegelSetzen, vadWert)),
                Einstellung.Zeile(I18n.T("settings.reichweite"), I18n.T("settings.reichweiteHint"), reichweiteWahl),
                Einstellung.Zeile(I18n.T("settings.voiceGesamt"), I18n.T("settings.voiceGesamtHint"), WertRegler(0, 200, 5, einst.VoiceGesamt * 100, VoiceGesamtSetzen, gesamtWert)),
                Einstellung.Zeile(I18n.T("settings.mikroPegel"), I18n.T("settings.mikroPegelHint"), WertRegler(0, 100, 5, 100, MikrofonPegelSetzen, mikroWert)),
                Einstellung.Zeile(I18n.T("settings.mikroStumm"), I18n.T("settings.mikroStummHint"), mikroStummSchalter),
                Einstellung.Zeile(I18n.T("settings.tonStumm"), I18n.T("settings.tonStummHint"), tonStummSchalter),
                voiceSpielerListe,
            });
        }

        /// <summary>Die Spieler-Lautstärken: je Teilnehmer im Kanal ein Regler, neu gebaut, wenn sich die Teilnehmer ändern.</summary>
        private void VoiceSpielerAktualisieren(PollSnapshot snap)
        {
            var teilnehmer = voice?.Teilnehmer() ?? new List<string>();
            // A comma-joined fingerprint of the participant ids, so a change in members or in
            // their order triggers a rebuild.
            var stand = string.Join(",", teilnehmer);
            if (stand == voiceSpielerStand) return;
            voiceSpielerStand = stand;
            voiceSpielerListe.Children.Clear();
            var ansicht = new SpielerAnsicht { snap = snap, zustand = this };
            // With no participants a single placeholder row is shown instead of sliders.
            if (teilnehmer.Count == 0)
                voiceSpielerListe.Children.Add(Einstellung.Zeile(I18n.T("settings.voiceSpieler"), I18n.T("settings.voiceNiemand"), new Label("", FontRole.Small)));
            foreach (var sid in teilnehmer)
            {
                // voice is not null here, because with no client the participant list is empty and
                // the loop does not run. The label is captured by the slider's callback so
                // SpielerLautstaerkeGeaendert can update it; a volume of 0.75 shows "75 %".
                var wert = new Label($"{voice!.SpielerLautstaerke(sid) * 100:0} %", FontRole.Small, TextRole.Muted);
                voiceSpielerListe.Children.Add(Einstellung.Zeile(ansicht.SprecherName(sid), I18n.T("settings.voiceSpieler"),
                    WertRegler(0, 200, 5, voice.SpielerLautstaerke(sid) * 100, v => SpielerLautstaerkeGeaendert(wert, sid, v), wert)));
            }
        }

        /// <summary>
        /// The slider does not update the label itself; the caller's callback must do that, as
        /// VadPegelSetzen and the player callbacks receive the label.
        /// </summary>
        private static Row WertRegler(float min, float max, float step, float wert, Action<float> geaendert, Label anzeige)
        {
            var r = new Row { Gap = 10 };
            r.Children.Add(new Slider { Min = min, Max = max, Step = step, Value = wert, Width = 180, Changed = geaendert });
            r.Children.Add(anzeige);
            return r;
        }
    }
}
