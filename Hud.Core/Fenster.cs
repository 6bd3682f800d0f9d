/*
 * Base for the program's Win32 windows. The first Erzeugen registers one shared window class whose
 * procedure is a static delegate. Each created window is recorded by its handle, so Verteilen can
 * route messages to the matching instance's virtual Nachricht. That method turns mouse messages
 * into events in client coordinates and cleans up on WM_DESTROY. PumpMessages drives the loop,
 * waiting up to a timeout and then draining the queue until WM_QUIT.
 */
using System.Runtime.InteropServices;
using static Hud.Core.Native.Win32;

namespace Hud.Core;

/// <summary>Unterbau der Win32-Fenster: eine Fensterklasse für alle, die Fensterprozedur, die Maus
/// und die Nachrichtenschleife.</summary>
public abstract class Fenster : IUiFenster, IDisposable
{
    private const string Klasse = "HudCoreFenster";
    private static readonly WndProc Prozedur = Verteilen;   // bleibt am Leben, solange Windows sie ruft
    /// <summary>
    /// Filled only after CreateWindowExW returns, so messages sent during creation go to
    /// DefWindowProcW.
    /// </summary>
    private static readonly Dictionary<IntPtr, Fenster> Offene = new();
    private static bool _registriert;
    private bool _beendet;

    public IntPtr Hwnd { get; private set; }
    public int Width { get; protected set; }
    public int Height { get; protected set; }
    public bool Offen => Hwnd != IntPtr.Zero;

    public event Action<int, int>? MouseMoved, MouseDown, MouseUp;
    public event Action<int, int, float>? MouseWheel;
    public event Action<bool>? ClickThroughChanged;

    protected void Erzeugen(uint exStyle, uint style, int x, int y, int w, int h, string titel)
    {
        if (!_registriert)
        {
            var wc = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Prozedur),
                hInstance = GetModuleHandleW(null),
                lpszClassName = Klasse,
            };
            // Registration happens once per process; if it fails, the flag stays false and the
            // next Erzeugen tries again.
            _registriert = RegisterClassExW(ref wc) != 0;
        }
        Width = w; Height = h;
        Hwnd = CreateWindowExW(exStyle, Klasse, titel, style, x, y, w, h, IntPtr.Zero, IntPtr.Zero, GetModuleHandleW(null), IntPtr.Zero);
        // The error code is available because CreateWindowExW is imported with SetLastError.
        if (Hwnd == IntPtr.Zero) throw new InvalidOperationException("Fenster nicht erzeugt: " + Marshal.GetLastWin32Error());
        Offene[Hwnd] = this;
    }

    private static IntPtr Verteilen(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        => Offene.TryGetValue(hwnd, out var f) ? f.Nachricht(msg, wParam, lParam) : DefWindowProcW(hwnd, msg, wParam, lParam);

    /// <summary>Die Fensterprozedur; Unterklassen nehmen sich ihre Nachrichten zuerst.</summary>
    protected virtual IntPtr Nachricht(uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            // The coordinates are client-relative and signed, since LoWord and HiWord sign-extend.
            case WM_MOUSEMOVE: MouseMoved?.Invoke(LoWord(lParam), HiWord(lParam)); return IntPtr.Zero;
            case WM_LBUTTONDOWN: MouseDown?.Invoke(LoWord(lParam), HiWord(lParam)); return IntPtr.Zero;
            case WM_LBUTTONUP: MouseUp?.Invoke(LoWord(lParam), HiWord(lParam)); return IntPtr.Zero;
            case WM_MOUSEWHEEL:
                var p = new POINT { X = LoWord(lParam), Y = HiWord(lParam) };   // Bildschirmkoordinaten
                // Converted so the wheel event uses client coordinates like the other mouse
                // events.
                ScreenToClient(Hwnd, ref p);
                // The high word of wParam is the wheel delta in units of 120 per notch: -120 gives
                // -1, one notch toward the user.
                MouseWheel?.Invoke(p.X, p.Y, HiWord(wParam) / 120f);
                return IntPtr.Zero;
            case WM_DESTROY:
                // The entry is removed and the handle zeroed after Zerstoert, so Offen turns false
                // and later messages for the handle go to DefWindowProcW.
                Offene.Remove(Hwnd);
                Zerstoert();
                Hwnd = IntPtr.Zero;
                return IntPtr.Zero;
        }
        return DefWindowProcW(Hwnd, msg, wParam, lParam);
    }

    /// <summary>Beim Zerstören des Fensters (WM_DESTROY).</summary>
    protected virtual void Zerstoert() { }

    protected void MeldeClickThrough(bool an) => ClickThroughChanged?.Invoke(an);

    /// <summary>Holt die Nachrichten ab, wartet dabei bis <paramref name="ms"/> ms auf die erste.
    /// false, sobald die Schleife enden soll (WM_QUIT).</summary>
    public bool PumpMessages(int ms)
    {
        // Latched after WM_QUIT, so later calls return false at once without waiting.
        if (_beendet) return false;
        // Returns early when input arrives, or after ms milliseconds; the loop below then drains
        // every queued message.
        MsgWaitForMultipleObjects(0, IntPtr.Zero, false, (uint)ms, QS_ALLINPUT);
        while (PeekMessageW(out var m, IntPtr.Zero, 0, 0, PM_REMOVE))
        {
            // WM_QUIT stops the drain; messages still queued behind it are not dispatched.
            if (m.message == WM_QUIT) { _beendet = true; return false; }
            TranslateMessage(ref m);
            DispatchMessageW(ref m);
        }
        return true;
    }

    public virtual void Dispose()
    {
        // DestroyWindow sends WM_DESTROY, which runs the cleanup in Nachricht.
        if (Hwnd != IntPtr.Zero) DestroyWindow(Hwnd);
    }
}
