/*
 * Passes noise heard by this object to the plugin for its queen, only while both exist; the noise
 * ID is dropped.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace JunkerQueenMod;

public sealed class JunkerQueenNoiseRelay : MonoBehaviour, INoiseListener {
    public JunkerQueenAI queen;
    public void DetectNoise(Vector3 position, float loudness, int repetitions, int noiseID) {
        if (queen && Plugin.Instance) Plugin.Instance.Hear(queen, position, loudness, repetitions);
    }
}
