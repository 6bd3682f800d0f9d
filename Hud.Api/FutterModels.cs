namespace Hud.Api;

/// <summary>Futterstueck mit Stufe und verbleibender Frist (RestSekunden).</summary>
public sealed record FutterStueck(string Id, string Art, string Klasse, string Name,
    float Growth, float Gewicht, int Stufe, string StufeName, long RestSekunden);

/// <summary>Vorschau einer Aufnahme: Art, Klasse, Name, Dauer und Abstand in Metern.</summary>
public sealed record AufnahmeVorschau(string Art, string Klasse, string Name,
    float Sekunden, float AbstandM);
