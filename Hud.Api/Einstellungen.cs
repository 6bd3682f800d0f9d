/*
 * Holds the overlay's persisted user settings as one flat, JSON-serializable object: positions,
 * colours, switches, hotkeys stored as a key property plus a matching Mod property, voice levels
 * and minimap values. Laden reads settings.json from the folder given by Speicher.Pfad and
 * deserializes it with System.Text.Json; Speichern writes every public property back to the same
 * file. Properties missing from the file keep the defaults set by their initializers. Read and
 * write errors are swallowed, so callers never learn that loading or saving failed.
 */
namespace Hud.Api;

/// <summary>Die Einstellungen.</summary>
public sealed class Einstellungen
{
    public int AccentIndex { get; set; }
    public float? MeldungenX { get; set; }
    public float? MeldungenY { get; set; }
    public float? SprecherX { get; set; }
    public float? SprecherY { get; set; }
    public float? BalkenX { get; set; }
    public float? BalkenY { get; set; }
    public float? MinimapX { get; set; }
    public float? MinimapY { get; set; }
    public bool MinimapRund { get; set; }
    public float? KopfX { get; set; }
    public float? KopfY { get; set; }
    public uint? AccentCustom { get; set; }

    public uint DockMod { get; set; }
    // Sprachversand
    public uint MikroStummVk { get; set; }
    public uint MikroStummMod { get; set; }
    public uint TonStummVk { get; set; }
    public uint TonStummMod { get; set; }
    // Live-Umschalter
    public uint DienstVk { get; set; }
    public uint DienstMod { get; set; }
    public uint ReichweiteVk { get; set; }
    public uint ReichweiteMod { get; set; }
    public uint? PfeilFarbe { get; set; }
    public float? KompassX { get; set; }
    public float? KompassY { get; set; }
    // Live-Schalter
    public bool MikroStumm { get; set; }
    public bool TonStumm { get; set; }
    /// <summary>Garage-Liste nach Kategorie gegruppiert.</summary>
    public bool GarageGruppieren { get; set; }

    // Minimap-Zoom-Tasten
    public uint MinimapPlusVk { get; set; }
    public uint MinimapPlusMod { get; set; }
    public uint MinimapMinusVk { get; set; }
    public uint MinimapMinusMod { get; set; }

    public bool WabenBlock { get; set; }
    public bool DwmTakt { get; set; }
    public bool ObsSpiegel { get; set; }
    public string DockStil { get; set; } = "Insel";

    public int FxLevel { get; set; } = 2;
    public string WabenStil { get; set; } = "hex";
    public string MinimapStil { get; set; } = "drehend";
    /// <summary>Ausgeblendete Overlay-Zonen.</summary>
    public List<string> ZonenAus { get; set; } = new();
    public Dictionary<string, float[]> Waben { get; set; } = new();

    public bool MinimapRadar { get; set; } = true;
    public bool MinimapAn { get; set; } = true;
    public bool KompassAn { get; set; } = true;
    public bool KopfAn { get; set; } = true;
    public bool WabenAn { get; set; } = true;
    public float VoiceGesamt { get; set; } = 1f;
    public int VoiceReichweite { get; set; } = 10;
    public int VadPegel { get; set; } = -30;
    public float PanelAlpha { get; set; } = 0.86f;
    public float HudAlpha { get; set; } = 1f;
    public Dictionary<string, float> VoiceSpieler { get; set; } = new();
    public uint DockVk { get; set; } = 0x74;
    public uint QuitVk { get; set; } = 0x7B;
    public uint QuitMod { get; set; } = 0x2;
    /// <summary>Push-to-Talk-Tasten. Standard: Maus-Zurück/Vor.</summary>
    public List<int> PttTasten { get; set; } = new() { 5, 6 };
    /// <summary>Overlay-Skalierung.</summary>
    public float DockSkalierung { get; set; } = 1f;
    public int GruppenReichweite { get; set; } = 100;

    public bool ProfilLinksAn { get; set; } = true;
    public bool ProfilRechtsAn { get; set; } = true;
    public uint AufnahmeVk { get; set; } = 0x59;
    public uint AufnahmeMod { get; set; } = 0x1;
    /// <summary>Pro Panel [vk, mod].</summary>
    public Dictionary<string, uint[]> PanelTasten { get; set; } = new();
    public List<string> FxAus { get; set; } = new();
    public float MinimapGroesse { get; set; } = 210f;
    /// <summary>Gewählte Sprachgeräte (leer = Windows-Standard).</summary>
    public string MikroGeraet { get; set; } = "";
    public string AusgabeGeraet { get; set; } = "";
    public int MinimapReichweite { get; set; } = 300;

    /// <summary>
    /// A true capture flag stores the id as the microphone device, otherwise as the output device;
    /// an empty id means the system default, as noted on MikroGeraet.
    /// </summary>
    public void SetDevice(bool capture, string id) { if (capture) MikroGeraet = id; else AusgabeGeraet = id; }

    /// <summary>
    /// The path is rebuilt on every access, so Laden and Speichern both follow whatever
    /// Speicher.Pfad currently returns.
    /// </summary>
    private static string Datei => Speicher.Pfad("settings.json");

    public static Einstellungen Laden()
    {
        // A file holding the literal JSON null deserializes to null and becomes a default instance
        // here; a missing file, an unreadable file or malformed JSON all end at the default
        // instance below.
        try { if (File.Exists(Datei)) return System.Text.Json.JsonSerializer.Deserialize<Einstellungen>(File.ReadAllText(Datei)) ?? new(); } catch { }
        return new Einstellungen();
    }

    /// <summary>
    /// Serializes the whole object, including every list and dictionary; a failed write is ignored,
    /// so unsaved changes are lost without notice.
    /// </summary>
    public void Speichern() { try { File.WriteAllText(Datei, System.Text.Json.JsonSerializer.Serialize(this)); } catch { } }
}
