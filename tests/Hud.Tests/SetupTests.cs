/*
 * Tests the installer end to end and through its library calls. One test starts the built setup as
 * a separate dotnet process and steers it by appending click commands to a script file. It finds
 * where to click by reading the text layout that setup writes to a picture file, then checks the
 * files in the chosen folder and that the installed HUD shows its login text. The other tests call
 * the installation code directly. They read version and channel back from install.json, or install
 * and then uninstall, comparing files, shortcuts, the folder pointer file and the uninstall entry
 * in the JSON-backed registry.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hud.Setup;

namespace Hud.Tests;

public class SetupTests
{
    /// <summary>
    /// Property name of the uninstall entry inside the registry JSON file; UninstallEintrag looks
    /// the entry up by exactly this string.
    /// </summary>
    const string RegKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\ValleFenHudNative";

    /// <summary>
    /// Creates a new folder with a random name under the per-run test folder, so no two tests share
    /// an install target.
    /// </summary>
    static string NeuerOrdner()
    {
        var d = Path.Combine(TestUmgebung.Ordner, "setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Reads the file named by HUD_REGISTRY, or .hud-registry.json in the user folder, and returns
    /// the entry under RegKey; it is null when the file is missing or the key is gone, which the
    /// uninstall test checks.
    /// </summary>
    static JsonObject? UninstallEintrag()
    {
        var datei = Environment.GetEnvironmentVariable("HUD_REGISTRY")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hud-registry.json");
        return File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei))![RegKey] as JsonObject : null;
    }

    /// <summary>
    /// Resolves stubs/bin two levels above this source file's folder from the compile-time caller
    /// path, so the result does not depend on the working directory.
    /// </summary>
    internal static string StubsBin([CallerFilePath] string datei = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(datei)!, "..", "..", "stubs", "bin"));

    [Fact]
    public void SetupInstalliertInGewaehltenOrdnerMitValleFenAngehaengtUndStartetDasHud()
    {
        // Main mit Eingabeskript: „Ändern …“ wählt einen nicht leeren Ordner ohne Installation → …/ValleFen.
        using var b = new BackendFixture();
        var d = NeuerOrdner();
        File.WriteAllText(Path.Combine(d, "fremd.txt"), "");
        string skript = Path.Combine(d, "eingabe.txt"), bild = Path.Combine(d, "bild.txt");
        // The script starts with the folder answer; the click lines are appended to the same file
        // later, while setup is running.
        File.WriteAllText(skript, $"ordner {d}\n");
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Setup.dll")])
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardError = true };
        psi.Environment["HUD_EINGABE"] = skript;
        psi.Environment["HUD_BILD"] = bild;
        // HOME and XDG_CONFIG_HOME point into d and HUD_REGISTRY is removed, so the child process
        // uses d as its user and config folder instead of inheriting the test process's settings.
        psi.Environment["HOME"] = d;
        psi.Environment["XDG_CONFIG_HOME"] = d;
        psi.Environment.Remove("HUD_REGISTRY");
        psi.Environment["ASH_BACKEND"] = b.BaseUrl;
        using var p = Process.Start(psi)!;
        // Clicks the centre of the element that shows the given text by appending a 'klick x y'
        // line to the script that setup reads.
        void Klick(string text) { var (x, y) = WarteAuf(text); File.AppendAllText(skript, $"klick {x} {y}\n"); }
        (int, int) WarteAuf(string text)
        {
            // Polls every 100 ms for up to 30 seconds; on timeout the failure message includes the
            // whole picture file.
            for (var ende = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < ende; Thread.Sleep(100))
            {
                // The picture file is read backwards up to the first line starting with '---', so
                // only the latest frame is searched; a matching line ends in '] ' followed by the
                // text.
                var z = (File.Exists(bild) ? File.ReadAllLines(bild) : []).Reverse().TakeWhile(l => !l.StartsWith("---"))
                    .FirstOrDefault(l => l.EndsWith("] " + text));
                if (z == null) continue;
                // The bracketed part holds x,y,width,height; for example '[10,20,100,30]
                // Installieren' gives the click point (10+50, 20+15) = (60,35).
                var r = z[1..z.IndexOf(']')].Split(',').Select(int.Parse).ToArray();
                return (r[0] + r[2] / 2, r[1] + r[3] / 2);
            }
            throw new Xunit.Sdk.XunitException($"„{text}“ nicht im Bild:\n" + (File.Exists(bild) ? File.ReadAllText(bild) : ""));
        }
        Klick("Ändern …");
        // The folder that setup is expected to show and install into: the chosen folder with the
        // fixed subfolder name appended.
        var ziel = Path.Combine(d, "ValleFen");
        WarteAuf(ziel);
        Klick("Installieren");
        WarteAuf("⚡ Fertig!");
        Klick("Schließen");                         // „HUD nach Abschluss starten“ ist angehakt
        // After the close click, setup must exit within 30 seconds with exit code 0.
        Assert.True(p.WaitForExit(30_000));
        Assert.Equal(0, p.ExitCode);
        foreach (var f in new[] { "ValleFenHud.exe", "Setup.exe", "install.json" })
            Assert.True(File.Exists(Path.Combine(ziel, f)), f);
        try { WarteAuf(global::Hud.Ui.I18n.T("konto.login")); }   // das installierte HUD zeigt sein Anmeldefenster
        finally { foreach (var hud in Process.GetProcessesByName("ValleFenHud.exe")) hud.Kill(); }
    }

    /// <summary>
    /// With no channel in install.json the channel reads as prod; with no file at all, both version
    /// and channel are null.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"2.3.1","kanal":"test"}""", "2.3.1", "test")]
    [InlineData("""{"version":"2.3.1"}""", "2.3.1", "prod")]
    [InlineData(null, null, null)]
    public void VorhandeneInstallationAusInstallJson(string? json, string? version, string? kanal)
    {
        var d = NeuerOrdner();
        if (json != null) File.WriteAllText(Path.Combine(d, "install.json"), json);
        Assert.Equal(version, Installation.Vorhandene(d));
        Assert.Equal(kanal, Installation.VorhandenerKanal(d));
    }

    [Fact]
    public void InstallierenSchreibtAllesUndDeinstallierenNimmtEsZurueck()
    {
        _ = global::Hud.Api.Speicher.Ordner;   // festlegen, bevor der Zeiger unten auf diese Installation zeigt
        var d = Path.Combine(NeuerOrdner(), "ValleFen");
        // The channel set here is the value that install.json must contain afterwards.
        Installation.Kanal = "test";
        Installation.Installiere(d, desktop: true, startmenu: true, "9.8.7", _ => { });

        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "install.json"))).RootElement;
        Assert.Equal(("9.8.7", "test"), (json.GetProperty("version").GetString(), json.GetProperty("kanal").GetString()));
        Assert.True(new FileInfo(Path.Combine(d, "ValleFenHud.exe")).Length > 0);
        // The pointer file under ApplicationData holds only the install folder path.
        Assert.Equal(d, File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValleFenHUD", "install-ordner.txt")));
        Assert.True(File.Exists(Installation.DesktopLnk) && File.Exists(Installation.StartMenuLnk));
        var reg = UninstallEintrag()!;
        Assert.Equal($"\"{Path.Combine(d, "Setup.exe")}\" --uninstall", (string?)reg["UninstallString"]);
        Assert.Equal(("9.8.7", d), ((string?)reg["DisplayVersion"], (string?)reg["InstallLocation"]));

        // cmd.exe ist der Stellvertreter in stubs/bin
        Environment.SetEnvironmentVariable("PATH", StubsBin() + ":" + Environment.GetEnvironmentVariable("PATH"));
        // PATH is extended with stubs/bin before this call so the uninstall finds its helper
        // command there; with auchDaten false the user data stays.
        Installation.Deinstalliere(d, auchDaten: false, _ => { });
        Assert.False(File.Exists(Installation.DesktopLnk) || File.Exists(Installation.StartMenuLnk));
        Assert.Null(UninstallEintrag());
        // Waits up to 15 seconds, because install.json may still exist when Deinstalliere returns.
        for (var ende = DateTime.UtcNow.AddSeconds(15); File.Exists(Path.Combine(d, "install.json")) && DateTime.UtcNow < ende;)   // install.json geht zuletzt
            Thread.Sleep(200);
        // Only the data folder may remain in the install folder.
        Assert.Equal(new[] { "data" }, Directory.EnumerateFileSystemEntries(d).Select(Path.GetFileName));
    }
}
