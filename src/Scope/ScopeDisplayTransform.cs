using System;

namespace FT710Remote.Scope;

/// <summary>
/// Maps raw scope values to display intensity: a floor, a range above it,
/// a nonlinear lift and the render contrast.
/// </summary>
/// <param name="Floor">Value treated as blank signal.</param>
/// <param name="Range">Input above the floor used by the display stretch.</param>
/// <param name="Contrast">Render contrast multiplier.</param>
public readonly record struct ScopeDisplayTransform(float Floor, float Range, float Contrast)
{
    /// <summary>Offset added to the user level setting before it moves the floor.</summary>
    public const float DisplayLevelOffsetDb = 15.0f;

    /// <summary>
    /// Builds the display transform from measured levels and user adjustments.
    /// The level setting moves the floor between a point above the median noise
    /// and a point below the 20th percentile.
    /// </summary>
    /// <param name="levels">Observed level statistics from calibration.</param>
    /// <param name="levelDb">User level setting in dB.</param>
    /// <param name="contrast">Render contrast from the display options.</param>
    /// <returns>A display transform with floor, range, and contrast for rendering.</returns>
    public static ScopeDisplayTransform Create(
        ScopeCalibrationStatistics levels, float levelDb, float contrast)
    {
        // For normally distributed noise, P80 - P20 spans about 1.683 standard deviations (2 x
        // 0.8416). The minimum of one 8-bit step stops a flat spectrum from collapsing the spread
        // to zero.
        float noiseSigma = Math.Max(1.0f / 255.0f, (levels.P80 - levels.P20) / 1.683f);
        float noiseFloor = levels.Median + 1.5f * noiseSigma;
        float referenceFloor = levels.P20 - 0.75f * noiseSigma;
        // levelDb is clamped to -45..15 and mapped to 0..1. At -15 the floor is noiseFloor, at 15
        // it is referenceFloor, and the default of 0 gives 0.75.
        float travel = (Math.Clamp(levelDb + DisplayLevelOffsetDb, -30.0f, 30.0f) + 30.0f) / 60.0f;
        // Example: Median 0.30, P20 0.25 and P80 0.35 give sigma 0.0594, noiseFloor 0.389 and
        // referenceFloor 0.205. At levelDb 0 the floor is 0.251.
        float floor = noiseFloor + (referenceFloor - noiseFloor) * travel;
        // The 0.1 minimum keeps the range positive when P97 sits at or below the floor, so Apply
        // never divides by zero or a negative. With P97 0.60 in the example above, the range is
        // 0.349.
        float peak = Math.Max(0.1f, levels.P97 - floor);
        return new ScopeDisplayTransform(floor, peak, contrast);
    }

    /// <summary>
    /// Applies the display transform to a raw input value.
    /// Normalizes to [Floor, Floor+Range], applies nonlinear power-law (x^1.8),
    /// then scales by Contrast and clamps to [0, 1].
    /// </summary>
    /// <param name="raw">Raw value from a scope frame.</param>
    /// <returns>Display value in range [0, 1], clamped.</returns>
    public float Apply(float raw)
    {
        // Values at or below the floor map to 0, and values at or above floor plus range map to 1.
        var normalized = Math.Clamp((raw - Floor) / Range, 0.0f, 1.0f);
        // The 1.8 exponent darkens low levels. For example, 0.5 becomes about 0.287 before
        // contrast, and contrast above 1 can saturate at the final clamp.
        return Math.Clamp((float)Math.Pow(normalized, 1.8) * Contrast, 0.0f, 1.0f);
    }
}
