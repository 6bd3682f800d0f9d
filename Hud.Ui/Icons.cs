namespace Hud.Ui;

/// <summary>
/// Die Icon-Tabellen: Name → SVG-Fragmente (gefüllte Flächen, Linien) im 24x24-Raum.
/// Data hält den Grundsatz, Extra eigene Ergänzungen, die Vorrang haben.
/// Die Formen selbst fehlen im Quellstand; die Tabellen sind leer, jedes Icon meldet sich als fehlend.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Fill is nullable, so a definition can consist of line strokes only.
    /// </summary>
    public sealed record Def(string? Fill, string Line);

    /// <summary>
    /// Both tables are static and start empty; entries exist only once something adds them.
    /// </summary>
    public static readonly Dictionary<string, Def> Data = new();
    public static readonly Dictionary<string, Def> Extra = new();
}
