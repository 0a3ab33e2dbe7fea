/*
 * Gives hearing ranges, in world units, for footsteps, voice and noise.
 */
using System;

namespace JunkerQueenMod;

public static class HearingRanges {
    public static float Steps(bool crouching, bool sprinting) => crouching ? 2f : sprinting ? 16f : 8f;
    /// <summary>
    /// Amplitude 0.25 already reaches the 24 cap, since 8 + 0.5 × 32 = 24.
    /// </summary>
    public static float Voice(float amplitude) => Math.Min(24f, 8f + (float)Math.Sqrt(Math.Max(0f, Math.Min(1f, amplitude))) * 32f);
    public static float Noise(float loudness, bool blocked) => Math.Min(28f, 12f + 24f * Math.Max(0f, loudness)) * (blocked ? .65f : 1f);
}
