using System.Diagnostics;
using Microsoft.Win32;

namespace Hud.Api;

/// <summary>
/// vallefen-Deep-Link (HUD-SPEC §11.11): `vallefen://auth?session=…` — Login-Handoff. Der Browser
/// loest den Link nativ, das HUD (als Protokoll-Handler registriert) uebernimmt den Session-Token.
/// </summary>
public static class DeepLink
{
    /// <summary>Schema-Name der HUD-Instanz: im Test-Backend (api-test.*) abweichend, damit Live- und
    /// Test-HUD parallel als Handler laufen koennen, ohne einander den Login zu entfuehren.</summary>
    public static string Schema(BfClient api) => api.IsTest ? "vallefen-test" : "vallefen";

    /// <summary>gewoehnlich beim Start: registriert `vallefen://` unter HKCU\Software\Classes\{Schema}
    /// auf die eigene Exe.</summary>
    public static void Register(BfClient api)
    {
        // A registration failure is only logged, and startup continues without the handler.
        try
        {
            string exe = Environment.ProcessPath!;
            using var cls = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Schema(api)}");
            cls.SetValue("", $"URL:Rising Ash ({Schema(api)})");
            // The empty "URL Protocol" value is what makes Windows treat this key as a URL
            // protocol handler.
            cls.SetValue("URL Protocol", "");
            using var cmd = cls.CreateSubKey(@"shell\open\command");
            // %1 receives the whole link, quoted so that spaces keep it a single argument.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e)
        { Console.Error.WriteLine($"Deep-Link-Registrierung fehlgeschlagen: {e.Message}"); }
    }

    /// <summary>Session-Token aus dem Aufruf-Argument, falls die Exe per Deep-Link gestartet wurde.</summary>
    public static string? SessionFromArgs(string[] args)
    {
        // The first argument containing "://auth" is used regardless of scheme, so live and test
        // links both match.
        var link = args.FirstOrDefault(a => a.Contains("://auth"));
        // The query is everything after the first '?'. A link without '?' yields null.
        var query = link?.IndexOf('?') is int i and >= 0 ? link![(i + 1)..] : null;
        if (query is null) return null;
        foreach (var pair in query.Split('&'))
        {
            // Splits only at the first '=', so a '=' inside the token survives. The first
            // "session" pair wins.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0] == "session") return Uri.UnescapeDataString(kv[1]);
        }
        return null;
    }

    /// <summary>oeffnet die Login-Seite im Browser; die Rueckkehr erfolgt via Deep-Link.</summary>
    public static void OpenLogin(BfClient api) => Process.Start(new ProcessStartInfo { FileName = api.Base + "/auth/login", UseShellExecute = true });
}
