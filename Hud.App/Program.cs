/*
 * Chooses the backend from arguments, environment or install channel, wires the session token into
 * the client, and allows one running instance per channel through a named mutex. Once the mutex is
 * held, it clears self-update leftovers, registers the deep link, and tries to renew a saved
 * session. If that fails, it shows the login window with a reason. Run starts only after that;
 * smoke mode skips registration and login and turns exceptions from Run into exit code 1.
 */
using System;
using System.Linq;
using System.Threading;
using Hud.Api;
using Hud.Ui;

namespace Hud.App;

static partial class Program
{
    /// <summary>
    /// Flags that preset the login reason; when both are given, ArgGebannt wins because it is
    /// checked first.
    /// </summary>
    const string ArgAbgelaufen = "--login-abgelaufen";
    const string ArgGebannt = "--login-gebannt";

    [STAThread]
    static int Main(string[] args)
    {
        var smokeMode = args.Contains("--smoke");
        //Basis: --prod/--test erzwingen, sonst ASH_BACKEND (Entwicklung),
        //sonst folgt der Client seinem Kanal.
        var backend = args.Contains("--prod") ? "https://api.backend.example"
            : args.Contains("--test") ? "https://api-test.backend.example"
            : Environment.GetEnvironmentVariable("ASH_BACKEND") is { Length: > 0 } e
                ? e : Speicher.InstallKanal == "test"
                    ? "https://api-test.backend.example" : "https://api.backend.example";
        var client = new BfClient(backend);
        Console.Error.WriteLine($"Backend: {client.Base}{(client.IsTest ? " (Test)" : "")}");
        Feature.Setze(client);

        //Workbench: im Test die Kartenkacheln der Test-Workbench, sofern ASH_MAP_TILES nicht gesetzt ist
        if (client.IsTest && (Environment.GetEnvironmentVariable("ASH_MAP_TILES") is not { Length: > 0 }))
            KartenKacheln.Basis = "https://workbench-test.backend.example/map/tiles";

        using var session = new Session(isTest: client.IsTest);
        //jeder Aufruf schickt den aktuellen Token der Sitzung
        client.TokenProvider = () => session.Token;
        // A token from the deep-link arguments is set before the startup login, so the renewal
        // below works with it.
        var tokenFromUri = DeepLink.SessionFromArgs(args);
        if (tokenFromUri is not null)
        {
            session.SetToken(tokenFromUri);
        }
        //eine laufende Instanz je Kanal: ein zweiter Start endet sofort
        var mutex = new System.Threading.Mutex(true,
            client.IsTest ? "AshHudNativeTest" : "AshHudNative", out bool mineStart);
        try
        {
            // Only a start with --restart waits; an abandoned mutex passes ownership to this
            // thread, so it counts as acquired.
            if (!mineStart && args.Contains("--restart"))
            {
                //bis zu 8 s warten, bis der alte Start den Mutex freigibt
                try { mineStart = mutex.WaitOne(TimeSpan.FromSeconds(8)); }
                catch (AbandonedMutexException) { mineStart = true; }
            }
            if (!mineStart)
            {
                // A second instance ends quietly with exit code 0.
                return 0;
            }
            Args = args;
            //Reste eines Selbstupdates räumen
            Updater.RaeumeAlteExeWeg();

            //im Smoke-Modus keine Registrierung des Deep-Links
            if (!smokeMode) DeepLink.Register(client);

            //Startanmeldung: gespeicherte Sitzung verlängern, sonst Anmeldefenster
            if (!smokeMode)
            {
                var grund = args.Contains(ArgGebannt) ? LoginFenster.Grund.Gebannt
                    : args.Contains(ArgAbgelaufen) ? LoginFenster.Grund.Abgelaufen
                    : LoginFenster.Grund.Unbekannt;
                if (session.IsAuthenticated)
                {
                    // The renewal gets an 8 s budget and is awaited synchronously on the STA
                    // thread.
                    using var anmeldung = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    var ergebnis = Verlaengerung.Ausfuehren(client, session, anmeldung.Token).GetAwaiter().GetResult();
                    Console.Error.WriteLine($"Anmeldung: {ergebnis}");
                    // Any other result leaves the token in place.
                    if (ergebnis is Verlaengerung.Ergebnis.Abgelaufen
                                  or Verlaengerung.Ergebnis.Gebannt
                                  or Verlaengerung.Ergebnis.Abgelehnt)
                    {
                        session.SetToken(null);
                        // The renewal result replaces the reason taken from the arguments, e.g.
                        // Abgelehnt with --login-gebannt given still shows NichtVerknuepft.
                        grund = ergebnis switch
                        {
                            Verlaengerung.Ergebnis.Abgelehnt => LoginFenster.Grund.NichtVerknuepft,
                            Verlaengerung.Ergebnis.Gebannt => LoginFenster.Grund.Gebannt,
                            _ => LoginFenster.Grund.Abgelaufen,
                        };
                    }
                }
                // A login window returning false ends the program with 0 before Run.
                if (!session.IsAuthenticated && !LoginFenster.Zeigen(client, session, grund))
                {
                    return 0;
                }
            }

            try
            {
                return Run(smokeMode, client, session);
            }
            catch (Exception ex) when (smokeMode)
            {
                Console.Error.WriteLine($"SMOKE FAILED: {ex}");
                return 1;
            }
        }
        finally
        {
            mutex?.Dispose();
        }
    }
}
