/*
 * Builds the facility from box colliders on one layer and, separately, the walkable rectangles the
 * nav mesh knows, so collision and pathing are kept in step by hand. Game calls Build once, passes
 * Nodes to the round manager, and calls Player for both its own and the other peer's player.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace JunkerQueenHost
{
    /// <summary>
    /// One small facility, as the game's level would hold it: a hall with a partition and its door at x = -4, a pit
    /// (x 6..8, z -6..0) with the game's pit trigger below, the far side with a step, and past x = 14 a lower floor
    /// 2 m down. The walk surface leaves out the pit and the ground under walls; the doorway stays walkable.
    /// </summary>
    public sealed class Level
    {
        /// <summary>
        /// Game sets the round's collidersAndRoomMask to 1 &lt;&lt; Layer, a mask of 1, so every
        /// box made here is inside it; players go on layer 3, outside it.
        /// </summary>
        public const int Layer = 0;
        public static readonly Vector3 QueenSpawn = new Vector3(-8, 0, -3), PitSpawn = new Vector3(7, 0, -3);
        public DoorLock Door;
        public GameObject[] Nodes;

        static GameObject Box(string name, Vector3 min, Vector3 max, bool trigger = false)
        {
            var go = new GameObject(name) { layer = Layer };
            // The box is centred between its corners and sized max - min: Floor(-12, 6, -6, 6)
            // gives centre (-3, -0.25, 0) and size (18, 0.5, 12).
            go.transform.position = (min + max) * .5f;
            var box = go.AddComponent<BoxCollider>(); box.size = max - min; box.isTrigger = trigger;
            return go;
        }
        /// <summary>
        /// The top face sits at y, with the slab extending half a metre below it.
        /// </summary>
        static void Floor(float x0, float x1, float z0, float z1, float y = 0f) => Box("Floor", new Vector3(x0, y - .5f, z0), new Vector3(x1, y, z1));

        public static Level Build()
        {
            var level = new Level();
            // No floor covers x 6..8, z -6..0, which leaves the pit open; the last floor's top is
            // at y -2.
            Floor(-12, 6, -6, 6); Floor(6, 8, 0, 6); Floor(8, 14, -6, 6); Floor(14, 22, -6, 6, -2f);
            Box("Step", new Vector3(10, 0, 2), new Vector3(14, .4f, 6));
            Box("WallNorth", new Vector3(-12, 0, 6), new Vector3(14, 3, 6.4f)); Box("WallSouth", new Vector3(-12, 0, -6.4f), new Vector3(14, 3, -6));
            Box("WallWest", new Vector3(-12.4f, 0, -6), new Vector3(-12, 3, 6));
            Box("PartitionSouth", new Vector3(-4.2f, 0, -6), new Vector3(-3.8f, 3, -1)); Box("PartitionNorth", new Vector3(-4.2f, 0, 1), new Vector3(-3.8f, 3, 6));
            // The trigger spans y -6..-4, below the pit opening.
            Box("PitTrigger", new Vector3(6, -6, -6), new Vector3(8, -4, 0), true).AddComponent<KillLocalPlayer>();
            // The door's own box is a trigger, so only its solid child panel blocks; SetOpen
            // disables that panel when opening.
            GameObject door = Box("Door", new Vector3(-4.3f, 0, -1), new Vector3(-3.7f, 2.5f, 1), true);
            level.Door = door.AddComponent<DoorLock>();
            var animation = door.AddComponent<AnimatedObjectTrigger>(); animation.triggerAnimator = door.AddComponent<Animator>();
            // Passing true to SetParent keeps the panel at the world position it was built at.
            Box("DoorPanel", new Vector3(-4.05f, 0, -1), new Vector3(-3.95f, 2.5f, 1)).transform.SetParent(door.transform, true);
            // The strip at x -4.2..-3.8, z -1..1 is the doorway; the partition's ground on either
            // side of it is left out.
            NavMesh.AddSurface(new Vector3(-12, 0, -6), new Vector3(-4.2f, 0, 6)); NavMesh.AddSurface(new Vector3(-4.2f, 0, -1), new Vector3(-3.8f, 0, 1));
            NavMesh.AddSurface(new Vector3(-3.8f, 0, -6), new Vector3(6, 0, 6)); NavMesh.AddSurface(new Vector3(6, 0, 0), new Vector3(8, 0, 6));
            // The step's surface is raised to y 0.4 to match its box.
            NavMesh.AddSurface(new Vector3(8, 0, -6), new Vector3(14, 0, 2)); NavMesh.AddSurface(new Vector3(10, .4f, 2), new Vector3(14, .4f, 6));
            NavMesh.AddSurface(new Vector3(8, 0, 2), new Vector3(10, 0, 6)); NavMesh.AddSurface(new Vector3(14, -2, -6), new Vector3(22, -2, 6));
            // All five nodes lie at y 0 on the upper floor; none is in the pit.
            level.Nodes = new[] { new Vector3(-10, 0, 4), new Vector3(-10, 0, -4), new Vector3(2, 0, 4), new Vector3(4, 0, -4), new Vector3(12, 0, -4) }
                .Select(p => { var node = new GameObject("AINode"); node.transform.position = p; return node; }).ToArray();
            return level;
        }

        /// <summary>A player as the game spawns one: controller capsule, camera at eye height, network object owned by its client.</summary>
        public static PlayerControllerB Player(ulong clientId, Vector3 position)
        {
            var go = new GameObject("Player" + clientId) { layer = 3 };
            go.transform.position = position;
            var player = go.AddComponent<PlayerControllerB>();
            // The id is 1000 + clientId (1000 for the host, 1001 for the client), so both peers
            // give each player the same id.
            var network = go.AddComponent<NetworkObject>(); network.OwnerClientId = clientId; network.NetworkObjectId = 1000 + clientId;
            // With centre 0.9 and height 1.8, the capsule runs from the feet up to 1.8 m.
            player.thisController = go.AddComponent<CharacterController>(); player.thisController.center = Vector3.up * .9f; player.thisController.radius = .3f; player.thisController.height = 1.8f;
            var eye = new GameObject("Camera"); eye.transform.SetParent(go.transform, false); eye.transform.localPosition = Vector3.up * 1.6f;
            player.gameplayCamera = eye.AddComponent<Camera>();
            player.playerClientId = player.actualClientId = clientId; player.isInsideFactory = true;
            player.voicePlayerState = new Dissonance.VoicePlayerState { IsConnected = true };
            return player;
        }
    }
}
