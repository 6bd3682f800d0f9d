namespace Hud.App;

/// <summary>Lexikon-Eintrag zu einer Dino-Art.</summary>
public sealed record LexEintrag(
    string Art,            // Art-Name, Vergleich ohne Groß-/Kleinschreibung
    string Diet,           // carni | herbi | omni
    string Rolle,
    string Wachstum,       // rasch | langsam
    string[] Staerken,
    string[] Schwaechen,
    string Tipp,
    string Fakt
);
