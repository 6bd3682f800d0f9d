using System.Diagnostics;
using System.Drawing;
using Hud.Ui;

namespace Hud.Tests;

/// <summary>Das Overlay als eigener Prozess (ValleFenHud) gegen den Backend-Stellvertreter: Eingaben kommen aus einem
/// Skript, das der Test fortschreibt, die Texte jedes Bildes aus HUD_BILD.</summary>
public class AppTests
{
    private sealed class Hud : IDisposable
    {
        readonly string _ordner = Path.Combine(TestUmgebung.Ordner, "hud-" + Guid.NewGuid().ToString("N"));
        readonly Process _p;
        string Skript => Path.Combine(_ordner, "eingabe.txt");
        string Bild => Path.Combine(_ordner, "bild.txt");

        public Hud(BackendFixture b, params string[] args)
        {
            Directory.CreateDirectory(_ordner);
            File.WriteAllText(Skript, "");
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ValleFenHud.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["ASH_BACKEND"] = b.BaseUrl;
            psi.Environment["HUD_EINGABE"] = Skript;
            psi.Environment["HUD_BILD"] = Bild;
            psi.Environment["HOME"] = _ordner;
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(_ordner, "config");
            _p = Process.Start(psi)!;
        }

        public void Eingabe(string zeile) => File.AppendAllText(Skript, zeile + "\n");

        /// <summary>Die Texte des letzten Bildes.</summary>
        public List<(Rectangle R, string Text)> Texte()
        {
            var zeilen = File.Exists(Bild) ? File.ReadAllLines(Bild) : [];
            int ab = Array.FindLastIndex(zeilen, z => z.StartsWith("--- Bild"));
            return zeilen.Skip(ab + 1).Where(z => z.StartsWith('[')).Select(z =>
            {
                var zahlen = z[1..z.IndexOf(']')].Split(',').Select(int.Parse).ToArray();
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
                if (treffer.Count == mal) return treffer;
                Assert.True(DateTime.UtcNow < ende && !_p.HasExited, $"„{text}“ nicht {mal}× im Bild: {string.Join(" | ", Texte().Select(t => t.Text))}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Klickt auf den Dock-Eintrag (die unterste Stelle, an der sein Text steht).</summary>
        public void KlickeDock(string text, int mal = 1)
        {
            var r = WarteAuf(text, mal).MaxBy(r => r.Y);
            Eingabe($"klick {r.X + r.Width / 2} {r.Y + r.Height / 2}");
        }

        public int Ende()
        {
            Assert.True(_p.WaitForExit(30_000), "HUD endet nicht");
            return _p.ExitCode;
        }

        public void Dispose()
        {
            if (!_p.HasExited) _p.Kill(true);
            _p.Dispose();
        }
    }

    [Fact]
    public void SmokeBautAllesUndEndetMitNull()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "--smoke", "vallefen://auth?session=" + b.Token);
        Assert.Equal(0, hud.Ende());
        Assert.NotEmpty(hud.Texte());
    }

    [Fact]
    public void DockOeffnetUndSchliesstPanels_Taste2Beendet()
    {
        using var b = new BackendFixture();
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        string quests = I18n.T("dock.quests"), rudel = I18n.T("dock.rudel");
        hud.Eingabe("taste 116");                   // Taste 1: bedienbar, das Dock erscheint
        hud.KlickeDock(quests);
        hud.WarteAuf(quests, 2);                    // Dock-Eintrag und Titel des Panels
        hud.KlickeDock(rudel);
        hud.WarteAuf(rudel, 2);
        hud.WarteAuf(quests, 1);                    // das vorige Panel ist zu
        hud.KlickeDock(rudel, 2);
        hud.WarteAuf(rudel, 1);                     // derselbe Eintrag schließt es
        hud.Eingabe("taste 123 2");                 // Taste 2 (Strg+F12): beenden
        Assert.Equal(0, hud.Ende());
    }

    [Theory]
    [InlineData("abgelaufen", "login.abgelaufen")]
    [InlineData("gebannt", "login.gebannt")]
    [InlineData("nicht_verknuepft", "login.nichtVerknuepft")]
    public void AbgelehnteVerlaengerungZeigtDenGrundImLogin(string code, string grund)
    {
        using var b = new BackendFixture();
        b.Setze("POST /auth/refresh", """{"status":401,"body":{"error":{"code":""" + $"\"{code}\"" + "}}}");
        using var hud = new Hud(b, "vallefen://auth?session=" + b.Token);
        hud.WarteAuf(I18n.T(grund));
        hud.Eingabe("ende");
        Assert.Equal(0, hud.Ende());
        Assert.DoesNotContain(b.Zeilen, z => z.StartsWith("GET /v1/positions"));
    }
}
