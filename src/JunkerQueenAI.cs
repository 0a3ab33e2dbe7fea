/*
 * An EnemyAI shell that hands its behaviour to a per-Queen controller owned by Plugin. Start
 * attaches it once its network object has spawned. Despawn detaches it and removes it from the
 * round's enemy list.
 */
using System; using System.Collections; using System.Collections.Generic; using BepInEx; using GameNetcodeStuff; using Unity.Netcode; using UnityEngine; using UnityEngine.AI; namespace JunkerQueenMod {
public sealed class JunkerQueenAI:EnemyAI
{
    /// <summary>
    /// The index is the count of enemies already in the scene when a round manager exists.
    /// </summary>
    public override void Awake(){ if(RoundManager.Instance)thisEnemyIndex=RoundManager.Instance.numberOfEnemiesInScene; }
    public override void Start(){ if(!NetworkObject||!NetworkObject.IsSpawned)return; Plugin.Instance.Attach(this); }
    public override void OnNetworkDespawn()
    { if(Plugin.Instance)Plugin.Instance.Detach(this); if(RoundManager.Instance)RoundManager.Instance.SpawnedEnemies.Remove(this); base.OnNetworkDespawn(); }
    // The controller is deliberately independent; never rely on vanilla interval processing.
    public override void Update(){}
    public override void DoAIInterval(){}
    /// <summary>
    /// Hits and kill requests are ignored here, and the base handlers never run.
    /// </summary>
    public override void HitEnemy(int force,PlayerControllerB playerWhoHit=null,bool playHitSFX=false,int hitID=-1){}
    public override void KillEnemy(bool destroy=false){}
} }
