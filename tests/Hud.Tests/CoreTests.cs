/*
 * Windows-only tests of the native layer: click-through style and its change event, hotkey
 * registration and release, the message pump after closing, and the clipboard. GetWindowLongPtrW
 * reads the extended window style directly, so the tests check the style the window really has.
 */
using System.Runtime.InteropServices;
using Hud.Core;
using Hud.Core.Native;

namespace Hud.Tests;

public class CoreTests
{
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
    private static long ExStil(IntPtr hwnd) => (long)GetWindowLongPtrW(hwnd, -20);   // GWL_EXSTYLE

    [Fact]
    public void DurchklickUmschaltenMeldetUndSetztStil()
    {
        using var w = new OverlayFenster("Test");
        var gemeldet = new List<bool>();
        w.ClickThroughChanged += gemeldet.Add;
        w.SetClickThrough(false);
        Assert.Equal(0, ExStil(w.Hwnd) & 0x20);      // WS_EX_TRANSPARENT weg: Maus geht ans Overlay
        w.SetClickThrough(true);
        Assert.NotEqual(0, ExStil(w.Hwnd) & 0x20);
        // The event fires once per change, in call order.
        Assert.Equal(new[] { false, true }, gemeldet);
        w.Beenden();
        Assert.False(w.PumpMessages(0));
    }

    [Fact]
    public void HotkeyDoppeltAbgelehntUndFreigegeben()
    {
        using var w = new OverlayFenster("Test");
        Assert.Null(w.SetzeHotkey(3, 2, 0x4D));
        Assert.Null(w.SetzeHotkey(3, 2, 0x4D));      // dieselbe Id neu belegt
        // Null means registered; a second id asking for the combination id 3 still holds gets a
        // non-null refusal.
        Assert.NotNull(w.SetzeHotkey(4, 2, 0x4D));   // dieselbe Kombination für eine zweite Id
        Assert.Null(w.SetzeHotkey(3, 0, 0));         // freigegeben …
        Assert.Null(w.SetzeHotkey(4, 2, 0x4D));      // … und wieder zu haben
        w.Beenden();
        Assert.False(w.PumpMessages(0));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PumpMessagesEndetNachSchliessen(bool quit)
    {
        using var f = new SetupFenster(300, 200, "Test", "HudTest" + Guid.NewGuid().ToString("N")) { QuitBeimSchliessen = quit };
        f.Schliessen();
        // With QuitBeimSchliessen the pump returns false after closing, without it true; Offen is
        // false either way.
        Assert.Equal(!quit, f.PumpMessages(1));
        Assert.False(f.Offen);
    }

    [Fact]
    public void ZwischenablageHinUndZurueck()
    {
        Assert.True(Zwischenablage.Setzen("Glut & Asche ✓"));
        Assert.Equal("Glut & Asche ✓", Zwischenablage.Lesen());
    }
}
