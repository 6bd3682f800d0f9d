using System.Text.Json;

namespace Hud.Api;

/// <summary>Single source of truth fuer den Pfad des persoenlichen HUD-Datenordners.
/// Ordner-Install: exe-Ordner\data (portabel). Einzel-.exe: %AppData%\RisingAshHUD (mit
/// einmaliger Migration des alten %AppData%\BlackFossilHUD). Friendly-.exe: Zeiger-Datei.</summary>
public static class Speicher
{
    public static string ExeOrdner { get; } =
        Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? ".";

    /// <summary>Laufzeit-Pfad der .exe.</summary>
    public static string ExePfad { get; } =
        Environment.ProcessPath ?? Path.Combine(ExeOrdner, "ValleFenHud.exe");

    /// <summary>Ordner-Install: install.json liegt neben der .exe → portabel unter exe-Ordner\data.</summary>
    public static bool Installiert { get; } = File.Exists(Path.Combine(ExeOrdner, "install.json"));

    /// <summary>Kanal des Ordner-Installs (aus install.json); leer bei Einzel-.exe.</summary>
    public static string InstallKanal { get; } = LiesKanal();

    private static string LiesKanal()
    {
        try
        {
            var datei = Path.Combine(ExeOrdner, "install.json");
            if (!File.Exists(datei)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(datei));
            // Missing, null or non-string "kanal" yields "".
            return doc.RootElement.TryGetProperty("kanal", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay below ExeOrdner and Installiert,
    /// which Ermittle reads; moved above them, Installiert would still be false.
    /// </summary>
    public static string Ordner { get; } = Ermittle();

    /// <summary>Zeiger-Datei im Standard-AppData der Friendly-.exe.</summary>
    public static string ZeigerDatei =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValleFenHUD", "install-ordner.txt");

    static string Ermittle()
    {
        if (Installiert)
        {
            var neben = Path.Combine(ExeOrdner, "data");
            Directory.CreateDirectory(neben);
            return neben;
        }

        // Standard-AppData: Friendly-.exe-Zeiger zuerst.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // A broken or unreadable pointer file is ignored, and lookup falls through to AppData.
        try
        {
            if (File.Exists(ZeigerDatei))
            {
                var ziel = File.ReadAllText(ZeigerDatei).Trim();
                // A pointer is honoured only while its target still holds install.json; otherwise
                // the AppData folder is used.
                if (ziel.Length > 0 && File.Exists(Path.Combine(ziel, "install.json")))
                {
                    var ordner = Path.Combine(ziel, "data");
                    Directory.CreateDirectory(ordner);
                    return ordner;
                }
            }
        }
        catch { }

        // Migration vom alten Ordner (nur alter Pfad gefuellt, neuer leer): einmalig umbenennen.
        var neu = Path.Combine(roaming, "ValleFenHUD");
        var alt = Path.Combine(roaming, "PrineMexHUD");
        // Migrates only when the new folder is absent, so an existing folder is never overwritten.
        if (!Directory.Exists(neu) && Directory.Exists(alt))
        {
            try { Directory.Move(alt, neu); }
            catch (Exception ex) { Console.Error.WriteLine("Datenordner konnte nicht uebernommen werden: " + ex.Message); }
        }

        // If the move failed, this creates an empty new folder, and the old data stays behind.
        Directory.CreateDirectory(neu);
        return neu;
    }

    public static string Pfad(string datei) => Path.Combine(Ordner, datei);
}
