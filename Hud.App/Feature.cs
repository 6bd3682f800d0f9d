/*
 * Holds two static feature flags and a fixed array of extra lexicon entries. The
 * Feature.GeheimeDinos flag is a property of Feature, while GeheimeDinos.Alle belongs to a
 * separate class with the same name.
 */
using Hud.Api;

namespace Hud.App;

/// <summary>
/// Feature-Flags; derzeit immer eingeschaltet.
/// </summary>
internal static class Feature
{
    /// <summary>
    /// Both setters are private, so only Setze changes the flags; until it runs, both read false.
    /// </summary>
    public static bool GeheimeDinos { get; private set; }
    public static bool SpielerV2 { get; private set; }

    public static void Setze(BfClient api)
    {
        // Setze gives both flags a constant true.
        GeheimeDinos = true;
        SpielerV2 = true;
    }
}

/// <summary>Geheime Dinos: zusätzliche Lexikon-Einträge.</summary>
internal static class GeheimeDinos
{
    /// <summary>
    /// Two entries in LexEintrag field order; both have diet "carni" and growth "langsam".
    /// </summary>
    public static readonly LexEintrag[] Alle =
    [
        new LexEintrag("Giganotosaurus", "carni", "Apex-Räuber", "langsam",
            new[] { "Enormer Schaden", "Große Reichweite", "Hohe HP" },
            new[] { "Wendet langsam", "Hoher Hunger", "Großes Ziel" },
            "Wähle deine Kämpfe. Gegen Gruppen helfen Deckung und Rückzug mehr als rohe Kraft.",
            "Kreidezeit-Argentinien (~99-97 Mio. J.). Mit ~12-13 m einer der größten bekannten Raubdinosaurier, in der Länge etwa auf Höhe des Tyrannosaurus."),
        new LexEintrag("Spinosaurus", "carni", "Semi-aquatischer Apex", "langsam",
            new[] { "Stark im Wasser", "Fischfang", "Große Reichweite" },
            new[] { "An Land weniger wendig", "Großes Ziel" },
            "Mach Flüsse und Seen zu deinem Revier, im Wasser bist du im Vorteil.",
            "Kreidezeit-Nordafrika (~99-93 Mio. J.). Längster bekannter Raubdinosaurier (~14 m) mit großem Rückensegel und krokodilähnlicher Schnauze; lebte zu einem großen Teil vom Fischfang."),
    ];
}
