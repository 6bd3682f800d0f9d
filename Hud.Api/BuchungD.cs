/*
 * Immutable record of one entry: a Delta, the resulting Saldo, reason, note, actor and timestamp
 * string.
 */
namespace Hud.Api;

public sealed record BuchungD(long Delta, long Saldo, string Grund, string Notiz, string Wer, string Zeitpunkt);
