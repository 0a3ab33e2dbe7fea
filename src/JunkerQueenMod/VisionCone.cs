/*
 * Tests on the x/z plane whether direction d lies inside a cone of the given full angle around
 * facing f.
 */
using System;

namespace JunkerQueenMod;

public static class VisionCone {
    public static bool Contains(float fx, float fz, float dx, float dz, float degrees) {
        double magnitude = Math.Sqrt((fx * fx + fz * fz) * (dx * dx + dz * dz));
        if (magnitude <= 0.00001) return false;
        double angle = (fx * dx + fz * dz) / magnitude;
        return angle >= Math.Cos(degrees * 0.5 * Math.PI / 180.0);
    }
}
