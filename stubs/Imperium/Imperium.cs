// Stand-in for Imperium, another plug-in of the game: only what the Queen's controller reads from it by
// reflection, the players it hides and the level entities it tracks.
using System.Collections.Generic;

namespace Imperium
{
    /// <summary>A value the plug-in binds its state to.</summary>
    public sealed class Binding<T> { public T Value { get; set; } }

    public sealed class PlayerManager
    {
        /// <summary>Client ids of the players marked untargetable or invisible.</summary>
        public readonly Binding<HashSet<ulong>> untargetablePlayers = new Binding<HashSet<ulong>> { Value = new HashSet<ulong>() };
        public readonly Binding<HashSet<ulong>> invisiblePlayers = new Binding<HashSet<ulong>> { Value = new HashSet<ulong>() };
    }

    public sealed class ObjectManager
    {
        public readonly Binding<List<EnemyAI>> CurrentLevelEntities = new Binding<List<EnemyAI>> { Value = new List<EnemyAI>() };
        /// <summary>Lists the level's spawned enemies again.</summary>
        public void RefreshLevelEntities() => CurrentLevelEntities.Value = RoundManager.Instance ? new List<EnemyAI>(RoundManager.Instance.SpawnedEnemies) : new List<EnemyAI>();
    }

    public static class Imperium
    {
        public static PlayerManager PlayerManager { get; } = new PlayerManager();
        public static ObjectManager ObjectManager { get; } = new ObjectManager();
    }
}
