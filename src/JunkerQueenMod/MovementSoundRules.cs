/*
 * Movement sound plays only while roaming, turning or repositioning, and then only if walking or
 * rotating.
 */
namespace JunkerQueenMod {
    public static class MovementSoundRules {
        public static bool ShouldPlay(ChargeState.Phase phase, bool walking, bool rotating) {
            return phase == ChargeState.Phase.Roaming || phase == ChargeState.Phase.Turning || phase == ChargeState.Phase.Repositioning
                ? walking || rotating : false;
        }
    }
}
