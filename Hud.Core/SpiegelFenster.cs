using static Hud.Core.Native.Win32;

namespace Hud.Core;

/// <summary>Gewöhnliches Fenster mit Rahmen, in das der Compositor jedes Bild des Overlays kopiert,
/// damit Aufnahmeprogramme (OBS) es als Fenster aufnehmen können.</summary>
public sealed class SpiegelFenster : Fenster
{
    /// <summary>Der Nutzer hat das Fenster geschlossen.</summary>
    public event Action? Geschlossen;

    public SpiegelFenster(int w, int h, string title)
    {
        Erzeugen(WS_EX_APPWINDOW, WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX | WS_VISIBLE, 40, 40, w, h, title);
    }

    protected override IntPtr Nachricht(uint msg, IntPtr wParam, IntPtr lParam)
    {
        // WM_CLOSE is handled here instead of in DefWindowProcW; Geschlossen fires while the
        // window still exists, and the message loop keeps running.
        if (msg != WM_CLOSE) return base.Nachricht(msg, wParam, lParam);
        Geschlossen?.Invoke();
        Dispose();
        return IntPtr.Zero;
    }
}
