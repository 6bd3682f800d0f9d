/*
 * Reads and writes UTF-16 text on the Windows clipboard, opening it without an owner window and
 * always closing it in a finally. Reading returns null and writing returns false when the
 * clipboard cannot be opened.
 */
using System.Runtime.InteropServices;
using static Hud.Core.Native.Win32;

namespace Hud.Core.Native;

/// <summary>Text in der Windows-Zwischenablage (CF_UNICODETEXT).</summary>
public static class Zwischenablage
{
    public static string? Lesen()
    {
        if (!OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            var h = GetClipboardData(CF_UNICODETEXT);
            if (h == IntPtr.Zero) return null;
            var p = GlobalLock(h);
            try { return Marshal.PtrToStringUni(p); }
            finally { GlobalUnlock(h); }
        }
        finally { CloseClipboard(); }
    }

    public static bool Setzen(string text)
    {
        if (!OpenClipboard(IntPtr.Zero)) return false;
        try
        {
            EmptyClipboard();
            // Bytes for the UTF-16 characters plus a terminating zero: "abc" needs 8 bytes, with
            // the terminator written at offset 6.
            var h = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((text.Length + 1) * 2));
            var p = GlobalLock(h);
            Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
            Marshal.WriteInt16(p, text.Length * 2, 0);
            GlobalUnlock(h);
            // After a successful SetClipboardData the system owns the memory; only on failure is
            // it freed here.
            if (SetClipboardData(CF_UNICODETEXT, h) != IntPtr.Zero) return true;
            GlobalFree(h);
            return false;
        }
        finally { CloseClipboard(); }
    }
}
