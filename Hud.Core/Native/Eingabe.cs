namespace Hud.Core.Native;

/// <summary>Tastenzustand, unabhängig davon, welches Fenster den Fokus hat.</summary>
public static class Eingabe
{
    /// <summary>true, solange die Taste (virtueller Tastencode) gedrückt ist.</summary>
    public static bool Taste(int vk) => (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;
}
