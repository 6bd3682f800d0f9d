namespace Hud.Core;

/// <summary>Ein Fenster, in das das Ui-Kit zeichnet und aus dem es Mausereignisse bekommt.
/// Koordinaten in physischen Pixeln, Mausrad in Rastungen.</summary>
public interface IUiFenster
{
    IntPtr Hwnd { get; }
    int Width { get; }
    int Height { get; }

    event Action<int, int>? MouseMoved;
    event Action<int, int>? MouseDown;
    event Action<int, int>? MouseUp;
    /// <summary>
    /// The float is the wheel movement in notches; positive means the wheel was turned away from
    /// the user.
    /// </summary>
    event Action<int, int, float>? MouseWheel;
    event Action<bool>? ClickThroughChanged;
}
