/*
 * Immutable rank record; record equality compares the Rechte list by reference, not by its
 * contents.
 */
using System.Collections.Generic;

namespace Hud.Api;

public sealed record RudelRang(int Stufe, string Name, IReadOnlyList<string> Rechte);
