using static Hud.Core.Native.Win32;

namespace Hud.Core;

/// <summary>Rahmenloses Fenster mit eigener Titelleiste (Setup, Anmeldung), mittig auf dem Bildschirm.
/// Der benannte Mutex hält es bei einer Instanz: ein zweiter Start endet sofort.</summary>
public sealed class SetupFenster : Fenster
{
    private readonly Mutex _mutex;

    /// <summary>Schließen beendet die Nachrichtenschleife (PumpMessages liefert dann false).</summary>
    public bool QuitBeimSchliessen { get; init; } = true;
    public float DpiScale { get; }

    /// <param name="obenHalten">Fenster über allen anderen halten (WS_EX_TOPMOST).</param>
    public SetupFenster(int w, int h, string title, string mutexName, bool obenHalten = false)
    {
        // Initially owned; if the mutex already exists, the process ends before any window is
        // created.
        _mutex = new Mutex(true, mutexName, out bool erster);
        if (!erster) Environment.Exit(0);
        // Example: 144 dpi gives a scale of 1.5, so 400 × 300 becomes 600 × 450 pixels.
        DpiScale = GetDpiForSystem() / 96f;
        int pw = (int)(w * DpiScale), ph = (int)(h * DpiScale);
        Erzeugen(WS_EX_APPWINDOW | (obenHalten ? WS_EX_TOPMOST : 0), WS_POPUP | WS_VISIBLE | WS_SYSMENU | WS_MINIMIZEBOX,
            (GetSystemMetrics(0) - pw) / 2, (GetSystemMetrics(1) - ph) / 2, pw, ph, title);
        SetForegroundWindow(Hwnd);
    }

    public void Schliessen() => PostMessageW(Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

    /// <summary>Zieht das Fenster mit der Maus, als wäre der Klick auf einer Titelleiste.</summary>
    public void StartDrag()
    {
        // A fake caption click starts the system move loop; SendMessageW returns only when the
        // drag ends.
        ReleaseCapture();
        SendMessageW(Hwnd, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    protected override void Zerstoert()
    {
        // With false, closing leaves the loop running, so another window can follow.
        if (QuitBeimSchliessen) PostQuitMessage(0);
    }

    public override void Dispose()
    {
        base.Dispose();
        // ReleaseMutex must be called on the thread that created and owns the mutex, or it throws.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
