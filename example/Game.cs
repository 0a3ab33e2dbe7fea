using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace JunkerQueenHost
{
    /// <summary>
    /// One game instance as the game runs it around the plug-in: the loader's call, the network manager, the
    /// round, the level, the players and the enemy spawner, and the frame loop.
    /// </summary>
    public sealed class Game
    {
        public const float FrameSeconds = .02f;
        public readonly NetworkManager Network;
        public readonly StartOfRound Round;
        public readonly RoundManager Rounds;
        public readonly HUDManager Hud;
        public readonly Level Level;
        public readonly BaseUnityPlugin Plugin;
        public PlayerControllerB Local, Remote;

        /// <summary>A fresh world: loads the plug-in from its folder with its config in a folder of its own, then starts the network.</summary>
        public Game(string pluginFolder, string configFolder, ulong localClientId = 0, bool nativeMaterial = true)
        {
            Frames.Reset();
            UnityEngine.Random.InitState(1);
            Plugin = PluginLoader.Load(Path.Combine(pluginFolder, "JunkerQueenMod.dll"), configFolder).FirstOrDefault();
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (localClientId == NetworkManager.ServerClientId) Network.StartHost(); else Network.StartClient(localClientId);
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>(); Round.collidersAndRoomMask = 1 << Level.Layer;
            Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
            Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
            if (nativeMaterial)
            {
                Shader lit = Shader.Find("HDRP/Lit");
                foreach (string property in new[] { "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_EmissiveColor" }) lit.properties.Add(property);
                new Material(lit) { name = "NativeLit" };
            }
            var crawler = new GameObject("Crawler"); crawler.SetActive(false); crawler.AddComponent<CrawlerAI>();
            var dot = new GameObject("MapDot"); dot.transform.SetParent(crawler.transform, false); dot.transform.localPosition = Vector3.up * 3f;
            dot.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            dot.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Radar")) };
            var type = ScriptableObject.CreateInstance<EnemyType>(); type.enemyName = "Crawler"; type.enemyPrefab = crawler;
            Level = Level.Build(); Rounds.insideAINodes = Level.Nodes;
            ulong otherId = localClientId == 0 ? 1UL : 0UL;
            Local = Level.Player(localClientId, new Vector3(10, 0, -4));
            Remote = Level.Player(otherId, new Vector3(10, 0, -5));
            Round.localPlayerController = Local; Round.allPlayerScripts = new[] { Local, Remote };
        }

        /// <summary>The ship lands: the round leaves the ship phase and the players spawn inside the facility.</summary>
        public void Land()
        {
            Round.inShipPhase = false; Round.shipHasLanded = true;
            Local.NetworkObject.Spawn(); Remote.NetworkObject.Spawn();
        }

        /// <summary>The game's spawner: a copy of the registered prefab at the spawn point, then spawned on the network.</summary>
        public EnemyAI Spawn(Vector3 at, ulong replicaOf = 0)
        {
            EnemyType type = Enemies.spawnableEnemies.Last().enemy;
            GameObject body = UnityEngine.Object.Instantiate(type.enemyPrefab, at, Quaternion.identity);
            NetworkObject network = body.GetComponent<NetworkObject>(); network.NetworkObjectId = replicaOf;
            network.Spawn();
            var ai = body.GetComponent<EnemyAI>(); Rounds.SpawnedEnemies.Add(ai); Rounds.numberOfEnemiesInScene++;
            return ai;
        }

        public void Run(float seconds) { for (float t = 0; t < seconds - 1e-4f; t += FrameSeconds) Frames.Frame(FrameSeconds); }

        public void Leave() { Round.shipIsLeaving = true; }

        public string[] Log => ManualLogSource.Lines.ToArray();

        // What crosses between peers in their own load contexts, in the framework's types only.
        public ulong SpawnQueen(float x, float y, float z, ulong replicaOf = 0) => Spawn(new Vector3(x, y, z), replicaOf).NetworkObjectId;
        public EnemyAI Queen(ulong id) => Rounds.SpawnedEnemies.FirstOrDefault(e => e && e.NetworkObjectId == id);
        public void Despawn(ulong id) { EnemyAI queen = Queen(id); if (queen) queen.NetworkObject.Despawn(); }
        public void Move(float x, float y, float z, float facingX, float facingZ)
        {
            Local.transform.position = new Vector3(x, y, z); Local.transform.rotation = Quaternion.LookRotation(new Vector3(facingX, 0, facingZ));
        }
        /// <summary>The local player's state as the game's networking sends it to the other peers.</summary>
        public object[] Pose() => new object[] { Local.transform.position.x, Local.transform.position.y, Local.transform.position.z, Local.transform.rotation.x, Local.transform.rotation.y, Local.transform.rotation.z, Local.transform.rotation.w, Local.isPlayerDead, Local.isInsideFactory };
        public void Follow(object[] pose)
        {
            Remote.transform.position = new Vector3((float)pose[0], (float)pose[1], (float)pose[2]);
            Remote.transform.rotation = new Quaternion((float)pose[3], (float)pose[4], (float)pose[5], (float)pose[6]);
            Remote.isPlayerDead = (bool)pose[7]; Remote.isPlayerControlled = !Remote.isPlayerDead; Remote.isInsideFactory = (bool)pose[8];
        }
        /// <summary>The clips this peer's listener hears being played now.</summary>
        public string[] Heard() => Resources.FindObjectsOfTypeAll<AudioSource>().Where(s => s.isPlaying && s.lastPlayed).Select(s => s.lastPlayed.name).ToArray();
    }
}
