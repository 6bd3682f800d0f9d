/*
 * Declares the enums that pick the dock style, font, text colour, icon tint, toast kind and effect
 * level. Because each alias shares its base value's number, a switch written over base names also
 * covers the aliases. For example, TextRole.Gold equals Warn, so Label colours it with the theme's
 * Warn colour.
 */
namespace Hud.Ui;

// Zweitnamen (nach den Grundwerten) sind dieselben Werte unter den Namen, die einzelne Dateien benutzen.

public enum DockStil { Insel, Leiste, Nachtwandel = Insel, Schwebend = Insel, Polygon = Insel, Classic = Leiste }

public enum FontRole
{
    /// <summary>
    /// These four are the only distinct font values, numbered 0 to 3.
    /// </summary>
    Title, Body, Small, Value,
    Heading = Title, TitleSmall = Title,
    Normal = Body, Ui = Body, UiBold = Body, BodyBold = Body, Bold = Body,
    Caption = Small, Klein = Small, Label = Small, TextTiny = Small, TextSmallBold = Small, BodySmall = Small,
    Display = Value, Score = Value,
}

public enum TextRole
{
    Normal, Muted, Accent, Good, Warn, Bad,
    Text = Normal, Body = Normal,
    Dim = Muted, Gedaempft = Muted, Secondary = Muted,
    Akzent = Accent, Highlight = Accent, Mystic = Accent,
    Success = Good, Ok = Good,
    Warning = Warn, Gold = Warn,
    Error = Bad, Danger = Bad,
}

public enum IconTone
{
    Accent, Muted, Good, Warn, Bad,
    Akzent = Accent, Normal = Accent,
    Dim = Muted, Gedaempft = Muted, Halbton = Muted, Steel = Muted,
    Success = Good,
    Gold = Warn,
}

public enum ToastLevel
{
    Info, Warn, Error, Success, Team,
    Warning = Warn, Alert = Warn,
    Fehler = Error, Problem = Error, Negative = Error, Bad = Error,
    Ok = Success,
}

public enum FxLevel { Off, Reduced, Full, Aus = Off, Still = Off }
