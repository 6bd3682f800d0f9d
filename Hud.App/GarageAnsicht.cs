/*
 * Builds the garage panel once and refreshes it every frame. GarageListe rebuilds the slot rows
 * from the garage service's state and the current filters. It stores the state object it used and
 * a filter signature. GarageAktualisieren compares both each frame and rebuilds only when the
 * state object was replaced or a filter changed. It then updates selection marks, the chosen
 * slot's bars, the name box, cooldown buttons and sell rules. Sperre formats a remaining cooldown
 * onto a button and locks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Die Garage (Dock-Ziel „garage“): Filter, Slot-Liste, Werte des gewählten Slots und seine Aktionen.
    /// Die Knöpfe rufen die Garagen-Handler (GarageArtFilterOeffnen…GarageAbrufen, GarageVerkaufen); Ergebnisse kommen über garErgebnisse als Toast.</summary>
    private sealed partial class HudZustand
    {
        TextBox garSuche, garName;
        Button garArtBtn, garParkBtn, garUnparkBtn, garSwapBtn, garRenameBtn;
        Wahl garAnsicht;
        Label garZahl, garTitel, garNameHinweis, garSellHinweis;
        /// <summary>
        /// Each diet chip paired with its filter key, where "" means no diet filter.
        /// </summary>
        readonly List<(string, Chip)> garDiaetChips = new();
        /// <summary>
        /// Each bar with the function that reads its value from a slot.
        /// </summary>
        readonly List<(VitalBar, Func<GarageSlotD, float>)> garVitals = new();
        GarageUmbenennen garUmbenennen;
        /// <summary>
        /// The state object the list was last built from, compared by reference.
        /// </summary>
        GarageData? garGezeigt;
        /// <summary>
        /// garSig is the filter signature of the last build. garNameFuer is the slot id whose name
        /// was last written into the name box.
        /// </summary>
        string garSig = "", garNameFuer = "";

        internal PanelFrame GarageBauen()
        {
            garSuche = new TextBox { Platzhalter = I18n.T("garage.suche"), Width = 260 };
            garArtBtn = new Button(I18n.T("markt.alleArten"), GarageArtFilterOeffnen);
            garAnsicht = new Wahl(new[] { I18n.T("garage.ansicht.liste"), I18n.T("garage.ansicht.art") }, 0, GarageAnsichtWaehlen);
            var filter = new Row { Gap = 8 }.Has(garSuche, garArtBtn);
            foreach (var d in new[] { "", "carni", "herbi", "both" })
            {
                var chip = new Chip(DinoDiaet.Label(d), new DiaetWahl { dd = d, zustand = this }.Waehlen);
                garDiaetChips.Add((d, chip));
                filter.Add(chip);
            }
            filter.Add(garAnsicht).Add(new Button("↻", GarageNeuLaden));

            garTitel = new Label(I18n.T("garage.waehle"), FontRole.Body, TextRole.Normal);
            var detail = new Column { Gap = 5 }.Add(garTitel);
            // Each entry holds the label key, the slot field and the bar colour.
            foreach (var (key, wert, farbe) in new (string, Func<GarageSlotD, float>, uint)[]
            {
                ("dino.hp", s => s.Health, 0x4ADE80), ("dino.blood", s => s.Blood, 0xC96BB8), ("dino.stamina", s => s.Stamina, 0x5FD4C8),
                ("dino.hunger", s => s.Hunger, 0xE7A54F), ("dino.thirst", s => s.Thirst, 0x6AA9F0),
            })
            {
                var bar = new VitalBar(I18n.T(key), Theme.FromHex(farbe)) { Width = 400 };
                garVitals.Add((bar, wert));
                detail.Add(bar);
            }
            garName = new TextBox { Platzhalter = I18n.T("garage.name"), Width = 260, MaxLaenge = 30 };
            garUmbenennen = new GarageUmbenennen { box = garName, zustand = this };
            garName.Abgeschickt = garUmbenennen.BeiEnter;
            garNameHinweis = new Label("", FontRole.Small, TextRole.Muted);
            garSellHinweis = new Label("", FontRole.Small, TextRole.Muted);
            detail.Add(new Row { Gap = 8 }.Has(new Label(I18n.T("garage.name"), FontRole.Small, TextRole.Muted), garName, garNameHinweis));
            garParkBtn = new Button(I18n.T("garage.park"), GarageParken, primary: true);
            garUnparkBtn = new Button(I18n.T("garage.unpark"), GarageAusparken);
            garSwapBtn = new Button(I18n.T("garage.swap"), GarageTauschen);
            garRenameBtn = new Button(I18n.T("dino.umbenennen"), GarageDinoUmbenennen);
            garReleaseBtn = new Button(I18n.T("garage.release"), GarageFreilassen);
            garSellBtn = new Button(I18n.T("garage.sell"), GarageVerkaufen);
            detail.Add(new Row { Gap = 8 }.Has(garParkBtn, garUnparkBtn, garSwapBtn, garRenameBtn, garReleaseBtn, garSellBtn, garSellHinweis));

            garZahl = new Label("", FontRole.Small, TextRole.Muted);
            // Talent changes and panel rebuilds both rebuild the slot list.
            talent.Rebuild = GarageListe;
            aufbauen["garage"] = GarageListe;
            return new PanelFrame(I18n.T("dock.garage"), new Column { Gap = 10 }.Add(filter).Add(garZahl).Add(garScroll).Add(detail).Add(kapselB.Fold));
        }

        /// <summary>Baut die Slot-Liste aus dem Stand des Dienstes und den Filtern neu.</summary>
        internal void GarageListe()
        {
            var gd = garGezeigt = garageSvc.State;
            // The signature is stored at build time so GarageAktualisieren can spot any change of
            // species, diet, search text or grouping.
            garSig = $"{garArt}|{garDiet}|{garSuche.Text}|{garGruppiert}";
            var liste = (Column)garScroll.Children[0];
            liste.Children.Clear();
            garZeilen.Clear();
            // The species choices come from all slots, not just those passing the filter, and are
            // distinct and sorted.
            garArten = gd.Slots.Select(s => DinoBild.Kurz(s.Dino)).Distinct().Order().ToList();
            var q = garSuche.Text.Trim();
            var passend = gd.Slots.Where(s => PasstGarage(s, q, gd)).ToList();
            // Unfiltered it shows count over limit, for example "12/20". Filtered it shows matches
            // against total. The full note needs Limit above 0, so a limit of 0 never reports
            // full.
            garZahl.Text = (passend.Count == gd.Slots.Count ? $"{gd.Count}/{gd.Limit}" : string.Format(I18n.T("garage.gefiltert"), passend.Count, gd.Slots.Count))
                + (gd.Limit > 0 && gd.Count >= gd.Limit ? $" · {I18n.T("garage.voll")} — {I18n.T("garage.vollHinweis")}" : "");
            // An empty garage and a filter with no match get different messages.
            if (passend.Count == 0)
                liste.Add(new Label(I18n.T(gd.Slots.Count == 0 ? "garage.leer" : "garage.keinTreffer"), FontRole.Small, TextRole.Muted));
            else if (garGruppiert)
                foreach (var g in passend.GroupBy(s => DinoBild.Kurz(s.Dino)).OrderBy(g => g.Key))
                {
                    liste.Add(new Row().Add(new Chip($"{g.Key} · {g.Count()}", new ArtWahl { key = g.Key, zustand = this }.Waehlen)));
                    foreach (var s in g) liste.Add(GarageZeileFuer(gd, s));
                }
            else
                foreach (var s in passend) liste.Add(GarageZeileFuer(gd, s));
        }

        /// <summary>Je Frame: Liste bei neuem Stand oder Filter neu bauen, Auswahl, Werte, Sperrzeiten und Knöpfe zeigen.</summary>
        internal void GarageAktualisieren()
        {
            var gd = garageSvc.State;
            // The signature here must be built exactly as in GarageListe, or the list would
            // rebuild every frame.
            if (!ReferenceEquals(gd, garGezeigt) || garSig != $"{garArt}|{garDiet}|{garSuche.Text}|{garGruppiert}") GarageListe();
            foreach (var (z, s) in garZeilen) z.Selected = IstAusgewaehlt(s);
            foreach (var (d, chip) in garDiaetChips) chip.Selected = d == garDiet;
            garAnsicht.Index = garGruppiert ? 1 : 0;
            garArtBtn.Text = garArt.Length > 0 ? garArt : I18n.T("markt.alleArten");

            var garSel = gd.Slots.FirstOrDefault(IstAusgewaehlt);
            long garNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            garTitel.Text = garSel is null ? I18n.T("garage.waehle") : $"{gd.Name(garSel)} · {garSel.Dino} · {garSel.Grow * 100f:0} %";
            foreach (var (bar, wert) in garVitals) ZeigeVital(bar, garSel is null ? null : wert(garSel), garSel);
            // Assigns the selected id (or "") to the rename helper. Only when the selection
            // changes is the name box overwritten, so text being typed is not replaced each frame.
            if ((garUmbenennen.id = garSel?.Id ?? "") != garNameFuer)
            {
                garNameFuer = garUmbenennen.id;
                garName.Text = garSel is not null && gd.Names.TryGetValue(garSel.Id, out var n) ? n : "";
            }
            var st = garSel is null ? null : gd.Umbenennung(garSel.Id);
            // No selection or no rename status gives an empty hint. Otherwise it shows free, or
            // the cost.
            garNameHinweis.Text = st is null ? "" : st.Free ? I18n.T("garage.renameGratis") : $"{I18n.T("garage.renameKostet")} ⚡ {I18n.FmtInt(st.Cost)}";
            // Parking needs no selected slot; unparking and swapping do.
            Sperre(garParkBtn, I18n.T("garage.cooldown"), I18n.T("garage.park"), RestMs(gd.CdPark, garNow, gd), true);
            Sperre(garUnparkBtn, I18n.T("garage.unpark"), I18n.T("garage.unpark"), RestMs(gd.CdUnpark, garNow, gd), garSel is not null);
            Sperre(garSwapBtn, I18n.T("garage.swap"), I18n.T("garage.swap"), RestMs(gd.CdSwap, garNow, gd), garSel is not null);
            garRenameBtn.Enabled = garReleaseBtn.Enabled = garSel is not null;
            // Selling needs enough growth. At grow 0.6 with SellMinGrow 0.75 the button is off and
            // the hint reads the "from" text with "75 %".
            garSellBtn.Enabled = garSel is not null && garSel.Grow >= garSel.SellMinGrow;
            garSellHinweis.Text = garSel is null ? "" : garSellBtn.Enabled ? $"⚡ {I18n.FmtInt(garSel.ServerPrice)}" : $"{I18n.T("garage.sellAb")} {garSel.SellMinGrow * 100f:0} %";
            // Ein „Sicher?“ gilt 2,5 s, danach steht wieder die Aktion auf dem Knopf
            if (garNow - garReleaseArm >= 2500) garReleaseBtn.Text = I18n.T("garage.release");
            if (garNow - garSellArm >= 2500) garSellBtn.Text = I18n.T("garage.sell");
        }

        /// <summary>
        /// Locks the button while any time remains. 125000 ms shows the locked label with "2:05",
        /// and minutes are not capped at an hour.
        /// </summary>
        static void Sperre(Button b, string gesperrt, string frei, long rest, bool kann)
        {
            b.Enabled = kann && rest == 0;
            b.Text = rest > 0 ? $"{gesperrt} {rest / 60000}:{rest / 1000 % 60:00}" : frei;
        }
    }
}
