/*
 * Runs the setup window as one loop that switches between an install wizard and an uninstall page.
 * Main picks the mode from --uninstall and fixes the channel and version. It builds every widget
 * once, and the local page functions Wahl, Lauf, Fertig, Fehler and DeinstForm rebuild the shared
 * column seite and set schritt. Installation runs on a worker thread that only writes the log
 * queue, fehler and abgeschlossen. The message loop on the UI thread drains the queue, turns those
 * flags into the Fertig or Fehler page while schritt is Lauf, and renders each frame.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using Hud.Core;
using Hud.Ui;

namespace Hud.Setup;

static class Program
{
    /// <summary>
    /// Lauf is the only state the render loop checks. Fertig, Fehler and the two uninstall states
    /// are entered directly by the page functions.
    /// </summary>
    private enum Schritt { Wahl, Lauf, Fertig, Fehler, Deinstall, DeinstallFertig }

    /// <summary>
    /// The shell folder dialog used by Installation.OrdnerWaehlen needs a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        var uninstall = args.Contains("--uninstall");
        var ich = System.IO.Path.GetFileName(Environment.ProcessPath ?? "");
        // Precedence: the channel embedded in the assembly, then a --test argument, then "test"
        // anywhere in the executable's file name, ignoring case; otherwise "prod".
        Installation.Kanal = Installation.FesterKanal()
                             ?? (args.Contains("--test") || ich.Contains("test", StringComparison.OrdinalIgnoreCase)
                                    ? "test" : "prod");
        var version = Version();

        using var fenster = new SetupFenster(760, 560, "ValleFen Setup", mutexName: "BrinoRex");
        var comp = new Compositor(fenster);
        using var ctx = new UiContext(comp.D2dContext, comp.D2dFactory, comp.DWriteFactory);
        ctx.Scale = fenster.DpiScale;
        var root = new UiRoot(fenster) { Scale = fenster.DpiScale };

        var schritt = uninstall ? Schritt.Deinstall : Schritt.Wahl;
        // For uninstall, the folder is the one holding the running executable, which is the
        // Setup.exe copy that the registry UninstallString points to.
        var zielOrdner = uninstall
            ? (Path.GetDirectoryName(Environment.ProcessPath) ?? Installation.StandardOrdner)
            : Installation.StandardOrdner;
        // The worker thread and the UI thread share this queue. Installiere's log callback
        // enqueues, and DrainLog dequeues on the UI thread.
        var log = new ConcurrentQueue<string>();
        string? fehler = null;
        bool abgeschlossen = false;

        // ── erste Seite ──
        var kopf = new Row { Gap = 12f, Children =
        {
            new Label("ValleFen", FontRole.Title),
            new Label(uninstall ? "D E I N S T A L L A T I O N" : "S E T U P", FontRole.Small, TextRole.Accent),
            new Label("v" + version, FontRole.Small, TextRole.Muted),
        } };
        if (Installation.Kanal == "test")
            kopf.Children.Add(new Label("T E S T - K A N A L", FontRole.Small, TextRole.Warn));
        var closeBtn = new IconButton("close", () => fenster.Schliessen()) { Size = 30f };

        var pfadLabel = new Label(zielOrdner, FontRole.Body);
        var updateHinweis = new Label("", FontRole.Small, TextRole.Accent);
        var desktopBox = new Checkbox("Desktop-Verknüpfung anlegen", true);
        var startmenuBox = new Checkbox("Startmenü-Eintrag anlegen", true);
        var startenBox = new Checkbox("HUD nach Abschluss starten", true);
        // Assigned further down, after RunInstall exists. Wahl dereferences it, so Wahl must not
        // run before that assignment.
        Button? installBtn = null;

        var seite = new Column { Gap = 12f };

        // ── Log ──
        var logSpalte = new Column { Gap = 5f };
        var statusLabel = new Label("Installation läuft …", FontRole.Body);
        var fertigInfo = new Label("", FontRole.Body, TextRole.Good);
        var datenBox = new Checkbox("Einstellungen & Sessions (data) ebenfalls löschen", false);

        void Wahl()
        {
            schritt = Schritt.Wahl;
            // Both reads return null when the folder has no readable install.json, and then the
            // hint stays empty.
            var vorhanden = Installation.Vorhandene(zielOrdner);
            var kanalDort = Installation.VorhandenerKanal(zielOrdner);
            // Anderer Kanal im Ordner: die Installation wird auf den gewählten Kanal umgestellt.
            var umziehen = kanalDort != null && kanalDort != Installation.Kanal;
            updateHinweis.Text = vorhanden == null ? ""
                : !umziehen ? $"Dort ist bereits v{vorhanden} installiert — wird aktualisiert, Einstellungen bleiben erhalten."
                : Installation.Kanal == "test"
                    ? $"Dort ist v{vorhanden} (Live-Kanal) installiert — wird auf den TEST-Kanal umgestellt, Einstellungen bleiben."
                    : $"Dort ist v{vorhanden} (Test-Kanal) installiert — wird auf den LIVE-Kanal umgestellt, Einstellungen bleiben.";

            seite.Children.Clear();
            seite.Children.Add(new Label("Das Overlay aus Glut und Asche für The Isle Evrima.", FontRole.Body, TextRole.Muted));
            seite.Children.Add(new Spacer(h: 2f));
            seite.Children.Add(Deko.H3("Installationsordner"));
            seite.Children.Add(new Row { Gap = 12f, Children =
            {
                pfadLabel,
                new Button("Ändern …", () =>
                {
                    var neu = Installation.OrdnerWaehlen(fenster.Hwnd, "Installationsordner für ValleFen wählen");
                    if (neu != null)
                    {
                        // „ValleFen“ anhängen, wenn man einen nicht leeren Ordner ohne vorhandene Installation wählt.
                        var schonDa = Installation.Vorhandene(neu) != null
                                      || !Directory.EnumerateFileSystemEntries(neu).Any();
                        zielOrdner = schonDa ? neu : Path.Combine(neu, Installation.AppName);
                        pfadLabel.Text = zielOrdner;
                        // Calling Wahl again rebuilds the page so the update hint matches the new
                        // folder.
                        Wahl();
                    }
                }),
            } });
            seite.Children.Add(new Label("Einstellungen & Sessions liegen ebenfalls in diesem Ordner (data\\) — ein Umzug nimmt alles mit.",
                FontRole.Small, TextRole.Muted));
            // The hint is added only when it has text, so a fresh folder shows no empty line.
            if (updateHinweis.Text.Length > 0) seite.Children.Add(updateHinweis);
            seite.Children.Add(new Spacer(h: 4f));
            seite.Children.Add(Deko.H3("Optionen"));
            seite.Children.Add(desktopBox);
            seite.Children.Add(startmenuBox);
            seite.Children.Add(startenBox);
            seite.Children.Add(new Label(
                "Anheften an Taskleiste oder Start lässt Windows nur von Hand zu: Startmenü, Rechtsklick auf 'ValleFen HUD', Anheften.",
                FontRole.Small, TextRole.Muted));
            seite.Children.Add(new Spacer(h: 6f));
            seite.Children.Add(new Row { Gap = 10f, Children = { installBtn! } });
        }

        // Only switches the page. The worker is started by RunInstall, and the loop watches for
        // its result.
        void Lauf(string titel)
        {
            schritt = Schritt.Lauf;
            statusLabel.Text = titel;
            seite.Children.Clear();
            seite.Children.Add(statusLabel);
            seite.Children.Add(new Spacer(h: 4f));
            seite.Children.Add(logSpalte);
        }

        void Fertig()
        {
            schritt = Schritt.Fertig;
            fertigInfo.Text = "Installiert nach " + zielOrdner;
            seite.Children.Clear();
            seite.Children.Add(new Label("⚡ Fertig!", FontRole.Title));
            seite.Children.Add(fertigInfo);
            seite.Children.Add(new Label("Das HUD hält sich ab jetzt selbst aktuell (Auto-Update über den ValleFen-Server).", FontRole.Small, TextRole.Muted));
            seite.Children.Add(new Spacer(h: 8f));
            seite.Children.Add(new Row { Gap = 10f, Children = { new Button("Schließen", () =>
            {
                // The HUD starts only after a successful install and only when the window is
                // closed from this button, with the install folder as its working directory.
                if (startenBox.Checked)
                    Process.Start(new ProcessStartInfo(Path.Combine(zielOrdner, "ValleFenHud.exe"))
                    { WorkingDirectory = zielOrdner, UseShellExecute = true });
                fenster.Schliessen();
            }, primary: true) } });
        }

        void Fehler()
        {
            schritt = Schritt.Fehler;
            seite.Children.Clear();
            seite.Children.Add(new Label("Da hat der Blitz eingeschlagen — Installation fehlgeschlagen.", FontRole.Title));
            seite.Children.Add(new Label(fehler ?? "Unbekannter Fehler", FontRole.Body, TextRole.Bad));
            seite.Children.Add(new Spacer(h: 8f));
            seite.Children.Add(new Row { Gap = 10f, Children =
            {
                new Button("Zurück", Wahl),
                new Button("Schließen", () => fenster.Schliessen()),
            } });
        }

        // ── Deinstallation ──
        void DeinstForm()
        {
            schritt = Schritt.Deinstall;
            seite.Children.Clear();
            seite.Children.Add(new Label("ValleFen aus diesem Ordner entfernen?", FontRole.Body));
            seite.Children.Add(new Label(zielOrdner, FontRole.Small, TextRole.Muted));
            seite.Children.Add(new Spacer(h: 4f));
            seite.Children.Add(datenBox);
            seite.Children.Add(new Spacer(h: 8f));
            seite.Children.Add(new Row { Gap = 10f, Children =
            {
                new Button("Entfernen", () => {
                    try
                    {
                        // Runs synchronously on the UI thread. Its log lines go into the queue and
                        // are drained into logSpalte, which this page does not show.
                        Installation.Deinstalliere(zielOrdner, datenBox.Checked, log.Enqueue);
                        schritt = Schritt.DeinstallFertig;
                        seite.Children.Clear();
                        seite.Children.Add(new Label("Entfernt. Die restlichen Dateien verschwinden beim Schließen.", FontRole.Body, TextRole.Good));
                        if (!datenBox.Checked)
                            seite.Children.Add(new Label("Einstellungen & Sessions (data\\) sind stehen geblieben.", FontRole.Small, TextRole.Muted));
                        seite.Children.Add(new Spacer(h: 8f));
                        seite.Children.Add(new Row { Gap = 10f, Children = { new Button("Schließen", () => fenster.Schliessen(), primary: true) } });
                    }
                    catch (Exception e) { fehler = e.Message; Fehler(); }
                }, primary: true),
                new Button("Abbrechen", () => fenster.Schliessen()),
            } });
        }

        // Worker-Thread installiert — die Seite holt den Status aus der Queue.
        void RunInstall()
        {
            // fehler is cleared before the worker starts, so an error from an earlier attempt does
            // not immediately trigger the error page.
            fehler = null;
            Lauf("Installation läuft …");
            logSpalte.Children.Clear();
            // The worker never touches widgets; it reads the checkbox values and writes only
            // fehler and abgeschlossen. The loop turns these into page changes.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    Installation.Installiere(zielOrdner, desktopBox.Checked, startmenuBox.Checked,
                                             version, log.Enqueue);
                    abgeschlossen = true;
                }
                catch (Exception e) { fehler = e.Message; }
            });
        }

        installBtn = new Button("Installieren", RunInstall, primary: true);

        // der Log aus dem Worker-Thread landet hier auf dem UI-Thread
        void DrainLog()
        {
            while (log.TryDequeue(out var z))
                logSpalte.Children.Add(new Label("·  " + z, FontRole.Small, TextRole.Muted));
        }

        // Runs after installBtn is assigned, as Wahl requires.
        if (uninstall) DeinstForm(); else Wahl();

        root.Children.Add(kopf);
        root.Children.Add(closeBtn);
        root.Children.Add(seite);

        // Draggen: freie Fläche im Kopfbereich zieht das Fenster.
        fenster.MouseDown += (px, py) =>
        {
            // Mouse coordinates come in pixels and are divided by the DPI scale to match layout
            // units.
            float x = px / fenster.DpiScale, y = py / fenster.DpiScale;
            // Only the band above 72 units can drag the window, which covers the header row at y
            // 30–62 and the close button.
            if (y > 72f) return;   // nur der Kopfbereich
            foreach (var c in root.Children)
                if (c.HitTest(x, y) != null) return;
            fenster.StartDrag();
        };

        var blitze = new Flammen(21, 4, 9f);
        var zeit = Stopwatch.StartNew();
        bool läuft = true;
        while (läuft)
        {
            // PumpMessages returning false ends the loop; Schliessen calls from the buttons lead
            // there.
            läuft = fenster.PumpMessages(8);
            ctx.Time = zeit.Elapsed.TotalSeconds;

            DrainLog();
            // The error check comes first, so a set fehler wins over abgeschlossen.
            if (schritt == Schritt.Lauf && fehler != null) Fehler();
            else if (schritt == Schritt.Lauf && abgeschlossen) Fertig();

            comp.RenderFrame(dc =>
            {
                // Everything in this frame is drawn in layout units. The window size is divided by
                // the scale, so a width of 1140 at scale 1.5 gives 760 units.
                ctx.Dc.Transform = Matrix3x2.CreateScale(ctx.Scale);
                var pt = new System.Drawing.SizeF(fenster.Width / ctx.Scale, fenster.Height / ctx.Scale);
                var win = new System.Drawing.RectangleF(0, 0, pt.Width, pt.Height);
                ctx.FillRounded(win, 12f, Theme.FromHex(0x0E1414, 1));
                ctx.FillRounded(new(0, 0, pt.Width, 120), 12f,
                    new Vortice.Mathematics.Color4(ctx.Theme.Accent.R, ctx.Theme.Accent.G, ctx.Theme.Accent.B, 0.05f));
                ctx.DrawRounded(win, 12f, ctx.Theme.Line, 1.5f);
                // Akzentlinie oben
                ctx.FillRounded(new(pt.Width * 0.08f, 0, pt.Width * 0.84f, 2f), 1f,
                    new Vortice.Mathematics.Color4(ctx.Theme.Accent.R, ctx.Theme.Accent.G, ctx.Theme.Accent.B, 0.8f));
                // The bar's opacity is 0.65 plus 0.35 times the pulse value for the current time.
                var herzV = 0.65f + 0.35f * Fx.Pulse(ctx.Time, 2.2f);
                ctx.FillRounded(new(36, 34, 5, 22), 2.5f,
                    new Vortice.Mathematics.Color4(ctx.Theme.Accent.R, ctx.Theme.Accent.G, ctx.Theme.Accent.B, herzV));
                kopf.Measure(ctx, pt);
                // The header starts at x 50, after the pulsing bar drawn at x 36, and leaves 120
                // units free on the right for the close button.
                kopf.Arrange(new(50, 30, pt.Width - 120, 32));
                closeBtn.Measure(ctx, pt);
                closeBtn.Arrange(new(pt.Width - 46, 24, 30, 30));
                ctx.FillRounded(new(36, 76, pt.Width - 72, 1), 0f, ctx.Theme.Line);
                // The page gets the width between 36-unit margins and the height below the header.
                // It is then placed at y 96, just under the divider line at y 76.
                seite.Measure(ctx, new System.Drawing.SizeF(pt.Width - 72, pt.Height - 120));
                seite.Arrange(new(36, 96, pt.Width - 72, seite.Desired.Height));
                root.Draw(ctx);
                blitze.Draw(ctx, new System.Drawing.RectangleF(1, 1, pt.Width - 2, pt.Height - 2), 12f);
                // The transform is reset so nothing drawn outside this callback inherits the
                // scale.
                ctx.Dc.Transform = Matrix3x2.Identity;
            }, clear: false);
        }
        comp.Dispose();
        return 0;   // HUD starten ist in der Fertig-Seite (Start-HUD-Checkbox)
    }

    /// <summary>
    /// Strips build metadata after '+', so "1.4.2+abc" becomes "1.4.2". Without an attribute the
    /// result is "0.0.0".
    /// </summary>
    private static string Version()
    {
        var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }
}
