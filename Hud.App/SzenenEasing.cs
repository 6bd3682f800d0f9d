/*
 * Small easing helpers that clamp their input to 0..1 and reshape it for animation timing.
 */
using System;

namespace Hud.App;

internal static class Easing
{
    public static float Clamp01(float v)
    {
        // NaN fails both comparisons and is returned unchanged.
        if (!(v < 0f))
        {
            if (!(v > 1f))
            {
                return v;
            }
            return 1f;
        }
        return 0f;
    }

    public static float OutCubic(float t)
    {
        t = Clamp01(t);
        float rest = 1f - t;
        // At t = 0.5: 1 - 0.5³ = 0.875, so the curve starts fast and ends slow.
        return 1f - rest * rest * rest;
    }

    public static float InOut(float t)
    {
        t = Clamp01(t);
        // Smoothstep: t = 0.25 gives 0.0625 × 2.5 = 0.15625.
        return t * t * (3f - 2f * t);
    }

    /// <summary>Linearer Anstieg 0 → 1 im Fenster [von,bis].</summary>
    public static float Fenster(float t, float von, float bis)
    {
        return Clamp01((t - von) / (bis - von));
    }

    /// <summary>Glockenkurve: 0 → 1 → 0 im Fenster.</summary>
    public static float Glocke(float t, float von, float bis)
    {
        return MathF.Sin(Fenster(t, von, bis) * MathF.PI);
    }
}
