/*
 * Builds the dino panel's widgets once and refreshes them every frame. BaueDino clears and refills
 * one column and three lists that pair each row, tile or token button with its token type.
 * DinoAktualisieren walks those same lists, reading the vitals, dino, migration and timer services
 * and handing each value to a SpielerAnsicht. Token clicks go through Schicke, except insta-grow,
 * which opens a loading dialog and fetches its options on a background task. Slay and entomb run
 * only after a confirmation dialog. The rename, slay and entomb buttons are enabled only while
 * both services report online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Ui;
using Vortice.Mathematics;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Das Dino-Panel: Zustand und Nährstoffe mit ihren Tokens, Wachstums-Tokens, Timer, Mutationen,
    /// Prime-Liste, Umbenennen, Töten und Entomben. Die Werte setzt je Frame eine <see cref="SpielerAnsicht"/>.</summary>
    private sealed partial class HudZustand
    {
        /// <summary>
        /// The column is created once and only its children are replaced, so the PanelFrame
        /// returned by DinoPanel keeps showing the current content after a rebuild.
        /// </summary>
        internal readonly Column dinoInhalt = new() { Gap = 8 };
        internal Label dinoKopf, dinoHinweis, dinoMutationen, renameKosten, stopWert;
        /// <summary>
        /// Each vital row with the token type its click sends, or null for rows without a token.
        /// The order (hp, blood, stamina, hunger, thirst) must match the werte and farben arrays in
        /// DinoAktualisieren.
        /// </summary>
        internal readonly List<(VitalRow, string?)> dinoVitals = new();
        internal readonly List<(NutrientTile, string)> dinoNaehrstoffe = new();
        internal readonly List<(TokenRowButton, string)> dinoTokens = new();
        internal readonly Column dinoTimer = new() { Gap = 2 };
        internal PrimeList dinoPrimes;
        internal Slider stopSlider;
        /// <summary>
        /// Starts empty, so the per-frame enable loop has nothing to touch before the first build.
        /// </summary>
        internal Button[] dinoKnoepfe = Array.Empty<Button>();

        /// <summary>
        /// Opaque colours. The first five are picked by vital index in DinoAktualisieren, and the
        /// last three are picked by nutrient type in BaueDino.
        /// </summary>
        static readonly Color4 HpF = Theme.FromHex(0xEF4D5E, 1f), BlutF = Theme.FromHex(0xC96BB8, 1f), StamF = Theme.FromHex(0x5FD4C8, 1f),
            HungerF = Theme.FromHex(0xE7A54F, 1f), DurstF = Theme.FromHex(0x6AA9F0, 1f), CarbsF = Theme.FromHex(0xF0A3C0, 1f),
            ProteinF = Theme.FromHex(0xE7CF7A, 1f), LipidF = Theme.FromHex(0x8EC8F0, 1f);

        /// <summary>Legt das Panel an; <see cref="Neuaufbau"/> baut seinen Inhalt neu (leert das Namensfeld).</summary>
        internal PanelFrame DinoPanel()
        {
            // Registering the builder under "dino" lets a rebuild through aufbauen recreate the
            // whole content.
            aufbauen["dino"] = BaueDino;
            BaueDino();
            return new PanelFrame(I18n.T("dock.dino"), dinoInhalt);
        }

        void BaueDino()
        {
            dinoInhalt.Children.Clear();
            // The lists must be emptied with the column. Otherwise they would keep rows from the
            // previous build and outgrow the five-entry arrays that DinoAktualisieren indexes with
            // them.
            dinoVitals.Clear(); dinoNaehrstoffe.Clear(); dinoTokens.Clear();
            dinoKopf = new Label("", FontRole.Body, TextRole.Accent);
            dinoHinweis = new Label("", FontRole.Small, TextRole.Muted);
            dinoInhalt.Children.Add(dinoKopf);
            dinoInhalt.Children.Add(dinoHinweis);

            dinoInhalt.Children.Add(Deko.H3(I18n.T("dino.vitals")));
            // Only hp ("heal") and hunger ("hunger") carry a token. The other three pass null, so
            // their rows get HasToken false and no click handler.
            Vital("heart", "dino.hp", "heal");
            Vital("drop", "dino.blood", null);
            Vital("bolt", "dino.stamina", null);
            Vital("meat", "dino.hunger", "hunger");
            Vital("drop", "dino.thirst", null);

            dinoInhalt.Children.Add(Deko.H3(I18n.T("dino.nutrients")));
            var naehr = new Row { Gap = 10 };
            foreach (var typ in new[] { "carbs", "protein", "lipid" })
            {
                var tile = new NutrientTile(I18n.T("markt.token." + typ), typ == "carbs" ? CarbsF : typ == "protein" ? ProteinF : LipidF)
                { Clicked = () => Schicke(typ, null, null!) };
                dinoNaehrstoffe.Add((tile, typ));
                naehr.Children.Add(tile);
            }
            dinoInhalt.Children.Add(naehr);

            dinoInhalt.Children.Add(Deko.H3(I18n.T("dino.inventar")));
            var tokens = new Row { Gap = 10 };
            // Insta-grow opens a dialog instead of sending right away.
            Token(tokens, "insta_grow", "insta", InstaGrowStarten);
            Token(tokens, "grow_boost", "boost", () => Schicke("grow_boost", null, null!));
            // The lambda reads stopSlider only when clicked, which is why assigning the slider
            // after this line works. The int cast truncates, so 79.6 becomes 79.
            Token(tokens, "grow_stop", "stop", () => Schicke("grow_stop", (int)stopSlider.Value, null!));
            stopWert = new Label("80 %", FontRole.Small, TextRole.Normal);
            // The label starts at "80 %" to match the initial value. Changed formats without
            // decimals, so 64.4 shows "64 %".
            stopSlider = new Slider { Value = 80, Changed = v => stopWert.Text = $"{v:0} %" };
            tokens.Children.Add(new Label(I18n.T("dino.stopAt"), FontRole.Small, TextRole.Muted));
            tokens.Children.Add(stopSlider);
            tokens.Children.Add(stopWert);
            dinoInhalt.Children.Add(tokens);
            dinoInhalt.Children.Add(dinoTimer);

            dinoInhalt.Children.Add(Deko.H3(I18n.T("dino.mutations")));
            dinoMutationen = new Label("", FontRole.Small, TextRole.Normal);
            dinoInhalt.Children.Add(dinoMutationen);
            dinoPrimes = new PrimeList();
            dinoInhalt.Children.Add(dinoPrimes);

            dinoInhalt.Children.Add(Deko.H3(I18n.T("dino.umbenennen")));
            // Enter in the box and the save button both route through the same DinoUmbenennen,
            // which holds the box and a back reference to this state.
            var umbenennen = new DinoUmbenennen { box = new TextBox { Platzhalter = I18n.T("dino.name"), Width = 320, MaxLaenge = 30 }, zustand = this };
            umbenennen.box.Abgeschickt = umbenennen.BeiEnter;
            renameKosten = new Label("", FontRole.Small, TextRole.Muted);
            var speichern = new Button(I18n.T("dino.speichern"), umbenennen.Ausfuehren, true);
            var slay = new Button(I18n.T("dino.slay"), () => Bestaetigen("slay", () => DinoAktionen.Slay(api), "dino.getoetet"));
            var entomb = new Button(I18n.T("dino.entomb"), () => Bestaetigen("entomb", () => DinoAktionen.Entomb(api), "dino.eingegraben"));
            // These three are the buttons DinoAktualisieren enables or disables by online status.
            dinoKnoepfe = [speichern, slay, entomb];
            dinoInhalt.Children.Add(new Row { Gap = 10, Children = { umbenennen.box, speichern, renameKosten, slay, entomb } });

            void Vital(string icon, string key, string? typ)
            {
                // Each row goes into dinoVitals and the column in call order, which is the order
                // DinoAktualisieren relies on.
                var r = new VitalRow(icon, I18n.T(key)) { HasToken = typ is not null, Width = 640 };
                if (typ is not null) r.Clicked = () => Schicke(typ, null, null!);
                dinoVitals.Add((r, typ));
                dinoInhalt.Children.Add(r);
            }

            void Token(Row row, string typ, string key, Action klick)
            {
                // The subtitle key is the label key plus "Hint", so "boost" reads
                // "dino.tok.boostHint".
                var t = new TokenRowButton("ticket", I18n.T("dino.tok." + key)) { Subtitle = I18n.T($"dino.tok.{key}Hint"), Clicked = klick };
                dinoTokens.Add((t, typ));
                row.Children.Add(t);
            }
        }

        /// <summary>Töten/Entomben erst nach Rückfrage.</summary>
        void Bestaetigen(string was, Func<Task<string>> aktion, string okKey)
        {
            // Captures the action and its localised success text. Nothing is sent until the "yes"
            // button runs Ausfuehren.
            var start = new DinoAktionStarten { aktion = aktion, erfolg = I18n.T(okKey), zustand = this };
            DialogZeigen(new Dialog(I18n.T($"dino.{was}Frage"), new Label(I18n.T($"dino.{was}Text"), FontRole.Body, TextRole.Normal),
                new Button(I18n.T("abbrechen"), DialogZu),
                new Button(I18n.T("dino.ja"), () => { DialogZu(); start.Ausfuehren(); }, true)) { Breite = 460 });
        }

        /// <summary>Insta-Grow: erst der Lade-Dialog, die Optionen kommen im Hintergrund.</summary>
        void InstaGrowStarten()
        {
            var lade = new Dialog(I18n.T("insta.titel"), new Label(I18n.T("insta.laden"), FontRole.Small, TextRole.Muted),
                new Button(I18n.T("abbrechen"), DialogZu)) { Breite = 760 };
            DialogZeigen(lade);
            var laden = new InstaGrowLaden { lade = lade, zustand = this };
            // The loading dialog is already visible when the background task starts. Cancel only
            // closes the dialog.
            Task.Run(laden.Laden);
        }

        /// <summary>Je Frame: die Werte des eigenen Dinos in die Zeilen.</summary>
        void DinoAktualisieren(PollSnapshot snap)
        {
            var v = vitalsSvc.State;
            var dd = dinoSvc.State;
            // Online needs both the vitals and the dino service to be online.
            var a = new SpielerAnsicht { snap = snap, dd = dd, online = v.Online && dd.Online, warn = Theme.Current.Bad, zustand = this };
            // The values are index-aligned with dinoVitals and farben. Any value may be null.
            float?[] werte = [v.Health, v.Blood, v.Stamina, dd.Hunger, dd.Thirst];
            Color4[] farben = [HpF, BlutF, StamF, HungerF, DurstF];
            for (int i = 0; i < dinoVitals.Count; i++)
                a.VitalAktualisieren(dinoVitals[i].Item1, werte[i], farben[i], dinoVitals[i].Item2);
            foreach (var (tile, typ) in dinoNaehrstoffe)
                a.NaehrstoffAktualisieren(tile, typ == "carbs" ? v.Carbs : typ == "protein" ? v.Protein : v.Lipid, typ);
            foreach (var (t, typ) in dinoTokens) a.TokenAktualisieren(t, typ);
            foreach (var b in dinoKnoepfe) b.Enabled = a.online;

            string name = migrationSvc.State.DinoName;
            // Growth falls back from the dino service to the vitals service to 0. With name "Rex",
            // a short species label and grow 0.42, the header reads "Rex · <species> · <growth>
            // 42%", plus the bleeding and prime notes when set.
            dinoKopf.Text = !a.online ? I18n.T("dino.offline")
                : $"{(name.Length > 0 ? name + " · " : "")}{DinoBild.Kurz(dd.Art)} · {I18n.T("dino.growth")} {(dd.Grow ?? v.Grow ?? 0) * 100:0}%"
                  + (dd.IsBleeding ? " · " + I18n.T("dino.bleeding") : "") + (dd.IsPrime ? " · " + I18n.T("dino.primeDone") : "");
            dinoHinweis.Text = !a.online ? I18n.T("dino.offlineHint") : v.MagenGedeckelt ? I18n.T("dino.magen") : "";
            // Base, parent and elder mutations are joined in that order. Empty names and "None"
            // are dropped, and "—" shows when nothing is left or the dino is offline.
            var muts = dd.Mutations.Base.Concat(dd.Mutations.Parent).Concat(dd.Mutations.Elder).Where(m => m.Length > 0 && m != "None").ToList();
            dinoMutationen.Text = a.online && muts.Count > 0 ? string.Join(" · ", muts) : "—";
            dinoPrimes.Zeilen = a.online
                ? dd.Primes.Select((erledigt, i) => (erledigt, i)).Where(x => !PrimeLabelsService.Ausgeblendet(x.i)).Select(a.PrimeZeile).ToList()
                : Array.Empty<PrimeList.Zeile>();
            var (frei, kosten) = migrationSvc.Rename;
            renameKosten.Text = frei ? I18n.T("dino.umbenennenGratis") : string.Format(I18n.T("dino.umbenennenKostet"), I18n.FmtInt(kosten));

            long jetzt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Only effects whose end is still in the future are shown.
            var grow = timerSvc.State.Grow.Where(g => g.EndeMs > jetzt).ToList();
            while (dinoTimer.Children.Count > grow.Count) dinoTimer.Children.RemoveAt(dinoTimer.Children.Count - 1);
            while (dinoTimer.Children.Count < grow.Count) dinoTimer.Children.Add(new Label("", FontRole.Small, TextRole.Normal));
            for (int i = 0; i < grow.Count; i++)
                ((Label)dinoTimer.Children[i]).Text = GrowText(grow[i], jetzt);
        }

        /// <summary>
        /// A "stop" effect shows its target percent; any other kind is labelled as boost. The
        /// remaining time is whole seconds.
        /// </summary>
        static string GrowText(GrowEffekt g, long jetzt) =>
            (g.Kind == "stop" ? string.Format(I18n.T("timer.stop"), g.TargetPct) : I18n.T("timer.boost"))
            + (g.DinoName.Length > 0 ? " · " + string.Format(I18n.T("timer.dino"), g.DinoName) : "")
            + $" · {I18n.T("dino.aktivNoch")} {Uhr((g.EndeMs - jetzt) / 1000)}";

        /// <summary>
        /// Formats seconds as minutes:seconds without wrapping hours, so 125 gives "2:05" and 3700
        /// gives "61:40".
        /// </summary>
        static string Uhr(long sek) => $"{sek / 60}:{sek % 60:00}";

        /// <summary>Was ein eingesetztes Token laut Antwort bewirkt: Boost-/Stop-Dauer und Sperre.</summary>
        static string TokenErgebnis(TokenRedeem.Ergebnis? e) =>
            I18n.T("dino.tokenUsed")
            + (e is { BoostSeconds: > 0 } ? $" {I18n.T("timer.boost")} · {I18n.T("dino.aktivNoch")} {Uhr(e.BoostSeconds)}" : "")
            + (e is { StopSeconds: > 0 } ? $" {string.Format(I18n.T("timer.stop"), e.TargetPct)} · {I18n.T("dino.aktivNoch")} {Uhr(e.StopSeconds)}" : "")
            + (e is { CooldownMs: > 0 } ? $" · {I18n.T("timer.golden.cooldown")} {Uhr(e.CooldownMs / 1000)}" : "");
    }
}
