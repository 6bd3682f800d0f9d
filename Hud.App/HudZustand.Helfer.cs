/*
 * Helpers for the HUD state: the InstaGrow dialog, the kill-report prompt, garage rows and
 * filters, group membership tests, map and minimap markers, and zone, teleport, waypoint and
 * marker edits. Most of them read or change fields that the class shares, such as dialogAktiv,
 * einst, garZeilen, wpListe and the map views. The InstaGrow dialog keeps its slot state in
 * locals, which the local functions ZeigeWahl and WaehleMutation capture; each click changes wahl
 * or aktiv and then redraws the chips and the table. MeldeKill opens the support ticket on a
 * background task and hands the result toast back through the uiAktionen queue.
 */
using System.Collections.Concurrent;
using Hud;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
    /// <summary>InstaGrow-Dialog — vier Chips, je eine Auswahl, mit Tabelle darunter.</summary>
    internal void OeffneInstaGrow(Dialog lade, InstaGrowAngebot? angebot, string fehler)
    {
        // If the loading dialog is no longer the active one, a newer dialog has replaced it or it
        // was closed, so a late reply must not open anything.
        if (!ReferenceEquals(dialogAktiv, lade)) return; // schon weg
        if (angebot is null)
        {
            DialogZu();
            toastCenter.Push("❌ " + fehler, ToastLevel.Error, null);
            return;
        }
        var wahl = new string?[4];
        // These are mutations already active in the Parent or Elder lists, leaving out empty
        // entries and "None". ZeigeWahl hides them from the table.
        var belegt = new HashSet<string>(dinoSvc.State.Mutations.Parent.Concat(dinoSvc.State.Mutations.Elder).Where(x => x.Length > 0 && x != "None"));
        var fest = new bool[4]; // definitiv belegte Felder — fix angezeigt
        var aktiv = -1;
        var slotChips = new Chip[4];
        Column tabelle = new() { Gap = 0 };
        List<(string? Wert, TabellenZeile Zeile)> zeilen = [];

        var inhalt = new Column { Gap = 10 };
        inhalt.Children.Add(new Label($"{angebot.Dino} · {I18n.T("insta.hint")}", FontRole.Small, TextRole.Muted));

        Row chips = new() { Gap = 8 };
        for (var i = 0; i < 4; i++)
        {
            var si = i;
            var gesperrt = si >= angebot.Selectable;
            // A slot at or past Selectable is locked and stays null, and a slot with a Base value
            // is fixed to that value. For example, with Selectable 2 and Base ["A", null, …], slot
            // 0 is fixed to A, slot 1 is open, and slots 2 and 3 are locked.
            if (gesperrt) wahl[si] = null; else if (angebot.Base[si] is { } x) { fest[si] = true; wahl[si] = x; }
            // The first open slot becomes active; in the example that is slot 1. If no slot is
            // open, aktiv stays -1 and the table shows only the keinSlot hint.
            if (aktiv < 0 && !gesperrt && !fest[si]) aktiv = si;
            // Chips for locked and fixed slots get no click handler, so they can't be made active.
            slotChips[si] = new Chip("", gesperrt || fest[si] ? null : () => { aktiv = si; ZeigeWahl(); });
            chips.Children.Add(slotChips[si]);
        }
        inhalt.Children.Add(chips);

        var weiblich = angebot.Gender.StartsWith("F", StringComparison.OrdinalIgnoreCase);
        var leer = new TabellenZeile(I18n.T("insta.leer"), I18n.T("insta.leerHint"), () => WaehleMutation(null));
        zeilen.Add((null, leer));
        foreach (var m in angebot.Catalog)
        {
            // Female-only mutations stay listed but are disabled unless the gender starts with
            // "F".
            var zeile = new TabellenZeile(m.Label + (m.NurWeiblich ? " ♀" : ""), m.Beschreibung, () => WaehleMutation(m.Value)) { Enabled = !m.NurWeiblich || weiblich };
            zeilen.Add((m.Value, zeile));
        }
        inhalt.Children.Add(new ScrollView(tabelle, 360) { BalkenAussen = true });

        // This has to run before the dialog is shown so the chip texts and table rows already
        // exist.
        ZeigeWahl();
        DialogZeigen(new Dialog(I18n.T("insta.titel"), inhalt,
            new Button(I18n.T("abbrechen"), DialogZu),
            new Button(I18n.T("insta.go"), () =>
            { DialogZu(); Schicke("insta_grow", null, [.. wahl]); }, true)) { Breite = 760 });

        void ZeigeWahl()
        {
            for (var i = 0; i < 4; i++)
            {
                var gesperrt = i >= angebot.Selectable;
                var w = wahl[i];
                var name = w is null ? I18n.T("insta.leer")
                    : angebot.Catalog.FirstOrDefault(m => m.Value == w)?.Label ?? w;
                slotChips[i].Text = gesperrt ? $"{i + 1} · {I18n.T("insta.prime")}" : fest[i] ? $"{i + 1} · {name} ✓" : $"{i + 1} · {name}";
                slotChips[i].Selected = i == aktiv;
            }
            tabelle.Children.Clear();
            if (aktiv < 0) { tabelle.Children.Add(new Label(I18n.T("insta.keinSlot"), FontRole.Small, TextRole.Muted)); return; }
            foreach (var (wert, zeile) in zeilen)
            {
                // A row without a value ("empty") is always listed; the checks below apply only to
                // real values.
                if (wert is not null && belegt.Contains(wert)) continue;             // anderweitig aktiv
                // A value already picked in another slot is hidden, but the active slot's own pick
                // stays visible and marked as selected.
                if (wert is not null && wert != wahl[aktiv] && wahl.Contains(wert)) continue; // schon woanders gewählt
                zeile.Selected = wert == wahl[aktiv];
                tabelle.Children.Add(zeile);
            }
        }
        void WaehleMutation(string? wert)
        {
            if (aktiv < 0) return;
            wahl[aktiv] = wert;
            // Clearing the same value from every other slot keeps each mutation in at most one
            // slot.
            if (wert is not null) for (var i = 0; i < 4; i++) if (i != aktiv && wahl[i] == wert) wahl[i] = null;
            ZeigeWahl();
        }
    }

    /// <summary>Kill melden — öffnet ein Support-Ticket der Kategorie <c>report</c> und meldet das Ergebnis als Toast.</summary>
    private void MeldeKill(string bericht, string ziel)
    {
        DialogZu();
        Task.Run(async () =>
        {
            var fehler = await supportSvc.Eroeffnen("report", bericht, ziel);
            uiAktionen.Enqueue(() => toastCenter.Push(fehler is null ? I18n.T("kill.gemeldet") : "❌ " + fehler,
                fehler is null ? ToastLevel.Success : ToastLevel.Error, null));
        });
    }

    /// <summary>Fragt nach, ob der Kill gemeldet werden soll.</summary>
    private void FrageKillMeldung(Column daten, Button meldenBtn)
    {
        var inhalt = new Column { Gap = 10 };
        inhalt.Children.Add(new Label(I18n.T("kill.frage"), FontRole.Body, TextRole.Normal));
        inhalt.Children.Add(daten);
        var knoepfe = new Row { Gap = 10 };
        knoepfe.Children.Add(meldenBtn);
        inhalt.Children.Add(knoepfe);
        DialogZeigen(new Dialog(I18n.T("kill.titel"), inhalt, new Button(I18n.T("kill.nein"), DialogZu)) { Breite = 480 });
    }

    /// <summary>Eine Zeile der Garage, samt laufendem Wachstums-Effekt.</summary>
    private GarageZeile GarageZeileFuer(GarageData gd, GarageSlotD slot)
    {
        // A custom name counts only if it exists and is not empty.
        var eigen = gd.Names.TryGetValue(slot.Id, out var n) && n.Length > 0 ? n : "";
        var zeile = new GarageZeile
        {
            Name = eigen.Length > 0 ? eigen + " · " + slot.Dino : gd.Name(slot),
            Sub = eigen.Length > 0 ? $"{slot.Grow * 100f:0} %" : $"{slot.Dino} · {slot.Grow * 100f:0} %",
            Elder = slot.IsElder,
            Prime = slot.IsPrime,
            BildUrl = DinoBild.Url(slot.Dino),
        };
        var effekt = slot.GrowEffects.FirstOrDefault();
        if (effekt is not null)
        {
            // Minutes are counted from the fetch time and rounded up, with negative values clamped
            // to 0. For example, EndeMs − FetchedAt = 90000 gives 1.5, which becomes 2.
            var minuten = (long)Math.Ceiling(Math.Max(0L, effekt.EndeMs - gd.FetchedAt) / 60000d);
            zeile.SchildBoost = effekt.Kind == "boost";
            zeile.Schild = zeile.SchildBoost
                ? string.Format(I18n.T("garage.effektBoost"), minuten)
                : string.Format(I18n.T("garage.effektStop"), effekt.TargetPct, minuten);
        }
        // The id is copied to a local so the click handler captures only that value and not the
        // slot object.
        var id = slot.Id;
        zeile.Clicked = () => garAuswahl = id;
        // The row is registered together with its slot so later code can map rows back to their
        // slots.
        garZeilen.Add((zeile, slot));
        return zeile;
    }

    /// <summary>Vitalbalken des gewählten Garagen-Slots; ohne Auswahl leer.</summary>
    private void ZeigeVital(VitalBar bar, float? wert, GarageSlotD? garSel)
    {
        // Without a selected slot the bar shows no fraction and the text falls back to "—".
        bar.Fraction = garSel is null ? null : wert;
        bar.ValueText = garSel is not null && wert is { } w ? $"{w * 100f:0} %" : "—";
    }

    /// <summary>Restzeit in ms; Werte bis 3600 gelten als Sekunden.</summary>
    private long RestMs(long roh, long garNow, GarageData gd) =>
        roh > 0 ? Math.Max(0L, (roh > 3600 ? roh : roh * 1000) - (garNow - gd.FetchedAt)) : 0;

    /// <summary>Der eigene Spieler oder ein Mitglied der eigenen Gruppe.</summary>
    private bool IstGruppenMitglied(PollPlayer p, PollSnapshot snap)
    {
        var ich = p.IsYou || snap.Me is not null && p.SteamId == snap.Me.SteamId;
        // If p is the player, the result is true. If the snapshot has no Me, no group check is
        // possible and the result is false.
        if (ich || snap.Me is not { } me) return ich;
        return InGruppe(me, p);
    }

    private bool InGruppe(PollPlayer me, PollPlayer o)
    {
        // An admin pawn counts as a group member only when the player is on the team.
        if (AdminPawn.Ist(o) && !me.Team) return false;
        // Either a matching non-empty GroupId or a matching non-empty Ovgroup is enough.
        var gleich = me.GroupId is { Length: > 0 } gruppe && o.GroupId == gruppe
            || me.Ovgroup is { Length: > 0 } ov && o.Ovgroup == ov;
        // A GruppenReichweite of zero or less disables the distance limit.
        return gleich && (einst.GruppenReichweite <= 0 || PositionsPoll.DistanceM(me, o) <= einst.GruppenReichweite);
    }

    /// <summary>
    /// Only the Id is compared, so two Teleport instances with the same Id count as the same
    /// choice.
    /// </summary>
    private bool IstGewaehlt((TeleportRow Zeile, Teleport Tp, long Wann) z, Teleport gewaehlt) => z.Tp.Id == gewaehlt.Id;

    /// <summary>
    /// An empty query matches everyone; otherwise name or id must contain it, ignoring case.
    /// </summary>
    private bool PasstSpieler((string, string Name, string Id) z, string spielerQ) =>
        spielerQ.Length == 0 || z.Name.Contains(spielerQ, StringComparison.OrdinalIgnoreCase) || z.Id.Contains(spielerQ, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing keys count as 0, which gives for example "Rex:3/0" when no limit is known.
    /// </summary>
    private string LimitText(string art, Dictionary<string, int> zaehl) =>
        $"{art}:{zaehl.GetValueOrDefault(art)}/{dinoLimitsSvc.Limits.GetValueOrDefault(art)}";

    private void SpielerLautstaerkeGeaendert(Label wert, string sid3, float v)
    {
        wert.Text = $"{v:0} %";
        // The slider is in percent, but settings and voice store a fraction, so 80 is stored as
        // 0.8.
        einst.VoiceSpieler[sid3] = v / 100f;
        // The flag only marks the settings as changed; nothing is saved here.
        einstDirty = true;
        voice?.SetzeSpielerLautstaerke(sid3, v / 100f);
    }

    /// <summary>Postfach-Filter: „alle“, „system“ (unbekannte Kategorien) oder genau eine Kategorie.</summary>
    private bool PasstPostfach(Postfach.Note n, HashSet<string> bekannt) =>
        pfFilter == "alle" || (pfFilter == "system" ? !bekannt.Contains(n.Cat) : n.Cat == pfFilter);

    private bool PasstGarage(GarageSlotD s, string q, GarageData gd)
    {
        var art = DinoBild.Kurz(s.Dino);
        // Species and diet filters apply first, and an empty filter string disables that filter.
        if (garArt.Length > 0 && !art.Equals(garArt, StringComparison.OrdinalIgnoreCase)) return false;
        if (garDiet.Length > 0 && DinoDiaet.Von(s.Dino) != garDiet) return false;
        if (q.Length == 0) return true;
        // The query is matched against the short species name or the slot's display name.
        return art.Contains(q, StringComparison.OrdinalIgnoreCase) || gd.Name(s).Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private MapPlayer KartenSpieler(PollPlayer p, PollSnapshot snap, float meinYaw)
    {
        var ich = p.IsYou || snap.Me is not null && p.SteamId == snap.Me.SteamId;
        // The player's own marker uses the local yaw instead of the reported heading. The last
        // flag is set only for team members who are on duty.
        return new MapPlayer(p.X, p.Y, HeadingWinkel(ich ? meinYaw : p.Heading), p.Name, ich, p.Team && p.OnDuty);
    }

    private MiniOther MiniAnderer(PollPlayer me, PollPlayer o)
    {
        var (x, y) = calSvc.Cal.WorldToNorm(o.X, o.Y);
        return new MiniOther(x, y, HeadingWinkel(o.Heading), true, PositionsPoll.DistanceM(me, o), o.Team && o.OnDuty);
    }

    private void SchalteZone(string zone, bool an)
    {
        // Switching a zone on removes it from the off list. Switching it off adds it only once.
        if (an) einst.ZonenAus.Remove(zone);
        else if (!einst.ZonenAus.Contains(zone)) einst.ZonenAus.Add(zone);
        einst.Speichern();
        // The map gets a fresh set copied from the list, and the minimap shares that same set
        // instance.
        mapView.ZonenAus = new HashSet<string>(einst.ZonenAus);
        minimap.ZonenAus = mapView.ZonenAus;
    }

    private void WaehleTeleport(Teleport tp)
    {
        tpAuswahl = tp.Id;
        var (x, y) = calSvc.Cal.WorldToNorm(tp.X, tp.Y);
        mapView.CenterOn(x, y);
    }

    private void EntferneWegpunkt(string id)
    {
        wpListe.RemoveAll(x => x.Item1 == id);
        // Bumping the version lets code that watches wpListe notice the removal.
        wpVersion++;
    }

    private void EntferneMarker(string id) => markerStore.Remove(id);
    }
}
