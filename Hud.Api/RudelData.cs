/*
 * Immutable pack state for the HUD overlay, with an Empty default and permission checks derived
 * from the player's current rank. Alpha and Darf read only MeinRang, so a record without a rank
 * grants nothing.
 */
namespace Hud.Api;

/// <summary>Mein Rudel-Stand für das HUD-Overlay. Kein Rudel → KeinRudel=true.</summary>
public sealed record RudelData(
    string Name, string Spezies, string Klasse,
    IReadOnlyList<RudelMitgliedD> Mitglieder,
    int Kader, long KasseKnochen, bool KasseRueckstand,
    long PunkteJeKnochen, long SpendeRestWoche,
    IReadOnlyList<RudelRang> Raenge, RudelRang? MeinRang,
    IReadOnlyList<FehdeD> Fehden,
    SpeziesLage Ich,
    IReadOnlyList<EinladungD> MeineEinladungen, IReadOnlyList<EinladungD> OffeneEinladungen,
    IReadOnlyList<QuestD> QuestsOffen, IReadOnlyList<QuestD> QuestsEigene,
    string ImRevierVonName,
    bool KeinRudel,
    bool NichtVerfuegbar,
    bool Loaded)
{
    /// <summary>
    /// Empty has Loaded and KeinRudel both false, which marks it "not yet loaded" rather than "no
    /// pack". Name, Spezies and Klasse are null here, so check Loaded before reading them.
    /// </summary>
    public static readonly RudelData Empty = new(
        Name: null!, Spezies: null!, Klasse: null!, Mitglieder: Array.Empty<RudelMitgliedD>(),
        Kader: 0, KasseKnochen: 0, KasseRueckstand: false,
        PunkteJeKnochen: 100, SpendeRestWoche: 0, Raenge: Array.Empty<RudelRang>(), MeinRang: null,
        Fehden: Array.Empty<FehdeD>(), Ich: SpeziesLage.Frei,
        MeineEinladungen: Array.Empty<EinladungD>(), OffeneEinladungen: Array.Empty<EinladungD>(),
        QuestsOffen: Array.Empty<QuestD>(), QuestsEigene: Array.Empty<QuestD>(),
        ImRevierVonName: "", KeinRudel: false, NichtVerfuegbar: false, Loaded: false);

    /// <summary>„Alpha“-Rang = Stufe 1.</summary>
    public bool BinAlpha => MeinRang is { Stufe: 1 };

    /// <summary>
    /// A null rank gives false. Stufe 1 passes every right, whatever Rechte holds. Other ranks need
    /// the string in Rechte: Stufe 2 holding only "raenge.verwalten" passes RechtRaenge but fails
    /// RechtMitglieder.
    /// </summary>
    public bool Darf(string recht) => MeinRang is { } r && (r.Stufe == 1 || r.Rechte.Contains(recht));

    /// <summary>Rechte-Strings für <see cref="Darf"/>.</summary>
    public const string RechtMitglieder = "mitglieder.verwalten";
    /// <summary>
    /// DarfVerwalten combines both rights, so a rank holding either one counts as allowed to
    /// manage.
    /// </summary>
    public const string RechtRaenge = "raenge.verwalten";

    /// <summary>Irgendetwas verwalten? (Mitglieder oder Ränge)</summary>
    public bool DarfVerwalten => Darf(RechtMitglieder) || Darf(RechtRaenge);
}
