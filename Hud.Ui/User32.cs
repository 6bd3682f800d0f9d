/*
 * Imports the Win32 GetAsyncKeyState call so the current state of a virtual key can be polled.
 */
using System.Runtime.InteropServices;

namespace Hud.Ui;

/// <summary>user32 Taste-Polling.</summary>
internal static class User32Lite
{
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int vKey);
}
