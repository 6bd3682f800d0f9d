/*
 * Static helpers: event-time text built from localized templates, checks for held modifier keys,
 * time, percent and heading formatting, and collection of the bounds of visible widgets into
 * Magnet.Rects.
 */
using System;
using Hud.Api;
using Hud.Core.Native;
using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Restzeit bis Start / bis Ende, schöne Datums-/Uhrzeit-Darstellung.</summary>
    private static string EventZeit(CommunityEvent e, bool laeuft)
    {
        var now = DateTimeOffset.UtcNow;
        // A running event shows its local end time as HH:mm when EndsAt is set, otherwise a plain
        // running text.
        if (laeuft) return e.EndsAt is { } ende ? string.Format(I18n.T("event.laeuftBis"), ende.ToLocalTime().ToString("HH:mm"))
                                                : I18n.T("event.laeuft");
        var dt = e.StartsAt - now;
        // Starts already past also give a negative dt and land here.
        if (dt.TotalMinutes < 1) return I18n.T("event.gleich");
        if (dt.TotalHours < 1) return string.Format(I18n.T("event.inMin"), (int)dt.TotalMinutes);
        // Example: 2h35m left gives (2, 35).
        if (dt.TotalHours < 24) return string.Format(I18n.T("event.inStd"), (int)dt.TotalHours, dt.Minutes);
        var lokal = e.StartsAt.ToLocalTime();
        return string.Format(I18n.T("event.am"), lokal.ToString(I18n.Lang == "de" ? "dd.MM." : "MMM d"), lokal.ToString("HH:mm"));
    }

    private static string[] Args = Array.Empty<string>();

    internal static EinstellungZeile EinstellungZeileBreit(string name, string hint, Widget steuer) => Einstellung.Zeile(name, hint, steuer, 700f);

    internal static bool ModifikatorenGedrueckt(uint mod)
    {
        // Each set bit of mod (1, 2, 4) requires its own key to be held; mod 0 returns true.
        if ((mod & 1u) != 0 && !Eingabe.Taste(0x12)) return false;
        if ((mod & 2u) != 0 && !Eingabe.Taste(0x11)) return false;
        return (mod & 4u) == 0 || Eingabe.Taste(0x10);
    }

    /// <summary>
    /// Example: 125000 ms gives "2:05".
    /// </summary>
    internal static string MinutenSekunden(long ms) => $"{ms / 60000}:{ms / 1000 % 60:00}";

    internal static string ProzentText(float? f) => f is { } v ? $"{v * 100:0}%" : "—";

    /// <summary>
    /// Example: yaw 0 gives 90. The result stays in 0–360 only for yaw from -450 up.
    /// </summary>
    internal static float HeadingWinkel(float yaw) => (yaw + 90f + 360f) % 360f;

    internal static void QuelleMerken(Widget w, bool sichtbar)
    {
        // Hidden or zero-size widgets add no rectangle.
        if (!sichtbar || w.Desired.Width <= 0 || w.Desired.Height <= 0) return;
        Magnet.Rects.Add(w.Bounds);
    }
}
