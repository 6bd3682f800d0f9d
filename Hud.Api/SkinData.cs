/*
 * Records describing a skin's current colours, pattern and theme indices, saved templates, limit
 * and costs.
 */
using System;
using System.Collections.Generic;
namespace Hud.Api;

public sealed record SkinVorlage(string Id, string Name, IReadOnlyDictionary<string, float[]> Colors);

public sealed record SkinData(IReadOnlyDictionary<string, float[]> Aktuell, int PatternIndex, int SkinVariation, int ThemeIndex, int PatternAnzahl, string Gender, IReadOnlyList<SkinVorlage> Vorlagen, int Limit, bool Free, long KostenFarbe, long KostenTplApply, bool Loaded, long KostenTplSave = 500)
{
    /// <summary>
    /// Placeholder used before loading, with Loaded false, three patterns and costs of 50, 250 and
    /// the 500 default.
    /// </summary>
    public static readonly SkinData Empty = new(new Dictionary<string, float[]>(), 0, 0, 0, 3, "", Array.Empty<SkinVorlage>(), 0, false, 50, 250, false);
}
