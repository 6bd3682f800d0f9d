using System.Collections.Concurrent;
using Hud.Api;
using Hud.Core.Native;
using Hud.Ui;

namespace Hud.App;

/// <summary>
/// Aufnahme am Körper, per Taste: Tastendruck drücken und HALTEN, der Ring läuft
/// die Aufnahmezeit runter, nach den Sekunden wird abgezogen/aufgenommen.
///
/// Wichtig: das Ziel wird VOR Beginn des Drückens gewählt (Vorschau, gecacht).
/// </summary>
internal sealed class Aufnahme
{
    private readonly FutterService _svc;
    private readonly ToastCenter _toasts;

    // Taste: Modifier-Flags (1 Alt, 2 Strg, 4 Shift).
    public uint Vk = 0x59; // Y
    public uint Mod = 1;   // Alt

    public readonly AufnahmeRing Ring = new();

    private bool _gedrueckt;
    private long _beginn;            // 0 = nichts läuft
    private float _sekunden = 10f;   // Aufnahmezeit der letzten Vorschau
    private AufnahmeVorschau? _vorschau;
    private volatile AufnahmeVorschau? _neueVorschau;
    private volatile AufnahmeVorschau? _vorab;
    private long _vorabZeit;
    private long _vorabNaechste;
    private volatile bool _vorabLaeuft;
    /// <summary>
    /// Background tasks only enqueue; toasts are pushed from Update on the renderer thread.
    /// </summary>
    private readonly ConcurrentQueue<(string M, ToastLevel L)> _meldungen = new();
    private volatile bool _laeuft;
    private volatile bool _fertig;

    public Aufnahme(FutterService svc, ToastCenter toasts)
    {
        _svc = svc;
        _toasts = toasts;
    }

    /// <summary>Im Renderer-Thread aufrufen: liest die physische Taste, treibt den Ring und löst aus.</summary>
    public void Update(bool angemeldet, long jetzt)
    {
        while (_meldungen.TryDequeue(out var m)) _toasts.Push(m.M, m.L);
        if (_fertig)
        {
            _fertig = false;
            Abbrechen(); // erst nach der Antwort vom Server neu freigeben (sonst Doppel-Freigabe)
        }

        // Läuft eine Aufnahme, wird sie fertig gemacht, auch wenn der Spieler die Taste schon losgelassen hat.
        var s = _svc.State;
        // Being logged out or not loaded counts as released, which cancels a run not yet
        // triggered.
        bool unten = angemeldet && s.Loaded && !s.NichtVerfuegbar && TasteUnten();

        // Vorschau vorwärmen, solange nichts läuft: so ist das Ziel im Moment des
        // Drückens schon bekannt und der Ring kann sofort losgehen.
        if (angemeldet && s.Loaded && !s.NichtVerfuegbar && _beginn == 0 && !_vorabLaeuft && jetzt >= _vorabNaechste)
        {
            // At most one warm-up runs at a time, followed by a 2000 ms pause; a failed one keeps
            // the old cache.
            _vorabNaechste = jetzt + 2000;
            _vorabLaeuft = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var v = await _svc.Vorschau().ConfigureAwait(false);
                    _vorab = v;
                    _vorabZeit = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                catch { } finally { _vorabLaeuft = false; }
            });
        }

        // Starts only on the press edge (previous frame up), so holding the key after a capture
        // never starts another; it must be released and pressed again.
        if (unten && !_gedrueckt && _beginn == 0 && !_laeuft)
        {
            Start(jetzt, s);
        }
        else if (!unten && _beginn != 0 && !_laeuft)
        {
            Abbrechen();
        }
        _gedrueckt = unten;

        var v = _neueVorschau;
        if (v != null)
        {
            _neueVorschau = null;
            // A preview that arrives after a cancel is dropped; during a run it replaces the
            // cached target chosen at Start.
            if (_beginn != 0) Uebernehmen(v);
        }

        Ring.Laeuft = _laeuft;

        if (_beginn == 0)
        {
            Ring.Sichtbar = _laeuft;
            return;
        }

        // Example: 10 s gives 10000 ms, so 2500 ms after the press f is 0.25; f can pass 1, but
        // the ring is capped at 1.
        float f = (jetzt - _beginn) / (_sekunden * 1000f);
        Ring.Fortschritt = Math.Min(1f, f);
        Ring.Sichtbar = true;

        // _laeuft keeps this to one trigger while _beginn stays set until _fertig resets it.
        if (f >= 1f && !_laeuft) Ausloesen();
    }

    private void Start(long jetzt, FutterData s)
    {
        _beginn = jetzt;
        _vorschau = null;
        // A non-positive server time falls back to 10 s; a preview with its own time overrides it.
        _sekunden = s.AufnahmeSekunden > 0 ? s.AufnahmeSekunden : 10f;
        Ring.Art = "";
        Ring.Text = "…";
        Ring.Fortschritt = 0;

        // Cache ist frisch genug? Dann sofort mit dem bekannten Ziel starten.
        var v = _vorab;
        // Only a non-empty preview under 5000 ms old is used; the request below still runs and
        // replaces it.
        if (v != null && v.Art.Length > 0 && jetzt - _vorabZeit < 5000) Uebernehmen(v);

        _ = Task.Run(async () =>
        {
            try
            {
                var v = await _svc.Vorschau().ConfigureAwait(false);
                _neueVorschau = v;
            }
            catch
            {
                // An empty preview makes Uebernehmen report nothing found and cancel, instead of
                // leaving the ring at the placeholder.
                _neueVorschau = new AufnahmeVorschau("", "", "", 0, 0);
            }
        });
    }

    private void Uebernehmen(AufnahmeVorschau v)
    {
        if (v.Art.Length == 0)
        {
            _meldungen.Enqueue((I18n.T("aufnahme.nichts"), ToastLevel.Info));
            Abbrechen();
            return;
        }
        _vorschau = v;
        if (v.Sekunden > 0) _sekunden = v.Sekunden;
        Ring.Art = v.Art;
        Ring.Text = string.Format(I18n.T("aufnahme.abstand"),
            v.Name.Length > 0 ? v.Name : v.Klasse, v.AbstandM.ToString("0"));
    }

    private void Abbrechen()
    {
        _beginn = 0;
        _vorschau = null;
        Ring.Sichtbar = false;
        Ring.Fortschritt = 0;
        Ring.Text = "";
        Ring.Art = "";
    }

    private void Ausloesen()
    {
        _laeuft = true;
        var v = _vorschau;
        _ = Task.Run(async () =>
        {
            try
            {
                // Kein Ziel in der Vorschau? Erneut abfragen.
                v ??= await _svc.Vorschau().ConfigureAwait(false);
                if (v.Art.Length == 0)
                {
                    _meldungen.Enqueue((I18n.T("aufnahme.nichts"), ToastLevel.Info));
                    return;
                }
                string? fehler = await _svc.Aufnehmen(v.Art).ConfigureAwait(false);
                if (fehler != null)
                {
                    _meldungen.Enqueue(("❌ " + fehler, ToastLevel.Warn));
                    return;
                }
                string name = v.Name.Length > 0 ? v.Name : v.Klasse;
                string satz = I18n.T(v.Art == "frucht" ? "aufnahme.ok.frucht" : "aufnahme.ok.kadaver");
                _meldungen.Enqueue((string.Format(satz, name), ToastLevel.Ok));
            }
            catch (Exception e)
            {
                _meldungen.Enqueue(("❌ " + e.Message, ToastLevel.Warn));
            }
            finally
            {
                _laeuft = false;
                _fertig = true; // im Renderer-Thread zurücksetzen, nicht hier
            }
        });
    }

    // Taste plus alle gesetzten Modifier müssen gedrückt sein.
    private bool TasteUnten()
    {
        // Vk 0 means unbound and is never pressed.
        if (Vk == 0) return false;
        if ((Mod & 1) != 0 && !Eingabe.Taste(0x12)) return false; // Alt
        if ((Mod & 2) != 0 && !Eingabe.Taste(0x11)) return false; // Strg
        if ((Mod & 4) != 0 && !Eingabe.Taste(0x10)) return false; // Shift
        return Eingabe.Taste((int)Vk);
    }
}
