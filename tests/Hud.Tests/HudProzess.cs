using System.Diagnostics;
using System.Drawing;

namespace Hud.Tests;

/// <summary>Das Overlay als eigener Prozess (ValleFenHud) gegen den Backend-Stellvertreter: Eingaben kommen aus einem
/// Skript, das der Test fortschreibt, die Texte jedes Bildes aus HUD_BILD.</summary>
sealed class Hud : IDisposable
{
    readonly string _ordner = Path.Combine(TestUmgebung.Ordner, "hud-" + Guid.NewGuid().ToString("N"));
    readonly Process _p;
    string Skript => Path.Combine(_ordner, "eingabe.txt");
    string Bild => Path.Combine(_ordner, "bild.txt");

    public Hud(BackendFixture b, params string[] args) : this(b, new Dictionary<string, string>(), args) { }

    /// <summary>Mit weiterer Umgebung (etwa TS_TEILNEHMER); was der Prozess auf stderr schreibt, sammelt <see cref="Stderr"/>.</summary>
    public Hud(BackendFixture b, Dictionary<string, string> umgebung, params string[] args)
    {
        // Only one HUD runs at a time, and a leftover process is killed with its child processes.
        if (Letzter is { HasExited: false }) Letzter.Kill(true);   // ein HUD, das ein gescheiterter Test stehen ließ
        Directory.CreateDirectory(_ordner);
        // The script must exist and be empty before the process starts reading it.
        File.WriteAllText(Skript, "");
        var exe = umgebung.GetValueOrDefault("exe");   // eine installierte Kopie: ihr Apphost statt dotnet ValleFenHud.dll
        var psi = new ProcessStartInfo(exe ?? "dotnet") { WorkingDirectory = AppContext.BaseDirectory };
        if (exe is null) psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ValleFenHud.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["ASH_BACKEND"] = b.BaseUrl;
        psi.Environment["HUD_EINGABE"] = Skript;
        psi.Environment["HUD_BILD"] = Bild;
        // Set before the caller's environment is applied, so entries from umgebung override these
        // defaults.
        psi.Environment["HOME"] = _ordner;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(_ordner, "config");
        foreach (var (k, v) in umgebung) psi.Environment[k] = v;
        psi.RedirectStandardError = true;
        Letzter = _p = Process.Start(psi)!;
        _p.ErrorDataReceived += (_, e) => { if (e.Data is not null) Stderr.Enqueue(e.Data); };
        // stderr is read asynchronously so a full pipe cannot block the process. The handler is
        // attached before reading starts.
        _p.BeginErrorReadLine();
    }

    /// <summary>
    /// Filled from the reader's thread while tests read it, hence a concurrent queue.
    /// </summary>
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Stderr = new();

    /// <summary>Hängt eine Zeile ans Eingabeskript, sobald das erste Bild steht (vorher sind die Tasten nicht angemeldet).</summary>
    public void Eingabe(string zeile)
    {
        // Waits at most 30 s or until the process exits, and appends the line even after a
        // timeout.
        for (var ende = DateTime.UtcNow.AddSeconds(30); !File.Exists(Bild) && DateTime.UtcNow < ende && !_p.HasExited;) Thread.Sleep(100);
        File.AppendAllText(Skript, zeile + "\n");
    }

    /// <summary>Die Texte des letzten Bildes.</summary>
    public List<(Rectangle R, string Text)> Texte()
    {
        var zeilen = File.Exists(Bild) ? File.ReadAllLines(Bild) : [];
        // Frames are appended one after another. If there is no marker yet, FindLastIndex gives −1
        // and every line is read.
        int ab = Array.FindLastIndex(zeilen, z => z.StartsWith("--- Bild"));
        return zeilen.Skip(ab + 1).Where(z => z.StartsWith('[')).Select(z =>
        {
            var zahlen = z[1..z.IndexOf(']')].Split(',').Select(int.Parse).ToArray();
            // Lines look like "[x,y,w,h] text". The text starts two characters after the bracket.
            return (new Rectangle(zahlen[0], zahlen[1], zahlen[2], zahlen[3]), z[(z.IndexOf(']') + 2)..]);
        }).ToList();
    }

    /// <summary>Wartet, bis das letzte Bild <paramref name="text"/> genau <paramref name="mal"/>-mal zeigt.</summary>
    public List<Rectangle> WarteAuf(string text, int mal = 1)
    {
        var ende = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var treffer = Texte().Where(t => t.Text == text).Select(t => t.R).ToList();
            // The count must match exactly, so mal = 0 waits until the text is gone.
            if (treffer.Count == mal) return treffer;
            Assert.True(DateTime.UtcNow < ende && !_p.HasExited, $"„{text}“ nicht {mal}× im Bild: {string.Join(" | ", Texte().Select(t => t.Text))}\nstderr: {string.Join(" | ", Stderr.Where(z => !z.StartsWith("Icon")))}\nEingaben:\n{File.ReadAllText(Skript)}");
            Thread.Sleep(100);
        }
    }

    /// <summary>Klickt auf den Dock-Eintrag (die unterste Stelle, an der sein Text steht).</summary>
    public void KlickeDock(string text, int mal = 1)
    {
        Rectangle r = default, vorher;
        // Two positions taken 200 ms apart must match before the click is sent.
        do { vorher = r; Thread.Sleep(200); r = WarteAuf(text, mal).MaxBy(r => r.Y); }
        while (r != vorher);                    // erst klicken, wenn das Dock nicht mehr wandert
        Eingabe($"klick {r.X + r.Width / 2} {r.Y + r.Height / 2}");
    }

    public int Ende()
    {
        Assert.True(_p.WaitForExit(30_000), "HUD endet nicht");
        return _p.ExitCode;
    }

    static Process? Letzter;

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill(true);
        // Clears the static only if no newer HUD has replaced it.
        if (Letzter == _p) Letzter = null;
        _p.Dispose();
    }
}
