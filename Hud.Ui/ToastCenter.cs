namespace Hud.Ui;

public sealed class Toast
{
    public int Id;
    public string Text = "";
    public ToastLevel Level;
    public long Until; // 0 = bleibt (Countdown-Toast)
    // Echter Countdown: Restzeit und Fortschrittsbalken laufen mit.
    public long CountdownTo;

    /// <summary>
    /// Für den Fortschrittsbalken des Countdown-Toasts: sein Anteil ist
    /// <c>(CountdownTo - jetzt) / (CountdownTo - CreatedAt)</c>.
    /// </summary>
    public long CreatedAt;

    /// <summary>
    /// Toasts mit demselben Key stehen nie mehrfach; <c>null</c> = beliebig viele gleichzeitig.
    /// </summary>
    public string? Key;
}

public sealed class ToastCenter
{
    private int _nextId = 1;
    public List<Toast> Items { get; } = new();
    private const int Max = 5;

    /// <summary>Erst binnen dieser Spanne vor einem Restart wird gewarnt.</summary>
    private const long VorwarnungMs = 30 * 60 * 1000;
    /// <summary>
    /// With 5 minutes or less left, a restart warning escalates to Error.
    /// </summary>
    private const long KnappMs = 5 * 60 * 1000;

    /// <summary>
    /// This is non-zero while an autopark countdown is shown, so the drop below happens once and
    /// not on every poll.
    /// </summary>
    private long _zuletztPark;

    /// <summary>
    /// Jede Meldung steht solange im Fenster, wie man Zeit haben soll, sie zu lesen.
    /// </summary>
    private static long DauerMs(ToastLevel l) => l switch
    {
        ToastLevel.Warn => 10_000,
        ToastLevel.Error => 12_000,
        ToastLevel.Team => 0, // bleibt, bis ab
        _ => 6_000,
    };

    public int Push(string text, ToastLevel level = ToastLevel.Info, string? key = null)
    {
        // Weggeklickte Meldungen kommen sonst in jedem Poll wieder.
        if (key != null && _weggeklickt.TryGetValue(key, out var abdruck)
            && abdruck == Abdruck(text, 0)) return 0;

        // Ids start at 1, so the 0 returned above never names a real toast.
        var id = _nextId++;
        long dauer = DauerMs(level);
        long now = Now();
        // A level with duration 0 (Team) gets Until 0 and stays until it is dropped.
        var toast = new Toast { Id = id, Level = level, Text = text, Until = dauer > 0 ? now + dauer : 0, CreatedAt = now, Key = key };
        // A keyed toast replaces its predecessor, so it gets a new Id and a fresh timer.
        if (key != null) Items.RemoveAll(x => x.Key == key);
        Items.Add(toast);
        // Nur die laufenden Toasts zählen fürs Deckel: ein Countdown hängt bis zum Ende und ist
        // kein „zuletzt gehört"-Eintrag, den man loswerden will.
        var bleibt = Items.Where(x => x.Until != 0).ToList();
        // Only timed toasts count toward Max. The oldest are removed first, in insertion order; 7
        // timed toasts lose the first 2. Toasts with Until 0 are never evicted here.
        foreach (var alt in bleibt.Take(Math.Max(0, bleibt.Count - Max))) Items.Remove(alt);
        return id;
    }

    /// <summary>
    /// Ein Timer, der im Fenster hängt, bis er abläuft. Der Zielpunkt bleibt stehen, wenn
    /// Text und Ziel dieselben sind, und die Restzeit rückt trotzdem jede Sekunde nach.
    /// </summary>
    public void PushCountdown(string text, long zielMs, ToastLevel level = ToastLevel.Warn, string key = "countdown")
    {
        // Weggeklickt bleibt weg, solange Text und Ziel dieselben sind.
        if (_weggeklickt.TryGetValue(key, out var abdruck) && abdruck == Abdruck(text, zielMs)) return;

        var alt = Items.FirstOrDefault(x => x.Key == key);
        // If nothing changed, the existing toast is kept, so CreatedAt and the progress base are
        // not reset on every poll.
        if (alt != null && alt.CountdownTo == zielMs && alt.Text == text) return;
        Items.RemoveAll(x => x.Key == key);
        Items.Add(new Toast
        {
            Id = _nextId++, Level = level, Text = text, Until = 0,
            CountdownTo = zielMs, CreatedAt = Now(), Key = key,
        });
    }

    public void Drop(int id)
    {
        var t = Items.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // The fingerprint is recorded so the same text under this key is not pushed back on the
        // next poll.
        if (t.Key != null) _weggeklickt[t.Key] = Abdruck(t.Text, t.CountdownTo);
        Items.Remove(t);
    }

    public void DropKey(string key)
    {
        // The suppression is cleared as well, so the next push under this key shows again.
        _weggeklickt.Remove(key);
        Items.RemoveAll(x => x.Key == key);
    }

    /// <summary>Abgelaufene Toasts verschwinden; Countdowns ebenso, wenn ihr Ziel erreicht ist.</summary>
    public void Sweep(long? jetzt = null)
    {
        long now = jetzt ?? Now();
        // Countdowns are judged only by CountdownTo. Other toasts with Until 0 are never swept.
        Items.RemoveAll(t => t.CountdownTo != 0 ? t.CountdownTo <= now : t.Until != 0 && t.Until <= now);
    }

    /// <summary>
    /// Der Server sagt, wann der nächste geplante Restart ist, der Client rechnet mit seiner
    /// eigenen Uhr.
    /// </summary>
    public static ToastLevel? RestartMeldung(long nextAt, long jetzt)
    {
        // 0 means no restart is planned, and a time already past yields no message.
        if (nextAt == 0 || nextAt <= jetzt) return null;
        long rest = nextAt - jetzt;
        if (rest > VorwarnungMs) return null;
        // With 31 minutes left there is no message, 20 minutes gives Warn, and 4 minutes gives
        // Error. Exactly 30 minutes is still Warn, and exactly 5 minutes is already Error.
        return rest <= KnappMs ? ToastLevel.Error : ToastLevel.Warn;
    }

    /// <summary>
    /// Was eine Meldung dringlich macht, nach ihrem Text — das Plugin schickt keine Stufe,
    /// nur die Zeile. Das genügt, damit Warnungen und Fehler anders aussehen als
    /// „gespeichert" oder „Sammel-Schalter aus".
    /// </summary>
    public static ToastLevel LevelAusText(string text)
    {
        // The checks run in order, and the first match wins. A line that has both "Achtung" and
        // "Fehler" becomes Warn.
        if (text.StartsWith("💬")) return ToastLevel.Team;
        if (text.StartsWith('⚠') || text.StartsWith("⚠️") || text.StartsWith('❗')
            || text.Contains("Achtung", StringComparison.OrdinalIgnoreCase)) return ToastLevel.Warn;
        if (text.StartsWith('❌') || text.Contains("Fehler", StringComparison.OrdinalIgnoreCase)
            || text.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase)) return ToastLevel.Error;
        if (text.StartsWith('✅') || text.StartsWith("🎁") || text.StartsWith('+')) return ToastLevel.Success;
        return ToastLevel.Info;
    }
    /// <param name="serverToasts">Meldungszeilen vom Server.</param>
    /// <param name="parkAtRoh">Park-Zeitpunkt, in Sekunden oder Millisekunden.</param>
    /// <param name="tr">Übersetzt einen Textschlüssel.</param>
    /// <param name="parkGrund">Grund des Parkens; "limit" wählt einen eigenen Text.</param>
    public void UpdateVomPoll(IEnumerable<string> serverToasts, long parkAtRoh, Func<string, string> tr, string parkGrund = "")
    {
        long now = Now();
        foreach (var t in serverToasts)
        {
            if (string.IsNullOrEmpty(t)) continue;
            Push(t, LevelAusText(t));
        }

        // Werte unter 10^12 sind Sekunden, größere schon ms.
        long parkAt = parkAtRoh > 0 && parkAtRoh < 1_000_000_000_000 ? parkAtRoh * 1000 : parkAtRoh;
        if (parkAt > now)
        {
            PushCountdown(tr(parkGrund == "limit" ? "toast.autoPark.limit" : "toast.autoPark"), parkAt, ToastLevel.Warn, key: "autopark");
            _zuletztPark = parkAt;
        }
        else if (_zuletztPark != 0)
        {
            DropKey("autopark");   // entparkt oder getrennt — die Uhr ist leer
            _zuletztPark = 0;
        }

        // Sweep runs after the pushes, so anything expired disappears within this same poll.
        Sweep(now);
    }

    /// <summary>Key → Abdruck der zuletzt weggeklickten Meldung.</summary>
    private readonly Dictionary<string, string> _weggeklickt = new();
    // Der Abdruck enthält Text und Ziel: ein anderer Countdown unter demselben Key gilt
    // damit nicht schon als weggeklickt.
    private static string Abdruck(string text, long ziel = 0) => $"{ziel}|{text}";

    /// <summary>
    /// All times are Unix milliseconds in UTC, and zielMs and CountdownTo must use the same base.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
