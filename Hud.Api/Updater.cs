using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Hud.Api;

/// <summary>
/// Selbst-Update der EXE über den Feed (hud-native.json):
/// Asset laden → SHA256 prüfen → Tausch, der Neustart übernimmt es.
/// </summary>
public sealed class Updater : IDisposable
{
    public static string AktuelleVersion { get; } = Ermittle();

    static string Ermittle()
    {
        // Build metadata after '+' is cut off, so "1.4.2+abc" becomes "1.4.2". A '+' at index 0
        // leaves the string whole. No attribute gives "0.0.0".
        var info = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }

    /// <summary>Kanal dieser Installation.</summary>
    public static string Kanal { get; } = Speicher.InstallKanal == "test" ? "test" : "prod";

    private const string ProdBasis = "https://api.hud-feed.example";
    private const string TestBasis = "https://api-test.hud-feed.example";

    private readonly string _feedUrl;

    public Updater(string apiBase)
    {
        // Installiert: Host des eigenen Kanals (HUD_FEED setzt ihn um). Portable Nutzung: die übergebene API-Basis.
        var host = Speicher.Installiert
            ? (Environment.GetEnvironmentVariable("HUD_FEED")?.TrimEnd('/') ?? (Kanal == "test" ? TestBasis : ProdBasis))
            : apiBase.TrimEnd('/');
        // In the installed case HUD_FEED replaces the channel host entirely, so a channel mismatch
        // can only be caught by KanalFehler.
        _feedUrl = host + "/overlay/hud-native.json";
    }

    private sealed record Feed(string Version, string Url, string? Sha256, string? Notes,
                               string? Kanal);

    /// <summary>Vergleicht zwei X.Y.Z-Versionen numerisch.</summary>
    internal static bool Neuer(string a, string b)
    {
        // A part that is not a number counts as 0, and missing parts count as 0. So "1.2" equals
        // "1.2.0", and "1.10" is newer than "1.9".
        static int[] Teile(string s) => s.Split('.').Select(t => int.TryParse(t, out var n) ? n : 0).ToArray();
        var x = Teile(a); var y = Teile(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var (xi, yi) = (i < x.Length ? x[i] : 0, i < y.Length ? y[i] : 0);
            if (xi != yi) return xi > yi;
        }
        return false;
    }

    /// <summary>
    /// The five-minute timeout also limits the EXE download below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentQueue<string> _meldungen = new();

    /// <summary>Geladene, geprüfte Version, die auf den Neustart wartet.</summary>
    public string? BereiteVersion { get; private set; }

    /// <summary>Letztes Prüfergebnis fürs Update-Fenster.</summary>
    public string PruefStatus { get; private set; } = "";

    /// <summary>Alle bisher gemeldeten Meldungen — viele, keine wird überschrieben.</summary>
    public IEnumerable<string> NimmMeldungen()
    {
        while (_meldungen.TryDequeue(out var m)) yield return m;
    }

    public static void RaeumeAlteExeWeg()
    {
        // This removes the file left by the last swap. If it is still locked, it stays and the
        // next start tries again.
        try { var a = Path.ChangeExtension(Speicher.ExePfad, ".old.exe"); if (File.Exists(a)) File.Delete(a); }
        catch { }
    }

    /// <summary>Kanal-Verweigerung nur einmal pro Lauf melden — der Feed gerät
    /// sonst bei jeder Prüfung in den Meldungsstrom.</summary>
    private bool _kanalGemeldet;

    /// <summary>Download-URLs müssen im selben Kanal bleiben wie der Feed
    /// (test-Feed darf keine prod-EXE nageln).</summary>
    private static string? KanalFehler(string feedUrl, string? feedKanal, string? dateiUrl)
    {
        // An empty feed channel skips this check. Only the hosts are compared. A URL that is
        // missing or not absolute is refused.
        if (feedKanal is { Length: > 0 } && !feedKanal.Equals(Kanal, StringComparison.OrdinalIgnoreCase))
            return $"Feed gehört zum Kanal '{feedKanal}', diese Installation zum Kanal '{Kanal}'";
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var f)
            || !Uri.TryCreate(dateiUrl, UriKind.Absolute, out var d)
            || !d.Host.Equals(f.Host, StringComparison.OrdinalIgnoreCase))
            return "Download-Adresse gehört nicht zum Kanal '" + Kanal + "'";
        return null;    // Pfad ab Host egal
    }

    /// <summary>Stündliche Prüfung im Hintergrund bis zum Beenden.</summary>
    public void Start()
    {
        if (!Speicher.Installiert) return;   // portable Kopie ohne Setup: kein Selbst-Update
        _ = Task.Run(async () =>
        {
            // Dispose cancels this delay and the hourly one, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token);
            while (!_cts.IsCancellationRequested)
            {
                // A failed check is only reported; the loop keeps checking every hour.
                try { await Pruefe(); }
                catch (Exception e) { _meldungen.Enqueue("⚠ Update-Prüfung fehlgeschlagen: " + e.Message); }
                await Task.Delay(TimeSpan.FromHours(1), _cts.Token);
            }
        });
    }

    /// <summary>Einmalige Prüfung auf Knopfdruck; ersetzt die laufende nicht.</summary>
    public void PruefeJetzt()
    {
        // This flag is only set here, so a button check can overlap with the hourly loop.
        if (_prueftGerade) return;
        if (!Speicher.Installiert) { PruefStatus = "Portable Kopie — Updates kommen über das Setup."; return; }
        _prueftGerade = true;
        PruefStatus = "Prüfe …";
        _ = Task.Run(async () =>
        {
            try { await Pruefe(); }
            catch (Exception e) { PruefStatus = "Prüfung fehlgeschlagen: " + e.Message; }
            finally { _prueftGerade = false; }
        });
    }

    bool _prueftGerade;

    /// <summary>Feed lesen, die neue Datei als .new.exe neben die laufende legen,
    /// Prüfsumme prüfen und gegen die laufende tauschen.</summary>
    private async Task Pruefe()
    {
        // Once an update is staged, nothing more is downloaded until the restart.
        if (BereiteVersion != null) { PruefStatus = "Update " + BereiteVersion + " wartet auf den Neustart."; return; }
        using var res = await _http.GetAsync(_feedUrl, _cts.Token);
        if (!res.IsSuccessStatusCode) { PruefStatus = "Kein Update-Feed erreichbar."; return; }
        var json = await res.Content.ReadAsStringAsync(_cts.Token);
        var feed = JsonSerializer.Deserialize<Feed>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // Kanal-Pinning: Download-Adresse oder Feed-Kanal nicht im Kanal
        // dieser Installation → Update verweigern.
        if (feed != null)
        {
            var kanalFehler = KanalFehler(_feedUrl, feed.Kanal, feed.Url);
            if (kanalFehler != null)
            {
                PruefStatus = "Update verworfen: " + kanalFehler + ".";
                // The status is updated on every refusal, but the message queue gets it only once
                // per run.
                if (!_kanalGemeldet) _meldungen.Enqueue("❌ Update verworfen: " + kanalFehler + ".");
                _kanalGemeldet = true;
                return;
            }
        }

        // An equal version is not newer, so it counts as up to date. An unreadable feed also ends
        // here.
        if (feed == null || !Neuer(feed.Version, AktuelleVersion))
        {
            PruefStatus = $"Auf dem neuesten Stand (v{AktuelleVersion}, {DateTime.Now:HH:mm}).";
            return;
        }
        var soll = feed.Sha256;
        // Without a checksum nothing is downloaded.
        if (string.IsNullOrEmpty(soll))
        {
            PruefStatus = "Update verworfen: Prüfsumme fehlt.";
            _meldungen.Enqueue("❌ Update verworfen: Prüfsumme fehlt."); return;
        }
        PruefStatus = "Lade " + feed.Version + " …";

        var exe = Speicher.ExePfad;
        var neu = Path.ChangeExtension(exe, ".new.exe");
        var alt = Path.ChangeExtension(exe, ".old.exe");

        // Both streams are closed at the end of this statement, so the file is complete before it
        // is hashed.
        await using (var ziel = File.Create(neu))
        await using (var quelle = await _http.GetStreamAsync(feed.Url, _cts.Token))
            await quelle.CopyToAsync(ziel, _cts.Token);
        // This copies the Unix mode of the running EXE, so the new file stays executable.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(neu, File.GetUnixFileMode(exe));   // ausführbar wie die alte

        {
            // This scoped block closes the file before it is deleted or moved below.
            await using var ziel = File.OpenRead(neu);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(ziel, _cts.Token));
            if (!hash.Equals(soll, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(neu);
                PruefStatus = "Update verworfen: Prüfsumme falsch.";
                _meldungen.Enqueue("❌ Update verworfen: Prüfsumme falsch."); return;
            }
        }
        // File.Move throws if the target exists, so an old leftover must go first.
        if (File.Exists(alt)) File.Delete(alt);
        File.Move(exe, alt);            // Windows darf die laufende Datei benennen
        // The running process keeps its image. The new binary at the same path only runs after a
        // restart.
        File.Move(neu, exe);
        // BereiteVersion is set only after both moves have succeeded.
        BereiteVersion = feed.Version;
        PruefStatus = "Update " + feed.Version + " installiert — Neustart übernimmt es.";
        _meldungen.Enqueue("✅ Update " + feed.Version + " installiert — Einstellungen → Update → 'Neu starten' übernimmt es.");
    }

    /// <summary>Startet die neue EXE und gibt die Meldung zurück (null bei Erfolg).</summary>
    public static string? NeuStarten(string[] args)
    {
        try
        {
            // After a swap, this path already holds the new EXE.
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return "Exe-Pfad unbekannt";
            var psi = new ProcessStartInfo(path) { UseShellExecute = true,
                WorkingDirectory = Speicher.ExeOrdner };
            psi.ArgumentList.Add("--restart");
            // --restart always goes first and exactly once; copies of it in args are dropped.
            foreach (var a in args) if (a != "--restart") psi.ArgumentList.Add(a);
            Process.Start(psi);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public void Dispose()
    {
        // Cancelling before disposing stops the background loop's waits before the token source
        // goes away.
        _cts.Cancel();
        _cts.Dispose();
        _http.Dispose();
    }
}
