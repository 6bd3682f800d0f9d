using System.Text.Json;

namespace Hud.Api;

/// <summary>Eine Mutation-Option im Öffnen-Dialog.</summary>
/// <param name="Value">Wert für den Request.</param>
/// <param name="Label">Anzeige im Popup-Option-Picker.</param>
/// <param name="FemaleOnly">true, wenn nur Weibchen öffenbar sind.</param>
public sealed record MutOption(string Value, string Label, bool FemaleOnly);

/// <summary>Kontext eines zu öffnenden Eis (für den Dialog-Header).</summary>
/// <param name="Entomb">Entomb-Wert für den OpenEgg-Request.</param>
/// <param name="Mutations">Mutation-Anzahl.</param>
/// <param name="Options">Verfügbare Mutations zur Anzeige im Dropdown.</param>
public sealed record EiOffen(
    string EggId,
    string Species,
    string Diet,
    int Entomb,
    int Mutations,
    int SlotBase,
    int SlotParent,
    int SlotElder,
    IReadOnlyList<MutOption> Options);
