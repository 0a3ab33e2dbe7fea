/*
 * Removes the part of a movement that pushes into a wall normal; the normal need not be unit
 * length.
 */
namespace JunkerQueenMod;

public static class WallSlideMath {
  public static void Project(float x, float z, float nx, float nz, out float sx, out float sz) {
    float magnitudeSquared = (nx * nx) + (nz * nz);
    if (magnitudeSquared < 1e-06f) { sx = 0f; sz = 0f; return; }

    float inward = (x * nx) + (z * nz);
    if (inward >= 0f) { sx = x; sz = z; return; }
    // A move of (1, −1) against normal (0, 1) gives inward −1 and slides to (1, 0).
    sx = x - (nx * inward / magnitudeSquared);
    sz = z - (nz * inward / magnitudeSquared);
  }
}
