/*
 * Immutable record of one invitation: target Rudel, Spezies, invited SteamId and inviter, all
 * strings.
 */
namespace Hud.Api;

public sealed record EinladungD(string RudelId, string RudelName, string Spezies, string SteamId, string EingeladenVon);
