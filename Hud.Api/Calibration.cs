namespace Hud.Api;

/// <summary>
/// Affine Abbildung WORLD_src → norm [0,1]²:
///   normX = A·wxSrc + B·wySrc + E,  normY = C·wxSrc + D·wySrc + F
/// </summary>
public sealed record Calibration(double A, double B, double E, double C, double D, double F)
{
    /// <summary>
    /// Diagonal scale with a centre offset: world (0, 0) maps to (0.5, 0.5).
    /// </summary>
    public static readonly Calibration Default = new(
        A: 8.3e-07,
        B: 0.0,
        E: 0.5,
        C: 0.0,
        D: 8.3e-07,
        F: 0.5
    );

    /// <summary>WORLD_src → norm [0,1]².</summary>
    public (float Nx, float Ny) WorldToNorm(float wx, float wy)
        => ((float)(A * wx + B * wy + E), (float)(C * wx + D * wy + F));

    /// <summary>norm [0,1]² → WORLD_src (Umkehrabbildung; bei singulaerer Matrix (0, 0)).</summary>
    public (float Wx, float Wy) NormToWorld(float nx, float ny)
    {
        double det = A * D - B * C;
        // Only an exactly zero determinant has no inverse; that case returns (0, 0).
        if (det == 0) return (0, 0);
        double dx = nx - E, dy = ny - F;
        // Applies the inverse 2×2 matrix to the point after removing the offset.
        return ((float)((D * dx - B * dy) / det), (float)((-C * dx + A * dy) / det));
    }
}
