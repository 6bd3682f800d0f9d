/*
 * Holds the whole mutable state of one overlay run as fields of a partial class, which the run
 * setup, the per-frame updates and the panel builders all read and write. Background work reports
 * back through the concurrent queues uiAktionen, garErgebnisse and tpErgebnisse. Laufen drains
 * these at the start of every frame, so toasts from DinoAktion and Schicke are pushed on the frame
 * thread, not from the task. Dialogs are kept to one at a time as children of root.
 * InstaGrowAntwort carries a loader's result back into the InstaGrow dialog of that loader's
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using Hud.Voice;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Der Zustand eines Laufs: alles, was Run anlegt und die Handler, Baue und die Hilfsklassen erreichen.</summary>
    private sealed partial class HudZustand
    {
        // ---- Grundlage ----
        internal OverlayFenster window;
        internal Compositor compositor;
        internal SpiegelFenster? spiegel;
        internal UiContext ctx;
        internal UiRoot root;
        /// <summary>
        /// Actions queued from any thread, such as task bodies and session or API events. Laufen
        /// dequeues and runs all of them at the top of each frame, before the panels update.
        /// </summary>
        internal readonly ConcurrentQueue<Action> uiAktionen = new();
        internal Einstellungen einst;
        /// <summary>
        /// Set when a setting changes. Laufen writes the settings at most once per 1000 ms while
        /// this is set, and once more after the loop ends.
        /// </summary>
        internal bool einstDirty;
        internal BfClient api;
        internal Session session;
        internal Updater updater;
        internal readonly ToastCenter toastCenter = new();

        // ---- Dienste ----
        internal PositionsPoll poll;
        internal GarageService garageSvc;
        internal InventoryService inventory;
        internal MarktService marktSvc;
        internal TeleportsService teleportSvc;
        internal RudelService rudelSvc;
        internal ProfileService profil;
        internal Policy policy;
        internal Postfach postfach;
        internal CalibrationService calSvc;
        internal DinoService dinoSvc;
        internal DinoLimitsService dinoLimitsSvc;
        internal SupportService supportSvc;
        internal TeamService teamSvc;
        internal PrimeLabelsService primeLabels;
        internal MarkerStore markerStore;
        internal VitalsService vitalsSvc;
        internal TimerService timerSvc;
        internal EventsService eventsSvc;
        internal ActivityService activitySvc;
        internal ServerService serverSvc;
        internal MigrationService migrationSvc;
        internal ReviereService reviereSvc;
        internal FutterService futterSvc;
        internal QuestService questSvc;
        internal EntdeckerService entdeckerSvc;
        internal SkinService skinSvc;
        internal AdventService adventSvc;
        internal FreundeService freundeSvc;
        internal GruppeService gruppeSvc;
        internal LootboxService lootboxSvc;
        internal EierService eierSvc;
        internal KapselService kapselSvc;
        internal ErfolgeService erfolgeSvc;
        internal FaehrtenService faehrtenSvc;
        internal TsVoiceClient? voice;

        // ---- HUD ----
        internal Dock dock;
        internal Himmel himmel;
        internal Kompass kompass;
        internal Minimap minimap;
        internal MapView mapView;
        internal KopfLeiste kopfLeiste;
        internal KopfInsel kopfInsel;
        internal ToastHost toastHost;
        internal TimerPillen timerPillen;
        internal TeamKarte teamKarte;
        internal SprecherLeiste sprecherLeiste;
        internal VitalWabe vitalWabe;
        internal StummHinweis stummHinweis;
        internal Aufnahme aufnahme;

        // ---- Panels und Navigation ----
        internal readonly Dictionary<string, Widget> panels = new();
        /// <summary>
        /// Filled from panels.Keys at the end of PanelsBauen. The index of a key here gives its
        /// dock entry and its hotkey id, 100 plus the index.
        /// </summary>
        internal string[] panelKeys = Array.Empty<string>();
        /// <summary>Neuaufbau je Dock-Ziel, dessen Inhalt aus Handlern gebaut wird.</summary>
        internal readonly Dictionary<string, Action> aufbauen = new();
        internal Widget? aktiv;
        internal Dialog? dialogAktiv;
        internal SkinPanel skinP;
        internal SupportPanel supportP;
        internal Widget? kartePanel;
        internal KarteBuehne buehne;
        internal ScrollView tpScroll, garScroll;
        internal PanelGruppe profilGruppe;
        internal readonly Dictionary<string, Widget> seiten = new();
        internal Column seitenRechts = new();
        internal readonly List<(string, Chip)> navChips = new();

        // ---- Einstellungs-Steuerungen ----
        internal Label dockGroesseWert, mmReichweiteWert, mmGroesseWert, panelAlphaWert, hudAlphaWert, gesamtWert, mikroWert, vadWert;
        internal Slider mmReichweiteSlider;
        internal Wahl reichweiteWahl, rangWahl;
        internal Schalter mikroStummSchalter, tonStummSchalter;
        internal Schalter? obsSchalter;
        internal StatTile modeTile;
        internal FarbPicker customPicker, pfeilPicker;
        internal TextBox customHex;
        internal Button linksBtn, rechtsBtn, garReleaseBtn, garSellBtn, micBtn, outBtn;
        internal int accentIndex;
        internal string diagText = "";
        /// <summary>
        /// Voice range choices in metres. In Aufbauen, reichweiteWahl shows these in this order,
        /// and a stored range that is not in the list selects index 0.
        /// </summary>
        internal readonly int[] reichweiten = { 2, 5, 10, 15, 25 };
        /// <summary>
        /// Each entry pairs a hotkey id with a virtual key and a modifier mask. Laufen polls these
        /// every frame and calls Taste with the id once per press.
        /// </summary>
        internal readonly List<(int id, uint vk, uint mod)> mausHotkeys = new();

        // ---- Garage ----
        internal string? garAuswahl;
        internal string garArt = "", garDiet = "";
        internal IEnumerable<string> garArten = Array.Empty<string>();
        internal readonly List<(GarageZeile, GarageSlotD)> garZeilen = new();
        /// <summary>
        /// Each item holds an error text (null on success) and a success text. Laufen pushes a
        /// toast for each one and then forces a garage refresh.
        /// </summary>
        internal readonly ConcurrentQueue<(string?, string)> garErgebnisse = new();
        internal bool garGruppiert;
        internal Action<bool> garGruppierenSpeichern;
        internal long garReleaseArm, garSellArm;
        internal readonly Blaettern talent = new();

        // ---- Karte ----
        internal string? tpAuswahl;
        /// <summary>
        /// Laufen turns each result into one toast: an error wins over a warning, and with neither
        /// it shows the default success text.
        /// </summary>
        internal readonly ConcurrentQueue<(string? Err, string? Warn)> tpErgebnisse = new();
        /// <summary>
        /// Waypoints as id plus world x and y. Only the last entry feeds the minimap marker and the
        /// compass bearing.
        /// </summary>
        internal readonly List<(string, float, float)> wpListe = new();
        /// <summary>
        /// Incremented whenever wpListe changes. It is part of the map signature, so the right-hand
        /// map column rebuilds.
        /// </summary>
        internal int wpVersion;
        internal string mkIconWahl = "";
        internal Calibration lastCal;
        internal IReadOnlyList<Zone>? lastZones;
        internal bool kameraDrag;

        // ---- Voice, Zwischenspeicher ----
        internal TsVoiceClient.SendeModus sendeModus;
        internal string modusDatei = System.IO.Path.Combine(Speicher.Ordner, "sendemodus.txt");
        internal int voiceVersuche;
        internal bool ingameVorher;
        internal readonly Dictionary<string, string> namenCache = new();
        internal readonly Dictionary<string, string> titelCache = new();
        internal long letzterKillAt;
        internal string pfFilter = "alle";
        internal int pfFilterVersion;

        /// <summary>Seite und Neuaufbau einer Liste (Garage): die Auswahl springt auf die erste Seite.</summary>
        internal sealed class Blaettern
        {
            /// <summary>
            /// Page index of the list being paged.
            /// </summary>
            public int Index;
            /// <summary>
            /// Starts as an empty delegate, so calling Rebuild before one is assigned does nothing.
            /// </summary>
            public Action Rebuild = delegate { };
        }

        /// <summary>
        /// Because DialogZu runs first, any dialog opened through here replaces the one already
        /// shown, and root holds at most one of them.
        /// </summary>
        internal void DialogZeigen(Dialog d)
        {
            DialogZu();
            dialogAktiv = d;
            root.Children.Add(d);
        }

        internal void DialogZu()
        {
            // With no dialog open this returns at once, so repeated calls do nothing.
            if (dialogAktiv is null) return;
            root.Children.Remove(dialogAktiv);
            dialogAktiv = null;
        }

        /// <summary>Baut das offene Dock-Ziel neu auf, sofern es aus Handlern gebaut wird.</summary>
        internal void Neuaufbau()
        {
            // Does nothing when no dock target is active or when the active target has no entry in
            // aufbauen.
            if (dock.Active is { } key && aufbauen.TryGetValue(key, out var bau)) bau();
        }

        /// <summary>
        /// Routes through the same hotkey id as the dock key. For example, the third key gives 102.
        /// A key not in panelKeys gives IndexOf -1 and so id 99.
        /// </summary>
        internal void PanelUmschalten(string key) => Taste(100 + Array.IndexOf(panelKeys, key));

        /// <summary>Dino-Aktion im Hintergrund (umbenennen, töten, entomben); das Ergebnis kommt als Toast.</summary>
        internal void DinoAktion(Func<Task<string>> aktion, string ok)
        {
            // Runs the action on the thread pool. A null result counts as success and shows ok.
            // The toast is queued to the frame thread, and the dino list is refreshed from the
            // task after either outcome.
            Task.Run(async () =>
            {
                var fehler = await aktion();
                uiAktionen.Enqueue(() => toastCenter.Push(fehler is null ? ok : "❌ " + fehler,
                    fehler is null ? ToastLevel.Success : ToastLevel.Error, null));
                dinoSvc.RefreshNow();
            });
        }

        /// <summary>Token einsetzen (InstaGrow: mit Mutationen).</summary>
        internal void Schicke(string typ, int? targetPct, IReadOnlyList<string?> mutations)
        {
            Task.Run(async () =>
            {
                // The null-forgiving operator only quiets the compiler; the entries of mutations
                // may still be null. On success the result is formatted by TokenErgebnis.
                var (fehler, erg) = await TokenRedeem.Einsetzen(api, typ, inventory, vitalsSvc, dinoSvc, targetPct, mutations!);
                uiAktionen.Enqueue(() => toastCenter.Push(fehler is null ? TokenErgebnis(erg) : "❌ " + fehler,
                    fehler is null ? ToastLevel.Success : ToastLevel.Error, null));
            });
        }

        void LagerAdminSchliessen() => DialogZu();
    }

    /// <summary>
    /// Pairs an InstaGrow loader with either an offer or an error. Zeigen passes the loader's lade,
    /// the offer and the error text to OeffneInstaGrow on the loader's state, using an empty string
    /// when the error is null.
    /// </summary>
    private sealed class InstaGrowAntwort
    {
        public InstaGrowLaden laden;
        public string? fehler;
        public InstaGrowAngebot? angebot;

        internal void Zeigen() => laden.zustand.OeffneInstaGrow(laden.lade, angebot, fehler ?? "");
    }
}
