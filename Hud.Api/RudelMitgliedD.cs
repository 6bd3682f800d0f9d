/*
 * Immutable record of one Rudel member: rank name and Stufe, online state, current Dino and
 * AufSpezies flag.
 */
namespace Hud.Api;

public sealed record RudelMitgliedD(string SteamId, string Name, string Rang, int Stufe, bool Online, string Dino, bool AufSpezies);
