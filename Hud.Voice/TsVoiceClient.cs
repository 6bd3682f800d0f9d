/*
 * Joins a TeamSpeak server through the native client library and keeps every other client muted
 * unless the game reports a position for it within that client's own range; clients that stay
 * audible get a 3D position. Native callbacks arrive on library threads, where status changes and
 * channel moves are only queued (a move into the channel is also muted natively at once). The HUD
 * thread drains those queues in Pump and Update3D. Connect runs EnsureInit first, and self flags,
 * own client ID and range are applied only once the queued status 4 sets Connected.
 * _ausserReichweite holds the wanted mute state and _stumm the state of the last successful mute
 * request, and GleicheStummAb compares both with what the library reports.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Hud.Voice;

/// <summary>
/// TeamSpeak-3-Client: verbindet sich mit dem TS-Server und stummt alles, was nicht
/// innerhalb der Spielreichweite steht — wer in Reichweite ist, klingt räumlich versetzt.
///
/// Lebt auf dem HUD-Thread; Statusmeldungen der Client-Bibliothek kommen aus anderen
/// Threads und landen in einer Queue, die [Pump] abarbeitet.
/// </summary>
public sealed class TsVoiceClient : IDisposable
{
    /// <summary>
    /// The four callback delegates are created once in the constructor and kept in readonly fields,
    /// so the function pointers handed to the native library in EnsureInit keep pointing at live
    /// delegates for as long as this object exists.
    /// </summary>
    private readonly TsNative.ConnectStatusChange _onStatus;
    private readonly TsNative.TalkStatusChange _onTalk;
    private readonly TsNative.ClientMove _onMove;
    private readonly TsNative.ServerError _onServerError;
    /// <summary>
    /// Kept as a field because the library is given this struct by reference at init; see the
    /// comment in EnsureInit.
    /// </summary>
    private TsNative.ClientUIFunctions _funcs;
    /// <summary>
    /// Server connection handler ID; 0 means none spawned yet, and almost every native call is
    /// guarded by a check against 0.
    /// </summary>
    private ulong _handler;
    /// <summary>
    /// Set only after ts3client_initClientLib returns 0; guards repeated init and the destroy call
    /// in Dispose.
    /// </summary>
    private bool _initialisiert;
    /// <summary>
    /// Own TeamSpeak client ID, read at status 4; used to exclude this client from muting, nick
    /// maps and range checks.
    /// </summary>
    private ushort _myId;
    /// <summary>
    /// True once a Connect call has used the current handler, so the next Connect destroys it and
    /// spawns a fresh one instead of reusing it.
    /// </summary>
    private bool _handlerBenutzt;
    /// <summary>
    /// ID of the playback device opened while following the Windows default ("" if the library
    /// default was used); null when a fixed device was chosen, which turns off
    /// PruefeStandardAusgabe.
    /// </summary>
    private string? _offenStandard;
    /// <summary>
    /// Last result of StandardWiedergabeId, so the diagnostic line is written only when the
    /// resolved device changes.
    /// </summary>
    private string? _letzteStandardDiag;
    /// <summary>
    /// Game units per meter for both position and distance; for example a distance of 2000 units is
    /// 10 m.
    /// </summary>
    private const float EinheitenJeMeter = 200f;

    /// <summary>
    /// User-facing messages produced while handling callbacks, device changes and failures;
    /// collected by the HUD through NimmMeldungen.
    /// </summary>
    private readonly ConcurrentQueue<string> _meldungen = new();
    // Diag-Log für Diagnose.
    private static readonly string DiagDatei = Path.Combine(Hud.Api.Speicher.Ordner, "voice-diagnose.log");
    /// <summary>
    /// Matches exactly 17 digits that begin with the fixed seven-digit prefix; NormNick trims a
    /// trailing digit suffix first.
    /// </summary>
    private static readonly Regex SteamIdMuster = new("^7656119[0-9]{10}$");

    /// <summary>
    /// Default capture and playback modes as reported by the library at init; "" until EnsureInit
    /// succeeds.
    /// </summary>
    private string _captureMode = "";
    private string _playbackMode = "";
    /// <summary>
    /// Chosen device IDs and names; an empty ID means the standard device, and then the name is
    /// also kept empty so CaptureName/PlaybackName show "Standard".
    /// </summary>
    private string _captureId = "";
    private string _captureName = "";
    private string _playbackId = "";
    private string _playbackName = "";
    /// <summary>
    /// Normalized nick to client ID for other clients only; the own client is never added here, so
    /// Teilnehmer and the "allein im Kanal" check ignore it.
    /// </summary>
    private readonly Dictionary<string, ushort> _nickZuClient = new();
    /// <summary>
    /// Client ID to normalized nick, including the own client; this map drives the per-frame range
    /// loop in Update3D.
    /// </summary>
    private readonly Dictionary<ushort, string> _clientZuNick = new();
    /// <summary>
    /// Clients currently talking; written from the library thread by OnTalk, so it and the three
    /// talk collections below are only touched under lock(_spricht).
    /// </summary>
    private readonly HashSet<ushort> _spricht = new();
    private readonly Dictionary<ushort, long> _talkSeit = new();
    /// <summary>
    /// Per talk burst, whether the "sichtbar" or "unterdrückt" line was already logged; OnTalk
    /// clears both when the client stops talking.
    /// </summary>
    private readonly HashSet<ushort> _talkSichtbarGemeldet = new();
    private readonly HashSet<ushort> _talkUnterdruecktGemeldet = new();
    /// <summary>
    /// Human-readable reason why a client is in _ausserReichweite, shown in diagnostics and used by
    /// Sprecher to let "ohne Position" clients still appear.
    /// </summary>
    private readonly Dictionary<ushort, string> _unterdrueckGrund = new();
    private string _eigenerNick = "";
    /// <summary>
    /// Channel moves from OnMove (library thread) waiting for VerbucheKanalBewegung on the HUD
    /// thread; true = entered a channel.
    /// </summary>
    private readonly ConcurrentQueue<(ushort Client, bool Beigetreten)> _kanalBewegung = new();
    /// <summary>
    /// Clients for which a mute request last succeeded (or which OnMove muted natively); SetzeStumm
    /// uses it to skip requests that would change nothing.
    /// </summary>
    private readonly HashSet<ushort> _stumm = new();
    /// <summary>
    /// Tick of the last mute/unmute request per client; GleicheStummAb waits 3000 ms after it
    /// before checking the real state.
    /// </summary>
    private readonly Dictionary<ushort, long> _stummGeaendert = new();
    /// <summary>
    /// Repair attempts per client in GleicheStummAb; cleared when the state matches or a normal
    /// SetzeStumm call is made.
    /// </summary>
    private readonly Dictionary<ushort, int> _abgleichVersuche = new();

    /// <summary>Statustext der Verbindung.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Latenz zum TS-Server in ms (letzter Stand; -1 ohne Verbindung).</summary>
    public int Ping { get; private set; } = -1;
    /// <summary>
    /// Becomes true only at status 4 and false on error, status 0 or Disconnect; most setters store
    /// their value and send it only while this is true.
    /// </summary>
    public bool Connected { get; private set; }
    /// <summary>Drosselt Client-Abfragen/Aufräumen in Update3D.</summary>
    private long _naechsteClientAbfrage;
    /// <summary>
    /// Also used for the elapsed-ms figure in status diagnostics; stays 0 before the first Connect,
    /// which makes that figure -1.
    /// </summary>
    private long _connectSeit; // ts3client_startConnection-Zeitpunkt (Tickcounter), für HaengtBeimVerbinden
    /// <summary>
    /// While the tick count is below this value, Update3D mutes every client again on each call; 0
    /// means the window is over.
    /// </summary>
    private long _stummNachrundeBis; // Nachstummen bis hier, falls nach dem Verbinden sofort Clients auftauchen
    /// <summary>
    /// Starts true so that, for a non-forced call, a computed "send" state matches and nothing is
    /// written.
    /// </summary>
    private bool _sendetAktuell = true; // letzter per Self-Flag gesetzter Wert (true = sendet)

    /// <summary>3D-Diagnose als eigene UI-Zeile (neben der Status-Zeile).</summary>
    public string Diag3D { get; private set; } = "";

    /// <summary>Lautstärke 0..2 (Faktor; 0 = stumm, 1 = normal), ohne Neustart änderbar.</summary>
    private float _gesamt = 1f;
    /// <summary>Einzel-Lautstärke je Spieler (Nick), Faktor 0..2.</summary>
    private readonly Dictionary<string, float> _spielerLaut = new();

    /// <summary>Eigene Reichweite in Metern.</summary>
    private int _reichweite = 10;
    /// <summary>Zuletzt gesehene Reichweite je Client (aus dessen Meta-Daten, r=N).</summary>
    private readonly Dictionary<ushort, int> _fremdReichweite = new();
    /// <summary>
    /// Wanted mute state: every other client not known to be in range; presence here also blocks
    /// per-player volume from being applied.
    /// </summary>
    private readonly HashSet<ushort> _ausserReichweite = new(); // stummgeschaltet
    // --- Bedienung ---
    private bool _pttGedrueckt;

    /// <summary>VAD-Schwelle in dB, ohne Neuverbinden änderbar.</summary>
    private int _vadPegel = -30;
    /// <summary>
    /// Connection status callbacks with the handler they came from; Pump drops entries whose
    /// handler is no longer current.
    /// </summary>
    private readonly ConcurrentQueue<(ulong Handler, int Neu, uint Fehler)> _statusQueue = new();

    /// <summary>
    /// Binding the methods to delegate fields here, once, is what keeps them alive after their
    /// pointers are passed to native code.
    /// </summary>
    public TsVoiceClient()
    {
        _onStatus = OnStatus;
        _onTalk = OnTalk;
        _onMove = OnMove;
        _onServerError = OnServerError;
    }

    /// <summary>
    /// Falls back to the display text "Standard" when no fixed device is chosen.
    /// </summary>
    public string CaptureName => _captureName.Length > 0 ? _captureName : "Standard";
    public string PlaybackName => _playbackName.Length > 0 ? _playbackName : "Standard";
    /// <summary>
    /// Defaults to Sprachaktiv, the first enum member.
    /// </summary>
    public SendeModus Modus { get; private set; }

    /// <summary>Mikrofon stumm (Self-Flag).</summary>
    public bool MikroStumm { get; private set; }
    /// <summary>Ton aus: Ausgabe stumm, keine Sprecher-Anzeige.</summary>
    public bool TonStumm { get; private set; }

    /// <summary>
    /// Converts a linear factor to a decibel string with one decimal in invariant culture, so it
    /// can be passed to config calls and parsed back with float.Parse; for example 0.5 gives
    /// 20·log10(0.5) = "-6.0", 2 gives "6.0", and anything at or below 0.01 gives "-60.0".
    /// </summary>
    private static string Db(float faktor) =>
        // 0% = TS-Minimum (-60 dB) statt stumm — stumm wäre nur per Toggle erreichbar,
        // der Schieberegler muss den ganzen Bereich stufenlos abdecken.
        ((faktor <= 0.01f ? -60f : 20f * MathF.Log10(faktor)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Clamps to 0..2 and sends at once when connected; otherwise the value is applied at status 4
    /// and after every device reopen.
    /// </summary>
    public void SetzeGesamt(float faktor)
    {
        _gesamt = Math.Clamp(faktor, 0f, 2f);
        if (Connected && _handler != 0)
            TsNative.ts3client_setPlaybackConfigValue(_handler, "volume_modifier", Db(_gesamt));
    }

    /// <summary>
    /// The factor is always stored; it is sent immediately only when connected, the nick maps to a
    /// known client and that client is in range, and otherwise the next 2-second poll or the next
    /// unmute in Update3D applies it.
    /// </summary>
    public void SetzeSpielerLautstaerke(string nick, float faktor)
    {
        // Clamped to 0..2; the value is later passed through Db, so 0 becomes -60 dB rather than a
        // hard mute.
        _spielerLaut[nick] = Math.Clamp(faktor, 0f, 2f);
        if (Connected && _handler != 0 && _nickZuClient.TryGetValue(nick, out var cid)
                && !_ausserReichweite.Contains(cid))
            TsNative.ts3client_setClientVolumeModifier(
                _handler, cid, float.Parse(Db(_spielerLaut[nick]), System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Per-Spieler-Lautstärke Faktor 0..2 (1 = normal); fehlt der Eintrag, ist es 1.</summary>
    public float SpielerLautstaerke(string nick) =>
        _spielerLaut.TryGetValue(nick, out var f) ? f : 1f;

    /// <summary>Wendet alle bekannten Einzel-Lautstärken an (nach Reconnect/Setzen).</summary>
    private void WendeSpielerLautAn()
    {
        // Runs on every 2-second poll in Update3D, so stored volumes reach clients that appeared
        // or came back into range; muted clients are skipped to keep their -60 dB.
        foreach (var (nick, cid) in _nickZuClient)
            if (_spielerLaut.TryGetValue(nick, out var f) && !_ausserReichweite.Contains(cid))
                TsNative.ts3client_setClientVolumeModifier(_handler, cid,
                    float.Parse(Db(f), System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The sent flag combines the user toggle with NoclipSperre, so unmuting the microphone while
    /// the noclip lock is active still sends 1.
    /// </summary>
    public void SetzeMikroStumm(bool stumm)
    {
        MikroStumm = stumm;
        if (!Connected || _handler == 0) return;
        // Self-variable changes take effect only after ts3client_flushClientSelfUpdates, which is
        // why every such setter here ends with a flush.
        TsNative.ts3client_setClientSelfVariableAsInt(
            _handler, (uint)TsNative.ClientProperties.CLIENT_INPUT_MUTED, stumm || NoclipSperre ? 1 : 0);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
    }

    /// <summary>
    /// Output stays muted while Tot is set, even if the user turns sound back on; Tot and TonStumm
    /// are combined the same way in SetzeTot.
    /// </summary>
    public void SetzeTonStumm(bool stumm)
    {
        TonStumm = stumm;
        if (!Connected || _handler == 0) return;
        TsNative.ts3client_setClientSelfVariableAsInt(
            _handler, (uint)TsNative.ClientProperties.CLIENT_OUTPUT_MUTED, stumm || Tot ? 1 : 0);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
    }

    /// <summary>Teilnehmerliste des Kanals: nur TS-Nicknames, die Steam-IDs sind; andere Clients werden ausgeblendet.</summary>
    public List<string> Teilnehmer() =>
        _nickZuClient.Keys.Where(IstSteamNick).ToList();

    /// <summary>Tot: Ausgabe stumm und Senden aus, bis der Spieler wieder lebt.</summary>
    public bool Tot { get; private set; }
    /// <summary>
    /// Returns early when nothing changes. Dying mutes output and deactivates input directly;
    /// reviving recomputes sending from mode, PTT and noclip lock through a forced WendeSendenAn.
    /// </summary>
    public void SetzeTot(bool tot)
    {
        if (Tot == tot)
            return;
        Tot = tot;
        if (!Connected || _handler == 0)
            return;
        // Output mute ORs Tot with TonStumm so reviving does not unmute a user who turned sound
        // off.
        TsNative.ts3client_setClientSelfVariableAsInt(
            _handler, (uint)TsNative.ClientProperties.CLIENT_OUTPUT_MUTED, tot || TonStumm ? 1 : 0);
        if (tot)
            TsNative.ts3client_setClientSelfVariableAsInt(
                _handler, (uint)TsNative.ClientProperties.CLIENT_INPUT_DEACTIVATED, 1);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
        if (!tot)
        {
            _sendetAktuell = !_sendetAktuell;
            WendeSendenAn(erzwinge: true);
        }
    }

    /// <summary>
    /// Noclip-Sperre: solange gesetzt, ist das Mikrofon hart stumm und TS sendet gar nichts.
    /// </summary>
    public bool NoclipSperre { get; private set; }
    /// <summary>
    /// Sets CLIENT_INPUT_MUTED from the lock ORed with MikroStumm, then forces WendeSendenAn, which
    /// also deactivates input while the lock holds, so neither flag alone can reopen the
    /// microphone.
    /// </summary>
    public void SetzeNoclipSperre(bool gesperrt)
    {
        if (NoclipSperre == gesperrt)
            return;
        NoclipSperre = gesperrt;
        Diag(gesperrt ? "Noclip-Sperre: Mikrofon gesperrt" : "Noclip-Sperre: aufgehoben");
        if (!Connected || _handler == 0)
            return;
        TsNative.ts3client_setClientSelfVariableAsInt(
            _handler, (uint)TsNative.ClientProperties.CLIENT_INPUT_MUTED,
            gesperrt || MikroStumm ? 1 : 0);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
        WendeSendenAn(erzwinge: true);
    }

    /// <summary>
    /// Forced so the VAD setting is rewritten for the new mode even when the send state itself
    /// stays the same.
    /// </summary>
    public void SetzeModus(SendeModus modus)
    {
        Modus = modus;
        WendeSendenAn(erzwinge: true);
    }

    /// <summary>
    /// Ignores repeated key states; outside PTT mode the key is only stored, and the non-forced
    /// call writes only if the result differs from the last sent state.
    /// </summary>
    public void SetzePtt(bool gedrueckt)
    {
        if (_pttGedrueckt == gedrueckt) return;
        _pttGedrueckt = gedrueckt;
        if (Modus == SendeModus.Ptt) WendeSendenAn();
    }

    /// <summary>
    /// Schaltet das Senden per Self-Flag (INPUT_DEACTIVATED) passend zu Modus, PTT-Taste,
    /// Tod und Noclip-Sperre und setzt VAD entsprechend dem Modus.
    /// </summary>
    private void WendeSendenAn(bool erzwinge = false)
    {
        // The result is true only when the client is alive, not noclip-locked and either in
        // voice-activation mode or in PTT mode with the key held; mode Stumm always gives false.
        if (!Connected || _handler == 0) return;
        // Tot bzw. Noclip-gesperrt: nie senden.
        bool senden = !Tot && !NoclipSperre && Modus switch
        {
            SendeModus.Sprachaktiv => true,
            SendeModus.Ptt => _pttGedrueckt,
            _ => false
        };
        // Non-forced calls skip the native write when nothing changes; for example in PTT mode a
        // repeated key release with _sendetAktuell already false does nothing.
        if (!erzwinge && senden == _sendetAktuell) return;
        _sendetAktuell = senden;
        TsNative.ts3client_setClientSelfVariableAsInt(
            _handler, (uint)TsNative.ClientProperties.CLIENT_INPUT_DEACTIVATED, senden ? 0 : 1);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
        // VAD nur im Modus Sprachaktiv.
        TsNative.ts3client_setPreProcessorConfigValue(
            _handler, "vad", Modus == SendeModus.Sprachaktiv ? "true" : "false");
    }

    /// <summary>
    /// Own range in meters, clamped to 1..100 by SetzeReichweite.
    /// </summary>
    public int Reichweite => _reichweite;

    /// <summary>
    /// Publishes the range as client meta data "r=N", the same format Update3D reads from other
    /// clients to decide how far each of them can be heard; for example 150 is clamped and sent as
    /// "r=100".
    /// </summary>
    public void SetzeReichweite(int meter)
    {
        _reichweite = Math.Clamp(meter, 1, 100);
        if (!Connected || _handler == 0) return;
        TsNative.ts3client_setClientSelfVariableAsString(
            _handler, (uint)TsNative.ClientProperties.CLIENT_META_DATA, $"r={_reichweite}");
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
    }

    /// <summary>
    /// Clamped to -50..0 dB and sent immediately when connected; otherwise applied at status 4 and
    /// after device changes.
    /// </summary>
    public void SetzeVadPegel(int db)
    {
        _vadPegel = Math.Clamp(db, -50, 0);
        if (Connected && _handler != 0)
            TsNative.ts3client_setPreProcessorConfigValue(
                _handler, "voiceactivation_level", _vadPegel.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Capture- oder Playback-Geräteliste ("" als ID = Standardgerät).</summary>
    public List<TsDevice> GeraeteListe(bool capture) => Geraete(capture);

    /// <summary>ID des aktuell gewählten Ein-/Ausgabegeräts ("" = Windows-Standard).</summary>
    public string GeraetId(bool capture) => capture ? _captureId : _playbackId;

    /// <summary>
    /// Wählt ein Ein-/Ausgabegerät, speichert die Wahl und öffnet das Gerät bei laufender
    /// Verbindung sofort neu. Gibt den tatsächlich wirksamen Namen zurück.
    /// </summary>
    public string WaehleGeraet(bool capture, string id, string name)
    {
        // An empty ID selects the standard device and also clears the name, so the returned
        // display name is "Standard".
        if (capture)
        {
            _captureId = id;
            _captureName = id.Length > 0 ? name : "";
        }
        else
        {
            _playbackId = id;
            _playbackName = id.Length > 0 ? name : "";
        }
        // Saved before reopening, so the choice persists even if the device fails to open.
        SpeichereGeraeteWahl();
        if (_handler != 0 && Connected)
        {
            // Unlike OeffneGeraete there is no fallback to the standard device here; a failure is
            // only reported as a message.
            if (capture)
            {
                TsNative.ts3client_closeCaptureDevice(_handler);
                var r = TsNative.ts3client_openCaptureDevice(_handler, _captureMode, _captureId);
                if (r != 0) _meldungen.Enqueue("⚠ Mikrofon: " + TsNative.ErrorText(r));
            }
            else
            {
                TsNative.ts3client_closePlaybackDevice(_handler);
                var r = OeffneWiedergabe(_handler);
                if (r != 0) _meldungen.Enqueue("⚠ Ausgabe: " + TsNative.ErrorText(r));
            }
            // Reopening a device can lose preprocessor and self settings, so they are pushed again
            // afterwards.
            NachGeraetewechsel();
        }
        return capture ? CaptureName : PlaybackName;
    }

    /// <summary>Holt die aufgelaufenen Meldungen für die Anzeige ab.</summary>
    public List<string> NimmMeldungen()
    {
        // Drains the concurrent queue, so each message is returned exactly once.
        var liste = new List<string>();
        while (_meldungen.TryDequeue(out var m)) liste.Add(m);
        return liste;
    }

    /// <summary>
    /// Wer gerade spricht (Steam-Nicks bzw. noch unbekannte Clients). Unterdrückte Sprecher
    /// erscheinen nicht, werden aber einmal mit Grund protokolliert.
    /// </summary>
    public List<string> Sprecher()
    {
        // With sound off nobody is reported as talking.
        if (TonStumm) return new List<string>();
        // Locks because OnTalk changes these collections from the library thread.
        lock (_spricht)
        {
            var jetzt = Environment.TickCount64;
            var liste = new List<string>();
            foreach (var cid in _spricht)
            {
                // Clients whose nick is known but not a Steam ID are hidden; clients without a
                // known nick still appear as "#id".
                if (_clientZuNick.TryGetValue(cid, out var nick) && !IstSteamNick(nick)) continue;
                var seit = _talkSeit.TryGetValue(cid, out var start) ? jetzt - start : -1L;
                var grund = _unterdrueckGrund.GetValueOrDefault(cid, "");
                // Muted speakers are hidden except those muted only for lacking a position, which
                // stay visible; each case is logged once per talk burst through the two "gemeldet"
                // sets.
                if (_ausserReichweite.Contains(cid) && !grund.StartsWith("ohne Position", StringComparison.Ordinal))
                {
                    if (_talkUnterdruecktGemeldet.Add(cid))
                        Diag($"unterdrückt: {NickVon(cid)} spricht seit {seit} ms, Grund: {grund}");
                }
                else
                {
                    if (_talkSichtbarGemeldet.Add(cid))
                        Diag($"sichtbar: {NickVon(cid)} nach {seit} ms"
                             + (_talkUnterdruecktGemeldet.Contains(cid)
                                 ? " (vorher unterdrückt: " + _unterdrueckGrund.GetValueOrDefault(cid, "?") + ")"
                                 : ""));
                    liste.Add(NickVon(cid));
                }
            }
            return liste;
        }
    }

    // --- Nicknames & Stummschalten --------------------------------------------

    private string NickVon(ushort cid) =>
        _clientZuNick.TryGetValue(cid, out var nick) ? nick : $"#{cid}";

    /// <summary>Schneidet ein Ziffern-Suffix (bis 3 Stellen) hinter einer 17-stelligen Steam-ID ab.</summary>
    private static string NormNick(string nick) =>
        nick.Length > 17 && nick.Length <= 20
        && nick.Take(17).All(char.IsDigit) && nick.Skip(17).All(char.IsDigit)
            ? nick[..17]
            : nick;

    /// <summary>
    /// Normalizes first, so a Steam ID with a short numeric suffix added by TeamSpeak still counts.
    /// </summary>
    public static bool IstSteamNick(string nick) => SteamIdMuster.IsMatch(NormNick(nick));

    /// <summary>
    /// Reads the nick the server reports for the own client and rewrites it when it differs from
    /// the nick passed to Connect; if the read fails, it sets the nick anyway.
    /// </summary>
    private void RepariereEigenenNick()
    {
        if (!Connected || _handler == 0 || _eigenerNick.Length == 0) return;
        if (TsNative.ts3client_getClientVariableAsString(_handler, _myId,
                (nuint)TsNative.ClientProperties.CLIENT_NICKNAME, out var p) == 0 && p != IntPtr.Zero)
        {
            // Strings returned by the library are copied and then released with
            // ts3client_freeMemory.
            var ist = Marshal.PtrToStringUTF8(p) ?? "";
            TsNative.ts3client_freeMemory(p);
            if (ist == _eigenerNick) return;
            Diag($"nick: ist '{ist}', soll '{_eigenerNick}' — setze neu");
        }
        TsNative.ts3client_setClientSelfVariableAsString(
            _handler, (uint)TsNative.ClientProperties.CLIENT_NICKNAME, _eigenerNick);
        TsNative.ts3client_flushClientSelfUpdates(_handler, null);
    }

    /// <summary>
    /// Mutes a client that has no usable position yet and lowers it to -60 dB; the Add check makes
    /// it a no-op for clients already in _ausserReichweite, so repeated calls only affect new
    /// clients.
    /// </summary>
    private void StummBisBekannt(ushort cid, string grund)
    {
        if (cid == 0 || cid == _myId || _handler == 0) return;
        if (!_ausserReichweite.Add(cid)) return;
        SetzeStumm(cid, true);
        TsNative.ts3client_setClientVolumeModifier(_handler, cid, -60f);
        _unterdrueckGrund[cid] = grund;
        // Requests the client's variables when its nick is still unknown, so a later poll can map
        // it.
        if (!_clientZuNick.ContainsKey(cid))
            TsNative.ts3client_requestClientVariables(_handler, cid, null);
        Diag("stumm: " + NickVon(cid) + " — " + grund);
    }

    /// <summary>
    /// The client list is a native array of 16-bit IDs ending with 0, read two bytes at a time and
    /// freed afterwards.
    /// </summary>
    private void StummAlleAusserMir(string grund)
    {
        if (_handler == 0 || TsNative.ts3client_getClientList(_handler, out var listePtr) != 0
            || listePtr == IntPtr.Zero)
            return;
        var anzahl = 0;
        for (var i = 0; ; i++)
        {
            // Each ID is read at offset i·2 until the terminating 0.
            var cid = (ushort)Marshal.ReadInt16(listePtr, i * 2);
            if (cid == 0) break;
            if (cid != _myId)
            {
                StummBisBekannt(cid, grund);
                anzahl++;
            }
        }
        TsNative.ts3client_freeMemory(listePtr);
        if (anzahl > 0)
            Diag($"stumm: {anzahl} Clients nach dem Verbinden, bis Positionen da sind");
    }

    /// <summary>SDK-Thread: wer den Kanal betritt, wird sofort stummgeschaltet; der Rest läuft über die Queue.</summary>
    private void OnMove(ulong handler, ushort clientId, ulong oldChannelId, ulong newChannelId,
        int visibility, IntPtr moveMessage)
    {
        // Runs on a library thread, so it only makes native calls and queues the event; the
        // HUD-side sets are updated later in VerbucheKanalBewegung.
        if (handler != _handler || clientId == 0 || clientId == _myId) return;
        if (newChannelId != 0)
        {
            // The mute list is 0-terminated, hence the trailing 0; the client is muted before it
            // can be heard, without waiting for a position.
            TsNative.ts3client_requestMuteClients(_handler, new ushort[] { clientId, 0 }, null);
            TsNative.ts3client_setClientVolumeModifier(_handler, clientId, -60f);
            TsNative.ts3client_requestClientVariables(_handler, clientId, null);
        }
        // Queued for both directions; a channel ID of 0 is treated as leaving.
        _kanalBewegung.Enqueue((clientId, newChannelId != 0));
    }

    /// <summary>
    /// On the HUD thread: joiners are recorded as muted (the native mute already happened in
    /// OnMove) and marked out of range; leavers have their mute state, reason and nick mappings
    /// dropped.
    /// </summary>
    private void VerbucheKanalBewegung()
    {
        while (_kanalBewegung.TryDequeue(out var bewegung))
        {
            if (bewegung.Beigetreten)
            {
                // Added directly instead of through SetzeStumm, because OnMove already sent the
                // mute request.
                _stumm.Add(bewegung.Client);
                if (_ausserReichweite.Add(bewegung.Client))
                {
                    _unterdrueckGrund[bewegung.Client] = "neu im Kanal (noch keine Position)";
                    Diag("stumm: " + NickVon(bewegung.Client) + " — neu im Kanal (noch keine Position)");
                }
            }
            else
            {
                _ausserReichweite.Remove(bewegung.Client);
                _stumm.Remove(bewegung.Client);
                _unterdrueckGrund.Remove(bewegung.Client);
                VergissClient(bewegung.Client);
            }
        }
    }

    /// <summary>
    /// Drops the nick mapping in both directions plus the mute timing and repair counters for the
    /// client.
    /// </summary>
    private void VergissClient(ushort cid)
    {
        if (_clientZuNick.Remove(cid, out var nick))
            EntferneNick(nick, cid);
        _stummGeaendert.Remove(cid);
        _abgleichVersuche.Remove(cid);
    }

    /// <summary>
    /// Removes the reverse entry only if it still points at this client, so a nick that another
    /// client has taken over in the meantime keeps its mapping.
    /// </summary>
    private void EntferneNick(string nick, ushort cid)
    {
        if (_nickZuClient.TryGetValue(nick, out var vorhanden) && vorhanden == cid)
            _nickZuClient.Remove(nick);
    }

    /// <summary>
    /// Sends a mute or unmute request unless _stumm already shows that state; erzwinge bypasses
    /// this check for repairs.
    /// </summary>
    private void SetzeStumm(ushort cid, bool stumm, bool erzwinge = false)
    {
        if (!erzwinge && stumm == _stumm.Contains(cid)) return;
        var liste = new ushort[] { cid, 0 };
        var rc = stumm
            ? TsNative.ts3client_requestMuteClients(_handler, liste, null)
            : TsNative.ts3client_requestUnmuteClients(_handler, liste, null);
        // The time is recorded even on failure, so GleicheStummAb waits 3 s before checking this
        // client again.
        _stummGeaendert[cid] = Environment.TickCount64;
        // A regular request resets the repair counter; forced repair calls keep counting.
        if (!erzwinge) _abgleichVersuche.Remove(cid);
        // _stumm changes only when the request was accepted, so a failed request is tried again on
        // the next change.
        if (rc == 0)
        {
            if (stumm) _stumm.Add(cid);
            else _stumm.Remove(cid);
        }
        else
            Diag($"mute({cid},{stumm}) rc={rc}");
    }

    /// <summary>Gleicht den tatsächlichen Stumm-Zustand eines Clients mit dem gewünschten ab (höchstens 3 Versuche).</summary>
    private void GleicheStummAb(ushort cid)
    {
        // Compares the library's CLIENT_IS_MUTED with the wanted state (in _ausserReichweite =
        // muted) and re-sends when they differ.
        if (cid == _myId || _handler == 0) return;
        // Skips clients changed less than 3000 ms ago, giving the server time to apply the last
        // request.
        if (_stummGeaendert.TryGetValue(cid, out var geaendert) && Environment.TickCount64 - geaendert < 3000)
            return;
        if (TsNative.ts3client_getClientVariableAsInt(_handler, cid,
                (nuint)TsNative.ClientProperties.CLIENT_IS_MUTED, out var ist) != 0)
            return;
        var soll = _ausserReichweite.Contains(cid);
        if ((ist != 0) == soll)
        {
            _abgleichVersuche.Remove(cid);
            return;
        }
        // Three repairs are made; the fourth mismatch logs "gebe auf" once and every later one
        // returns silently until the state matches or a normal SetzeStumm call resets the counter.
        var versuche = _abgleichVersuche.GetValueOrDefault(cid) + 1;
        _abgleichVersuche[cid] = versuche;
        if (versuche > 3)
        {
            if (versuche == 4)
                Diag("abgleich: " + NickVon(cid) + " reagiert nicht — gebe auf");
            return;
        }
        Diag($"abgleich: {NickVon(cid)} ist {(ist != 0 ? "stumm" : "hörbar")}, soll {(soll ? "stumm" : "hörbar")} — repariere");
        SetzeStumm(cid, soll, erzwinge: true);
    }

    /// <summary>
    /// Library thread; only logs. Error code 0 means success and is ignored.
    /// </summary>
    private void OnServerError(ulong handler, IntPtr errorMessage, uint error, IntPtr returnCode, IntPtr extraMessage)
    {
        if (error == 0) return;
        var text = errorMessage != IntPtr.Zero ? Marshal.PtrToStringUTF8(errorMessage) : "";
        var extra = extraMessage != IntPtr.Zero ? Marshal.PtrToStringUTF8(extraMessage) : "";
        Diag($"server-fehler {error}: {text} {extra}");
    }

    // --- Initialisierung & Verbindung ---------------------------------------

    private static string IdentityDatei()
    {
        // Creates the storage folder if needed, so the identity file can be written on first use.
        var ordner = Hud.Api.Speicher.Ordner;
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, "ts-identity.txt");
    }

    /// <summary>
    /// Reuses the stored identity when the file has non-whitespace content, so the client keeps the
    /// same TeamSpeak identity across sessions; otherwise a new identity is created, saved and its
    /// native string freed.
    /// </summary>
    private string LadeOderErzeugeIdentity()
    {
        var datei = IdentityDatei();
        if (File.Exists(datei))
        {
            var text = File.ReadAllText(datei).Trim();
            if (text.Length > 0) return text;
        }
        // Throws when the library cannot create an identity; Connect catches this and returns the
        // message.
        if (TsNative.ts3client_createIdentity(out var ptr) != 0 || ptr == IntPtr.Zero)
            throw new InvalidOperationException("TeamSpeak-Identität konnte nicht erzeugt werden.");
        try
        {
            var id = Marshal.PtrToStringAnsi(ptr)!;
            File.WriteAllText(datei, id);
            return id;
        }
        finally
        {
            TsNative.ts3client_freeMemory(ptr);
        }
    }

    /// <summary>Initialisiert die Client-Bibliothek einmalig; null bei Erfolg.</summary>
    public string? EnsureInit()
    {
        // Returns null at once after a successful init; a failed init can be retried on the next
        // call.
        if (_initialisiert) return null;
        try
        {
            // Das FuncStruct wird in der Lib gespeichert → GC-Wurzel halten.
            _funcs = new TsNative.ClientUIFunctions
            {
                onConnectStatusChangeEvent = Marshal.GetFunctionPointerForDelegate(_onStatus),
                onTalkStatusChangeEvent = Marshal.GetFunctionPointerForDelegate(_onTalk),
                onClientMoveEvent = Marshal.GetFunctionPointerForDelegate(_onMove),
                onServerErrorEvent = Marshal.GetFunctionPointerForDelegate(_onServerError)
            };
            // The storage folder is passed as the library's resource path.
            var pfad = Hud.Api.Speicher.Ordner;
            var err = TsNative.ts3client_initClientLib(
                ref _funcs, IntPtr.Zero, 1, pfad, null);
            if (err != 0) return "initClientLib: " + TsNative.ErrorText(err);
            _initialisiert = true;
            // Default modes are read once; if reading fails they stay "" and are passed as such to
            // the device calls.
            if (TsNative.ts3client_getDefaultCaptureMode(out var cap) == 0 && cap != IntPtr.Zero)
            {
                _captureMode = Marshal.PtrToStringUTF8(cap) ?? "";
                TsNative.ts3client_freeMemory(cap);
            }
            if (TsNative.ts3client_getDefaultPlayBackMode(out var pb) == 0 && pb != IntPtr.Zero)
            {
                _playbackMode = Marshal.PtrToStringUTF8(pb) ?? "";
                TsNative.ts3client_freeMemory(pb);
            }
            // Loads the saved device choice only after init.
            LadeGeraeteWahl();
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns null when the connection attempt has started, otherwise an error text; the outcome
    /// arrives later as queued status events handled in Pump.
    /// </summary>
    public string? Connect(string host, uint port, string nickname, string serverPassword)
    {
        try
        {
            if (EnsureInit() is { } fehler) return fehler;
            // Handler aus einer früheren Sitzung erst freigeben (z. B. Wechsel des TS-Servers).
            if (_handler != 0 && _handlerBenutzt)
            {
                TsNative.ts3client_closeCaptureDevice(_handler);
                TsNative.ts3client_closePlaybackDevice(_handler);
                TsNative.ts3client_destroyServerConnectionHandler(_handler);
                _handler = 0;
                _nickZuClient.Clear();
                _clientZuNick.Clear();
                lock (_spricht) _spricht.Clear();
                _statusQueue.Clear();
            }
            // On the first call, or after the old one was destroyed, a fresh handler is spawned.
            if (_handler == 0)
            {
                var spawn = TsNative.ts3client_spawnNewServerConnectionHandler(0, out _handler);
                if (spawn != 0) return "spawnHandler: " + TsNative.ErrorText(spawn);
            }
            _handlerBenutzt = true;

            var identity = LadeOderErzeugeIdentity();
            // Starting time for HaengtBeimVerbinden and for the elapsed-ms figure in status
            // diagnostics.
            _connectSeit = Environment.TickCount64;
            // Remembered so RepariereEigenenNick can restore it after connecting.
            _eigenerNick = nickname;
            var err = TsNative.ts3client_startConnection(
                _handler, identity, host, port, nickname, IntPtr.Zero, "", serverPassword);
            if (err != 0)
            {
                Diag("connect: startConnection fehlgeschlagen (" + TsNative.ErrorText(err) + ")");
                return "startConnection: " + TsNative.ErrorText(err);
            }
            Diag($"connect: gestartet als {nickname} → {host}:{port}");
            // This text is what HaengtBeimVerbinden checks; it is replaced when status 4 or an
            // error arrives.
            Status = "Verbinde …";
            return null;
        }
        catch (Exception ex)
        {
            Diag("connect: Ausnahme " + ex.Message);
            return ex.Message;
        }
    }

    // --- Diagnose ------------------------------------------------------------

    private static void Diag(string zeile)
    {
        // Truncates the log once it exceeds 2,000,000 bytes and swallows every I/O error, so
        // logging can never break voice handling.
        try
        {
            var info = new FileInfo(DiagDatei);
            if (info.Exists && info.Length > 2_000_000)
                File.WriteAllText(DiagDatei, "");
            File.AppendAllText(DiagDatei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {zeile}\n");
        }
        catch { }
    }

    /// <summary>
    /// Only requests the disconnect; the state is cleared when the resulting status 0 arrives
    /// through Pump.
    /// </summary>
    public void Disconnect()
    {
        if (_handler != 0) TsNative.ts3client_stopConnection(_handler, "Bis gleich");
        Connected = false;
    }

    /// <summary>
    /// Library thread: only queues, all handling happens on the HUD thread in Pump.
    /// </summary>
    private void OnStatus(ulong handler, int neu, uint fehler) =>
        _statusQueue.Enqueue((handler, neu, fehler));

    /// <summary>Im HUD-Tick: verarbeitet die gepufferten Status-Callbacks auf dem Haupt-Thread.</summary>
    public void Pump()
    {
        // Events from a previous handler, for example after switching servers, are discarded.
        while (_statusQueue.TryDequeue(out var ev))
            if (ev.Handler == _handler) VerarbeiteStatus(ev.Handler, ev.Neu, ev.Fehler);
    }

    /// <summary>True, wenn der Verbindungsaufbau seit über 30 s im Status „Verbinde“ steht.</summary>
    public bool HaengtBeimVerbinden =>
        Status.StartsWith("Verbinde", StringComparison.Ordinal)
        && Environment.TickCount64 - _connectSeit > 30_000;

    /// <summary>
    /// Resets all per-client and talk state after an error or disconnect; per-player volumes in
    /// _spielerLaut and last-seen ranges in _fremdReichweite are kept.
    /// </summary>
    private void LeereZustand()
    {
        // Talk collections are cleared under the lock shared with OnTalk.
        lock (_spricht)
        {
            _talkSeit.Clear();
            _talkSichtbarGemeldet.Clear();
            _talkUnterdruecktGemeldet.Clear();
            _spricht.Clear();
        }
        _unterdrueckGrund.Clear();
        _ausserReichweite.Clear();
        _stumm.Clear();
        _stummGeaendert.Clear();
        _abgleichVersuche.Clear();
        _nickZuClient.Clear();
        _clientZuNick.Clear();
        Diag3D = "";
    }

    /// <summary>
    /// Handles errors and the states 0, 2 and 4; other values are only logged.
    /// </summary>
    private void VerarbeiteStatus(ulong handler, int neu, uint fehler)
    {
        var takt = _connectSeit > 0 ? Environment.TickCount64 - _connectSeit : -1;
        // Any error ends the connection state, whatever the reported status.
        if (fehler != 0)
        {
            Connected = false;
            LeereZustand();
            Status = "Fehler: " + TsNative.ErrorText(fehler);
            _meldungen.Enqueue("❌ Voice: " + TsNative.ErrorText(fehler));
            Diag($"status: Fehler {TsNative.ErrorText(fehler)} nach {takt} ms");
            return;
        }
        Diag($"status: {neu} nach {takt} ms");
        switch (neu)
        {
            case 0: // Disconnected
                Connected = false;
                Status = "Getrennt";
                LeereZustand();
                _meldungen.Enqueue("Voice getrennt.");
                break;
            // Devices are opened at this earlier stage, before the connection is fully
            // established.
            case 2: // Connected (Server-Handshake) → Geräte öffnen
                OeffneGeraete(handler);
                break;
            // Connected is set first because WendeSendenAn, SetzeReichweite, SetzeMikroStumm and
            // SetzeTonStumm all return early while it is false.
            case 4: // CONNECTION_ESTABLISHED: volle Nutzung, Senden/Hören
                Connected = true;
                Status = "Verbunden";
                // The own ID must be known before StummAlleAusserMir, which skips it.
                TsNative.ts3client_getClientID(handler, out _myId);
                // Sets the library's 3D parameters; both arguments are 1.
                TsNative.ts3client_systemset3DSettings(handler, 1f, 1f);
                TsNative.ts3client_setPreProcessorConfigValue(
                    handler, "voiceactivation_level", _vadPegel.ToString(System.Globalization.CultureInfo.InvariantCulture));
                WendeSendenAn(erzwinge: true);
                SetzeReichweite(_reichweite);
                TsNative.ts3client_setPlaybackConfigValue(handler, "volume_modifier", Db(_gesamt));
                // Only sends mute flags when one is active.
                if (MikroStumm || NoclipSperre)
                    SetzeMikroStumm(MikroStumm);
                if (TonStumm || Tot)
                    SetzeTonStumm(TonStumm);
                // Eigenen Nick prüfen und ggf. neu setzen (nach 3 s noch einmal).
                RepariereEigenenNick();
                // Checks the nick a second time 3 s later on a thread-pool thread, in case it
                // changed on the server after connecting.
                _ = Task.Run(async () => { await Task.Delay(3000); RepariereEigenenNick(); });
                // Mutes everyone already in the channel until Update3D finds their positions; for
                // 3 s after this Update3D repeats the sweep for clients that appear late.
                StummAlleAusserMir("neu verbunden (noch keine Position)");
                _stummNachrundeBis = Environment.TickCount64 + 3000;
                _meldungen.Enqueue($"✅ Voice verbunden ({CaptureName} / {PlaybackName}).");
                break;
        }
    }

    /// <summary>
    /// The chosen capture device is tried first, then the standard device with a warning; playback
    /// follows the same pattern through OeffneWiedergabe.
    /// </summary>
    private void OeffneGeraete(ulong handler)
    {
        // Gewähltes Gerät hat Vorrang; ist es gerade nicht da, greift das Standardgerät
        // und ein klarer Hinweis — kein stilles Verstummen.
        var r = TsNative.ts3client_openCaptureDevice(handler, _captureMode, _captureId);
        if (r != 0 && _captureId.Length > 0)
        {
            _meldungen.Enqueue($"⚠ Mikrofon '{_captureName}' gerade nicht verfügbar — nehme für jetzt Standard.");
            r = TsNative.ts3client_openCaptureDevice(handler, _captureMode, "");
        }
        if (r != 0)
            _meldungen.Enqueue("⚠ Mikrofon: " + TsNative.ErrorText(r));
        var p = OeffneWiedergabe(handler);
        if (p != 0 && _playbackId.Length > 0)
        {
            _meldungen.Enqueue($"⚠ Ausgabe '{_playbackName}' gerade nicht verfügbar — nehme für jetzt Standard.");
            p = OeffneWiedergabe(handler, nurStandard: true);
        }
        if (p != 0)
            _meldungen.Enqueue("⚠ Ausgabe: " + TsNative.ErrorText(p));
    }

    /// <summary>
    /// With a fixed device that device is opened and default-following is turned off; otherwise the
    /// current Windows default is resolved, with the library default ("") as fallback, and the ID
    /// used is stored in _offenStandard.
    /// </summary>
    private uint OeffneWiedergabe(ulong handler, bool nurStandard = false)
    {
        if (_playbackId.Length > 0 && !nurStandard)
        {
            _offenStandard = null;   // feste Wahl — kein Folgen des Windows-Standards
            return TsNative.ts3client_openPlaybackDevice(handler, _playbackMode, _playbackId);
        }
        var wid = StandardWiedergabeId();
        var r = TsNative.ts3client_openPlaybackDevice(handler, _playbackMode, wid);
        if (r != 0 && wid.Length > 0)
        {
            wid = "";                // Ermittlung fehlgeschlagen → Lib-Standard, damit Sprache hörbar bleibt
            r = TsNative.ts3client_openPlaybackDevice(handler, _playbackMode, "");
        }
        _offenStandard = wid;
        return r;
    }

    /// <summary>
    /// Windows-Standard-Wiedergabegerät als SDK-Geräte-ID: in der SDK-Geräteliste per ID,
    /// per ID-Teilstring oder per Name gesucht. "" bei Fehlschlag → Lib-Standard.
    /// </summary>
    private string StandardWiedergabeId()
    {
        // Returns "" when no Windows default is found, which makes the library pick its own
        // default.
        var standard = WindowsStandardGeraet.Wiedergabe();
        if (standard == null)
            return "";
        var (wid, wname) = standard.Value;
        var geraete = Geraete(capture: false);
        // Tries an exact ID match, then an ID that contains or is contained in the Windows ID,
        // then an exact name match, all case-insensitive.
        var treffer = geraete.FirstOrDefault(d => d.Id.Equals(wid, StringComparison.OrdinalIgnoreCase))
                      ?? geraete.FirstOrDefault(d =>
                          d.Id.Length > 0 && (d.Id.Contains(wid, StringComparison.OrdinalIgnoreCase)
                                              || wid.Contains(d.Id, StringComparison.OrdinalIgnoreCase)))
                      ?? (wname.Length > 0
                          ? geraete.FirstOrDefault(d => d.Name.Equals(wname, StringComparison.OrdinalIgnoreCase))
                          : null);
        var ergebnis = treffer?.Id ?? "";
        // Logs only when the resolved ID changes, so frequent calls do not flood the log.
        if (ergebnis != _letzteStandardDiag)
        {
            _letzteStandardDiag = ergebnis;
            Diag(treffer != null
                ? $"ausgabe: Standard = Windows-Wiedergabegerät '{wname}' ({ergebnis})"
                : $"ausgabe: Windows-Wiedergabegerät '{wname}' ({wid}) nicht in der SDK-Liste "
                  + $"[{string.Join(" | ", geraete.Select(d => d.Name + "=" + d.Id))}] — SDK-Standard");
        }
        return ergebnis;
    }

    /// <summary>
    /// Folgt bei Standard-Ausgabe einem Wechsel des Windows-Standardgeräts: die Wiedergabe
    /// wird auf dem neuen Gerät neu geöffnet.
    /// </summary>
    public void PruefeStandardAusgabe()
    {
        // Acts only while connected with standard output and a default that was actually followed.
        if (!Connected || _handler == 0 || _playbackId.Length > 0 || _offenStandard == null)
            return;
        // Reopens playback when the resolved default differs from the one opened.
        if (StandardWiedergabeId() != _offenStandard)
        {
            TsNative.ts3client_closePlaybackDevice(_handler);
            var r = OeffneWiedergabe(_handler);
            if (r != 0)
                _meldungen.Enqueue("⚠ Ausgabe: " + TsNative.ErrorText(r));
            NachGeraetewechsel();
        }
    }

    /// <summary>
    /// Nach dem Neuöffnen eines Geräts VAD-Schwelle, Lautstärke, Sendemodus und
    /// Stumm-Flags erneut setzen.
    /// </summary>
    private void NachGeraetewechsel()
    {
        // Pushes VAD level, master volume, send mode and mute flags again after a device was
        // reopened.
        if (!Connected || _handler == 0) return;
        TsNative.ts3client_setPreProcessorConfigValue(
            _handler, "voiceactivation_level", _vadPegel.ToString(System.Globalization.CultureInfo.InvariantCulture));
        TsNative.ts3client_setPlaybackConfigValue(_handler, "volume_modifier", Db(_gesamt));
        WendeSendenAn(erzwinge: true);
        // Re-sends the microphone flag, which also applies NoclipSperre.
        SetzeMikroStumm(MikroStumm);
        if (TonStumm)
            SetzeTonStumm(true);
        Diag($"geraete: neu geöffnet, Sendemodus {Modus} erneut angewandt");
    }

    // --- Geräteliste ---------------------------------------------------------

    private static string GeraeteDatei() => Hud.Api.Speicher.Pfad("voice-devices.txt");

    private void LadeGeraeteWahl()
    {
        try
        {
            // The file holds four lines: capture ID, capture name, playback ID, playback name;
            // with fewer than 4 lines it is ignored.
            if (!File.Exists(GeraeteDatei())) return;
            var z = File.ReadAllLines(GeraeteDatei());
            if (z.Length >= 4)
            {
                _captureId = z[0]; _captureName = z[1]; _playbackId = z[2]; _playbackName = z[3];
            }
        }
        catch { }
    }

    private void SpeichereGeraeteWahl()
    {
        // Write errors are ignored; the choice then lasts only for this session.
        try { File.WriteAllLines(GeraeteDatei(), new[] { _captureId, _captureName, _playbackId, _playbackName }); }
        catch { }
    }

    /// <summary>
    /// Returns an empty list when init fails or the library reports an error.
    /// </summary>
    private List<TsDevice> Geraete(bool capture)
    {
        var liste = new List<TsDevice>();
        if (EnsureInit() != null) return liste;
        var err = capture
            ? TsNative.ts3client_getCaptureDeviceList(_captureMode, out var ptr)
            : TsNative.ts3client_getPlaybackDeviceList(_playbackMode, out ptr);
        if (err != 0 || ptr == IntPtr.Zero) return liste;
        // The list is a null-terminated array of pointers; each entry holds a name pointer
        // followed by an ID pointer, and all three plus the array itself are freed.
        for (var i = 0; ; i++)
        {
            var eintrag = Marshal.ReadIntPtr(ptr, i * IntPtr.Size);
            if (eintrag == IntPtr.Zero) break;
            var name = Marshal.ReadIntPtr(eintrag, 0);
            var id = Marshal.ReadIntPtr(eintrag, IntPtr.Size);
            liste.Add(new TsDevice(Marshal.PtrToStringUTF8(name) ?? "?", Marshal.PtrToStringUTF8(id) ?? ""));
            TsNative.ts3client_freeMemory(name);
            TsNative.ts3client_freeMemory(id);
            TsNative.ts3client_freeMemory(eintrag);
        }
        TsNative.ts3client_freeMemory(ptr);
        return liste;
    }

    /// <summary>Nächstes Ein-/Ausgabegerät im Kreis (Standard → jedes Gerät → Standard).</summary>
    public string ZyklusGeraet(bool capture)
    {
        // Cycles standard → each device in list order → standard.
        var liste = Geraete(capture);
        var aktuellId = capture ? _captureId : _playbackId;
        var idx = liste.FindIndex(d => d.Id == aktuellId);
        // FindIndex gives -1 when the current ID is not listed, which selects the first device;
        // after the last device, or with an empty list, the result is null and selects the
        // standard device.
        var naechste = idx + 1 < liste.Count ? liste[idx + 1] : null;
        if (capture) { _captureId = naechste?.Id ?? ""; _captureName = naechste?.Name ?? ""; }
        else { _playbackId = naechste?.Id ?? ""; _playbackName = naechste?.Name ?? ""; }
        SpeichereGeraeteWahl();
        // Reopens the device like WaehleGeraet, without falling back to the standard device.
        if (_handler != 0 && Connected)
        {
            if (capture)
            {
                TsNative.ts3client_closeCaptureDevice(_handler);
                var r = TsNative.ts3client_openCaptureDevice(_handler, _captureMode, _captureId);
                if (r != 0) _meldungen.Enqueue("⚠ Mikrofon: " + TsNative.ErrorText(r));
            }
            else
            {
                TsNative.ts3client_closePlaybackDevice(_handler);
                var r = OeffneWiedergabe(_handler);
                if (r != 0) _meldungen.Enqueue("⚠ Ausgabe: " + TsNative.ErrorText(r));
            }
            NachGeraetewechsel();
        }
        return capture ? CaptureName : PlaybackName;
    }

    // --- 3D-Klang & Reichweite -------------------------------------------------

    public void Update3D(float meX, float meY, float meZ, float headingDeg,
        IReadOnlyList<SpielerPos> andere)
    {
        // Called per frame with the own position and heading plus the positions of other players;
        // does nothing until connected.
        if (!Connected || _handler == 0) return;
        // Applies queued channel moves first, so joins and leaves are reflected before range
        // checks.
        VerbucheKanalBewegung();
        // During the 3-second window after connecting every client is muted again; StummBisBekannt
        // makes repeats cheap.
        if (_stummNachrundeBis > 0 && Environment.TickCount64 < _stummNachrundeBis)
            StummAlleAusserMir("neu verbunden (noch keine Position)");
        else
            _stummNachrundeBis = 0;

        // Zuhörer setzen — TS-Vektor: (X, Höhe, -Y), in Metern.
        var rad = headingDeg * MathF.PI / 180f;
        // Game axes map to TeamSpeak as (X, height, -Y) in meters; example: a player at X=2000,
        // Y=400, Z=200 units becomes (10, 1, -2).
        var ich = new TsNative.Ts3Vector { X = meX / EinheitenJeMeter, Y = meZ / EinheitenJeMeter, Z = -meY / EinheitenJeMeter };
        // Heading 0° faces +X; 90° gives forward (0, 0, -1), the mapped +Y direction.
        var vorne = new TsNative.Ts3Vector { X = MathF.Cos(rad), Y = 0f, Z = -MathF.Sin(rad) };
        var oben = new TsNative.Ts3Vector { X = 0f, Y = 1f, Z = 0f };
        TsNative.ts3client_systemset3DListenerAttributes(_handler, ref ich, ref vorne, ref oben);

        // Client-Abfragen/Aufräumen auf alle 2 s drosseln.
        var jetzt = Environment.TickCount64;
        // The native client polling below runs at most every 2000 ms; positions are still updated
        // on every call.
        if (jetzt >= _naechsteClientAbfrage)
        {
            _naechsteClientAbfrage = jetzt + 2000;
            // Ping is read only after the own ID is known and is capped at 9999 ms.
            if (_myId != 0 && TsNative.ts3client_getConnectionVariableAsUInt64(
                    _handler, _myId, (nuint)TsNative.ConnectionProperties.CONNECTION_PING, out var ping) == 0)
                Ping = (int)Math.Min(ping, 9999UL);
            var gesehen = new HashSet<ushort>();
            if (TsNative.ts3client_getClientList(_handler, out var listePtr) == 0 && listePtr != IntPtr.Zero)
            {
                for (var i = 0; ; i++)
                {
                    var cid = (ushort)Marshal.ReadInt16(listePtr, i * 2);
                    if (cid == 0) break;
                    gesehen.Add(cid);
                    if (TsNative.ts3client_getClientVariableAsString(_handler, cid,
                            (nuint)TsNative.ClientProperties.CLIENT_NICKNAME, out var s) == 0 && s != IntPtr.Zero)
                    {
                        // Nicks are normalized before mapping so they match the SteamId keys of
                        // the game positions.
                        var nick = NormNick(Marshal.PtrToStringUTF8(s) ?? "");
                        TsNative.ts3client_freeMemory(s);
                        if (nick.Length > 0)
                        {
                            // When a client's nick changed, the old reverse entry is removed only
                            // if it still points to that client.
                            if (_clientZuNick.TryGetValue(cid, out var altNick) && altNick != nick)
                                EntferneNick(altNick, cid);
                            _clientZuNick[cid] = nick;
                            if (cid != _myId) _nickZuClient[nick] = cid;
                        }
                    }
                    else if (cid != _myId)
                    {
                        TsNative.ts3client_requestClientVariables(_handler, cid, null);
                        StummBisBekannt(cid, "Nickname noch unbekannt");
                    }
                    // Reichweite des Clients aus dessen Meta-Daten mitlesen (r=N)
                    _fremdReichweite[cid] = 10;
                    if (TsNative.ts3client_getClientVariableAsString(_handler, cid,
                            (nuint)TsNative.ClientProperties.CLIENT_META_DATA, out var bp) == 0
                        && bp != IntPtr.Zero)
                    {
                        var meta = Marshal.PtrToStringUTF8(bp) ?? "";
                        TsNative.ts3client_freeMemory(bp);
                        // Reads the digits after the first "r="; for example "r=25" gives 25,
                        // while "r=" or "r=0" leaves 10.
                        var idx = meta.IndexOf("r=", StringComparison.Ordinal);
                        if (idx >= 0 && int.TryParse(new string(meta[(idx + 2)..]
                                .TakeWhile(char.IsDigit).ToArray()), out var r) && r > 0)
                            _fremdReichweite[cid] = r;
                    }
                }
                TsNative.ts3client_freeMemory(listePtr);
                // Verschwundene Clients aufräumen
                foreach (var cid in _clientZuNick.Keys.Where(c => !gesehen.Contains(c)).ToList())
                {
                    VergissClient(cid);
                    _ausserReichweite.Remove(cid);
                    _stumm.Remove(cid);
                    _unterdrueckGrund.Remove(cid);
                }
            }
            WendeSpielerLautAn();
            // Reconciles wanted and actual mute state for every client seen in this poll.
            foreach (var cid in gesehen)
                GleicheStummAb(cid);
        }

        var nickZuVektor = new Dictionary<string, SpielerPos>();
        // Positions keyed by Steam ID; a later entry with the same ID replaces an earlier one.
        foreach (var a in andere) nickZuVektor[a.SteamId] = a;

        var gekoppelt = 0;
        var ohnePosition = 0;
        // Iterates over a copy of the map; clients without a known nick are not part of this loop.
        foreach (var (cid, nick) in _clientZuNick.ToList())
        {
            if (cid == _myId) continue;
            if (!nickZuVektor.TryGetValue(nick, out var fremd))
            {
                // Ohne Position → stumm.
                ohnePosition++;
                // A client without a game position is muted once, and the reason is logged once.
                if (_ausserReichweite.Add(cid))
                {
                    SetzeStumm(cid, true);
                    TsNative.ts3client_setClientVolumeModifier(_handler, cid, -60f);
                    _unterdrueckGrund[cid] = "ohne Position (kein Poll-Treffer zum TS-Nicknamen)";
                    Diag($"stumm: {nick} ohne Position im Poll ({andere.Count} andere mit Position)");
                }
                continue;
            }
            gekoppelt++;
            // Uses the same axis mapping and scale as the listener position.
            var pos = new TsNative.Ts3Vector { X = fremd.X / EinheitenJeMeter, Y = fremd.Z / EinheitenJeMeter, Z = -fremd.Y / EinheitenJeMeter };
            TsNative.ts3client_channelset3DAttributes(_handler, cid, ref pos);
            var dx = (fremd.X - meX) / EinheitenJeMeter;
            var dy = (fremd.Y - meY) / EinheitenJeMeter;
            var dz = (fremd.Z - meZ) / EinheitenJeMeter;
            // Straight-line distance in meters over all three axes.
            var distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            var reichweite = _fremdReichweite.TryGetValue(cid, out var rw) ? rw : 10;
            var ausser = _ausserReichweite.Contains(cid);
            // Hysterese gegen Rand-Flattern.
            bool stumm = fremd.Gesperrt || (ausser
                ? distance > MathF.Max(1f, reichweite - 1f)
                : distance > reichweite * 1.15f + 2f);
            // Native calls are made only on a state change, not every frame.
            if (stumm != ausser)
            {
                if (stumm)
                {
                    _ausserReichweite.Add(cid);
                    _unterdrueckGrund[cid] = fremd.Gesperrt
                        ? "im Noclip (Team ohne Admin-Rang)"
                        : $"außer Reichweite ({distance:0} m > {reichweite} m)";
                }
                else
                {
                    _ausserReichweite.Remove(cid);
                    if (_unterdrueckGrund.Remove(cid, out var frueher))
                        Diag($"hörbar: {fremd.SteamId} ({distance:0} m ≤ {reichweite} m), vorher {frueher}");
                }
                SetzeStumm(cid, stumm);
                // Muted clients get factor 0 (-60 dB); unmuted ones get their stored per-player
                // volume, for example 0.5 gives -6 dB.
                var faktor = stumm ? 0f : SpielerLautstaerke(fremd.SteamId);
                TsNative.ts3client_setClientVolumeModifier(
                    _handler, cid,
                    float.Parse(Db(faktor), System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // 3D-Diagnose als kompakte UI-Zeile
        Diag3D = _nickZuClient.Count == 0
            ? "3D: allein im Kanal"
            : $"3D: {gekoppelt} gekoppelt · {ohnePosition} ohne Position" +
              (ohnePosition > 0 ? " (kein Poll-Treffer zum TS-Nicknamen — alte Exe/nicht ingame?)" : "");
    }

    /// <summary>
    /// SDK-Thread: Sprechstatus eines Clients merken (für Sprecher()).
    /// </summary>
    private void OnTalk(ulong handler, int status, int whisper, ushort clientId)
    {
        lock (_spricht)
        {
            if (status == 1)
            {
                if (_spricht.Add(clientId))
                    _talkSeit[clientId] = Environment.TickCount64;
            }
            else
            {
                _spricht.Remove(clientId);
                _talkSeit.Remove(clientId);
                _talkSichtbarGemeldet.Remove(clientId);
                _talkUnterdruecktGemeldet.Remove(clientId);
            }
        }
    }

    /// <summary>
    /// Requests the disconnect, then tears down the library only if it was initialized.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        if (_initialisiert) TsNative.ts3client_destroyClientLib();
    }

    /// <summary>
    /// Stumm never sends; Ptt sends only while the key is held; Sprachaktiv sends with voice
    /// activation switched on.
    /// </summary>
    public enum SendeModus { Sprachaktiv, Ptt, Stumm }
    /// <summary>
    /// Name and ID as reported by the library; an ID of "" stands for the standard device.
    /// </summary>
    public sealed record TsDevice(string Name, string Id);

    /// <summary>Position eines Teilnehmers (Spieleinheiten, X/Y Welt, Z Höhe).</summary>
    public readonly record struct SpielerPos(string SteamId, float X, float Y, float Z, bool Gesperrt = false);
}
