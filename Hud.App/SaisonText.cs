using Hud.Api;
using Hud.Ui;

namespace Hud.App;

/// <summary>Belohnungs-Texte der Saison-APIs. Das Backend liefert Währungs-Codes
/// (`belohnung_text`) — der Codex/HUD übersetzt nach Spiel sprache.</summary>
internal static class SaisonText
{
    /// <summary>Fertiger deutscher Belohnungstext.</summary>
    public static string Belohnung(V2Belohnung? b) => b?.Text(I18n.T) ?? "";

    /// <summary>Kleines Symbol für eine Karte (Währung, Titel …).</summary>
    public static string Icon(V2Belohnung? b)
    {
        if (b is null) return "gift";
        // A title reward takes precedence over its currency for the icon.
        if (!string.IsNullOrEmpty(b.TitleName)) return "crown";
        // Points and bones share the coin icon; unknown codes fall back to gift.
        return b.Currency switch { "points" or "bones" => "coin", "grow_boost" => "grow",
            "insta_grow" => "instant", "heal" => "heart", "revive_capsule" => "spark", _ => "gift" };
    }
}
