namespace Hud.Api;

/// <summary>
/// Eine Blacklist-Position mit Art, Ziel, Name und Grund.
/// </summary>
public sealed record BlacklistD(string Art, string Ziel, string Name, string Grund);

/// <summary>Eine Quest-Kategorie.</summary>
public sealed record QuestKategorieD(string Id, string Label, bool Automatisch, bool GegenRudel, string Hinweis);

/// <summary>Eine Quest eines Rudels samt eigenem Status und Fortschritt.</summary>
public sealed record QuestD(string Id, string RudelId, string RudelName, string Kategorie,
    string Titel, string Beschreibung, long Belohnung, float ZielGewicht,
    string Status, string MeinStatus, float MeinFortschritt, string ZielRudelName, string ErstelltVon);
