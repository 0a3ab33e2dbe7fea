// Stand-in for Dissonance, the game's voice chat: a player's voice state, set by the host's part.
namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsConnected { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }
}
