// Stand-in for LethalLib: network prefabs kept as inactive templates, and the enemy registry the host's spawner reads.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject container;
        /// <summary>A GameObject with a NetworkObject under an inactive container, so the template stays inactive.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!container) { container = new GameObject("NetworkPrefabContainer"); container.SetActive(false); }
            var prefab = new GameObject(name); prefab.transform.SetParent(container.transform, false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
        internal static void Reset() { container = null; }
    }

    public static class Levels { public enum LevelTypes { None = 0, All = -1 } }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }
        public sealed class SpawnableEnemy { public EnemyType enemy; public int rarity; public Levels.LevelTypes spawnLevels; public SpawnType spawnType; }
        /// <summary>Registrations, where the host's spawner finds them.</summary>
        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType) =>
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType });
        internal static void Reset() { spawnableEnemies.Clear(); NetworkPrefabs.Reset(); }
    }
}
