using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Die Timer als Pillen: Wachstums-Effekte (Stop/Boost) und der Neustart-Countdown; Abgelaufenes fällt weg.</summary>
    private static List<TimerPille> TimerPillenAus(TimerData t, long jetzt)
    {
        var pillen = new List<TimerPille>();
        // Only growth effects whose end still lies in the future become pills, so expired ones
        // disappear without being removed from the data.
        foreach (var g in t.Grow.Where(g => g.EndeMs > jetzt))
        {
            bool stop = g.Kind == "stop";
            pillen.Add(new TimerPille(stop ? "⏸" : "⏫", stop ? TimerPillen.Eis : TimerPillen.Gruen,
                stop ? string.Format(I18n.T("timer.stop"), g.TargetPct) : I18n.T("timer.boost"),
                string.Format(I18n.T("timer.dino"), g.DinoName.Length > 0 ? g.DinoName : g.Species), TimerPillen.Uhr(g.EndeMs - jetzt)));
        }
        if (t.RestartAtMs > jetzt)
        {
            long rest = t.RestartAtMs - jetzt;
            // Under ten minutes (600000 ms) the pill is marked hot, and the clock time of the
            // restart is replaced by the "get out" text. For example, 540000 ms left counts as
            // soon.
            bool bald = rest < 10 * 60_000;
            pillen.Add(new TimerPille("⟳", TimerPillen.Rot, I18n.T("timer.restart"),
                bald ? I18n.T("timer.restartRaus")
                     : string.Format(I18n.T("timer.restartUm"), DateTimeOffset.FromUnixTimeMilliseconds(t.RestartAtMs).ToLocalTime().ToString("HH:mm")),
                TimerPillen.Uhr(rest), Heiss: bald));
        }
        return pillen;
    }

    private sealed partial class HudZustand
    {
        // ---- Profil ----
        internal readonly Column profilMitte = new() { Gap = 10 }, profilLinks = new() { Gap = 6 }, profilRechts = new() { Gap = 6 };
        /// <summary>
        /// This holds the last profile state tuple. ProfilFuellen runs again only when the tuple
        /// differs.
        /// </summary>
        internal object? profilStand;

        // ---- Postfach ----
        internal readonly Column pfListe = new() { Gap = 6 };
        internal readonly Row pfChips = new() { Gap = 6 };
        internal readonly Label pfZahlen = new("", FontRole.Small, TextRole.Muted);
        internal readonly Chip pfUngelesen = new("0");
        internal KleinKnopf pfLeerenBtn;
        internal long pfLeerenArm;
        /// <summary>
        /// The start value (-1, -1) never equals a real version pair, so the mailbox is filled the
        /// first time it is opened.
        /// </summary>
        internal (int, int) pfStand = (-1, -1);
        internal static readonly string[] pfKategorien = { "alle", "support", "quest", "event", "perk", "reward", "system" };

        /// <summary>Je Frame: die immer sichtbaren Teile des HUD aus ihren Diensten, sichtbar wie die Einstellungen sagen.</summary>
        internal void HudLeisteAktualisieren(PollSnapshot snap)
        {
            // This is Unix milliseconds in UTC, the same unit as the timer end times it is
            // compared against.
            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var p = profil.State;
            var s = serverSvc.State;

            // Kopf-Insel: Server, nächstes Event; die Voice-Anzeige füllt der Voice-Teil
            kopfInsel.Sichtbar = !window.ClickThrough;
            kopfInsel.Version = "v" + Updater.AktuelleVersion;
            kopfInsel.OnlineText = !s.Loaded ? "" : s.Up ? $"{s.Online}/{s.Max}" : I18n.T("profil.offline");
            // Running events come first, then the one starting earliest. With no events, the
            // fields stay empty.
            var ev = eventsSvc.Items.OrderByDescending(e => e.Running).ThenBy(e => e.StartsAt).FirstOrDefault();
            kopfInsel.EventTitel = ev?.Title ?? "";
            kopfInsel.EventLaeuft = ev?.Running ?? false;
            kopfInsel.EventZeit = ev is null ? "" : EventZeit(ev, ev.Running);

            // Kopfleiste: Profil
            kopfLeiste.Sichtbar = einst.KopfAn;
            kopfLeiste.Name = p.Name;
            kopfLeiste.Titel = snap.Me?.Title ?? "";
            // When no rank is set, the effective tier is shown instead, the same way as in
            // ProfilFuellen.
            kopfLeiste.Rang = p.Rank.Length > 0 ? p.Rank : p.EffectiveTier;
            kopfLeiste.Punkte = p.Points;
            kopfLeiste.Online = p.Loaded ? $"{I18n.FmtInt(p.Playtime)} h" : "";
            kopfLeiste.AvatarUrl = p.AvatarUrl;

            // Vital-Waben: Vitals + Hunger/Durst des Dinos
            var v = vitalsSvc.State;
            var d = dinoSvc.State;
            vitalWabe.Sichtbar = einst.WabenAn;
            vitalWabe.Hex = einst.WabenStil != "balken";
            vitalWabe.BlockStandard = einst.WabenBlock;
            vitalWabe.Anpassung = einst.Waben;
            vitalWabe.Hp = v.Health; vitalWabe.HpCur = v.HealthCur; vitalWabe.HpMax = v.HealthMax;
            vitalWabe.Stam = v.Stamina; vitalWabe.StamCur = v.StaminaCur; vitalWabe.StamMax = v.StaminaMax;
            vitalWabe.Blut = v.Blood; vitalWabe.BlutCur = v.BloodCur; vitalWabe.BlutMax = v.BloodMax;
            vitalWabe.Oxy = v.Oxygen; vitalWabe.OxyCur = v.OxygenCur; vitalWabe.OxyMax = v.OxygenMax;
            vitalWabe.Grow = v.Grow; vitalWabe.Carbs = v.Carbs; vitalWabe.Protein = v.Protein; vitalWabe.Lipid = v.Lipid;
            vitalWabe.Hunger = d.Hunger; vitalWabe.HungerCur = d.HungerCur; vitalWabe.HungerMax = d.HungerMax;
            vitalWabe.Durst = d.Thirst; vitalWabe.DurstCur = d.ThirstCur; vitalWabe.DurstMax = d.ThirstMax;

            timerPillen.Pillen = TimerPillenAus(timerSvc.State, jetzt);

            // The live voice state is used when voice exists. Otherwise the saved settings are
            // used, and the noclip lock is off.
            stummHinweis.TonStumm = voice?.TonStumm ?? einst.TonStumm;
            stummHinweis.MikroStumm = voice?.MikroStumm ?? einst.MikroStumm;
            stummHinweis.NoclipSperre = voice?.NoclipSperre ?? false;

            // The profile and the mailbox are refilled only while their dock is active. A change
            // while closed is caught on the next frame with that dock open.
            if (dock.Active == "profil")
            {
                // The tuple elements are compared with their own Equals, so replacing any of these
                // objects refills the profile. Without counts from the server, the poll snapshot
                // enters the tuple, because the counts are then computed from its players.
                var stand = (p, activitySvc.Items, s, dinoLimitsSvc.Limits, dinoLimitsSvc.Counts ?? (object)snap);
                if (!stand.Equals(profilStand)) { profilStand = stand; ProfilFuellen(snap); }
            }
            pfUngelesen.Text = postfach.Ungelesen.ToString();
            // The mailbox version and the filter version are compared as a pair. A new note or a
            // filter change each cause a refill.
            if (dock.Active == "postfach" && (postfach.Version, pfFilterVersion) != pfStand)
            {
                pfStand = (postfach.Version, pfFilterVersion);
                PostfachFuellen();
            }
        }

        /// <summary>Das Profil: Mitte (Konto, Punkte, Server), links die letzte Aktivität, rechts die Dino-Limits.</summary>
        internal Widget ProfilBauen()
        {
            linksBtn = new Button("", ProfilLinksUmschalten);
            rechtsBtn = new Button("", ProfilRechtsUmschalten);
            profilGruppe = new PanelGruppe(new PanelFrame(I18n.T("profil.activity"), profilLinks),
                new PanelFrame(I18n.T("dock.profil"), profilMitte), new PanelFrame(I18n.T("profil.dinoLimits"), profilRechts))
            {
                LinksAn = einst.ProfilLinksAn,
                RechtsAn = einst.ProfilRechtsAn,
            };
            linksBtn.Text = I18n.T(profilGruppe.LinksAn ? "profil.linksWeg" : "profil.linksZeigen");
            rechtsBtn.Text = I18n.T(profilGruppe.RechtsAn ? "profil.rechtsWeg" : "profil.rechtsZeigen");
            return profilGruppe;
        }

        internal void ProfilFuellen(PollSnapshot snap)
        {
            var p = profil.State;
            var s = serverSvc.State;
            profilMitte.Children.Clear();
            profilMitte.Add(new Label(p.Loaded ? p.Name : I18n.T("feed.loading"), FontRole.Title));
            profilMitte.Add(new Label($"{I18n.T("profil.rank")}: {(p.Rank.Length > 0 ? p.Rank : p.EffectiveTier)}"
                + (p.SubTier.Length > 0 ? $"  ·  {I18n.T("profil.sub")}: {p.SubTier}" : ""), FontRole.Small, TextRole.Muted));
            profilMitte.Add(new Row { Gap = 10 }.Has(
                new StatTile(I18n.FmtInt(p.Points), I18n.T("profil.points")),
                new StatTile($"{I18n.FmtInt(p.Playtime)} h", I18n.T("profil.playtime")),
                new StatTile(!s.Loaded ? "—" : s.Up ? $"{s.Online}/{s.Max}" : I18n.T("profil.offline"), I18n.T("profil.server"))));
            if (p.Limits is { } l)
            {
                profilMitte.Add(new Label(I18n.T("profil.konto"), FontRole.Body, TextRole.Accent));
                profilMitte.Add(new Label($"{I18n.T("profil.garage")}: {l.GarageSlots}  ·  {I18n.T("profil.quests")}: {l.QuestsPerDay}  ·  "
                    + $"{I18n.T("profil.markt")}: {l.MarketSlots}  ·  {I18n.T("profil.vorlagen")}: {l.SkinSlots}", FontRole.Small));
            }
            profilMitte.Add(new Row { Gap = 10 }.Has(linksBtn, rechtsBtn));

            profilLinks.Children.Clear();
            if (!activitySvc.Loaded) profilLinks.Add(new Label(I18n.T("feed.loading"), FontRole.Small, TextRole.Muted));
            else if (activitySvc.Items.Count == 0) profilLinks.Add(new Label(I18n.T("feed.empty"), FontRole.Small, TextRole.Muted));
            foreach (var a in activitySvc.Items)
                profilLinks.Add(new Label($"{(a.Delta >= 0 ? "+" : "")}{I18n.FmtInt(a.Delta)}  ·  {a.Reason}  ·  {a.At.ToLocalTime():dd.MM. HH:mm}",
                    FontRole.Small, a.Delta >= 0 ? TextRole.Good : TextRole.Bad));

            // Es zählen nur Dinos ab der Wachstums-Schwelle; ohne Zählung vom Server zählt das HUD die Spieler im Poll
            var zaehl = dinoLimitsSvc.Counts?.ToDictionary(k => k.Key, k => k.Value)
                ?? snap.Players.Where(SpielerIstWachsen).GroupBy(x => DinoBild.Kurz(x.Dino)).ToDictionary(g => g.Key, g => g.Count());
            profilRechts.Children.Clear();
            profilRechts.Add(new Label(I18n.T("profil.dinoLimitsHint"), FontRole.Small, TextRole.Muted));
            // The species order comes from Species when the server sends one, otherwise from the
            // keys of Limits. Disabled species are dimmed before the warning check.
            foreach (var art in dinoLimitsSvc.Species.Count > 0 ? dinoLimitsSvc.Species : dinoLimitsSvc.Limits.Keys)
                profilRechts.Add(new Label(LimitText(art, zaehl), FontRole.Small,
                    dinoLimitsSvc.Disabled.Contains(art) ? TextRole.Muted
                    : zaehl.GetValueOrDefault(art) >= dinoLimitsSvc.Limits.GetValueOrDefault(art) ? TextRole.Warn : TextRole.Normal));
        }

        /// <summary>Das Postfach: Filter-Pillen, Zähler, gelesen/leeren, die Notizen nach Tagen.</summary>
        internal Widget PostfachBauen()
        {
            pfLeerenBtn = new KleinKnopf(I18n.T("postfach.clear"), PostfachLeeren, gefaehrlich: true);
            var body = new Column { Gap = 10 };
            body.Add(pfChips);
            body.Add(new Row { Gap = 10 }.Has(pfZahlen, new KleinKnopf(I18n.T("postfach.readAll"), postfach.AlleGelesen), pfLeerenBtn));
            body.Add(pfListe);
            body.Add(new Label(I18n.T("postfach.localHint"), FontRole.Small, TextRole.Muted));
            return new PanelFrame(I18n.T("dock.postfach"), body) { KopfRechts = pfUngelesen };
        }

        internal void PostfachFuellen()
        {
            pfChips.Children.Clear();
            foreach (var k in pfKategorien)
                pfChips.Add(new Chip(I18n.T(k == "alle" ? "filter.alle" : "feed.cat." + k), new PilzfilterWahl { k = k, zustand = this }.Waehlen)
                    { Selected = pfFilter == k });
            // The known categories are all filter keys except "alle" and "system". They are passed
            // to PasstPostfach.
            var bekannt = new HashSet<string>(pfKategorien.Where(k => k is not ("alle" or "system")));
            var liste = postfach.Items.Where(n => PasstPostfach(n, bekannt)).OrderByDescending(n => n.Ts).ToList();
            pfZahlen.Text = $"{postfach.Items.Count} {I18n.T("postfach.count")}  ·  {postfach.Ungelesen} {I18n.T("postfach.unread")}";
            pfListe.Children.Clear();
            if (liste.Count == 0) pfListe.Add(new Label(I18n.T("feed.empty"), FontRole.Small, TextRole.Muted));
            var heute = DateTime.Now.Date;
            // Notes are already sorted newest first, and GroupBy keeps the order of first
            // appearance, so days also run newest first. Grouping uses the local date.
            foreach (var tag in liste.GroupBy(n => DateTimeOffset.FromUnixTimeMilliseconds(n.Ts).ToLocalTime().Date))
            {
                // Today and yesterday get their own labels, and older days show as dd.MM.yyyy.
                pfListe.Add(new Label(tag.Key == heute ? I18n.T("postfach.heute") : tag.Key == heute.AddDays(-1) ? I18n.T("postfach.gestern")
                    : tag.Key.ToString("dd.MM.yyyy"), FontRole.Small, TextRole.Accent));
                foreach (var n in tag)
                {
                    var zeile = new Row { Gap = 8 }.Has(
                        new Label(DateTimeOffset.FromUnixTimeMilliseconds(n.Ts).ToLocalTime().ToString("HH:mm"), FontRole.Small, TextRole.Muted),
                        new Label(n.Text, FontRole.Body, n.Read ? TextRole.Muted : TextRole.Normal));
                    if (!n.Read) zeile.Add(new Label(I18n.T("postfach.neu"), FontRole.Small, TextRole.Accent));
                    pfListe.Add(zeile);
                }
            }
        }

        /// <summary>
        /// Clearing takes two clicks. The first arms the button and shows the "sure?" text. A
        /// second click within 2500 ms clears the mailbox and disarms the button. A later click
        /// arms it again.
        /// </summary>
        internal void PostfachLeeren()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - pfLeerenArm < 2500L)
            {
                pfLeerenArm = 0L;
                pfLeerenBtn.Text = I18n.T("postfach.clear");
                postfach.Leeren();
            }
            else
            {
                pfLeerenArm = now;
                pfLeerenBtn.Text = I18n.T("postfach.sure");
            }
        }
    }
}
