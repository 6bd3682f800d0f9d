/*
 * Lays out and draws one HUD frame, and defines small callback holders that the HUD's buttons and
 * inputs call into. Baue scales the device context, works in page units (window size divided by
 * the scale), then measures and arranges each element in a fixed order: sky, dock, head island,
 * the active panel in the space between them, then floating elements whose saved positions are
 * clamped to the page. After layout it refills the magnet rectangles, lays out an open dialog,
 * draws root and resets the transform. Most helper classes keep a HudZustand and act on it when
 * called, by setting a field, saving settings, triggering Neuaufbau or queueing work on
 * uiAktionen. SpielerAnsicht turns a poll snapshot into names, colours and row values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
        // ---- Haupt-Frame ----
        internal void Baue(ID2D1DeviceContext dc)
        {
            // Everything drawn after this is scaled by ctx.Scale, so seite is in unscaled units; a
            // 1920x1080 window at scale 1.5 gives a 1280x720 page.
            dc.Transform = System.Numerics.Matrix3x2.CreateScale(ctx.Scale);
            var seite = new System.Drawing.SizeF(window.Width / ctx.Scale, window.Height / ctx.Scale);
            // The sky is measured over the whole page and drawn right away, before any other
            // element is arranged or root is drawn.
            himmel.Measure(ctx, seite); himmel.Arrange(new System.Drawing.RectangleF(0, 0, seite.Width, seite.Height));
            himmel.Draw(ctx);
            // Dock/Taskleiste UNTEN — Ziel zuerst messen, DANACH ausrichten
            dock.Measure(ctx, seite);
            // dockTop comes from dock.Band, not Desired.Height, so the space left for the active
            // panel ends at the same line in both dock styles.
            float dockTop = seite.Height - dock.Band;
            // A floating dock is centred and sits 14 units above the bottom edge; otherwise it
            // spans the full width flush with the bottom.
            if (dock.Stil == DockStil.Schwebend)
                dock.Arrange(new System.Drawing.RectangleF((seite.Width - dock.Desired.Width) / 2, seite.Height - dock.Desired.Height - 14, dock.Desired.Width, dock.Desired.Height));
            else
                dock.Arrange(new System.Drawing.RectangleF(0, seite.Height - dock.Desired.Height, seite.Width, dock.Desired.Height));
            kopfInsel.Measure(ctx, seite);
            kopfInsel.Arrange(new System.Drawing.RectangleF((seite.Width - kopfInsel.Desired.Width) / 2, 14, kopfInsel.Desired.Width, kopfInsel.Desired.Height));
            // The space below the head island is its height plus the 14 top margin plus a 10 gap;
            // a 40-high island gives 64, a hidden one gives 0.
            float kopfDrunter = kopfInsel.Sichtbar ? kopfInsel.Desired.Height + 14 + 10 : 0;
            var haY = kopfDrunter;
            float haHoehe = dockTop - kopfDrunter;
            if (aktiv is not null)
            {
                bool istSkin = ReferenceEquals(aktiv, skinP.Panel);
                // Panel width: the map gets the page width minus 40, the skin panel a fixed 560,
                // and the rest up to 1080 but no more than the page minus 40; a 1280 page gives
                // 1080, a 900 page gives 860.
                float aktivBreite = ReferenceEquals(aktiv, kartePanel) ? seite.Width - 40 : istSkin ? 560 : MathF.Min(1080, seite.Width - 40);
                if (istSkin)
                {
                    // The skin panel ignores the head island and uses everything from the top down
                    // to the dock.
                    haY = 0;
                    haHoehe = dockTop;
                }
                // These heights are set before aktiv.Measure, so the panel is measured with this
                // frame's values; for haHoehe 600: haMaxHoehe 560, buehne 514, tpScroll 354,
                // garScroll max(200, 230) = 230.
                float haMaxHoehe = haHoehe - 40;
                buehne.Hoehe = haMaxHoehe - 46;
                tpScroll.ViewportHeight = buehne.Hoehe - 160; garScroll.ViewportHeight = MathF.Max(200, haMaxHoehe - 330);
                supportP.SetzeHoehe(haMaxHoehe);             // Tiles + Cap-Balken tragen die Panel-Höhe
                // A PanelGruppe is offered the full width and later arranged at its own desired
                // width instead of the offered one.
                if (aktiv is PanelGruppe) aktivBreite = seite.Width - 40;
                aktiv.Measure(ctx, new System.Drawing.SizeF(aktivBreite, haMaxHoehe));
                // The panel height is capped at haMaxHoehe and centred vertically in haHoehe from
                // haY; the skin panel sits at x = 20, and every other panel is centred
                // horizontally.
                float aktivHoehe = MathF.Min(aktiv.Desired.Height, haMaxHoehe), aktivBreiteEcht = aktiv is PanelGruppe ? aktiv.Desired.Width : aktivBreite;
                float haX = istSkin ? 20 : (seite.Width - aktivBreiteEcht) / 2;
                aktiv.Arrange(new System.Drawing.RectangleF(haX, haY + (haHoehe - aktivHoehe) / 2, aktivBreiteEcht, aktivHoehe));
                if (istSkin)     // Vorschau-Wand RECHTS vom Vorlagen-Designer
                {
                    // The 460-wide preview wall is placed 20 units from the right edge and centred
                    // vertically the same way as the skin panel.
                    const float BreiteWand = 460;
                    skinP.VorlagenPanel.Measure(ctx, new System.Drawing.SizeF(BreiteWand, haMaxHoehe));
                    float hoeheWand = MathF.Min(skinP.VorlagenPanel.Desired.Height, haMaxHoehe);
                    skinP.VorlagenPanel.Arrange(new System.Drawing.RectangleF(seite.Width - 20 - BreiteWand, haY + (haHoehe - hoeheWand) / 2, BreiteWand, hoeheWand));
                }
            }
            kompass.Measure(ctx, seite);
            // A saved position is clamped so the compass stays fully on the page; without one it
            // is centred, 14 units below the head island's space.
            float kx = einst.KompassX is { } kompassX ? Math.Clamp(kompassX, 0, seite.Width - kompass.Desired.Width) : (seite.Width - kompass.Desired.Width) / 2;
            float ky = einst.KompassY is { } kompassY ? Math.Clamp(kompassY, 0, seite.Height - kompass.Desired.Height) : 14 + kopfDrunter;
            kompass.Arrange(new System.Drawing.RectangleF(kx, ky, kompass.Desired.Width, kompass.Desired.Height));
            // Minimap schwebend
            minimap.Measure(ctx, seite);
            // Minimap default: 16 units from the right edge at y = 190.
            float mcx = einst.MinimapX is { } minimapX ? Math.Clamp(minimapX, 0, seite.Width - minimap.Desired.Width) : seite.Width - minimap.Desired.Width - 16;
            float mcy = einst.MinimapY is { } minimapY ? Math.Clamp(minimapY, 0, seite.Height - minimap.Desired.Height) : 190;
            minimap.Arrange(new System.Drawing.RectangleF(mcx, mcy, minimap.Desired.Width, minimap.Desired.Height));

            // Meldungen schwebend, zentral
            toastHost.Measure(ctx, seite);
            float tx = einst.MeldungenX is { } meldungenX ? Math.Clamp(meldungenX, 0, seite.Width - toastHost.Desired.Width) : (seite.Width - toastHost.Desired.Width) / 2;
            float ty = einst.MeldungenY is { } meldungenY ? Math.Clamp(meldungenY, 0, seite.Height - toastHost.Desired.Height) : 64;
            toastHost.Arrange(new System.Drawing.RectangleF(tx, ty, toastHost.Desired.Width, toastHost.Desired.Height));
            timerPillen.Measure(ctx, seite);
            // The timer pills go 8 units below a visible minimap, or at the minimap's y when it is
            // hidden. They are capped so their bottom does not pass the page bottom and are
            // right-aligned with the minimap's right edge.
            float pdy = Math.Min(minimap.Sichtbar ? mcy + minimap.Desired.Height + 8 : mcy, seite.Height - timerPillen.Desired.Height);
            timerPillen.Arrange(new System.Drawing.RectangleF(mcx + minimap.Desired.Width - timerPillen.Desired.Width, pdy, timerPillen.Desired.Width, timerPillen.Desired.Height));
            teamKarte.Measure(ctx, seite);
            // The team card is centred at 14 % of the page height; the recording ring below is
            // centred at 62 %.
            teamKarte.Arrange(new System.Drawing.RectangleF((seite.Width - teamKarte.Desired.Width) / 2,
                seite.Height * 0.14f, teamKarte.Desired.Width, teamKarte.Desired.Height));
            aufnahme.Ring.Measure(ctx, seite);
            aufnahme.Ring.Arrange(new System.Drawing.RectangleF((seite.Width - aufnahme.Ring.Desired.Width) / 2,
                seite.Height * 0.62f, aufnahme.Ring.Desired.Width, aufnahme.Ring.Desired.Height));
            sprecherLeiste.Measure(ctx, seite);
            // SprecherX is stored as a centre, so half the width is subtracted before clamping; by
            // default the bar sits at x = 16, 12 units above the dock band.
            float spx = einst.SprecherX is { } spx0 ? Math.Clamp(spx0 - sprecherLeiste.Desired.Width / 2, 0, seite.Width - sprecherLeiste.Desired.Width) : 16;
            float spy = einst.SprecherY is { } spy0 ? Math.Clamp(spy0, 0, seite.Height - sprecherLeiste.Desired.Height) : seite.Height - dock.Band - sprecherLeiste.Desired.Height - 12;
            sprecherLeiste.Arrange(new System.Drawing.RectangleF(spx, spy,
                sprecherLeiste.Desired.Width, sprecherLeiste.Desired.Height));
            // The vital overlay gets the whole page.
            vitalWabe.Measure(ctx, seite); vitalWabe.Arrange(new System.Drawing.RectangleF(0, 0, seite.Width, seite.Height));
            kopfLeiste.Measure(ctx, seite);
            float kx0 = einst.KopfX is { } kopfX ? Math.Clamp(kopfX, 0, seite.Width - kopfLeiste.Desired.Width) : (seite.Width - kopfLeiste.Desired.Width) / 2;
            // By default the head bar is centred, 58 units below the head island's space.
            float ky0 = einst.KopfY is { } kopfY ? Math.Clamp(kopfY, 0, seite.Height - kopfLeiste.Desired.Height) : 58 + kopfDrunter;
            kopfLeiste.Arrange(new System.Drawing.RectangleF(kx0, ky0, kopfLeiste.Desired.Width, kopfLeiste.Desired.Height));
            stummHinweis.Measure(ctx, seite);
            stummHinweis.Arrange(new System.Drawing.RectangleF((seite.Width - stummHinweis.Desired.Width) / 2, 130, stummHinweis.Desired.Width, stummHinweis.Desired.Height));
            // Magnet.Rects is cleared and refilled through QuelleMerken on every frame, so it only
            // holds this frame's rectangles. The second argument passes each element's visibility
            // flag, or true for elements that are always registered.
            Magnet.Rects.Clear();
            QuelleMerken(kompass, kompass.Sichtbar); QuelleMerken(minimap, minimap.Sichtbar); QuelleMerken(kopfLeiste, kopfLeiste.Sichtbar); QuelleMerken(kopfInsel, kopfInsel.Sichtbar);
            QuelleMerken(toastHost, true); QuelleMerken(timerPillen, true); QuelleMerken(sprecherLeiste, true);
            QuelleMerken(stummHinweis, true);
            // Das Dock rastet nur ein, solange das Fenster klickbar ist
            QuelleMerken(dock, !window.ClickThrough);
            if (dialogAktiv is not null)
            {
                // The dialog is arranged over the full page after every other element.
                dialogAktiv.Measure(ctx, seite); dialogAktiv.Arrange(new System.Drawing.RectangleF(0, 0, seite.Width, seite.Height));
            }
            // root draws under the scale transform; the identity reset afterwards leaves the
            // context unscaled for any later drawing on dc.
            root.Draw(ctx);
            dc.Transform = System.Numerics.Matrix3x2.Identity;
        }
    }

    /// <summary>
    /// Rename action for the current dino, fed from a text box and triggered either by a button or
    /// by Enter.
    /// </summary>
    private sealed class DinoUmbenennen
    {
        public TextBox box;
        public HudZustand zustand;

        internal void Ausfuehren()
        {
            string neu = box.Text.Trim();
            // Input that is empty or only whitespace is ignored, so "  " starts no rename.
            if (neu.Length == 0) return;
            // Neuaufbau runs before the rename task is started; the task receives the trimmed name
            // together with the localized success text.
            zustand.Neuaufbau();
            zustand.DinoAktion(() => DinoAktionen.Umbenennen(zustand.api, neu), I18n.T("dino.umbenannt"));
        }

        /// <summary>
        /// The Enter text is ignored; the box content is read again in Ausfuehren.
        /// </summary>
        internal void BeiEnter(string _) => Ausfuehren();
    }

    private sealed class DinoAktionStarten
    {
        /// <summary>
        /// The action returns its result text asynchronously; erfolg is the message passed along
        /// with it to DinoAktion.
        /// </summary>
        public Func<Task<string>> aktion;
        public string erfolg;
        public HudZustand zustand;

        internal void Ausfuehren()
        {
            zustand.Neuaufbau();
            zustand.DinoAktion(aktion, erfolg);
        }
    }

    private sealed class IconWahl
    {
        public string icName;
        public HudZustand zustand;

        internal void Waehlen() => zustand.mkIconWahl = icName;
    }

    private sealed class DiaetWahl
    {
        public string dd;
        public HudZustand zustand;

        /// <summary>
        /// Only the selection is stored here; unlike ArtWahl, no Neuaufbau is triggered.
        /// </summary>
        internal void Waehlen() => zustand.garDiet = dd;
    }

    private sealed class ArtWahl
    {
        public string key;
        public HudZustand zustand;

        /// <summary>
        /// Selecting a species also triggers Neuaufbau, unlike the icon and diet choices.
        /// </summary>
        internal void Waehlen()
        {
            zustand.garArt = key;
            zustand.Neuaufbau();
        }
    }

    private sealed class PilzfilterWahl
    {
        public string k;
        public HudZustand zustand;

        internal void Waehlen()
        {
            zustand.pfFilter = k;
            // The version is incremented on every selection, even when the same key is chosen
            // again.
            zustand.pfFilterVersion++;
        }
    }

    private sealed class GarageUmbenennen
    {
        public TextBox box;
        public string id;
        public HudZustand zustand;

        internal void Ausfuehren()
        {
            string neu = box.Text.Trim();
            if (neu.Length == 0) return;
            zustand.Neuaufbau();
            // Renames the garage slot id; blank input is rejected above, just as in
            // DinoUmbenennen.
            zustand.GarageAufgabeStarten(() => zustand.garageSvc.Umbenennen(id, neu), I18n.T("garage.umbenannt"));
        }

        internal void BeiEnter(string _) => Ausfuehren();
    }

    private sealed class FxSchalter
    {
        public string a2;
        public HudZustand zustand;

        /// <summary>
        /// Fx.Aus holds the switched-off entries: turning on removes a2 and turning off adds it. On
        /// each toggle the whole set is copied into the settings and saved.
        /// </summary>
        internal void Umschalten(bool an)
        {
            if (an) Fx.Aus.Remove(a2);
            else Fx.Aus.Add(a2);
            zustand.einst.FxAus = Fx.Aus.ToList();
            zustand.einst.Speichern();
        }
    }

    private sealed class Neustart
    {
        public List<string> args;
        public HudZustand zustand;

        internal async Task Ausfuehren()
        {
            // After a 1.5 s wait the restart is queued on uiAktionen. A non-null error from
            // NeuStarten is shown as a toast and the window stays open; otherwise the window is
            // closed.
            await Task.Delay(1500);
            zustand.uiAktionen.Enqueue(() =>
            {
                string fehler = Updater.NeuStarten(args.ToArray());
                if (fehler != null)
                {
                    zustand.toastCenter.Push("❌ Neustart: " + fehler, ToastLevel.Problem, null);
                    return;
                }
                zustand.window.Beenden();
            });
        }
    }

    private sealed class GeraeteWahl
    {
        public bool capture;
        public HudZustand zustand;

        internal void Waehle(string id, string name)
        {
            // WaehleGeraet returns the label for the device button; capture decides between the
            // microphone button and the output button.
            string text = zustand.voice.WaehleGeraet(capture, id, name);
            if (capture) zustand.micBtn.Text = text;
            else zustand.outBtn.Text = text;
            zustand.Neuaufbau();
        }

        /// <summary>
        /// Empty id and name are passed to choose the default device.
        /// </summary>
        internal void Standard() => Waehle("", "");
    }

    private sealed class GeraetEintrag
    {
        public Hud.Voice.TsVoiceClient.TsDevice dd2;
        public GeraeteWahl wahl;

        /// <summary>
        /// Passes this entry's device Id and Name to the shared GeraeteWahl.
        /// </summary>
        internal void Waehlen() => wahl.Waehle(dd2.Id, dd2.Name);
    }

    private sealed class InstaGrowLaden
    {
        public Dialog lade;
        public HudZustand zustand;

        internal async Task Laden()
        {
            // Fetches the options without blocking, stores the error and offer in an
            // InstaGrowAntwort, and queues its Zeigen on uiAktionen so the result is shown there.
            var antwort = new InstaGrowAntwort { laden = this };
            var (fehler, angebot) = await InstaGrow.Optionen(zustand.api);
            antwort.fehler = fehler;
            antwort.angebot = angebot;
            zustand.uiAktionen.Enqueue(antwort.Zeigen);
        }
    }

    private sealed class TastenBelegung
    {
        public string key2;
        public HudZustand zustand;

        internal void Setzen(uint vk, uint mod)
        {
            // Replaces the binding for key2 with the pair {virtual key, modifiers}, saves it and
            // registers the function keys again so the new binding takes effect.
            zustand.einst.PanelTasten[key2] = new uint[] { vk, mod };
            zustand.einst.Speichern();
            zustand.FunktionsTastenRegistrieren();
        }
    }

    private sealed class PanelSchalter
    {
        public string key;
        public HudZustand zustand;

        internal void Umschalten() => zustand.PanelUmschalten(key);
    }

    private sealed partial class SpielerAnsicht
    {
        /// <summary>
        /// Values for one build of the player-related views, taken from a poll snapshot plus
        /// selections and counters used while building rows.
        /// </summary>
        public PollSnapshot snap;
        public bool online;
        public Color4 warn;
        public int laufend;
        public DinoData dd;
        public GarageData gd;
        public GarageSlotD garSel;
        public long garNow;
        public Teleport gewaehlt;
        public HudZustand zustand;

        /// <summary>
        /// Returns the first player with this SteamId, or null.
        /// </summary>
        internal PollPlayer Spieler(string sid) => snap.Players.FirstOrDefault(p => p.SteamId == sid);

        /// <summary>
        /// Fallback order: the snapshot name, then a non-empty cached name, then the id itself if
        /// it has at most 6 characters, otherwise "…" plus its last 6; "abcdefghij" gives
        /// "…efghij".
        /// </summary>
        internal string Name(string sid)
        {
            string name = Spieler(sid)?.Name;
            if (name == null)
            {
                if (!zustand.namenCache.TryGetValue(sid, out string gecacht) || gecacht.Length <= 0)
                    return sid.Length <= 6 ? sid : "…" + sid[^6..];
                name = gecacht;
            }
            return name;
        }

        internal string Untertitel(string sid)
        {
            var p = Spieler(sid);
            if (p is null) return "";
            // With a dino name, RealName and then DiscordName are tried; otherwise only
            // DiscordName. The subtitle is blank when it equals the shown name.
            string zweit = p.HasDinoName ? p.RealName ?? p.DiscordName ?? "" : p.DiscordName ?? "";
            return zweit == p.Name ? "" : zweit;
        }

        internal (string, string, string) Eintrag(string n) => (n, Name(n), Untertitel(n));

        /// <summary>
        /// Colour priority: a team member who is off duty gets the Phoenix colour; a non-team
        /// player with a tier gets its rank colour. After that comes RoleColor as a positive number
        /// or as a hex string with an optional '#'. Anything else gives null, including a team
        /// member on duty without a usable role colour.
        /// </summary>
        internal Color4? Farbe(string nick)
        {
            var p = snap.Players.FirstOrDefault(pp => pp.SteamId == nick);
            if (p is not null && p.Team && !p.OnDuty)
                return Theme.PhoenixFarbe;
            if (p is not null && !p.Team && p.Tier is { Length: > 0 })
                return Theme.RangFarbe(p.Tier);
            if (p?.RoleColor is { ValueKind: JsonValueKind.Number } zahl && zahl.TryGetInt64(out long wert) && wert > 0)
                return Theme.FromHex((uint)wert, 1f);
            if (p?.RoleColor is { ValueKind: JsonValueKind.String } text
                && uint.TryParse((text.GetString() ?? "").TrimStart('#'), NumberStyles.HexNumber, null, out uint hex))
                return Theme.FromHex(hex, 1f);
            return null;
        }

        internal string SprecherName(string nick)
        {
            var p = snap.Players.FirstOrDefault(pp => pp.SteamId == nick);
            if (p is null)
            {
                if (!zustand.namenCache.TryGetValue(nick, out string gecacht) || gecacht.Length <= 0)
                    return nick.Length <= 6 ? nick : I18n.T("voice.spieler") + " …" + nick[^4..];
                return gecacht;
            }
            // Without a dino name the Discord name is preferred when it is present.
            if (!p.HasDinoName && !string.IsNullOrEmpty(p.DiscordName))
                return p.DiscordName;
            return p.Name;
        }

        internal string SprecherInfo(string nick)
        {
            var p = snap.Players.FirstOrDefault(pp => pp.SteamId == nick);
            if (p is null) return "";
            // Builds text such as "· <short dino> · 12 m"; the distance is added only for other
            // players when the own player is in the snapshot, rounded to whole metres.
            string info = p.Dino.Length > 0 ? "· " + DinoBild.Kurz(p.Dino) : "";
            var ich = snap.Me;
            if (ich is not null && !p.IsYou)
                info = info + (info.Length > 0 ? " " : "") + $"· {PositionsPoll.DistanceM(ich, p):0} m";
            return info;
        }

        internal void TokenAktualisieren(TokenRowButton r, string typ)
        {
            r.Count = zustand.inventory.Count(typ);
            r.CanUse = online;
        }

        internal void VitalAktualisieren(VitalRow r, float? frac, Color4 normal, string tokenTyp)
        {
            // Offline rows get no fraction. A null fraction does not match "< 0.3", so it keeps
            // the normal fill, while 0.25 switches to warn.
            r.Fraction = online ? frac : null;
            r.Fill = frac is < 0.3f ? warn : normal;
            if (tokenTyp != null)
            {
                r.Count = zustand.inventory.Count(tokenTyp);
                r.CanUse = online;
            }
        }

        internal void NaehrstoffAktualisieren(NutrientTile tile, float? frac, string typ)
        {
            tile.Fraction = online ? frac : null;
            tile.Count = zustand.inventory.Count(typ);
            tile.CanUse = online;
        }

        internal PrimeList.Zeile PrimeZeile((bool, int) x)
        {
            var (erledigt, index) = x;
            // laufend counts every row built, done or not, and numbers the fallback labels.
            // Progress is looked up only for rows not yet done, under the 1-based index as a
            // string (index 0 looks up "1").
            laufend++;
            string stand = !erledigt && dd.PrimeProgress.TryGetValue((index + 1).ToString(), out var fortschritt)
                ? $"{fortschritt.Done}/{fortschritt.Need}"
                : null;
            string label = zustand.primeLabels.Label(index);
            return new PrimeList.Zeile(erledigt, label.Length > 0 ? label : $"{I18n.T("dino.condition")} {laufend}", stand, false);
        }
    }
}
