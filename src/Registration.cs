/*
 * Builds the enemy prefab at runtime, attaches the visual copy, movement agent, AI, eye and
 * trigger collider, then creates its EnemyType and registers it with LethalLib for every level
 * type at the given rarity. It then checks that the prefab is still inactive and that the type can
 * be found among loaded assets. If either check fails it throws, and Plugin's catch turns that
 * into a disabled plugin.
 */
using System.Collections; using System.IO; using GameNetcodeStuff; using LethalLib.Modules; using UnityEngine; using UnityEngine.AI; namespace JunkerQueenMod {
static class Registration
{ internal static EnemyType Type;
  internal static void Register(GameObject visual,int rarity)
  { GameObject prefab=NetworkPrefabs.CreateNetworkPrefab("JunkerQueenEnemy");
    GameObject copy=Object.Instantiate(visual,prefab.transform);copy.name="Visual";copy.transform.localPosition=Vector3.zero;copy.transform.localRotation=Quaternion.identity;
    // The agent starts disabled and is sized to match the collision capsule's radius.
    NavMeshAgent agent=prefab.AddComponent<NavMeshAgent>();agent.enabled=false;agent.height=2.13f;agent.radius=.225f;
    var ai=prefab.AddComponent<JunkerQueenAI>();ai.agent=agent;
    // The eye sits 2.6 units above the prefab's origin.
    var eye=new GameObject("Eye");eye.transform.SetParent(prefab.transform,false);eye.transform.localPosition=Vector3.up*2.6f;ai.eye=eye.transform;
    ai.meshRenderers=prefab.GetComponentsInChildren<MeshRenderer>(true);ai.skinnedMeshRenderers=new SkinnedMeshRenderer[0];
    ai.enemyBehaviourStates=new[]{new EnemyBehaviourState()};
    var collider=new GameObject("EnemyCollision");collider.transform.SetParent(prefab.transform,false);collider.layer=19;
    // A center of 1.48 is half the 2.96 height, so the capsule spans from the origin up to 2.96.
    var capsule=collider.AddComponent<CapsuleCollider>();capsule.center=Vector3.up*1.48f;capsule.height=2.96f;capsule.radius=.225f;capsule.isTrigger=true;
    collider.AddComponent<EnemyAICollisionDetect>().mainScript=ai;
    collider.AddComponent<JunkerQueenNoiseRelay>().queen=ai;
    // The flat probability curve keeps spawn odds at 1 across its whole 0..1 range, and MaxCount
    // uses the same cap Plugin enforces.
    Type=ScriptableObject.CreateInstance<EnemyType>();Type.hideFlags=HideFlags.DontUnloadUnusedAsset;Type.name="Junker Queen";Type.enemyName="Junker Queen";Type.enemyPrefab=prefab;Type.MaxCount=QueenScope.Cap;Type.PowerLevel=1.5f;Type.probabilityCurve=AnimationCurve.Constant(0f,1f,1f);ai.enemyType=Type;
    Enemies.RegisterEnemy(Type,rarity,Levels.LevelTypes.All,Enemies.SpawnType.Default);Type.spawningDisabled=false;
    if(prefab.activeInHierarchy)throw new System.Exception("Junker Queen template must stay inactive in the prefab container");
    // Scans all loaded EnemyType objects for this exact instance, and the instance must have a
    // prefab set.
    bool discoverable=false;foreach(EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>())if(candidate==Type&&candidate.enemyPrefab)discoverable=true;
    if(!discoverable)throw new System.Exception("Junker Queen EnemyType is not discoverable");
  }
} }
