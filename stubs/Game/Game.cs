// Stand-in for the game's assemblies (GameNetcodeStuff and the game's global types): players, enemies, doors,
// the round, the HUD and the level's pit trigger, with the state the plug-in reads and the little they do.
using System;
using System.Collections.Generic;
using Dissonance;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public CharacterController thisController;
        public bool isInsideFactory, isInHangarShipRoom, isPlayerDead, isPlayerControlled = true, isCrouching, isSprinting;
        public PlayerControllerB spectatedPlayerScript;
        public ulong playerClientId, actualClientId;
        public int health = 100;
        public VoicePlayerState voicePlayerState;
        /// <summary>Health drops by the damage and at zero the player is dead; a dead player takes no more.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            if (health == 0) { isPlayerDead = true; isPlayerControlled = false; }
        }
    }
}

public enum CauseOfDeath { Unknown, Mauling }
public enum ScreenShakeType { Big, Small }

public interface INoiseListener { void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0); }

public class EnemyBehaviourState { public string name; }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount = 1;
    public float PowerLevel = 1f;
    public AnimationCurve probabilityCurve;
    public bool spawningDisabled;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public MeshRenderer[] meshRenderers;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public int thisEnemyIndex, agentMask = -1;
    public NavMeshPath path1;
    public Vector3 destination;
    public virtual void Awake() { }
    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void DoAIInterval() { }
    public virtual void HitEnemy(int force = 1, GameNetcodeStuff.PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    public virtual void KillEnemy(bool destroy = false) { }
    /// <summary>Sets the destination, checking first for a complete path in path1 when asked; says whether it could.</summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && (!NavMesh.CalculatePath(transform.position, position, agentMask, path1) || path1.status != NavMeshPathStatus.PathComplete)) return false;
        destination = position;
        return agent && agent.SetDestination(position);
    }
}

public class CrawlerAI : EnemyAI { }
public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }
public class GrabbableObject : NetworkBehaviour { }
public class OccludeAudio : MonoBehaviour { }
/// <summary>The game's pit trigger.</summary>
public class KillLocalPlayer : MonoBehaviour { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, creatureScanID, minRange, maxRange, scrapValue;
    public bool requiresLineOfSight;
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;
    public Animator triggerAnimator;
    public void TriggerAnimationNonPlayer(bool playSecondaryAudio = false, bool overrideBool = false, bool setBoolFalse = false) => SetOpen(!boolValue);
    /// <summary>Open moves the door's solid panels (its non-trigger colliders) out of the way.</summary>
    internal void SetOpen(bool open)
    {
        boolValue = open;
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = !open;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public void UnlockDoorServerRpc() => isLocked = false;
    public void OpenDoorAsEnemyServerRpc() => OpenDoorAsEnemy(true);
    /// <summary>A locked door stays shut.</summary>
    public void OpenDoorAsEnemy(bool open) { AnimatedObjectTrigger a = GetComponent<AnimatedObjectTrigger>(); if (a && !isLocked) a.SetOpen(open); }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public int collidersAndRoomMask = -1;
    void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public int numberOfEnemiesInScene;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    void Awake() { Instance = this; }
    /// <summary>A noise at a point reaches every noise listener on a collider within its range.</summary>
    public void MakeNoise(Vector3 position, float range, float loudness, int repetitions = 0, int noiseID = 0)
    {
        var heard = new HashSet<INoiseListener>();
        foreach (Collider c in Physics.OverlapSphere(position, range, -1, QueryTriggerInteraction.Collide))
            if (c.GetComponent<INoiseListener>() is INoiseListener listener && heard.Add(listener)) listener.DetectNoise(position, loudness, repetitions, noiseID);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    /// <summary>Every shake asked for, in order, for the host's part to read.</summary>
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();
    void Awake() { Instance = this; }
    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);
}
