/*
 * Keeps a visible target unless the candidate is nearer than 80% of its distance: at 10 away, the
 * candidate must be under 8.
 */
namespace JunkerQueenMod;

public static class TargetPriority {
    public static bool SwitchToVisible(bool currentVisible, bool candidateIsCurrent, float currentSquaredDistance, float candidateSquaredDistance) {
        return !currentVisible || candidateIsCurrent || candidateSquaredDistance < currentSquaredDistance * .64f;
    }
}
