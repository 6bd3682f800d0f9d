/*
 * Finds a dino class's diet by turning the class into a species with DinoBild.Art and taking the
 * Diet of the first lexicon entry whose Art matches it, ignoring case.
 */
using Hud.Ui;

namespace Hud.App;

internal static class DinoDiaet
{
    /// <summary>Diet aus dem Lexikon (carni/herbi/both/omni); "" wenn nicht erkannt.</summary>
    public static string Von(string dinoClass)
    {
        string art = DinoBild.Art(dinoClass);
        if (art.Length == 0) return "";
        foreach (var l in LexikonDaten.Alle)
            if (l.Art.Equals(art, StringComparison.OrdinalIgnoreCase)) return l.Diet;
        return "";
    }

    /// <summary>
    /// "both" and "omni" share the omni label; any other key, including the "" from Von, gets the
    /// all-diets label.
    /// </summary>
    public static string Label(string diet) => diet switch
    {
        "carni" => I18n.T("markt.diet.carni"),
        "herbi" => I18n.T("markt.diet.herbi"),
        "both" or "omni" => I18n.T("markt.diet.omni"),
        _ => I18n.T("markt.diet.alle"),
    };
}
