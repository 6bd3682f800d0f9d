/*
 * Shows a login window and runs its own message loop until the session is adopted or
 * authenticated, or the window is closed. Zeigen builds a header, an optional reason label, login
 * and quit buttons and a status line, all under one UiRoot used for both hit testing and drawing.
 * Each loop pass pumps messages, checks the session, then lays out and redraws the whole frame
 * with an animated border. The login button only opens the website's login page; the return value
 * comes from session.IsAuthenticated after the loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using Vortice.Direct2D1;

namespace Hud.App;

/// <summary>
/// Login-Fenster: öffnet die Anmeldeseite der Website und wartet, bis eine gültige Sitzung übernommen wurde.
/// </summary>
internal static class LoginFenster
{
    /// <summary>
    /// Unbekannt has the same value as NichtAngemeldet; both, like Beenden, fall to the default
    /// branch below and show no reason label.
    /// </summary>
    public enum Grund { NichtAngemeldet, Abgelaufen, NichtVerknuepft, Gebannt, Beenden, Unbekannt = NichtAngemeldet }

    /// <returns>true, wenn eine gültige Sitzung besteht (Anmeldung oder bereits gültiges Token).</returns>
    public static bool Zeigen(BfClient api, Session session, Grund grund)
    {
        var fenster = new SetupFenster(520, 340, "FenmeDor – Anmelden", "FenmeDorLogin", true)
        { QuitBeimSchliessen = false };
        try
        {
            var comp = new Compositor(fenster);
            using var ctx = new UiContext(comp.D2dContext, comp.D2dFactory, comp.DWriteFactory);
            ctx.Scale = fenster.DpiScale;
            bool angemeldet = false;
            // The handler sets a captured local, so the loop can stop on its next pass after
            // Adopted fires.
            session.Adopted += () => angemeldet = true;

            Label grundLabel = grund switch
            {
                Grund.Abgelaufen => new Label(I18n.T("login.abgelaufen"), FontRole.Ui, TextRole.Warn),
                Grund.NichtVerknuepft => new Label(I18n.T("login.nichtVerknuepft"), FontRole.Ui, TextRole.Warn),
                Grund.Gebannt => new Label(I18n.T("login.gebannt"), FontRole.Ui, TextRole.Danger),
                _ => null,
            };

            var status = new Label("", FontRole.Small, TextRole.Muted);
            // Declared with null! first so the click handler can refer to the button itself and
            // relabel it after the first click.
            Button loginBtn = null!;
            loginBtn = new Button(I18n.T("konto.login"), () =>
            {
                DeepLink.OpenLogin(api);
                loginBtn.Text = I18n.T("login.erneut");
                status.Text = I18n.T("login.warte");
            }, true);

            var kopf = new Row { Gap = 12 };
            kopf.Children.Add(new Label("ValleFen", FontRole.Title, TextRole.Text));
            kopf.Children.Add(new Label("H U D", FontRole.Small, TextRole.Dim));
            if (api.IsTest) kopf.Children.Add(new Label("T E S T", FontRole.Small, TextRole.Warn));
            var closeBtn = new IconButton("close", fenster.Schliessen) { Size = 30f };

            var seite = new Column { Gap = 12 };
            if (grundLabel != null) seite.Children.Add(grundLabel);
            seite.Children.Add(new Label(I18n.T("login.text"), FontRole.Ui, TextRole.Text));
            seite.Children.Add(new Spacer(1, 4));
            seite.Children.Add(new Row { Gap = 10, Children = { loginBtn, new Button(I18n.T("login.beenden"), fenster.Schliessen, false) } });
            seite.Children.Add(status);

            // Eine gemeinsame Wurzel für Klicks und Zeichnen.
            var root = new UiRoot(fenster) { Scale = fenster.DpiScale };
            root.Children.Add(kopf);
            root.Children.Add(closeBtn);
            root.Children.Add(seite);
            fenster.MouseDown += (px, py) =>
            {
                // Mouse positions arrive in physical pixels; dividing by DpiScale gives the
                // logical units used for layout, e.g. 150 px at scale 1.5 becomes 100.
                float lx = px / fenster.DpiScale;
                float ly = py / fenster.DpiScale;
                if (ly > 72f) return;                                 // die Kopfleiste ist der Ziehpunkt
                // Children are tested from last to first; if any control is hit, the click goes to
                // it and no drag starts, so only empty header area drags the window.
                for (int i = root.Children.Count - 1; i >= 0; i--)
                    if (root.Children[i].HitTest(lx, ly) != null) return;
                fenster.StartDrag();
            };

            var blitze = new Flammen(21, 3, 8f);
            var sw = Stopwatch.StartNew();
            bool laufend = true;
            while (laufend)
            {
                // When this becomes false, the rest of the pass still runs and one more frame is
                // rendered before the loop exits.
                laufend = fenster.PumpMessages(16) && fenster.Offen;
                // Checked before rendering so a completed login leaves without drawing another
                // frame.
                if (angemeldet || session.IsAuthenticated) break;
                ctx.Time = sw.Elapsed.TotalSeconds;
                comp.RenderFrame(_ =>
                {
                    var dc = ctx.Dc;
                    // Everything is drawn in logical units under this scale; the transform is
                    // reset to identity at the end of the frame.
                    dc.Transform = System.Numerics.Matrix3x2.CreateScale(ctx.Scale);
                    var size = new SizeF(fenster.Width / ctx.Scale, fenster.Height / ctx.Scale);
                    var panel = new RectangleF(0, 0, size.Width, size.Height);
                    var akzent = ctx.Theme.Accent;
                    ctx.FillRounded(panel, 12, Theme.FromHex(0x0e1414));
                    ctx.FillRounded(new RectangleF(0, 0, size.Width, 120), 12, new Vortice.Mathematics.Color4(akzent.R, akzent.G, akzent.B, 0.05f));
                    ctx.DrawRounded(panel, 12, ctx.Theme.Line, 1.5f);
                    ctx.FillRounded(new RectangleF(size.Width * 0.08f, 0f, size.Width * 0.84f, 2f), 1f, new Vortice.Mathematics.Color4(akzent.R, akzent.G, akzent.B, 0.8f));
                    // pulsierendes Glutsiegel neben dem Titel
                    float glut = 0.65f + 0.35f * Fx.Pulse(ctx.Time, 2.2f);
                    ctx.FillRounded(new RectangleF(36f, 34f, 5f, 22f), 2.5f, new Vortice.Mathematics.Color4(akzent.R, akzent.G, akzent.B, glut));
                    // Layout is redone every frame from the current window size; the header starts
                    // at x 50, right of the glow bar at 36 to 41, and the close button sits 46
                    // units from the right edge.
                    kopf.Measure(ctx, size); kopf.Arrange(new RectangleF(50f, 30f, size.Width - 120f, 32f));
                    closeBtn.Measure(ctx, size); closeBtn.Arrange(new RectangleF(size.Width - 46f, 24f, 30f, 30f));
                    ctx.FillRounded(new RectangleF(36f, 76f, size.Width - 72f, 1f), 0, ctx.Theme.Line);
                    seite.Measure(ctx, new SizeF(size.Width - 72f, size.Height - 120f));
                    // Content starts below the divider at y 76, with its height taken from the
                    // column's measured Desired height.
                    seite.Arrange(new RectangleF(36f, 96f, size.Width - 72f, seite.Desired.Height));
                    root.Draw(ctx);
                    blitze.Draw(ctx, new RectangleF(1, 1, size.Width - 2, size.Height - 2), 12f); // nach den Flächen: rahmt auch den Glut-Stand
                    dc.Transform = System.Numerics.Matrix3x2.Identity;
                }, false);
            }
            comp.Dispose();
            // Returns the session state, not the local flag, so closing the window without logging
            // in yields false.
            return session.IsAuthenticated;
        }
        finally { (fenster as IDisposable)?.Dispose(); }
    }
}
