/*
 * The BepInEx entry point. Awake reads config, loads the visual bundle from the plugin's folder
 * and registers the enemy; any failure is logged and disables the plugin, which makes Attach do
 * nothing. A dictionary keyed by network object id holds one QueenController per Queen. Attach
 * creates that controller, and Detach and Hear pass calls to it by id.
 */
using System.Collections.Generic; using System.IO; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using GameNetcodeStuff; using LethalLib.Modules; using UnityEngine;
namespace JunkerQueenMod {[BepInDependency("evaisa.lethallib")][BepInPlugin("modauthor.junkerqueen.test","Junker Queen Test","0.1.31")] public sealed class Plugin:BaseUnityPlugin { internal static Plugin Instance; internal AssetBundle Bundle; internal GameObject Prefab; internal string AssetFolder; internal float MovementVolume,KillDelay,DoorDelay,Roam,Turn,Windup,Speed,Range; internal int Damage;
 readonly Dictionary<ulong,QueenController> queens=new Dictionary<ulong,QueenController>();
 /// <summary>
 /// Volume is clamped to 0..1, the two delays to at least zero and spawn weight to 0..1000; the
 /// movement and attack values are taken as configured.
 /// </summary>
 void Awake(){Instance=this;AssetFolder=Path.GetDirectoryName(Info.Location);MovementVolume=Mathf.Clamp01(Config.Bind("Audio","MovementLoopVolume",.55f).Value);KillDelay=Mathf.Max(0,Config.Bind("Dialogue","KillLineDelaySeconds",1.5f).Value);DoorDelay=Mathf.Max(0,Config.Bind("Movement","RoamingDoorOpenSeconds",3f).Value);Roam=Config.Bind("Movement","RoamingSpeed",1.2f).Value;Turn=Config.Bind("Movement","RotationSpeed",60f).Value;Windup=Config.Bind("Attack","WindupSeconds",1.3f).Value;Speed=Config.Bind("Attack","ChargeSpeed",33f).Value;Range=Config.Bind("Attack","ChargeDistance",25f).Value;Damage=Config.Bind("Attack","Damage",50).Value;int weight=Mathf.Clamp(Config.Bind("Spawning","SpawnWeight",20,"Same indoor spawn weight on every moon; zero disables natural selection. Native cap is two; low weight makes a second Queen uncommon.").Value,0,1000);
  // Missing files, a bundle that fails to load or an absent prefab all throw into the catch, so
  // registration never runs on partial assets.
  try{Bundle=AssetBundle.LoadFromMemory(File.ReadAllBytes(Path.Combine(AssetFolder,"jqvisual012")));if(!Bundle)throw new System.Exception("Junker Queen visual bundle failed to load");Prefab=Bundle.LoadAsset<GameObject>("JunkerQueenVisual");if(!Prefab)throw new System.Exception("JunkerQueenVisual missing");Registration.Register(Prefab,weight);Logger.LogInfo("JQ_REGISTERED: native indoor enemy + Imperium Entities; uniform moon weight="+weight+"; maximum=2; power=1.5; independent per-Queen controllers");}catch(System.Exception e){Logger.LogError(e);enabled=false;}}
 internal ManualLogSource Log{get{return Logger;}}
 /// <summary>
 /// Only controllers that report a living Queen count toward the cap. On the server, a spawn at the
 /// cap is despawned and gets no controller; clients skip the check. A repeated id is ignored.
 /// </summary>
 internal void Attach(JunkerQueenAI ai){if(!enabled||!ai||!ai.NetworkObject||!ai.NetworkObject.IsSpawned)return;ulong id=ai.NetworkObjectId;if(queens.ContainsKey(id))return;int living=0;foreach(QueenController q in queens.Values)if(q&&q.HasLivingQueen)living++;if(ai.IsServer&&living>=QueenScope.Cap){Logger.LogInfo("JQ_CAP_REJECTED: two Queens already active");ai.NetworkObject.Despawn();return;}
  // The controller object is parented under the plugin's object and stored before Initialize runs.
  GameObject go=new GameObject("JunkerQueenController-"+id);go.transform.SetParent(transform,false);var controller=go.AddComponent<QueenController>();queens.Add(id,controller);controller.Initialize(this,ai);}
 internal void Detach(JunkerQueenAI ai){QueenController q;if(queens.TryGetValue(ai.NetworkObjectId,out q)&&q)q.Detach(ai);}
 internal void Hear(JunkerQueenAI ai,Vector3 position,float loudness,int repetitions){QueenController q;if(queens.TryGetValue(ai.NetworkObjectId,out q)&&q)q.Hear(ai,position,loudness,repetitions);}
 /// <summary>
 /// The identity check stops a stale controller from removing a newer one stored under the same id.
 /// </summary>
 internal void Forget(ulong id,QueenController controller){QueenController q;if(queens.TryGetValue(id,out q)&&q==controller)queens.Remove(id);}}}
