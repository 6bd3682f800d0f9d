using System.Diagnostics;

namespace Hud.App;

/// <summary>
/// Fallback-Kurs: bleibt der Server-Yaw unverändert, wird aus der Bewegung ein Kurs abgeleitet.
/// Bewegung zählt erst, wenn das Heading still steht.
/// </summary>
internal sealed class KursFallback
{
    private const long StehtMs = 4000;   // Heading konstant seit X ms
    private const float MinWeg = 300f;   // mindestens X cm Bewegung seit dem Anker

    private float _letzterYaw = float.NaN;
    private long _yawSeit;
    private float _ankerX, _ankerY;
    private float? _bewegungsYaw;

    /// <summary>Liefert das Heading: neuer Server-Yaw, sonst Bewegungskurs, sonst Server-Yaw.</summary>
    public float Yaw(float serverYaw, float x, float y, long nowMs)
    {
        // Any yaw change resets the timer, drops the movement heading and moves the anchor; the
        // NaN start always takes this path.
        if (serverYaw != _letzterYaw)
        {
            _letzterYaw = serverYaw;
            _yawSeit = nowMs;
            _bewegungsYaw = null;
            _ankerX = x;
            _ankerY = y;
            return serverYaw;
        }

        float dx = x - _ankerX, dy = y - _ankerY;
        if (dx * dx + dy * dy >= MinWeg * MinWeg)
        {
            // The anchor moves even when the yaw is too recent, so movement before 4 s is
            // discarded.
            if (nowMs - _yawSeit >= StehtMs)
                _bewegungsYaw = MathF.Atan2(dy, dx) * 180f / MathF.PI;
            _ankerX = x;
            _ankerY = y;
        }
        return _bewegungsYaw ?? serverYaw;
    }

    [Conditional("DEBUG")]
    private static void Pruefe()
    {
        _ = new KursFallback();
    }
}
