/*
 * Immutable record of a Fehde between two named parties, with its start and end kept as strings.
 */
namespace Hud.Api;

public sealed record FehdeD(string KlaegerName, string BeklagterName, string Grund, string Ziel, string Zustand, string BeginntAm, string EndetAm);
