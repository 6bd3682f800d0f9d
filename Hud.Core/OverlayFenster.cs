using System.Runtime.InteropServices;
using static Hud.Core.Native.Win32;

namespace Hud.Core;

/// <summary>Das Overlay: randlos über den ganzen Bildschirm, immer oben, geschichtet und im
/// Durchklick-Modus für die Maus durchlässig. Globale Tasten (RegisterHotKey), Tastatur und
/// Zeichen im bedienbaren Modus, ein Tray-Symbol mit Menü.</summary>
public sealed class OverlayFenster : Fenster
{
    /// <summary>
    /// Private message above WM_APP; Windows sends it for mouse events on the tray icon.
    /// </summary>
    private const uint WM_TRAY = WM_APP + 1;
    private IntPtr _spiel;   // das Fenster, das vor dem Overlay den Fokus hatte

    public bool ClickThrough { get; private set; } = true;

    /// <summary>Eine registrierte globale Taste wurde gedrückt (ihre Id).</summary>
    public event Action<int>? Hotkey;
    /// <summary>Taste gedrückt, während das Overlay den Fokus hat (virtueller Tastencode).</summary>
    public event Action<uint>? TasteGedrueckt;
    /// <summary>Getipptes Zeichen (WM_CHAR).</summary>
    public event Action<char>? Zeichen;
    /// <summary>Eintrag des Tray-Menüs: 1 Anzeigen, 2 Einstellungen, 3 Nach Updates suchen, 5 Beenden.</summary>
    public event Action<int>? MenueGewaehlt;

    public OverlayFenster(string title)
    {
        // WS_EX_TRANSPARENT is set from the start, so the window matches ClickThrough's initial
        // true.
        Erzeugen(WS_EX_TOPMOST | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT, WS_POPUP | WS_VISIBLE,
            0, 0, GetSystemMetrics(0), GetSystemMetrics(1), title);
        // A layered window stays invisible until its attributes are set; alpha 255 is fully
        // opaque.
        SetLayeredWindowAttributes(Hwnd, 0, 255, LWA_ALPHA);
        var nid = TrayDaten(title);
        nid.uFlags = 7;   // NIF_MESSAGE | NIF_ICON | NIF_TIP
        nid.uCallbackMessage = WM_TRAY;
        nid.hIcon = LoadIconW(IntPtr.Zero, 32512);   // IDI_APPLICATION
        // The icon is identified by hWnd and uID 1; the NIM_DELETE in Zerstoert must use the same
        // pair.
        Shell_NotifyIconW(0, ref nid);   // NIM_ADD
    }

    private NOTIFYICONDATA TrayDaten(string tip)
        => new() { cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = Hwnd, uID = 1, szTip = tip, szInfo = "", szInfoTitle = "" };

    /// <summary>Schaltet den Durchklick-Modus: an gibt Maus und Fokus ans Spiel zurück, aus holt das Overlay nach vorn.</summary>
    public void SetClickThrough(bool an)
    {
        // Read-modify-write keeps the other extended styles; only WS_EX_TRANSPARENT toggles.
        long ex = (long)GetWindowLongPtrW(Hwnd, GWL_EXSTYLE);
        SetWindowLongPtrW(Hwnd, GWL_EXSTYLE, (IntPtr)(an ? ex | WS_EX_TRANSPARENT : ex & ~(long)WS_EX_TRANSPARENT));
        ClickThrough = an;
        if (an) FokusAnsSpiel();
        else
        {
            // The foreground window is remembered only when it is not the overlay, so repeated
            // calls keep the last game window.
            var vorn = GetForegroundWindow();
            if (vorn != Hwnd) _spiel = vorn;
            SetForegroundWindow(Hwnd);
        }
        MeldeClickThrough(an);
    }

    /// <summary>Holt das Overlay bedienbar nach vorn (Tray „Anzeigen“).</summary>
    public void Vorholen() => SetClickThrough(false);

    /// <summary>Gibt den Tastaturfokus ans Spiel zurück, das Overlay bleibt, wie es ist.</summary>
    public void FokusAnsSpiel()
    {
        if (_spiel != IntPtr.Zero) SetForegroundWindow(_spiel);
    }

    /// <summary>Beendet das Overlay; PumpMessages liefert danach false.</summary>
    public void Beenden()
    {
        if (Hwnd != IntPtr.Zero) DestroyWindow(Hwnd);
    }

    /// <summary>Belegt die globale Taste <paramref name="id"/> neu; vk 0 gibt sie nur frei.
    /// null = belegt, sonst der Grund, warum nicht.</summary>
    public string? SetzeHotkey(int id, uint mod, uint vk)
    {
        // Freeing first lets an id be rebound to a new combination; failure is ignored when
        // nothing was registered.
        UnregisterHotKey(Hwnd, id);
        if (vk == 0) return null;
        // MOD_NOREPEAT stops a held key from sending WM_HOTKEY repeatedly.
        return RegisterHotKey(Hwnd, id, mod | MOD_NOREPEAT, vk) ? null
            : "Tastenkombination ist schon vergeben (anderes Programm oder andere Funktion)";
    }

    /// <summary>Overlay-Taste (Id 1, Durchklick umschalten) und Beenden-Taste (Id 2).</summary>
    public string? SetzeHotkeys(uint mod, uint vk, uint mod2, uint vk2)
    {
        var a = SetzeHotkey(1, mod, vk);
        var b = SetzeHotkey(2, mod2, vk2);
        // Both null gives null; otherwise only the failing keys are named, joined by " · " when
        // both fail.
        return a == null ? b == null ? null : "Beenden-Taste: " + b
             : b == null ? "Overlay-Taste: " + a : $"Overlay-Taste: {a} · Beenden-Taste: {b}";
    }

    protected override IntPtr Nachricht(uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case WM_HOTKEY: Hotkey?.Invoke((int)wParam); return IntPtr.Zero;
            case WM_KEYDOWN: TasteGedrueckt?.Invoke((uint)wParam); return IntPtr.Zero;
            case WM_CHAR: Zeichen?.Invoke((char)wParam); return IntPtr.Zero;
            // With no notify version set, the low word of lParam carries the mouse message on the
            // icon.
            case WM_TRAY when (uint)((long)lParam & 0xFFFF) is WM_RBUTTONUP or WM_LBUTTONUP:
                int id = TrayMenue();
                if (id != 0) MenueGewaehlt?.Invoke(id);
                return IntPtr.Zero;
        }
        return base.Nachricht(msg, wParam, lParam);
    }

    private int TrayMenue()
    {
        var menue = CreatePopupMenu();
        AppendMenuW(menue, 0, 1, "Anzeigen");
        AppendMenuW(menue, 0, 2, "Einstellungen");
        AppendMenuW(menue, 0, 3, "Nach Updates suchen");
        AppendMenuW(menue, 0x800, 0, null);   // MF_SEPARATOR
        AppendMenuW(menue, 0, 5, "Beenden");
        GetCursorPos(out var p);
        SetForegroundWindow(Hwnd);   // sonst schließt das Menü nicht beim Klick daneben
        // Blocks in the menu's own loop until a choice or dismissal; 0 means nothing chosen.
        int id = TrackPopupMenu(menue, 0x0100 | 0x0020, p.X, p.Y, 0, Hwnd, IntPtr.Zero);   // TPM_RETURNCMD | TPM_BOTTOMALIGN
        DestroyMenu(menue);
        return id;
    }

    protected override void Zerstoert()
    {
        // Runs before Hwnd is zeroed, so the removal data still carries the right window.
        var nid = TrayDaten("");
        Shell_NotifyIconW(2, ref nid);   // NIM_DELETE
        PostQuitMessage(0);
    }
}
