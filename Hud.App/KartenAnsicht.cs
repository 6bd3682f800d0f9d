/*
 * Feeds the map dock target, and the always-visible minimap and compass, from the latest poll
 * snapshot and the current calibration. KarteBauen runs once: it wires the map view's callbacks
 * and builds the teleport confirm widgets. KarteAktualisieren runs every frame. It maps zones
 * again only when their list instance or the calibration changes, updates the minimap and compass
 * in all cases, and fills the map, teleport list and player list only while the map is the active
 * target. The right-hand column is rebuilt only when a signature string changes. Setzen arms a
 * place mode, and the next map click places a waypoint or marker and then clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Die Karte (Dock-Ziel „map“): links die Teleports (wählen, bestätigen: TeleportBestaetigen/TeleportAbbrechen, Karte: TeleportAuswaehlen), rechts unten
    /// Spieler, Zonen, Wegpunkte und Marker. Je Frame werden Karte, Minimap und Kompass aus Poll und Kalibrierung gefüttert.</summary>
    private sealed partial class HudZustand
    {
        internal ZonenService zonenSvc;
        internal RevierWache revierWache;
        internal readonly KursFallback kursFallback = new();
        internal readonly Column tpListe = new() { Gap = 6 }, karteRechts = new() { Gap = 6 };
        readonly Column spielerListe = new() { Gap = 2 };
        /// <summary>
        /// Each row keeps the time it was built. The remaining cooldown is the teleport's
        /// CooldownMs minus the time elapsed since then, floored at zero.
        /// </summary>
        readonly List<(TeleportRow Zeile, Teleport Tp, long Wann)> tpZeilen = new();
        static readonly string[] MarkerIcons = { "spark", "flag", "paw", "skull", "droplet" };
        Label tpPunkte, tpFrage, tpLeer;
        Row tpBestaetigen;
        /// <summary>
        /// The teleport list instance the rows were built from. It is compared by reference to
        /// detect a new list.
        /// </summary>
        IReadOnlyList<Teleport>? tpGezeigt;
        string? setzen;              // „wp“ oder „mk“: der nächste Klick auf die Karte setzt ihn
        /// <summary>
        /// Last signature of waypoints, markers, hidden zones, place mode, icon choice and zone
        /// types; KarteRechtsBauen runs only when it differs.
        /// </summary>
        string karteSig = "";
        /// <summary>
        /// True while the map is open and the own position is known. It lets the map centre on the
        /// player once when it opens.
        /// </summary>
        bool karteOffen;

        internal PanelFrame KarteBauen()
        {
            // The guard is created here, so KarteBauen has to run before KarteAktualisieren calls
            // revierWache.Update.
            revierWache = new RevierWache(toastCenter);
            mapView.WorldToNorm = WeltZuNorm;
            mapView.TeleportClicked = TeleportAuswaehlen;
            mapView.MapClicked = KarteGeklickt;
            // Hidden zone types are copied from the settings into a new set, and the minimap is
            // given that same set instance.
            mapView.ZonenAus = new HashSet<string>(einst.ZonenAus);
            minimap.ZonenAus = mapView.ZonenAus;
            tpPunkte = new Label("", FontRole.UiBold, TextRole.Normal);
            tpFrage = new Label("", FontRole.Small, TextRole.Muted);
            tpLeer = new Label(I18n.T("map.tpNone"), FontRole.Small, TextRole.Muted);
            tpBestaetigen = new Row { Gap = 8 }.Has(new Button(I18n.T("map.tpGo"), TeleportBestaetigen, primary: true), new Button(I18n.T("map.tpCancel"), TeleportAbbrechen));
            // The panel holds only the stage. The teleport list and right-hand column live inside
            // buehne, which Aufbauen creates before PanelsBauen calls this.
            return new PanelFrame(I18n.T("dock.map"), new Column().Add(buehne));
        }

        /// <summary>Setzt im Setzen-Modus einen Wegpunkt oder Marker an die geklickte Stelle (Weltkoordinaten).</summary>
        void KarteGeklickt(float nx, float ny)
        {
            // Converts the normalized click position into world coordinates through the current
            // calibration.
            var (wx, wy) = calSvc.Cal.NormToWorld(nx, ny);
            if (setzen == "wp")
            {
                // The id is the current Unix time in milliseconds. The bumped version makes the
                // right-hand column show the new entry.
                wpListe.Add(($"wp{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", wx, wy));
                wpVersion++;
            }
            else if (setzen == "mk" && !markerStore.Add(mkIconWahl.Length > 0 ? mkIconWahl : "spark",
                         $"{I18n.T("map.mkName")} {markerStore.Items.Count + 1}", wx, wy))
                toastCenter.Push(I18n.T("map.mkFull"), ToastLevel.Warn, "marker");
            // Place mode ends after every click, whether or not anything was placed, including
            // when the marker store was full.
            Setzen(null);
        }

        void Setzen(string? was)
        {
            setzen = was;
            // The map view's PlaceMode mirrors whether a waypoint or marker is waiting to be
            // placed.
            mapView.PlaceMode = was is not null;
        }

        void AufMichZentrieren()
        {
            // Without an own position this does nothing.
            if (poll.State.Me is { } me) mapView.CenterOn(WeltZuNorm(me.X, me.Y).Item1, WeltZuNorm(me.X, me.Y).Item2);
        }

        /// <summary>Je Frame: Reviere, Minimap und Kompass immer; die Karte nur, solange sie offen ist.</summary>
        internal void KarteAktualisieren(PollSnapshot snap)
        {
            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var me = snap.Me;
            // Yaw stays 0 when there is no own dino; otherwise kursFallback derives it from
            // heading, position and the current time.
            float yaw = me is null ? 0 : kursFallback.Yaw(me.Heading, me.X, me.Y, jetzt);
            // Zones are mapped again only when the service hands out a new list instance or the
            // calibration differs from the last one used. Both the map and the minimap get the
            // same mapped list.
            if (!ReferenceEquals(zonenSvc.Zonen, lastZones) || lastCal != calSvc.Cal)
            {
                lastZones = zonenSvc.Zonen;
                lastCal = calSvc.Cal;
                var zonen = lastZones.Select(ZoneAbbilden).ToList();
                mapView.SetZones(ctx, zonen);
                minimap.SetZones(ctx, zonen);
            }
            // Nur fremde Reviere melden: erst wenn das eigene Rudel bekannt ist
            if (rudelSvc.State.Loaded) revierWache.Update(me, lastZones, reviereSvc.ByZone, rudelSvc.State.Name, jetzt);

            (float, float)? wp = wpListe.Count > 0 ? (wpListe[^1].Item2, wpListe[^1].Item3) : null;
            // These settings are copied every frame, so a change on the settings page shows on the
            // minimap in the next frame.
            minimap.Sichtbar = einst.MinimapAn;
            minimap.Size = einst.MinimapGroesse;
            minimap.RangeM = einst.MinimapReichweite;
            minimap.NordFest = einst.MinimapStil == "nordfest";
            minimap.Rund = einst.MinimapRund;
            minimap.Radar = einst.MinimapRadar;
            minimap.MeinPfeil = Theme.FromHex(einst.PfeilFarbe ?? 0xFFFFFF);
            // The length of the calibration's (A, C) column gives normalized units per world unit,
            // and multiplying by units per metre gives units per metre. For example, A 3e-5 and C
            // 4e-5 give a length of 5e-5.
            minimap.NormProMeter = (float)Math.Sqrt(calSvc.Cal.A * calSvc.Cal.A + calSvc.Cal.C * calSvc.Cal.C) * PositionsPoll.EinheitenJeMeter;
            minimap.Waypoint = wp is { } w0 ? WeltZuNorm(w0.Item1, w0.Item2) : null;
            kompass.Sichtbar = einst.KompassAn;
            // Cleared each frame, so the compass shows no bearing when there is no waypoint or no
            // own position.
            kompass.WpBearingDeg = null;
            if (me is not null)
            {
                (minimap.MeNx, minimap.MeNy) = WeltZuNorm(me.X, me.Y);
                minimap.MeHeadingDeg = kompass.HeadingDeg = HeadingWinkel(yaw);
                minimap.Andere = snap.Others.Where(o => InGruppe(me, o)).Select(o => MiniAnderer(me, o)).ToList();
                if (wp is { } w)
                {
                    // The bearing uses atan2 of the world delta, turned into degrees and passed
                    // through the same HeadingWinkel as the yaw. The distance is the Euclidean
                    // world distance in metres; for example, a delta of (300, 400) gives 500 units
                    // before dividing.
                    kompass.WpBearingDeg = HeadingWinkel(MathF.Atan2(w.Item2 - me.Y, w.Item1 - me.X) * 180f / MathF.PI);
                    kompass.WpDistM = MathF.Sqrt((w.Item1 - me.X) * (w.Item1 - me.X) + (w.Item2 - me.Y) * (w.Item2 - me.Y)) / PositionsPoll.EinheitenJeMeter;
                }
            }

            // Everything below runs only for the open map. Clearing karteOffen here makes the next
            // opening centre on the player again.
            if (dock.Active != "map")
            {
                karteOffen = false;
                return;
            }
            // The map centres only on the first open frame that has a position. If the position is
            // missing, karteOffen stays false and the centring is retried when it arrives.
            if (!karteOffen && me is not null) AufMichZentrieren();
            karteOffen = me is not null;
            mapView.MeinPfeil = einst.PfeilFarbe is { } pf ? Theme.FromHex(pf) : null;
            mapView.Players = snap.Players.Where(p => IstGruppenMitglied(p, snap)).Select(p => KartenSpieler(p, snap, yaw)).ToList();
            mapView.Teleports = teleportSvc.List.Select(TeleportAbbilden).ToList();
            mapView.Waypoints = wpListe.Select(WegpunktAbbilden).ToList();
            mapView.Markers = markerStore.Items.Select(MarkerAbbilden).ToList();
            mapView.SelectedId = tpAuswahl;

            // Teleports: Zeilen neu, wenn die Liste neu kam; Auswahl, Restsperre und Hover je Frame
            if (!ReferenceEquals(tpGezeigt, teleportSvc.List))
            {
                // The rows are rebuilt only for a new list instance, so their build times, and
                // with them the cooldown countdowns, start from when the list arrived.
                tpGezeigt = teleportSvc.List;
                tpZeilen.Clear();
                foreach (var tp in tpGezeigt)
                {
                    var t = tp;
                    tpZeilen.Add((new TeleportRow
                    {
                        Name = tp.PatenReturn ? I18n.T("map.tpReturnName") : tp.Name, Price = tp.Price, Water = tp.Water,
                        PatenReturn = tp.PatenReturn, CanUse = tp.CanUse, Clicked = () => WaehleTeleport(t),
                    }, tp, jetzt));
                }
            }
            // This is null when tpAuswahl is empty or no longer in the current list, and then the
            // confirm question is not shown.
            var gewaehlt = tpGezeigt.FirstOrDefault(t => t.Id == tpAuswahl);
            string? hover = null;
            foreach (var z in tpZeilen)
            {
                z.Zeile.Selected = gewaehlt is not null && IstGewaehlt(z, gewaehlt);
                // For example, a CooldownMs of 30000 on a list received 12000 ms ago shows 18000.
                // After 30000 ms it stays at 0.
                z.Zeile.CooldownMs = Math.Max(0, z.Tp.CooldownMs - (jetzt - z.Wann));
                z.Zeile.MapHover = mapView.HoverTeleportId == z.Tp.Id;
                // Hover is mirrored both ways: a hovered list row highlights its marker through
                // ExternalHoverId, and a hovered map marker marks its row through MapHover.
                if (z.Zeile.Hovered) hover = z.Tp.Id;
            }
            mapView.ExternalHoverId = hover;
            tpPunkte.Text = $"⚡ {I18n.FmtInt(teleportSvc.Points)}";
            // The column is refilled every frame: points first, then the question and buttons when
            // a teleport is selected, then the rows, then the empty label when there are no
            // teleports.
            tpListe.Children.Clear();
            tpListe.Add(tpPunkte);
            if (gewaehlt is not null)
            {
                tpFrage.Text = $"{I18n.T("map.tpConfirm")} {(gewaehlt.PatenReturn ? I18n.T("map.tpReturnName") : gewaehlt.Name)}";
                tpListe.Add(tpFrage).Add(tpBestaetigen);
            }
            foreach (var z in tpZeilen) tpListe.Add(z.Zeile);
            if (tpZeilen.Count == 0) tpListe.Add(tpLeer);

            // Spieler auf der Karte mit Namen (und Abstand)
            spielerListe.Children.Clear();
            foreach (var p in snap.Players.Where(p => IstGruppenMitglied(p, snap)))
                spielerListe.Add(new Label(me is null || p == me ? p.Name : $"{p.Name} · {PositionsPoll.DistanceM(me, p):0} m", FontRole.Small, TextRole.Normal));

            // Every input the right-hand column shows goes into this string, so a change to any of
            // them triggers one rebuild and an unchanged frame costs none.
            var sig = $"{wpVersion}|{markerStore.Version}|{string.Join(",", einst.ZonenAus)}|{setzen}|{mkIconWahl}|{string.Join(",", lastZones.Select(z => z.Type).Distinct())}";
            if (sig != karteSig)
            {
                karteSig = sig;
                KarteRechtsBauen();
            }
        }

        /// <summary>Rechts unten: auf mich zentrieren, Spieler, Zonen an/aus, Wegpunkte und Marker samt Entfernen.</summary>
        void KarteRechtsBauen()
        {
            // The column is rebuilt from scratch. The remove buttons capture ids rather than
            // indexes, so they stay correct after other entries are removed.
            karteRechts.Children.Clear();
            karteRechts.Add(new Button(I18n.T("map.aufMich"), AufMichZentrieren)).Add(spielerListe);
            karteRechts.Add(new Label(I18n.T("map.zonen"), FontRole.UiBold, TextRole.Normal));
            // One switch per distinct zone type. A switch starts on unless its type is in the
            // hidden list.
            foreach (var typ in lastZones!.Select(z => z.Type).Distinct())
            {
                var t = typ;
                karteRechts.Add(new Row { Gap = 8 }.Has(new Schalter(!einst.ZonenAus.Contains(t), an => SchalteZone(t, an)),
                    new Label(t, FontRole.Small, TextRole.Normal)));
            }
            karteRechts.Add(new KleinKnopf(I18n.T("map.alleZonenAn"), ZonenZuruecksetzen));

            karteRechts.Add(new Label(I18n.T("map.wp"), FontRole.UiBold, TextRole.Normal)).Add(new Button(I18n.T("map.wpSet"), () => Setzen("wp")));
            for (int i = 0; i < wpListe.Count; i++)
            {
                var id = wpListe[i].Item1;
                karteRechts.Add(new Row { Gap = 8 }.Has(new Label($"{I18n.T("map.wpName")} {i + 1}", FontRole.Small, TextRole.Normal),
                    new KleinKnopf("✕", () => EntferneWegpunkt(id), gefaehrlich: true)));
            }

            var icons = new Row { Gap = 4 };
            // An empty icon choice counts as "spark", the same default KarteGeklickt uses when it
            // places a marker.
            foreach (var ic in MarkerIcons)
                icons.Add(new Chip(ic, new IconWahl { icName = ic, zustand = this }.Waehlen) { Selected = ic == (mkIconWahl.Length > 0 ? mkIconWahl : "spark") });
            karteRechts.Add(new Label(I18n.T("map.mk"), FontRole.UiBold, TextRole.Normal)).Add(icons).Add(new Button(I18n.T("map.mkSet"), () => Setzen("mk")));
            foreach (var m in markerStore.Items)
            {
                var id = m.Id;
                karteRechts.Add(new Row { Gap = 8 }.Has(new Label(m.Label, FontRole.Small, TextRole.Normal),
                    new KleinKnopf("✕", () => EntferneMarker(id), gefaehrlich: true)));
            }
            // The hint appears while a placement is armed. Since setzen is part of the signature,
            // arming and placing both rebuild the column.
            if (setzen is not null) karteRechts.Add(new Label(I18n.T("map.place"), FontRole.Small, TextRole.Warn));
        }
    }
}
