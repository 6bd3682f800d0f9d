/*
 * Maps category strings and places 1 to 3 to packed RGB colours, and turns distances,
 * weekday-plus-time stamps and remaining time into display text. Numbers and weekdays depend on
 * Hud.Ui.I18n.Lang: "de" gets a decimal comma and German day names, any other value gets English
 * output.
 */
namespace Hud.App;

/// <summary>Farben + Zahlen-Anzeige für die Fahrbericht-Plugins</summary>
internal static class FbFarbe
{
    public const uint Glut = 0xFF8A2A;
    public const uint Schwimm = 0x3FC6D6;
    public const uint Flug = 0xB79CFF;
    public const uint Blau = 0x3B8CFF;
    public const uint Eis = 0x9CC5FF;
    public const uint Gold = 0xFFD27A;
    public const uint Silber = 0xC9D3E4;
    public const uint Bronze = 0xD9925A;

    public static uint Von(string kat)
    {
        // Any other category, including null, falls back to Glut.
        switch (kat) { case "swim": return Schwimm; case "flight": return Flug; default: return Glut; }
    }

    public static uint Platz(int p)
    {
        switch (p) { case 1: return Gold; case 2: return Silber; case 3: return Bronze; default: return 0xE9E5F2; }
    }

    public static string Km(double m) => Zahl(m / 1000.0) + " km";

    public static string Zahl(double km)
    {
        // Invariant culture always yields a dot first; 12.34 becomes "12.3", or "12,3" for German,
        // while 123.4 becomes "123".
        var s = km.ToString(km >= 100 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);
        if (Hud.Ui.I18n.Lang != "de") return s;
        return s.Replace('.', ',');
    }

    /// <summary>
    /// Removes a zero decimal, so 5.0 gives "5 km" but 5.2 keeps "5.2 km".
    /// </summary>
    public static string KmWert(double km) => Zahl(km).Replace(",0", "").Replace(".0", "") + " km";

    /// <summary>
    /// Starts at Sunday so the int value of DayOfWeek indexes it directly.
    /// </summary>
    private static readonly string[] TageDe = { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" };
    private static readonly string[] TageEn = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    public static string Wann(System.DateTimeOffset t)
    {
        var lt = t.ToLocalTime();
        var tage = Hud.Ui.I18n.Lang == "de" ? TageDe : TageEn;
        return $"{tage[(int)lt.DayOfWeek]} {lt:HH:mm}";
    }

    public static string Rest(System.DateTimeOffset ziel)
    {
        var d = ziel - System.DateTimeOffset.UtcNow;
        if (d <= System.TimeSpan.Zero) return Hud.Ui.I18n.T("fb.gleich");
        // Whole days plus leftover hours, e.g. 1 day 5 h 30 min gives 1 and 5.
        if (d.TotalDays >= 1) return string.Format(Hud.Ui.I18n.T("fb.restTage"), (int)d.TotalDays, d.Hours);
        if (d.TotalHours >= 1) return string.Format(Hud.Ui.I18n.T("fb.restStd"), (int)d.TotalHours, d.Minutes);
        // Less than a minute left still shows 1.
        return string.Format(Hud.Ui.I18n.T("fb.restMin"), System.Math.Max(1, (int)d.TotalMinutes));
    }
}
